/*
 * Stand-in for kernel32.dll on Linux, built as libkernel32.so and loaded with LD_PRELOAD (Mono
 * sends kernel32 to the runtime itself, so only symbols already in the process are found): the
 * calls TrayDock imports from kernel32 that mean something here.
 * - AttachConsole: the console (stdout) is inherited already; succeeds while stdout is open.
 * - GetVolumeInformationA (Mono binds the CharSet.Auto import to the A form): the volume the
 *   path is on: serial from statvfs f_fsid (st_dev when that is 0), file system type from the
 *   mount table, name length limit and read-only flag. A Windows path "C:\x" maps to "/x".
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <mntent.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>

typedef int BOOL;

BOOL AttachConsole(int pid) {
    (void)pid;
    return fcntl(1, F_GETFD) != -1;
}

BOOL GetVolumeInformationA(const char *root, char *label, int labelLen, uint32_t *serial,
                           uint32_t *maxLen, uint32_t *flags, char *fs, int fsLen) {
    char path[4096]; struct statvfs sv; struct stat st, ms; struct mntent *m; FILE *f;
    char type[64] = "";
    if (!root || !*root) root = ".";
    if (((root[0] | 32) >= 'a' && (root[0] | 32) <= 'z') && root[1] == ':') root += 2;   /* drive letter */
    snprintf(path, sizeof path, "%s", root);
    for (char *p = path; *p; p++) if (*p == '\\') *p = '/';
    if (!*path) strcpy(path, "/");
    if (statvfs(path, &sv) != 0 || stat(path, &st) != 0) return 0;
    uint64_t id = (uint64_t)sv.f_fsid;
    uint32_t s = (uint32_t)(id ^ (id >> 32));
    if (!s) s = (uint32_t)(st.st_dev ^ ((uint64_t)st.st_dev >> 32));
    if ((f = setmntent("/proc/self/mounts", "r"))) {          /* the last mount of this device */
        while ((m = getmntent(f)))
            if (stat(m->mnt_dir, &ms) == 0 && ms.st_dev == st.st_dev) snprintf(type, sizeof type, "%s", m->mnt_type);
        endmntent(f);
    }
    if (serial) *serial = s;
    if (maxLen) *maxLen = (uint32_t)sv.f_namemax;
    /* FILE_CASE_SENSITIVE_SEARCH | FILE_CASE_PRESERVED_NAMES, FILE_READ_ONLY_VOLUME */
    if (flags) *flags = 3 | ((sv.f_flag & ST_RDONLY) ? 0x80000 : 0);
    if (label && labelLen > 0) label[0] = 0;
    if (fs && fsLen > 0) snprintf(fs, fsLen, "%s", type);
    return 1;
}
