/* Stand-in for Shell32.dll's SHEmptyRecycleBin: empties the freedesktop trash of the sandbox,
   $XDG_DATA_HOME/Trash (else $HOME/.local/share/Trash). Build: gcc -shared -fPIC -o libShell32.so shell32.c */
#define _XOPEN_SOURCE 700
#include <errno.h>
#include <ftw.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

#define E_FAIL ((int)0x80004005)

static int failed;

static int remove_entry(const char *path, const struct stat *st, int type, struct FTW *ftw)
{
    (void)st;
    if (ftw->level == 0) return 0;              /* keep files/ and info/ themselves */
    if ((type == FTW_DP ? rmdir(path) : unlink(path)) != 0 && errno != ENOENT) failed = 1;
    return 0;
}

static void empty_dir(const char *trash, const char *sub)
{
    char path[PATH_MAX];
    if (snprintf(path, sizeof path, "%s/%s", trash, sub) >= (int)sizeof path) { failed = 1; return; }
    if (nftw(path, remove_entry, 16, FTW_DEPTH | FTW_PHYS) != 0 && errno != ENOENT) failed = 1;
}

int SHEmptyRecycleBin(void *hwnd, const void *rootPath, int flags)
{
    char trash[PATH_MAX];
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    int n;
    (void)hwnd; (void)rootPath; (void)flags;
    if (data && *data) n = snprintf(trash, sizeof trash, "%s/Trash", data);
    else if (home && *home) n = snprintf(trash, sizeof trash, "%s/.local/share/Trash", home);
    else return E_FAIL;
    if (n >= (int)sizeof trash) return E_FAIL;

    failed = 0;
    empty_dir(trash, "files");
    empty_dir(trash, "info");
    return failed ? E_FAIL : 0;
}
