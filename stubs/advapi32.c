/*
 * Stand-in for advapi32.dll on Linux, built as libadvapi32.so and found through LD_LIBRARY_PATH:
 * the token calls behind Native.CurrentIntegrity, answered from the real process.
 * - OpenProcessToken: a token of the calling process (GetCurrentProcess()'s pseudo handle, -1).
 * - GetTokenInformation(TokenIntegrityLevel = 25): a TOKEN_MANDATORY_LABEL whose SID
 *   (S-1-16-RID) carries the integrity RID of the effective uid: 0x3000 (high) for root,
 *   0x2000 (medium) for any other user. Too small a buffer fails and gives the needed length.
 */
#include <stdint.h>
#include <unistd.h>

typedef int BOOL;
typedef struct { void *sid; uint32_t attributes; } TOKEN_MANDATORY_LABEL;
typedef struct { uint8_t revision, count, authority[6]; uint32_t rid; } SID1;

static char self_token;                         /* the one token handle handed out */

BOOL OpenProcessToken(intptr_t process, uint32_t access, intptr_t *token) {
    (void)access;
    if (!token || process != -1) return 0;
    *token = (intptr_t)&self_token;
    return 1;
}

BOOL GetTokenInformation(intptr_t token, int cls, void *buf, int len, int *ret) {
    int need = sizeof(TOKEN_MANDATORY_LABEL) + sizeof(SID1);
    if (token != (intptr_t)&self_token || cls != 25) return 0;
    if (ret) *ret = need;
    if (!buf || len < need) return 0;                       /* ERROR_INSUFFICIENT_BUFFER */
    TOKEN_MANDATORY_LABEL *label = buf;
    SID1 *sid = (SID1 *)(label + 1);
    *sid = (SID1){ 1, 1, { 0, 0, 0, 0, 0, 16 }, geteuid() == 0 ? 0x3000 : 0x2000 };
    label->sid = sid;
    label->attributes = 0x20;                               /* SE_GROUP_INTEGRITY */
    return 1;
}
