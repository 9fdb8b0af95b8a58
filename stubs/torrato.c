/* 替身：TorraTo / WYapp教育版 主程序（原生程序，常驻运行直到被结束，如真实的图形程序）。
 * 程序字节中带有与真实内嵌清单相同的 requestedExecutionLevel，供清单级别检测读取。 */
#include <stdio.h>
#include <unistd.h>

static const char manifest[] =
    "<requestedExecutionLevel level=\"requireAdministrator\" uiAccess=\"false\"/>";

int main(int argc, char **argv)
{
    (void)argv;
    if (argc > 1) { puts(manifest); return 0; }
    for (;;) pause();
}
