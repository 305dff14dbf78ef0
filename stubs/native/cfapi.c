/* Stand-in for Windows' cfapi.dll (Cloud Files API) on Linux, built as cfapi.dll.so so that
 * DllImport("cfapi.dll") in CloudFilterNative.cs finds it. Windows is not rebuilt: it holds only the
 * functions CloudFilterNative.cs declares, with its struct layouts (64-bit, sequential, UTF-16 strings).
 * - Registered sync roots are listed in ~/.cfapi-sync-roots, one per line, so they outlive the process.
 * - A placeholder is a sparse file of its logical size. The first time it is opened (inotify IN_OPEN,
 *   one-shot), the FETCH_DATA callback of its root's connection runs on that connection's own thread,
 *   as on Windows when an app opens a cloud-only file; CfExecute TRANSFER_DATA writes the data, or,
 *   given a failure status, writes nothing and leaves the file to be fetched at its next open.
 *   An O_PATH descriptor follows the file through renames and moves, as Windows does.
 * - The volume that Windows names by its drive letter is the mount point of the file system holding
 *   the file ("" for /): it is VolumeDosName, and NormalizedPath is the path from its root, given only
 *   to a connection made with CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH.
 * - Roots are compared without a trailing separator, as Windows takes C:\x\ and C:\x as one folder. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <unistd.h>
#include "utf16.h"

#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)
#define E_INVALIDARG ((int32_t)0x80070057)
#define HRESULT_FILE_EXISTS ((int32_t)0x80070050)
#define HRESULT_ALREADY_EXISTS ((int32_t)0x800700B7)
#define HRESULT_NOT_FOUND ((int32_t)0x80070490)
#define CF_CALLBACK_TYPE_FETCH_DATA 0
#define CF_CALLBACK_TYPE_NONE ((int32_t)0xFFFFFFFF)
#define CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH 0x4
#define CF_OPERATION_TYPE_TRANSFER_DATA 0
#define MAX_CALLBACKS 16

typedef struct { void *Internal; } CF_CONNECTION_KEY;
typedef struct { int32_t Type; void *Callback; } CF_CALLBACK_REGISTRATION;

typedef struct {
    int64_t CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
    uint32_t FileAttributes;
    int64_t FileSize;
} CF_FS_METADATA;

typedef struct {
    const char16_t *RelativeFileName;
    CF_FS_METADATA FsMetadata;
    const void *FileIdentity;
    uint32_t FileIdentityLength;
    int32_t Flags;
    int32_t Result;
    int64_t CreateUsn;
} CF_PLACEHOLDER_CREATE_INFO;

typedef struct {
    uint32_t StructSize;
    CF_CONNECTION_KEY ConnectionKey;
    void *CallbackContext;
    const char16_t *VolumeGuidName, *VolumeDosName;
    uint32_t VolumeSerialNumber;
    int64_t SyncRootFileId;
    const void *SyncRootIdentity;
    uint32_t SyncRootIdentityLength;
    int64_t FileId, FileSize;
    const void *FileIdentity;
    uint32_t FileIdentityLength;
    const char16_t *NormalizedPath;
    int64_t TransferKey;
    uint8_t PriorityHint;
    void *CorrelationVector, *ProcessInfo;
    int64_t RequestKey;
} CF_CALLBACK_INFO;

typedef struct {
    uint32_t ParamSize;
    struct {
        uint32_t Flags;
        int64_t RequiredFileOffset, RequiredLength, OptionalFileOffset, OptionalLength, LastDehydrationTime, LastDehydrationReason;
    } FetchData;
} CF_CALLBACK_PARAMETERS;

typedef struct {
    uint32_t StructSize;
    int32_t Type;
    CF_CONNECTION_KEY ConnectionKey;
    int64_t TransferKey;
    void *CorrelationVector, *SyncStatus, *RequestKey;
} CF_OPERATION_INFO;

typedef struct {
    uint32_t ParamSize;
    struct {
        uint32_t Flags;
        int32_t CompletionStatus;
        const void *Buffer;
        int64_t Offset, Length;
    } TransferData;
} CF_OPERATION_PARAMETERS;

typedef void (*CF_CALLBACK)(const CF_CALLBACK_INFO *, const CF_CALLBACK_PARAMETERS *);

typedef struct connection {
    char *root;
    void *context;
    int32_t flags;
    CF_CALLBACK_REGISTRATION callbacks[MAX_CALLBACKS];
    int inotify_fd, stop[2];
    pthread_t thread;
    struct connection *next;
} connection;

typedef struct placeholder {
    int64_t transfer_key;
    connection *conn;
    int wd, fd;
    void *identity;
    uint32_t identity_length;
    int64_t size;
    struct placeholder *next;
} placeholder;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static connection *connections;
static placeholder *placeholders;
static int64_t last_transfer_key;

/* Adds a root to the list of registered roots, or removes it; returns whether it was listed before. */
static int update_roots(const char16_t *path, int add)
{
    char file[4096], line[4096], *kept = NULL, *root = utf16_to_utf8(path);
    size_t kept_length = 0;
    for (size_t n = strlen(root); n > 1 && root[n - 1] == '/';) root[--n] = 0;
    const char *home = getenv("HOME");
    snprintf(file, sizeof file, "%s/.cfapi-sync-roots", home ? home : ".");
    pthread_mutex_lock(&lock);
    FILE *in = fopen(file, "r"), *rest = open_memstream(&kept, &kept_length);
    int found = 0;
    while (in && fgets(line, sizeof line, in)) {
        line[strcspn(line, "\n")] = 0;
        if (strcmp(line, root) == 0) found = 1;
        else fprintf(rest, "%s\n", line);
    }
    if (in) fclose(in);
    fclose(rest);
    FILE *out = add && !found ? fopen(file, "a") : !add && found ? fopen(file, "w") : NULL;
    if (out) {
        if (add) fprintf(out, "%s\n", root);
        else fwrite(kept, 1, kept_length, out);
        fclose(out);
    }
    pthread_mutex_unlock(&lock);
    free(kept);
    free(root);
    return found;
}

int32_t CfRegisterSyncRoot(const char16_t *path, const void *registration, const void *policies, uint32_t flags)
{
    (void)registration, (void)policies, (void)flags;
    return update_roots(path, 1) ? HRESULT_ALREADY_EXISTS : S_OK;
}

int32_t CfUnregisterSyncRoot(const char16_t *path)
{
    return update_roots(path, 0) ? S_OK : HRESULT_NOT_FOUND;
}

/* A UTF-16 copy of the first in_left bytes of the UTF-8 text in, to be freed. */
static char16_t *to_utf16(char *in, size_t in_left)
{
    size_t out_left = in_left * sizeof(char16_t);
    char16_t *copy = calloc(in_left + 1, sizeof(char16_t));
    char *out = (char *)copy;
    iconv_t utf16 = iconv_open("UTF-16LE", "UTF-8");
    iconv(utf16, &in, &in_left, &out, &out_left);
    iconv_close(utf16);
    return copy;
}

/* The path of a placeholder's descriptor now, wherever the file has gone, from the root of its volume;
 * the volume, the mount point above it, goes to *volume. Both in UTF-16, to be freed. */
static char16_t *current_path(int fd, char16_t **volume)
{
    char link[64], path[4096];
    struct stat file, dir;
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    ssize_t length = readlink(link, path, sizeof path - 1);
    size_t split = length > 0 ? length : 0;
    path[split] = 0;
    if (fstat(fd, &file) != 0) split = 0;
    for (size_t i = split; i-- > 0;) {
        if (path[i] != '/') continue;
        path[i] = 0;
        int same_volume = stat(i ? path : "/", &dir) == 0 && dir.st_dev == file.st_dev;
        path[i] = '/';
        if (!same_volume) break;
        split = i;
    }
    *volume = to_utf16(path, split);
    return to_utf16(path + split, strlen(path + split));
}

/* Calls the connection's FETCH_DATA callback for the placeholder whose watch fired, for all of it. */
static void fetch_data(connection *c, int wd)
{
    CF_CALLBACK_INFO info = {0};
    CF_CALLBACK_PARAMETERS params = {0};
    CF_CALLBACK fetch = NULL;
    char16_t *full_path = NULL, *volume = NULL;
    pthread_mutex_lock(&lock);
    placeholder *p = placeholders;
    while (p && !(p->conn == c && p->wd == wd)) p = p->next;
    for (int i = 0; p && i < MAX_CALLBACKS && c->callbacks[i].Callback; i++)
        if (c->callbacks[i].Type == CF_CALLBACK_TYPE_FETCH_DATA) fetch = (CF_CALLBACK)c->callbacks[i].Callback;
    if (p) {
        p->wd = -1;
        full_path = current_path(p->fd, &volume);
        info = (CF_CALLBACK_INFO){.StructSize = sizeof info, .ConnectionKey = {c}, .CallbackContext = c->context,
                                  .VolumeDosName = volume, .FileSize = p->size, .FileIdentity = p->identity,
                                  .FileIdentityLength = p->identity_length, .TransferKey = p->transfer_key,
                                  .NormalizedPath = c->flags & CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH ? full_path : NULL};
        params.ParamSize = sizeof params;
        params.FetchData.RequiredLength = p->size;
    }
    pthread_mutex_unlock(&lock);
    if (fetch) fetch(&info, &params);
    free(full_path);
    free(volume);
}

static void *watch_opens(void *arg)
{
    connection *c = arg;
    char buffer[4096] __attribute__((aligned(__alignof__(struct inotify_event))));
    struct pollfd fds[2] = {{c->inotify_fd, POLLIN, 0}, {c->stop[0], POLLIN, 0}};
    for (;;) {
        if (poll(fds, 2, -1) < 0) {
            if (errno == EINTR) continue;
            break;
        }
        if (fds[1].revents) break;
        ssize_t n = read(c->inotify_fd, buffer, sizeof buffer);
        for (char *p = buffer; n > 0 && p < buffer + n;) {
            struct inotify_event *event = (struct inotify_event *)p;
            p += sizeof *event + event->len;
            if (event->mask & IN_OPEN) fetch_data(c, event->wd);
        }
    }
    return NULL;
}

int32_t CfConnectSyncRoot(const char16_t *path, const CF_CALLBACK_REGISTRATION *table, void *context,
                          int32_t flags, CF_CONNECTION_KEY *key)
{
    connection *c = calloc(1, sizeof *c);
    c->flags = flags;
    for (int i = 0; i < MAX_CALLBACKS - 1 && table[i].Type != CF_CALLBACK_TYPE_NONE; i++) c->callbacks[i] = table[i];
    c->context = context;
    c->inotify_fd = inotify_init1(IN_CLOEXEC);
    if (c->inotify_fd < 0 || pipe(c->stop) != 0) {
        if (c->inotify_fd >= 0) close(c->inotify_fd);
        free(c);
        return E_FAIL;
    }
    c->root = utf16_to_utf8(path);
    pthread_create(&c->thread, NULL, watch_opens, c);
    pthread_mutex_lock(&lock);
    c->next = connections;
    connections = c;
    pthread_mutex_unlock(&lock);
    key->Internal = c;
    return S_OK;
}

int32_t CfDisconnectSyncRoot(CF_CONNECTION_KEY key)
{
    pthread_mutex_lock(&lock);
    connection **link = &connections;
    while (*link && *link != key.Internal) link = &(*link)->next;
    connection *c = *link;
    if (c) *link = c->next;
    for (placeholder *p = placeholders; c && p; p = p->next)
        if (p->conn == c) p->conn = NULL;
    pthread_mutex_unlock(&lock);
    if (!c) return E_INVALIDARG;
    if (write(c->stop[1], "", 1) == 1) pthread_join(c->thread, NULL);
    close(c->inotify_fd);
    close(c->stop[0]);
    close(c->stop[1]);
    free(c->root);
    free(c);
    return S_OK;
}

static struct timespec from_filetime(int64_t filetime)
{
    int64_t units = filetime - 116444736000000000LL; /* 100 ns units since 1970 */
    int64_t seconds = units / 10000000, rest = units % 10000000;
    if (rest < 0) seconds--, rest += 10000000;
    return (struct timespec){seconds, rest * 100};
}

int32_t CfCreatePlaceholders(const char16_t *base, CF_PLACEHOLDER_CREATE_INFO *array, uint32_t count,
                             uint32_t flags, uint32_t *processed)
{
    (void)flags;
    int32_t result = S_OK;
    char *base_path = utf16_to_utf8(base), path[4096];
    for (*processed = 0; *processed < count; (*processed)++) {
        CF_PLACEHOLDER_CREATE_INFO *entry = &array[*processed];
        char *name = utf16_to_utf8(entry->RelativeFileName);
        snprintf(path, sizeof path, "%s/%s", base_path, name);
        free(name);

        int fd = open(path, O_WRONLY | O_CREAT | O_EXCL | O_CLOEXEC, 0644);
        if (fd < 0 || ftruncate(fd, entry->FsMetadata.FileSize) != 0) {
            result = entry->Result = errno == EEXIST ? HRESULT_FILE_EXISTS : E_FAIL;
            if (fd >= 0) close(fd), unlink(path);
            continue;
        }
        close(fd);
        struct timespec times[2] = {from_filetime(entry->FsMetadata.LastAccessTime),
                                    from_filetime(entry->FsMetadata.LastWriteTime)};
        utimensat(AT_FDCWD, path, times, 0);

        placeholder *p = calloc(1, sizeof *p);
        p->fd = open(path, O_PATH | O_CLOEXEC);
        p->size = entry->FsMetadata.FileSize;
        p->identity_length = entry->FileIdentityLength;
        p->identity = malloc(p->identity_length + 1);
        memcpy(p->identity, entry->FileIdentity, p->identity_length);
        pthread_mutex_lock(&lock);
        p->transfer_key = ++last_transfer_key;
        p->wd = -1;
        for (connection *c = connections; c; c = c->next) {
            size_t n = strlen(c->root);
            if (strncmp(path, c->root, n) == 0 && path[n] == '/') {
                p->conn = c;
                p->wd = inotify_add_watch(c->inotify_fd, path, IN_OPEN | IN_ONESHOT);
                break;
            }
        }
        p->next = placeholders;
        placeholders = p;
        pthread_mutex_unlock(&lock);
        entry->Result = S_OK;
    }
    free(base_path);
    return result;
}

int32_t CfExecute(const CF_OPERATION_INFO *info, CF_OPERATION_PARAMETERS *params)
{
    if (info->Type != CF_OPERATION_TYPE_TRANSFER_DATA) return E_INVALIDARG;
    char path[64] = "";
    pthread_mutex_lock(&lock);
    for (placeholder *p = placeholders; p && !*path; p = p->next)
        if (p->transfer_key == info->TransferKey) {
            snprintf(path, sizeof path, "/proc/self/fd/%d", p->fd);
            if (params->TransferData.CompletionStatus != 0 && p->conn)
                p->wd = inotify_add_watch(p->conn->inotify_fd, path, IN_OPEN | IN_ONESHOT);
        }
    pthread_mutex_unlock(&lock);
    if (!*path) return HRESULT_NOT_FOUND;
    if (params->TransferData.CompletionStatus != 0) return S_OK;

    int fd = open(path, O_WRONLY | O_CLOEXEC);
    const char *data = params->TransferData.Buffer;
    int64_t offset = params->TransferData.Offset, left = params->TransferData.Length;
    while (fd >= 0 && left > 0) {
        ssize_t n = pwrite(fd, data, left, offset);
        if (n <= 0) break;
        data += n, offset += n, left -= n;
    }
    if (fd >= 0) close(fd);
    return fd >= 0 && left == 0 ? S_OK : E_FAIL;
}
