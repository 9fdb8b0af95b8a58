// 替身：一台示例 Windows 电脑（注册表 + 两个示例安装）。
// 由 stubs/run 用 mcs 编译、在 Mono 下运行：mono seed.exe 输出目录 替身主程序
// HKLM 写入 MONO_REGISTRY_PATH 指向的目录；安装目录写在 输出目录/programs 下。
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

/// <summary>
/// Seeds a sample Windows machine by writing version, UAC and firewall values under HKLM, then
/// installing two sample programs, each with an uninstall entry, two _internal text files and a
/// hash manifest; each install's files must exist before WriteManifest hashes them.
/// </summary>
static class SampleMachine
{
    static void Main(string[] args)
    {
        string programs = Path.Combine(args[0], "programs");
        string program = args[1];

        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
            k.SetValue("CurrentBuildNumber", "19045");
            k.SetValue("CurrentMajorVersionNumber", 10, RegistryValueKind.DWord);
            k.SetValue("EditionID", "Professional");
        }
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
        {
            k.SetValue("EnableLUA", 1, RegistryValueKind.DWord);
            k.SetValue("ConsentPromptBehaviorAdmin", 5, RegistryValueKind.DWord);
        }
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile"))
            k.SetValue("EnableFirewall", 1, RegistryValueKind.DWord);

        // 正式版：TorraTo.exe 补齐到 600,000 字节（小于 512,000 字节的同名文件不算主程序）
        string main = Install(programs, "TorraTo");
        File.Copy(program, Path.Combine(main, "TorraTo.exe"), true);
        using (FileStream f = File.OpenWrite(Path.Combine(main, "TorraTo.exe"))) f.SetLength(600000);
        WriteManifest(main, "TorraTo.exe");

        // 教育版：主程序 WYapp教育版.exe，免确认启动器 TorraTo.exe（带证书表的 PE，证书本机不受信任）
        string edu = Install(programs, "WYapp教育版");
        File.Copy(program, Path.Combine(edu, "WYapp教育版.exe"), true);
        File.WriteAllBytes(Path.Combine(edu, "TorraTo.exe"), SignedPe());
        WriteManifest(edu, "WYapp教育版.exe");
    }

    // 建安装目录与 _internal 示例文件，并写“程序和功能”卸载信息
    static string Install(string programs, string name)
    {
        string dir = Path.Combine(programs, name);
        Directory.CreateDirectory(Path.Combine(dir, "_internal"));
        File.WriteAllText(Path.Combine(dir, "_internal", "python312.dll"), "替身文件 python312.dll（" + name + "）");
        File.WriteAllText(Path.Combine(dir, "_internal", "Qt6Core.dll"), "替身文件 Qt6Core.dll（" + name + "）");
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + name))
        {
            k.SetValue("DisplayName", name);
            k.SetValue("InstallLocation", dir);
        }
        return dir;
    }

    // _internal/manifest_files.json：c=1 为关键文件，h 为按示例文件算出的 SHA-256
    static void WriteManifest(string dir, string exe)
    {
        var items = new List<string>();
        foreach (string rel in new[] { exe, "_internal/python312.dll", "_internal/Qt6Core.dll" })
        {
            using (var sha = SHA256.Create())
            {
                string h = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Path.Combine(dir, rel)))).Replace("-", "").ToLowerInvariant();
                items.Add("{\"p\":\"" + rel + "\",\"c\":1,\"h\":\"" + h + "\"}");
            }
        }
        items.Add("{\"p\":\"_internal/base_library.zip\",\"c\":0,\"h\":\"\"}");
        File.WriteAllText(Path.Combine(dir, "_internal", "manifest_files.json"), "{\"files\":[" + string.Join(",", items) + "]}", new UTF8Encoding(false));
    }

    // 最小的 PE32+ 头，数据目录 4（证书表）指向文件末尾一条 WIN_CERTIFICATE
    static byte[] SignedPe()
    {
        byte[] b = new byte[0x208];
        b[0] = (byte)'M'; b[1] = (byte)'Z';
        b[0x3C] = 0x40;
        Encoding.ASCII.GetBytes("PE\0\0").CopyTo(b, 0x40);
        BitConverter.GetBytes((ushort)0x8664).CopyTo(b, 0x44);   // Machine x64
        BitConverter.GetBytes((ushort)0xF0).CopyTo(b, 0x54);     // SizeOfOptionalHeader
        BitConverter.GetBytes((ushort)0x22).CopyTo(b, 0x56);     // 可执行、大地址
        int opt = 0x58;
        BitConverter.GetBytes((ushort)0x20B).CopyTo(b, opt);     // PE32+
        BitConverter.GetBytes(16).CopyTo(b, opt + 108);          // NumberOfRvaAndSizes
        BitConverter.GetBytes(0x200).CopyTo(b, opt + 112 + 4 * 8);
        BitConverter.GetBytes(8).CopyTo(b, opt + 112 + 4 * 8 + 4);
        // A dwLength of 8 covers only the WIN_CERTIFICATE header, so unlike a real
        // Authenticode-signed PE this table holds no PKCS#7 signature bytes.
        BitConverter.GetBytes(8).CopyTo(b, 0x200);               // WIN_CERTIFICATE.dwLength
        BitConverter.GetBytes((ushort)0x200).CopyTo(b, 0x204);   // wRevision
        BitConverter.GetBytes((ushort)2).CopyTo(b, 0x206);       // WIN_CERT_TYPE_PKCS_SIGNED_DATA
        return b;
    }
}
