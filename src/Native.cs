/*
 * Declares the Win32 entry points and structures the checks call. They cover module loading, a
 * low-level keyboard hook with the message-pump calls it needs, synthetic key presses, BlockInput,
 * and Authenticode verification through WinVerifyTrust. The structs use sequential layout so their
 * fields keep the native order, and callers fill them and pass them by reference.
 */
using System;
using System.Runtime.InteropServices;

namespace MelneRa
{
    // Win32 消息结构（PeekMessage/TranslateMessage/DispatchMessage 用）
    [StructLayout(LayoutKind.Sequential)]
    struct WinMsg
    {
        /// <summary>
        /// These fields follow the native MSG order, and PeekMessage writes into this struct by
        /// position, so reordering or removing a field corrupts what it returns.
        /// </summary>
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam, lParam;
        public uint time;
        public int ptX, ptY;
    }

    /// <summary>检测用到的 Win32 API 声明（kernel32 / user32 / wintrust）。</summary>
    static class Native
    {
        // ---- kernel32 ----
        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr GetModuleHandle(string lpModuleName);

        // ---- user32：低级键盘钩子、消息泵、BlockInput ----
        public const int WH_KEYBOARD_LL = 13;
        public const uint PM_REMOVE = 1;

        /// <summary>
        /// The delegate instance handed to SetWindowsHookEx must stay referenced for as long as the
        /// hook is installed, or the garbage collector can free it while native code still calls
        /// it.
        /// </summary>
        public delegate IntPtr KbProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetWindowsHookEx(int idHook, KbProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        public static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, IntPtr dwExtraInfo);

        [DllImport("user32.dll")]
        public static extern int PeekMessage(out WinMsg lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

        [DllImport("user32.dll")]
        public static extern bool TranslateMessage(ref WinMsg lpMsg);

        [DllImport("user32.dll")]
        public static extern IntPtr DispatchMessage(ref WinMsg lpMsg);

        /// <summary>
        /// Returns false when input cannot be blocked, and SetLastError makes the reason readable
        /// through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool BlockInput(bool fBlockIt);

        // ---- wintrust：Authenticode 签名校验（结构布局同 Windows 头文件 WinTrust.h） ----
        [StructLayout(LayoutKind.Sequential)]
        public struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            /// <summary>
            /// The path is a raw pointer, so the caller allocates the UTF-16 string and frees it
            /// after the call.
            /// </summary>
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFileOrCat;        // 联合体：WTD_CHOICE_FILE 时指向 WINTRUST_FILE_INFO
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll")]
        public static extern uint WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);
    }
}
