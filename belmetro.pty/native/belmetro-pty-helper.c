/*
 * belmetro-pty-helper: the native half of UnixPty (belmetro.pty/src/UnixPty.cs).
 *
 * UnixPty keeps the pty master and starts this helper, which makes the slave the controlling
 * terminal of a new session and then becomes the shell, so its pid and exit code are the
 * shell's:
 *
 *   belmetro-pty-helper SLAVE COLS ROWS DIRECTORY PROGRAM ARGV0 [ARGS...]
 *
 * It also sets a new window size on a running terminal; the kernel then sends SIGWINCH to the
 * terminal's foreground process group:
 *
 *   belmetro-pty-helper --resize SLAVE COLS ROWS
 *
 * The limits of PtyStartInfo come as BELMETRO_PTY_MAX_PROCESSES (RLIMIT_NPROC) and
 * BELMETRO_PTY_MAX_MEMORY (RLIMIT_AS, bytes); both are removed before the exec.
 *
 * Exit codes before the exec: 2 for bad arguments, 1 when the terminal, the directory or a
 * limit cannot be set, 127 when the program is not found and 126 when it cannot be run.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/resource.h>
#include <termios.h>
#include <unistd.h>

static const char *self = "belmetro-pty-helper";

static int fail(const char *what, const char *name)
{
    fprintf(stderr, "%s: %s %s: %s\n", self, what, name, strerror(errno));
    return 1;
}

/* A positive decimal number that fits the window's unsigned short. */
static int size_arg(const char *text, unsigned short *out)
{
    char *end;
    long value = strtol(text, &end, 10);
    if (*text == '\0' || *end != '\0' || value <= 0 || value > 65535) return 0;
    *out = (unsigned short)value;
    return 1;
}

static int window(int fd, const char *cols, const char *rows)
{
    struct winsize size;
    memset(&size, 0, sizeof size);
    if (!size_arg(cols, &size.ws_col) || !size_arg(rows, &size.ws_row)) {
        fprintf(stderr, "%s: bad window size %s x %s\n", self, cols, rows);
        return 2;
    }
    return ioctl(fd, TIOCSWINSZ, &size) == 0 ? 0 : -1;
}

/* Lowers one limit to the value in the variable, never above the hard limit already in force. */
static int limit(const char *variable, int resource)
{
    const char *text = getenv(variable);
    if (text == NULL) return 0;
    char *end;
    errno = 0;
    unsigned long long value = strtoull(text, &end, 10);
    if (*text == '\0' || *end != '\0' || errno != 0 || value == 0) {
        fprintf(stderr, "%s: bad %s: %s\n", self, variable, text);
        return 1;
    }
    struct rlimit current;
    if (getrlimit(resource, &current) != 0) return fail("getrlimit", variable);
    if (current.rlim_max == RLIM_INFINITY || (rlim_t)value < current.rlim_max) current.rlim_max = (rlim_t)value;
    current.rlim_cur = current.rlim_max;
    if (setrlimit(resource, &current) != 0) return fail("setrlimit", variable);
    unsetenv(variable);
    return 0;
}

static int resize(int argc, char **argv)
{
    if (argc != 5) {
        fprintf(stderr, "usage: %s --resize SLAVE COLS ROWS\n", self);
        return 2;
    }
    int fd = open(argv[2], O_RDWR | O_NOCTTY);
    if (fd < 0) return fail("open", argv[2]);
    int result = window(fd, argv[3], argv[4]);
    if (result < 0) result = fail("TIOCSWINSZ", argv[2]);
    close(fd);
    return result;
}

int main(int argc, char **argv)
{
    if (argc > 1 && strcmp(argv[1], "--resize") == 0) return resize(argc, argv);
    if (argc < 7) {
        fprintf(stderr, "usage: %s SLAVE COLS ROWS DIRECTORY PROGRAM ARGV0 [ARGS...]\n", self);
        return 2;
    }

    /* The runtime that started us may have ignored or blocked signals; the shell gets defaults. */
    sigset_t none;
    sigemptyset(&none);
    sigprocmask(SIG_SETMASK, &none, NULL);
    for (int signal_number = 1; signal_number < NSIG; signal_number++) signal(signal_number, SIG_DFL);

    /* A new session with no terminal; opening the slave then makes it the controlling one. */
    if (setsid() < 0) return fail("setsid", argv[1]);
    int fd = open(argv[1], O_RDWR);
    if (fd < 0) return fail("open", argv[1]);
    if (ioctl(fd, TIOCSCTTY, 0) != 0) return fail("TIOCSCTTY", argv[1]);
    int sized = window(fd, argv[2], argv[3]);
    if (sized != 0) return sized < 0 ? fail("TIOCSWINSZ", argv[1]) : sized;

    if (dup2(fd, 0) < 0 || dup2(fd, 1) < 0 || dup2(fd, 2) < 0) return fail("dup2", argv[1]);
    /* Only the terminal is passed on: descriptors the host opened without close-on-exec (such as
       another pty's master) must not end up in the shell. */
#if defined(__GLIBC__) && (__GLIBC__ > 2 || (__GLIBC__ == 2 && __GLIBC_MINOR__ >= 34))
    closefrom(3);
#else
    for (int open_fd = getdtablesize() - 1; open_fd > 2; open_fd--) close(open_fd);
#endif

    /* From here on stderr is the terminal, so these messages reach the user's screen. */
    if (chdir(argv[4]) != 0) return fail("chdir", argv[4]);
    if (limit("BELMETRO_PTY_MAX_PROCESSES", RLIMIT_NPROC) != 0) return 1;
    if (limit("BELMETRO_PTY_MAX_MEMORY", RLIMIT_AS) != 0) return 1;

    /* argv[6] becomes argument zero (a login shell's "-bash"), followed by the arguments. */
    execvp(argv[5], argv + 6);
    int code = errno == ENOENT ? 127 : 126;
    fail("exec", argv[5]);
    return code;
}
