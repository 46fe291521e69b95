/*
 * prxptyhelper SLAVE ROWS COLS UID GID COMMAND [ARGUMENTS...]
 *
 * Started by ProcessFactory.StartAsUser. Runs COMMAND in a new session whose controlling
 * terminal, standard input, output and error are the pseudo-terminal slave SLAVE, at ROWS x COLS,
 * as UID and GID with HOME, USER, LOGNAME and SHELL from that user's account. COMMAND is searched
 * for on PATH; when it can't be started, the reason goes to the terminal and the exit status is
 * 127.
 */
#include <errno.h>
#include <fcntl.h>
#include <grp.h>
#include <pwd.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

int main(int argc, char *argv[])
{
    if (argc < 7)
    {
        fprintf(stderr, "usage: prxptyhelper SLAVE ROWS COLS UID GID COMMAND [ARGUMENTS...]\n");
        return 127;
    }
    uid_t uid = (uid_t)strtoul(argv[4], NULL, 10);
    gid_t gid = (gid_t)strtoul(argv[5], NULL, 10);
    struct winsize size = { 0 };
    size.ws_row = (unsigned short)atoi(argv[2]);
    size.ws_col = (unsigned short)atoi(argv[3]);

    setsid();
    int fd = open(argv[1], O_RDWR);
    if (fd < 0)
    {
        fprintf(stderr, "prxptyhelper: %s: %s\n", argv[1], strerror(errno));
        return 127;
    }
    ioctl(fd, TIOCSCTTY, 0);
    ioctl(fd, TIOCSWINSZ, &size);
    dup2(fd, STDIN_FILENO);
    dup2(fd, STDOUT_FILENO);
    dup2(fd, STDERR_FILENO);
    if (fd > STDERR_FILENO)
        close(fd);

    struct passwd *pw = getpwuid(uid);
    if (pw != NULL)
    {
        /* Only a privileged helper can set the user's groups; the others keep their own. */
        initgroups(pw->pw_name, gid);
        setenv("HOME", pw->pw_dir, 1);
        setenv("USER", pw->pw_name, 1);
        setenv("LOGNAME", pw->pw_name, 1);
        setenv("SHELL", pw->pw_shell, 1);
    }
    if (setgid(gid) != 0 || setuid(uid) != 0)
    {
        fprintf(stderr, "prxptyhelper: cannot become %u:%u: %s\n", (unsigned)uid, (unsigned)gid, strerror(errno));
        return 127;
    }

    execvp(argv[6], &argv[6]);
    fprintf(stderr, "prxptyhelper: %s: %s\n", argv[6], strerror(errno));
    return 127;
}
