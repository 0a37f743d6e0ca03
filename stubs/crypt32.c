/*
 * crypt32.c - a Linux stand-in for the Windows library crypt32.dll, used only by
 * the tests. Built as libcrypt32.dll.so beside the test assembly, where .NET finds
 * it for [DllImport("crypt32.dll")]. It provides CryptProtectData and
 * CryptUnprotectData as the account store (Core/Account/AccountStore.cs) calls them.
 *
 * Like DPAPI for the current user, a blob opens only for the user who made it:
 * AES-256-GCM (OpenSSL libcrypto) under a random per-user key kept in a 0600 file,
 * ~/.allelin-dpapi.key, made on first use. The optional entropy is bound in as
 * additional authenticated data, so a blob made under another key, with other
 * entropy, or with any byte changed fails: FALSE with errno = ERROR_INVALID_DATA,
 * which Marshal.GetLastWin32Error reads for SetLastError=true on Linux.
 * Blob: "ALDP" magic, version 1, 12-byte nonce, ciphertext, 16-byte tag.
 * Output is malloc'd; LocalFree in the kernel32 stand-in frees it.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/crypto.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

typedef struct { DWORD cbData; unsigned char *pbData; } DATA_BLOB;

#define ERROR_ACCESS_DENIED 5
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_DATA 13
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define CRYPTPROTECT_LOCAL_MACHINE 0x4

#define KEY_LEN 32
#define NONCE_LEN 12
#define TAG_LEN 16
static const unsigned char MAGIC[5] = { 'A', 'L', 'D', 'P', 1 };
#define HEAD_LEN (sizeof MAGIC + NONCE_LEN)

static BOOL fail(int win32) { errno = win32; return 0; }

static int key_path(char *out)
{
    const char *home = getenv("HOME");
    struct passwd *pw;
    if ((!home || !*home) && (pw = getpwuid(geteuid()))) home = pw->pw_dir;
    if (!home || !*home) return -1;
    return snprintf(out, PATH_MAX, "%s/.allelin-dpapi.key", home) >= PATH_MAX ? -1 : 0;
}

/* Reads the key; a file another user owns or others may read is refused, as is a short one. */
static int read_key(const char *path, unsigned char *key)
{
    struct stat st;
    int fd = open(path, O_RDONLY | O_NOFOLLOW | O_CLOEXEC);
    if (fd < 0) return -1;
    int ok = fstat(fd, &st) == 0 && S_ISREG(st.st_mode) && st.st_uid == geteuid()
             && (st.st_mode & 077) == 0 && st.st_size == KEY_LEN && read(fd, key, KEY_LEN) == KEY_LEN;
    close(fd);
    if (!ok) { errno = EACCES; return -1; }
    return 0;
}

/* The user's key, made on first use: written whole to a private temporary file and then linked
   into place, so a concurrent first use never sees a half-written key and one key wins. */
static int user_key(unsigned char *key)
{
    char path[PATH_MAX], tmp[PATH_MAX + 16];
    if (key_path(path)) return ERROR_INVALID_PARAMETER;
    if (read_key(path, key) == 0) return 0;
    if (errno != ENOENT) return ERROR_ACCESS_DENIED;
    snprintf(tmp, sizeof tmp, "%s.XXXXXX", path);
    int fd = mkstemp(tmp);                       /* mode 0600 */
    if (fd < 0) return ERROR_ACCESS_DENIED;
    int ok = RAND_bytes(key, KEY_LEN) == 1 && write(fd, key, KEY_LEN) == KEY_LEN && fsync(fd) == 0;
    close(fd);
    int linked = ok && link(tmp, path) == 0;
    int e = errno;
    unlink(tmp);
    OPENSSL_cleanse(key, KEY_LEN);
    if (!ok || (!linked && e != EEXIST)) return ERROR_ACCESS_DENIED;
    return read_key(path, key) == 0 ? 0 : ERROR_ACCESS_DENIED;
}

/* AES-256-GCM; enc=1 seals in -> out (+tag), enc=0 opens in (ending with its tag) -> out. */
static int gcm(int enc, const unsigned char *key, const unsigned char *nonce, const DATA_BLOB *aad,
               const unsigned char *in, int len, unsigned char *out, unsigned char *tag)
{
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int n, ok = ctx != NULL
        && EVP_CipherInit_ex(ctx, EVP_aes_256_gcm(), NULL, NULL, NULL, enc) == 1
        && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_IVLEN, NONCE_LEN, NULL) == 1
        && EVP_CipherInit_ex(ctx, NULL, NULL, key, nonce, enc) == 1
        && EVP_CipherUpdate(ctx, NULL, &n, MAGIC, sizeof MAGIC) == 1
        && (!aad || !aad->cbData || EVP_CipherUpdate(ctx, NULL, &n, aad->pbData, (int)aad->cbData) == 1)
        && (len == 0 || EVP_CipherUpdate(ctx, out, &n, in, len) == 1)
        && (enc || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, TAG_LEN, tag) == 1)
        && EVP_CipherFinal_ex(ctx, out + len, &n) == 1
        && (!enc || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, TAG_LEN, tag) == 1);
    EVP_CIPHER_CTX_free(ctx);
    return ok;
}

static int bad_args(const DATA_BLOB *in, const DATA_BLOB *entropy, DATA_BLOB *out, DWORD flags)
{
    if (!in || !out || (in->cbData && !in->pbData) || (entropy && entropy->cbData && !entropy->pbData)
        || in->cbData > INT_MAX - HEAD_LEN - TAG_LEN)
        return ERROR_INVALID_PARAMETER;
    return flags & CRYPTPROTECT_LOCAL_MACHINE ? ERROR_NOT_SUPPORTED : 0;
}

BOOL CryptProtectData(DATA_BLOB *in, const WCHAR *description, DATA_BLOB *entropy, void *reserved,
                      void *prompt, DWORD flags, DATA_BLOB *out)
{
    unsigned char key[KEY_LEN];
    int e;
    (void)description; (void)reserved; (void)prompt;
    if ((e = bad_args(in, entropy, out, flags))) return fail(e);
    out->cbData = 0;
    out->pbData = NULL;
    if ((e = user_key(key))) return fail(e);
    DWORD size = HEAD_LEN + in->cbData + TAG_LEN;
    unsigned char *blob = malloc(size);
    if (!blob) { OPENSSL_cleanse(key, KEY_LEN); return fail(ERROR_NOT_ENOUGH_MEMORY); }
    memcpy(blob, MAGIC, sizeof MAGIC);
    unsigned char *nonce = blob + sizeof MAGIC, *body = blob + HEAD_LEN;
    int ok = RAND_bytes(nonce, NONCE_LEN) == 1
             && gcm(1, key, nonce, entropy, in->pbData, (int)in->cbData, body, body + in->cbData);
    OPENSSL_cleanse(key, KEY_LEN);
    if (!ok) { free(blob); return fail(ERROR_INVALID_DATA); }
    out->cbData = size;
    out->pbData = blob;
    return 1;
}

BOOL CryptUnprotectData(DATA_BLOB *in, WCHAR **description, DATA_BLOB *entropy, void *reserved,
                        void *prompt, DWORD flags, DATA_BLOB *out)
{
    unsigned char key[KEY_LEN];
    int e;
    (void)reserved; (void)prompt;
    if ((e = bad_args(in, entropy, out, flags))) return fail(e);
    out->cbData = 0;
    out->pbData = NULL;
    if (description) *description = NULL;   /* no description is kept in the blob */
    if (in->cbData < HEAD_LEN + TAG_LEN || memcmp(in->pbData, MAGIC, sizeof MAGIC))
        return fail(ERROR_INVALID_DATA);
    if ((e = user_key(key))) return fail(e);
    int len = (int)(in->cbData - HEAD_LEN - TAG_LEN);
    unsigned char *plain = malloc(len ? (size_t)len : 1);
    if (!plain) { OPENSSL_cleanse(key, KEY_LEN); return fail(ERROR_NOT_ENOUGH_MEMORY); }
    unsigned char tag[TAG_LEN];
    memcpy(tag, in->pbData + HEAD_LEN + len, TAG_LEN);
    int ok = gcm(0, key, in->pbData + sizeof MAGIC, entropy, in->pbData + HEAD_LEN, len, plain, tag);
    OPENSSL_cleanse(key, KEY_LEN);
    if (!ok) { OPENSSL_cleanse(plain, (size_t)len); free(plain); return fail(ERROR_INVALID_DATA); }
    out->cbData = (DWORD)len;
    out->pbData = plain;
    return 1;
}
