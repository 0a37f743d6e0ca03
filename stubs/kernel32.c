/*
 * kernel32.c - a Linux stand-in for the Windows library kernel32.dll, used only
 * by the tests. Built as libkernel32.dll.so beside the test assembly, where .NET
 * finds it for [DllImport("kernel32.dll")]. It provides just the entries the file
 * engine (Core/Install/NativeFs.cs) and the account store (LocalFree) declare, and
 * does the real work with POSIX calls:
 *   - a HANDLE is a file descriptor (INVALID_HANDLE_VALUE = -1), closed by the
 *     SafeFileHandle itself;
 *   - file identity comes from statx/fstat: device as volume serial, inode as file
 *     index, link count, size, times as FILETIME ticks, attributes from the mode;
 *   - hard links use link(2); delete by handle unlinks the handle's name;
 *   - the volume root is the topmost ancestor on the same device.
 * Failures set errno to the Windows error code, which is what
 * Marshal.GetLastWin32Error reads for SetLastError=true on Linux.
 * Strings are UTF-16 (CharSet.Unicode), as on Windows.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <sys/vfs.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;

#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NOT_SAME_DEVICE 17
#define ERROR_WRITE_PROTECT 19
#define ERROR_SHARING_VIOLATION 32
#define ERROR_NOT_SUPPORTED 50
#define ERROR_FILE_EXISTS 80
#define ERROR_INVALID_PARAMETER 87
#define ERROR_DISK_FULL 112
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_ALREADY_EXISTS 183
#define ERROR_FILENAME_EXCED_RANGE 206
#define ERROR_TOO_MANY_LINKS 1142
#define ERROR_CANT_RESOLVE_FILENAME 1921

#define FILE_ATTRIBUTE_READONLY 0x1
#define FILE_ATTRIBUTE_HIDDEN 0x2
#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_NORMAL 0x80
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define GENERIC_ALL 0x10000000u
#define FILE_READ_DATA 0x1u
#define FILE_WRITE_DATA 0x2u
#define FILE_APPEND_DATA 0x4u
#define OPEN_EXISTING 3
#define FILE_FLAG_BACKUP_SEMANTICS 0x02000000u
#define FILE_FLAG_OPEN_REPARSE_POINT 0x00200000u

#define FileBasicInfo 0
#define FileDispositionInfoEx 21
#define FILE_DISPOSITION_FLAG_DELETE 0x1u
#define FILE_DISPOSITION_FLAG_IGNORE_READONLY_ATTRIBUTE 0x10u

#define FILE_CASE_SENSITIVE_SEARCH 0x1u
#define FILE_CASE_PRESERVED_NAMES 0x2u
#define FILE_UNICODE_ON_DISK 0x4u
#define FILE_SUPPORTS_HARD_LINKS 0x00400000u

/* Seconds between 1601-01-01 and 1970-01-01. */
#define EPOCH_DIFF 11644473600LL

typedef struct { DWORD dwLowDateTime, dwHighDateTime; } FILETIME;

typedef struct {
    DWORD dwFileAttributes;
    FILETIME ftCreationTime, ftLastAccessTime, ftLastWriteTime;
    DWORD dwVolumeSerialNumber;
    DWORD nFileSizeHigh, nFileSizeLow;
    DWORD nNumberOfLinks;
    DWORD nFileIndexHigh, nFileIndexLow;
} BY_HANDLE_FILE_INFORMATION;

typedef struct {
    int64_t CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
    DWORD FileAttributes;
} FILE_BASIC_INFO;

typedef struct { DWORD Flags; } FILE_DISPOSITION_INFO_EX;

static BOOL fail(int win32) { errno = win32; return 0; }

/* errno of a failed POSIX call -> Windows error code. */
static int win32_of(int e)
{
    switch (e) {
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EISDIR: return ERROR_ACCESS_DENIED;
    case EBADF: return ERROR_INVALID_HANDLE;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    case EXDEV: return ERROR_NOT_SAME_DEVICE;
    case EROFS: return ERROR_WRITE_PROTECT;
    case EBUSY: case ETXTBSY: return ERROR_SHARING_VIOLATION;
    case ENOTSUP: case ENOSYS: return ERROR_NOT_SUPPORTED;
    case EEXIST: return ERROR_FILE_EXISTS;
    case ENOSPC: case EDQUOT: return ERROR_DISK_FULL;
    case ENAMETOOLONG: return ERROR_FILENAME_EXCED_RANGE;
    case EMLINK: return ERROR_TOO_MANY_LINKS;
    case ELOOP: return ERROR_CANT_RESOLVE_FILENAME;
    default: return ERROR_INVALID_PARAMETER;
    }
}

/* A path that does not exist: "file not found" when its folder exists, else "path not found". */
static int missing_code(const char *path)
{
    char dir[PATH_MAX];
    struct stat st;
    const char *slash = strrchr(path, '/');
    if (!slash) return ERROR_FILE_NOT_FOUND;
    size_t n = slash == path ? 1 : (size_t)(slash - path);
    if (n >= sizeof dir) return ERROR_PATH_NOT_FOUND;
    memcpy(dir, path, n);
    dir[n] = 0;
    return stat(dir, &st) == 0 && S_ISDIR(st.st_mode) ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND;
}

/* UTF-16 (NUL-terminated) -> UTF-8 into out[cap]; 0 on success. Lone surrogates become U+FFFD. */
static int to_utf8(const WCHAR *w, char *out, size_t cap)
{
    size_t o = 0;
    if (!w) return -1;
    for (; *w; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c <= 0xDBFF && w[1] >= 0xDC00 && w[1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        else if (c >= 0xD800 && c <= 0xDFFF)
            c = 0xFFFD;
        if (o + 5 > cap) return -1;
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[o++] = (char)(0xF0 | c >> 18); out[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = 0;
    return 0;
}

/* UTF-8 -> UTF-16 into out[cap] WCHARs with the NUL; returns chars written (no NUL) or -1 if it does not fit. */
static int to_utf16(const char *s, WCHAR *out, int cap)
{
    int o = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (c >= 0x80 && c < 0xC0) { c = 0xFFFD; p++; }
        else {
            if (extra) c &= 0x3F >> extra;
            p++;
            for (int i = 0; i < extra; i++) {
                if ((*p & 0xC0) != 0x80) { c = 0xFFFD; break; }
                c = c << 6 | (*p++ & 0x3F);
            }
        }
        if (c >= 0x10000) {
            if (o + 2 >= cap) return -1;
            c -= 0x10000;
            out[o++] = (WCHAR)(0xD800 + (c >> 10));
            out[o++] = (WCHAR)(0xDC00 + (c & 0x3FF));
        } else {
            if (o + 1 >= cap) return -1;
            out[o++] = (WCHAR)c;
        }
    }
    if (o >= cap) return -1;
    out[o] = 0;
    return o;
}

/* A path argument: UTF-8, made absolute against the working directory. */
static int arg_path(const WCHAR *w, char *out)
{
    char rel[PATH_MAX];
    if (!w || !*w || to_utf8(w, rel, sizeof rel)) return ERROR_INVALID_PARAMETER;
    if (rel[0] == '/') { strcpy(out, rel); return 0; }
    if (!getcwd(out, PATH_MAX) || strlen(out) + strlen(rel) + 2 > PATH_MAX) return ERROR_FILENAME_EXCED_RANGE;
    strcat(out, "/");
    strcat(out, rel);
    return 0;
}

static int handle_fd(HANDLE h, int *fd)
{
    intptr_t v = (intptr_t)h;
    if (v < 0 || v > INT_MAX) return 0;
    *fd = (int)v;
    return 1;
}

static int64_t filetime(struct statx_timestamp t)
{
    return ((int64_t)t.tv_sec + EPOCH_DIFF) * 10000000LL + t.tv_nsec / 100;
}

static int fd_statx(int fd, struct statx *sx)
{
    return statx(fd, "", AT_EMPTY_PATH | AT_SYMLINK_NOFOLLOW, STATX_BASIC_STATS | STATX_BTIME, sx);
}

/* The path the descriptor was opened by (kept by the kernel, follows renames). */
static int fd_path(int fd, char *out)
{
    char link[64];
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    ssize_t n = readlink(link, out, PATH_MAX - 1);
    if (n < 0) return -1;
    out[n] = 0;
    return 0;
}

static DWORD attributes(int fd, const struct statx *sx)
{
    DWORD a = 0;
    char path[PATH_MAX];
    if (S_ISDIR(sx->stx_mode)) a |= FILE_ATTRIBUTE_DIRECTORY;
    if (S_ISLNK(sx->stx_mode)) a |= FILE_ATTRIBUTE_REPARSE_POINT;
    if ((sx->stx_mode & 0222) == 0) a |= FILE_ATTRIBUTE_READONLY;
    if (fd_path(fd, path) == 0) {
        const char *name = strrchr(path, '/');
        if (name && name[1] == '.' && strcmp(name, "/.") && strcmp(name, "/..")) a |= FILE_ATTRIBUTE_HIDDEN;
    }
    return a ? a : FILE_ATTRIBUTE_NORMAL;
}

/* The earlier of write and change time stands in for a creation time the file system does not keep. */
static int64_t creation_time(const struct statx *sx)
{
    if (sx->stx_mask & STATX_BTIME) return filetime(sx->stx_btime);
    int64_t m = filetime(sx->stx_mtime), c = filetime(sx->stx_ctime);
    return m < c ? m : c;
}

static DWORD volume_serial(uint64_t dev) { return (DWORD)(dev ^ (dev >> 32)); }

HANDLE CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *security, DWORD disposition,
                   DWORD flags, HANDLE templ)
{
    char path[PATH_MAX];
    struct stat st;
    int e, oflags = O_CLOEXEC;
    (void)share; (void)security; (void)templ;
    if ((e = arg_path(name, path))) { errno = e; return (HANDLE)(intptr_t)-1; }
    if (disposition != OPEN_EXISTING) { errno = ERROR_NOT_SUPPORTED; return (HANDLE)(intptr_t)-1; }
    int rd = (access & (GENERIC_READ | GENERIC_ALL | FILE_READ_DATA)) != 0;
    int wr = (access & (GENERIC_WRITE | GENERIC_ALL | FILE_WRITE_DATA | FILE_APPEND_DATA)) != 0;
    /* Attribute or delete access alone needs no data access: an O_PATH descriptor, like Windows,
       opens even a file the caller may not read. */
    oflags |= wr ? (rd ? O_RDWR : O_WRONLY) : rd ? O_RDONLY : O_PATH;
    if (flags & FILE_FLAG_OPEN_REPARSE_POINT) oflags |= O_NOFOLLOW;
    int fd = open(path, oflags);
    if (fd < 0) {
        e = errno;
        errno = e == ENOENT ? missing_code(path) : win32_of(e);
        return (HANDLE)(intptr_t)-1;
    }
    /* Windows opens a directory only with backup semantics. */
    if (!(flags & FILE_FLAG_BACKUP_SEMANTICS) && fstat(fd, &st) == 0 && S_ISDIR(st.st_mode)) {
        close(fd);
        errno = ERROR_ACCESS_DENIED;
        return (HANDLE)(intptr_t)-1;
    }
    return (HANDLE)(intptr_t)fd;
}

BOOL GetFileInformationByHandle(HANDLE h, BY_HANDLE_FILE_INFORMATION *info)
{
    int fd;
    struct statx sx;
    if (!info) return fail(ERROR_INVALID_PARAMETER);
    if (!handle_fd(h, &fd)) return fail(ERROR_INVALID_HANDLE);
    if (fd_statx(fd, &sx)) return fail(win32_of(errno));
    int64_t c = creation_time(&sx), a = filetime(sx.stx_atime), w = filetime(sx.stx_mtime);
    info->dwFileAttributes = attributes(fd, &sx);
    info->ftCreationTime = (FILETIME){ (DWORD)c, (DWORD)(c >> 32) };
    info->ftLastAccessTime = (FILETIME){ (DWORD)a, (DWORD)(a >> 32) };
    info->ftLastWriteTime = (FILETIME){ (DWORD)w, (DWORD)(w >> 32) };
    info->dwVolumeSerialNumber = volume_serial(makedev(sx.stx_dev_major, sx.stx_dev_minor));
    info->nFileSizeHigh = (DWORD)(sx.stx_size >> 32);
    info->nFileSizeLow = (DWORD)sx.stx_size;
    info->nNumberOfLinks = sx.stx_nlink;
    info->nFileIndexHigh = (DWORD)(sx.stx_ino >> 32);
    info->nFileIndexLow = (DWORD)sx.stx_ino;
    return 1;
}

BOOL GetFileInformationByHandleEx(HANDLE h, int cls, void *out, DWORD size)
{
    int fd;
    struct statx sx;
    if (!handle_fd(h, &fd)) return fail(ERROR_INVALID_HANDLE);
    if (cls != FileBasicInfo) return fail(ERROR_INVALID_PARAMETER);
    if (!out || size < sizeof(FILE_BASIC_INFO)) return fail(ERROR_INSUFFICIENT_BUFFER);
    if (fd_statx(fd, &sx)) return fail(win32_of(errno));
    FILE_BASIC_INFO *bi = out;
    bi->CreationTime = creation_time(&sx);
    bi->LastAccessTime = filetime(sx.stx_atime);
    bi->LastWriteTime = filetime(sx.stx_mtime);
    bi->ChangeTime = filetime(sx.stx_ctime);
    bi->FileAttributes = attributes(fd, &sx);
    return 1;
}

/* Delete by handle. Windows removes the name when the handle closes; the descriptor is closed by
   the caller's SafeFileHandle without passing through here, so the name is removed at once. */
BOOL SetFileInformationByHandle(HANDLE h, int cls, void *in, DWORD size)
{
    int fd;
    struct statx sx;
    char path[PATH_MAX];
    if (!handle_fd(h, &fd)) return fail(ERROR_INVALID_HANDLE);
    if (cls != FileDispositionInfoEx) return fail(ERROR_INVALID_PARAMETER);
    if (!in || size < sizeof(FILE_DISPOSITION_INFO_EX)) return fail(ERROR_INSUFFICIENT_BUFFER);
    DWORD flags = ((FILE_DISPOSITION_INFO_EX *)in)->Flags;
    if (!(flags & FILE_DISPOSITION_FLAG_DELETE)) return 1;
    if (fd_statx(fd, &sx)) return fail(win32_of(errno));
    if (!(flags & FILE_DISPOSITION_FLAG_IGNORE_READONLY_ATTRIBUTE) && (sx.stx_mode & 0222) == 0)
        return fail(ERROR_ACCESS_DENIED);
    /* A name that is already gone: nothing left to remove. */
    if (sx.stx_nlink == 0) return 1;
    if (fd_path(fd, path)) return fail(win32_of(errno));
    if ((S_ISDIR(sx.stx_mode) ? rmdir(path) : unlink(path)) != 0) return fail(win32_of(errno));
    return 1;
}

BOOL CreateHardLinkW(const WCHAR *newFile, const WCHAR *existingFile, void *security)
{
    char dst[PATH_MAX], src[PATH_MAX];
    struct stat st;
    int e;
    (void)security;
    if ((e = arg_path(newFile, dst)) || (e = arg_path(existingFile, src))) return fail(e);
    if (link(src, dst) == 0) return 1;
    e = errno;
    switch (e) {
    case EEXIST: return fail(ERROR_ALREADY_EXISTS);
    case ENOENT: return fail(lstat(src, &st) != 0 ? missing_code(src) : ERROR_PATH_NOT_FOUND);
    case EPERM:
        /* EPERM means: a directory, a file the caller may not link (protected_hardlinks), or a
           file system without hard links. */
        if (lstat(src, &st) != 0 || S_ISDIR(st.st_mode)) return fail(ERROR_ACCESS_DENIED);
        if (st.st_uid != geteuid() && access(src, R_OK | W_OK) != 0) return fail(ERROR_ACCESS_DENIED);
        return fail(ERROR_INVALID_FUNCTION);
    case EOPNOTSUPP: return fail(ERROR_NOT_SUPPORTED);
    default: return fail(win32_of(e));
    }
}

/* The mount point holding path: the topmost ancestor on the same device, with a trailing '/'. */
BOOL GetVolumePathNameW(const WCHAR *path, WCHAR *buf, DWORD len)
{
    char p[PATH_MAX], real[PATH_MAX + 1];
    struct stat st, up;
    int e;
    if (!buf) return fail(ERROR_INVALID_PARAMETER);
    if ((e = arg_path(path, p))) return fail(e);
    /* Like Windows, a name that does not exist yet resolves through its nearest existing ancestor. */
    while (!realpath(p, real)) {
        char *slash = strrchr(p, '/');
        if (!slash || slash == p) { strcpy(real, "/"); break; }
        *slash = 0;
    }
    if (stat(real, &st)) return fail(win32_of(errno));
    while (strcmp(real, "/") != 0) {
        char parent[PATH_MAX];
        strcpy(parent, real);
        char *slash = strrchr(parent, '/');
        slash[slash == parent ? 1 : 0] = 0;
        if (stat(parent, &up) || up.st_dev != st.st_dev) break;
        strcpy(real, parent);
    }
    size_t n = strlen(real);
    if (real[n - 1] != '/') { real[n] = '/'; real[n + 1] = 0; }
    if (to_utf16(real, buf, (int)len) < 0) return fail(ERROR_FILENAME_EXCED_RANGE);
    return 1;
}

static const char *fs_name(long type)
{
    switch ((unsigned long)type) {
    case 0xEF53: return "ext4";
    case 0x58465342: return "xfs";
    case 0x9123683E: return "btrfs";
    case 0x2FC12FC1: return "zfs";
    case 0xF2F52010: return "f2fs";
    case 0x01021994: return "tmpfs";
    case 0x858458F6: return "ramfs";
    case 0x794C7630: return "overlay";
    case 0x65735546: return "fuse";
    case 0x6969: return "nfs";
    case 0x01021997: return "9p";
    case 0xFF534D42: return "cifs";
    case 0xFE534D42: return "smb2";
    case 0x73717368: return "squashfs";
    case 0x4D44: return "vfat";
    case 0x2011BAB0: return "exfat";
    case 0x5346544E: return "ntfs";
    default: return NULL;
    }
}

BOOL GetVolumeInformationW(const WCHAR *root, WCHAR *name, DWORD nameLen, DWORD *serial, DWORD *maxComp,
                           DWORD *flags, WCHAR *fs, DWORD fsLen)
{
    char p[PATH_MAX], unknown[32];
    struct stat st;
    struct statfs sf;
    int e;
    if ((e = arg_path(root, p))) return fail(e);
    if (stat(p, &st) || statfs(p, &sf)) return fail(errno == ENOENT ? missing_code(p) : win32_of(errno));
    const char *type = fs_name(sf.f_type);
    if (!type) { snprintf(unknown, sizeof unknown, "0x%lx", (unsigned long)sf.f_type); type = unknown; }
    /* FAT and exFAT keep no hard links; everything else Linux mounts does. */
    int links = strcmp(type, "vfat") && strcmp(type, "exfat");
    if (name && nameLen && to_utf16("", name, (int)nameLen) < 0) return fail(ERROR_INSUFFICIENT_BUFFER);
    if (fs && fsLen && to_utf16(type, fs, (int)fsLen) < 0) return fail(ERROR_INSUFFICIENT_BUFFER);
    if (serial) *serial = volume_serial(st.st_dev);
    if (maxComp) *maxComp = (DWORD)sf.f_namelen;
    if (flags)
        *flags = FILE_CASE_PRESERVED_NAMES | FILE_UNICODE_ON_DISK
                 | (links ? FILE_CASE_SENSITIVE_SEARCH | FILE_SUPPORTS_HARD_LINKS : 0);
    return 1;
}

/* Frees what this library or crypt32's stand-in handed out (both allocate with malloc). */
void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}
