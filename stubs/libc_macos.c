/*
 * Stand-in for macOS's libc, built as libc.so beside the terminal host on Linux only, where .NET
 * finds it before the system's. The host reads getpwnam's result in macOS's struct passwd layout,
 * which Linux's libc doesn't share, so getpwnam here answers in that layout, filled from the real
 * lookup. Every other call that the host makes to "libc" reaches the real libc, on which this
 * library depends.
 */
#define getpwnam linux_getpwnam
#include <pwd.h>
#undef getpwnam

struct macos_passwd
{
    char *pw_name;
    char *pw_passwd;
    unsigned int pw_uid;
    unsigned int pw_gid;
    long pw_change;
    char *pw_class;
    char *pw_gecos;
    char *pw_dir;
    char *pw_shell;
    long pw_expire;
    int pw_fields;
};

struct macos_passwd *getpwnam(const char *name)
{
    static struct passwd entry;
    static char strings[16384];
    static struct macos_passwd result;
    struct passwd *found = 0;

    if (getpwnam_r(name, &entry, strings, sizeof strings, &found) != 0 || found == 0)
        return 0;
    result.pw_name = found->pw_name;
    result.pw_passwd = found->pw_passwd;
    result.pw_uid = found->pw_uid;
    result.pw_gid = found->pw_gid;
    result.pw_class = "";
    result.pw_gecos = found->pw_gecos;
    result.pw_dir = found->pw_dir;
    result.pw_shell = found->pw_shell;
    return &result;
}
