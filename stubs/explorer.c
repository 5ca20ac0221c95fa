/*
 * Stand-in for Windows Explorer (explorer.exe), the Registry Editor (regedit.exe) and a browser
 * (chrome.exe) on X. Built three times (APP="explorer" / "regedit" / "chrome"). explorer opens
 * one window for the folder it is given ("C:\x", a plain path, or /select,"file" for the file's
 * parent folder): WM_CLASS class CabinetWClass, title the folder's full path; without a folder
 * the window is 此电脑 (no folder). regedit opens a window of class RegEdit_RegEdit titled
 * "Registry Editor". chrome opens a window for the URL it is given, titled "<host> - Chrome", and
 * keeps that URL (its address box, which the UI Automation stand-in reads) in the window property
 * _BROWSER_URL. The process runs under the name without ".exe" and stays until its window is
 * closed (WM_DELETE_WINDOW, WM_CLOSE posted the WinForms way) or it is killed.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <sys/prctl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#ifndef APP
#define APP "explorer"
#endif

/* Explorer's command line → the folder it shows ("" = 此电脑) */
static void folder_of(int argc, char **argv, char *out, size_t n)
{
    char s[4096] = "", t[4096] = "";
    int sel = 0;
    for (int i = 1; i < argc; i++) {           /* 未加引号的带空格路径被拆成了几段：拼回去 */
        if (i > 1) strncat(s, " ", sizeof s - strlen(s) - 1);
        strncat(s, argv[i], sizeof s - strlen(s) - 1);
    }
    char *p = s;
    if (strncasecmp(p, "/select,", 8) == 0) { sel = 1; p += 8; }
    size_t k = 0;
    for (; *p && k < sizeof t - 1; p++) if (*p != '"') t[k++] = *p;
    t[k] = 0;
    while (k > 0 && t[k - 1] == ' ') t[--k] = 0;
    out[0] = 0;
    if (k == 0) return;
    int win = (k >= 2 && t[1] == ':');
    if (!win && t[0] != '/') {                 /* 相对路径 → 以当前目录补全 */
        char cwd[2048];
        if (!getcwd(cwd, sizeof cwd)) cwd[0] = 0;
        snprintf(out, n, "%s/%s", cwd, t);
    } else snprintf(out, n, "%s", t);
    size_t root = win ? 3 : 1;                 /* "C:\" 或 "/" 保留 */
    k = strlen(out);
    while (k > root && (out[k - 1] == '/' || out[k - 1] == '\\')) out[--k] = 0;
    if (sel) {                                 /* /select, → 上级文件夹 */
        while (k > root && out[k - 1] != '/' && out[k - 1] != '\\') out[--k] = 0;
        while (k > root && (out[k - 1] == '/' || out[k - 1] == '\\')) out[--k] = 0;
    }
}

int main(int argc, char **argv)
{
    int isExplorer = strcmp(APP, "explorer") == 0, isChrome = strcmp(APP, "chrome") == 0;
    const char *url = isChrome && argc > 1 ? argv[1] : "";
    char title[4096];
    prctl(PR_SET_NAME, APP, 0, 0, 0);
    if (isExplorer) {
        folder_of(argc, argv, title, sizeof title);
        if (!title[0]) strcpy(title, "此电脑");
    } else if (isChrome) {                     /* 标题：网址的主机名 - Chrome */
        const char *h = strstr(url, "://");
        h = h ? h + 3 : url;
        snprintf(title, sizeof title, "%.*s - Chrome", (int)strcspn(h, "/:?#"), h);
    } else strcpy(title, "Registry Editor");

    Display *d = XOpenDisplay(NULL);
    if (!d) { fprintf(stderr, "%s: cannot open display\n", APP); return 1; }
    int scr = DefaultScreen(d);
    Window w = XCreateSimpleWindow(d, RootWindow(d, scr), 80, 60, 640, 480, 1,
                                   BlackPixel(d, scr), WhitePixel(d, scr));
    XClassHint ch = { (char *)APP, (char *)(isExplorer ? "CabinetWClass" : isChrome ? "Chrome_WidgetWin_1" : "RegEdit_RegEdit") };
    XSetClassHint(d, w, &ch);
    /* 标题：_NET_WM_NAME 为 UTF-8，WM_NAME 写同样的字节（与 Mono 的窗口一致） */
    XStoreName(d, w, title);
    XChangeProperty(d, w, XInternAtom(d, "_NET_WM_NAME", False), XInternAtom(d, "UTF8_STRING", False),
                    8, PropModeReplace, (unsigned char *)title, strlen(title));
    if (isChrome)                              /* 地址栏 */
        XChangeProperty(d, w, XInternAtom(d, "_BROWSER_URL", False), XInternAtom(d, "UTF8_STRING", False),
                        8, PropModeReplace, (unsigned char *)url, strlen(url));
    long pid = getpid();
    XChangeProperty(d, w, XInternAtom(d, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace,
                    (unsigned char *)&pid, 1);
    Atom del = XInternAtom(d, "WM_DELETE_WINDOW", False);
    Atom post = XInternAtom(d, "_SWF_PostMessageAtom", False);
    XSetWMProtocols(d, w, &del, 1);
    XSelectInput(d, w, ExposureMask | StructureNotifyMask);
    XMapWindow(d, w);

    for (;;) {
        XEvent e;
        XNextEvent(d, &e);
        if (e.type == Expose && e.xexpose.count == 0) {
            XDrawString(d, w, DefaultGC(d, scr), 12, 24, title, strlen(title));
            XDrawString(d, w, DefaultGC(d, scr), 12, 44, url, strlen(url));
        }
        else if (e.type == DestroyNotify && e.xdestroywindow.window == w) break;
        else if (e.type == ClientMessage) {
            if (e.xclient.message_type == XInternAtom(d, "WM_PROTOCOLS", False) && (Atom)e.xclient.data.l[0] == del) break;
            if (e.xclient.message_type == post && e.xclient.data.l[1] == 0x0010) break;   /* WM_CLOSE */
        }
    }
    XCloseDisplay(d);
    return 0;
}
