/* 替身：Windows API（kernel32 / user32 / wintrust）。
 * 在 Linux + Mono 上代替检测程序调用的 Win32 函数，只实现 Native 声明的这些入口。
 * 构建为一个库，stubs/run 以 libkernel32.so / libuser32.so / libwintrust.so 三个名字提供。 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

/* ---- kernel32 ---- */

/* 工作目录（替身系统目录）中有该文件即给句柄；无扩展名时补 .dll；否则 NULL + 126（ERROR_MOD_NOT_FOUND） */
void *LoadLibrary(const char *name)
{
    static char handle;
    char path[4096];
    snprintf(path, sizeof path, strchr(name, '.') ? "%s" : "%s.dll", name);
    if (access(path, F_OK) == 0) return &handle;
    errno = 126;
    return NULL;
}

void *GetModuleHandle(const char *name)
{
    static char module;
    (void)name;
    return &module;
}

/* ---- user32：低级键盘钩子 ---- */

typedef intptr_t (*HOOKPROC)(int, intptr_t, intptr_t);
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;

static HOOKPROC hook;
static pthread_t hook_thread;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static KBDLLHOOKSTRUCT queue[64];
static int queued;

void *SetWindowsHookEx(int id, HOOKPROC proc, void *hmod, unsigned thread_id)
{
    (void)id; (void)hmod; (void)thread_id;
    hook = proc;
    hook_thread = pthread_self();
    errno = 0;
    return &hook;
}

int UnhookWindowsHookEx(void *h)
{
    (void)h;
    hook = NULL;
    return 1;
}

intptr_t CallNextHookEx(void *h, int code, intptr_t w, intptr_t l)
{
    (void)h; (void)code; (void)w; (void)l;
    return 0;
}

/* 注入的按键先排队，由装钩子的线程在 PeekMessage 中交给钩子 */
void keybd_event(unsigned char vk, unsigned char scan, uint32_t flags, uintptr_t extra)
{
    pthread_mutex_lock(&lock);
    if (queued < 64) queue[queued++] = (KBDLLHOOKSTRUCT){ vk, scan, flags, 0, extra };
    pthread_mutex_unlock(&lock);
}

/* 在装钩子的线程上：每个排队的按键调用一次钩子（nCode 0），不返回任何消息 */
int PeekMessage(void *msg, void *hwnd, unsigned min, unsigned max, unsigned remove)
{
    (void)hwnd; (void)min; (void)max; (void)remove;
    memset(msg, 0, 48);
    while (hook && pthread_equal(hook_thread, pthread_self()))
    {
        KBDLLHOOKSTRUCT k;
        pthread_mutex_lock(&lock);
        if (queued == 0) { pthread_mutex_unlock(&lock); break; }
        k = queue[0];
        memmove(queue, queue + 1, --queued * sizeof k);
        pthread_mutex_unlock(&lock);
        hook(0, (k.flags & 2) ? 0x101 : 0x100, (intptr_t)&k); /* WM_KEYUP / WM_KEYDOWN */
    }
    return 0;
}

int TranslateMessage(void *msg) { (void)msg; return 0; }
intptr_t DispatchMessage(void *msg) { (void)msg; return 0; }

/* 没有可冻结的输入设备，直接成功 */
int BlockInput(int block) { (void)block; return 1; }

/* ---- wintrust：不信任任何证书 ---- */

typedef struct { uint32_t cbStruct; const uint16_t *path; void *hFile, *known; } WINTRUST_FILE_INFO;
typedef struct {
    uint32_t cbStruct; void *policy, *sip; uint32_t ui, revocation, union_choice;
    WINTRUST_FILE_INFO *file; uint32_t state_action; void *state; void *url; uint32_t prov, context; void *settings;
} WINTRUST_DATA;

#define TRUST_E_NOSIGNATURE 0x800B0100u
#define CERT_E_UNTRUSTEDROOT 0x800B0109u

/* PE 头中证书表（数据目录 4）非空即有 Authenticode 签名 */
static int has_cert_table(const char *path)
{
    unsigned char h[4096];
    FILE *f = fopen(path, "rb");
    size_t n;
    uint32_t pe, dir;
    if (!f) return 0;
    n = fread(h, 1, sizeof h, f);
    fclose(f);
    if (n < 0x40 || h[0] != 'M' || h[1] != 'Z') return 0;
    pe = h[0x3C] | h[0x3D] << 8 | h[0x3E] << 16 | (uint32_t)h[0x3F] << 24;
    if (pe > n - 24 || memcmp(h + pe, "PE\0\0", 4) != 0) return 0;
    /* 可选头紧随 24 字节的签名与 COFF 头；PE32 数据目录在 +96，PE32+ 在 +112 */
    dir = pe + 24 + ((h[pe + 24] | h[pe + 25] << 8) == 0x20b ? 112 : 96) + 4 * 8;
    if (dir + 8 > n) return 0;
    return (h[dir + 4] | h[dir + 5] << 8 | h[dir + 6] << 16 | (uint32_t)h[dir + 7] << 24) != 0;
}

uint32_t WinVerifyTrust(void *hwnd, void *action, WINTRUST_DATA *data)
{
    char path[4096];
    size_t o = 0;
    const uint16_t *w;
    (void)hwnd; (void)action;
    if (data->state_action == 2) return 0; /* WTD_STATEACTION_CLOSE */
    /* UTF-16 路径转 UTF-8（基本多文种平面） */
    for (w = data->file->path; *w && o + 4 < sizeof path; w++)
    {
        if (*w < 0x80) path[o++] = (char)*w;
        else if (*w < 0x800) { path[o++] = (char)(0xC0 | *w >> 6); path[o++] = (char)(0x80 | (*w & 0x3F)); }
        else { path[o++] = (char)(0xE0 | *w >> 12); path[o++] = (char)(0x80 | (*w >> 6 & 0x3F)); path[o++] = (char)(0x80 | (*w & 0x3F)); }
    }
    path[o] = 0;
    return has_cert_table(path) ? CERT_E_UNTRUSTEDROOT : TRUST_E_NOSIGNATURE;
}
