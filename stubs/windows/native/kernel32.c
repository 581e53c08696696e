/* Stand-in for the Windows host: the kernel32 entry points the indexer calls, built with gcc as
 * kernel32.dll.so (the name .NET probes for a DllImport of kernel32.dll) when the build is not on
 * Windows. RECLAIM_VOLUMES ("Z=/abs/z.img;Y=/abs/y.img") maps drive letters to NTFS images: \\.\Z:
 * opens the image read-only, and paths under Z:\ are answered from the image's ntfs-3g mount while it
 * has one. What only the file system knows (label, free space, its bitmap, a file's clusters) is read from the
 * image with libntfs-3g. A failure sets errno to the Windows error a device without the feature gives, which is what
 * Marshal.GetLastPInvokeError reads. Handles are file descriptors. */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <mntent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/sysinfo.h>
#include <time.h>
#include <unistd.h>
#include <ntfs-3g/types.h>
#include <ntfs-3g/attrib.h>
#include <ntfs-3g/dir.h>
#include <ntfs-3g/logging.h>
#include <ntfs-3g/volume.h>

typedef uint16_t WCHAR;
typedef intptr_t HANDLE;
#define INVALID_HANDLE ((HANDLE)-1)

enum
{
    ERROR_INVALID_FUNCTION = 1, ERROR_FILE_NOT_FOUND = 2, ERROR_PATH_NOT_FOUND = 3, ERROR_ACCESS_DENIED = 5,
    ERROR_NO_MORE_FILES = 18, ERROR_NOT_READY = 21, ERROR_HANDLE_EOF = 38, ERROR_NOT_SUPPORTED = 50,
    ERROR_INVALID_PARAMETER = 87, ERROR_INSUFFICIENT_BUFFER = 122, ERROR_MORE_DATA = 234,
    ERROR_UNRECOGNIZED_VOLUME = 1005, ERROR_JOURNAL_NOT_ACTIVE = 1179,
};

static int fail(int error)
{
    errno = error;
    return 0;
}

static size_t convert(const char *to, const char *from, const void *in, size_t length, void *out, size_t room)
{
    iconv_t cd = iconv_open(to, from);
    char *source = (char *)in, *target = out;
    size_t left = room;
    iconv(cd, &source, &length, &target, &left);
    iconv_close(cd);
    return room - left;
}

/* The image RECLAIM_VOLUMES maps a drive letter to. */
static int image_of(char letter, char *image, size_t room)
{
    for (const char *at = getenv("RECLAIM_VOLUMES"); at && *at;)
    {
        size_t length = strcspn(at, ";");
        if (length > 2 && at[1] == '=' && toupper((unsigned char)at[0]) == toupper((unsigned char)letter)
            && length - 2 < room)
        {
            memcpy(image, at + 2, length - 2);
            image[length - 2] = 0;
            return 1;
        }
        at += length + (at[length] == ';');
    }
    return 0;
}

/* Where the image is mounted, as /proc/self/mounts names it. */
static int mount_of(const char *image, char *directory, size_t room)
{
    FILE *mounts = setmntent("/proc/self/mounts", "r");
    struct mntent *mount;
    int found = 0;
    while (mounts && !found && (mount = getmntent(mounts)))
        if (strcmp(mount->mnt_fsname, image) == 0 && strlen(mount->mnt_dir) < room)
            found = strcpy(directory, mount->mnt_dir) != NULL;
    if (mounts) endmntent(mounts);
    return found;
}

/* What each directory handle is listing, by descriptor. */
static DIR *listing[4096];

/* \\.\X: is the volume itself; \\?\X:\... and X:\... are paths on it. */
HANDLE CreateFileW(const WCHAR *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
    uint32_t flags, HANDLE template)
{
    char path[4096], image[4096], mounted[4096], full[8192];
    size_t units = 0;
    while (name[units]) units++;
    path[convert("UTF-8", "UTF-16LE", name, units * 2, path, sizeof path - 1)] = 0;
    for (char *c = path; *c; c++)
        if (*c == '\\') *c = '/';
    int raw = strncmp(path, "//./", 4) == 0;
    char *at = raw || strncmp(path, "//?/", 4) == 0 ? path + 4 : path;
    if (!isalpha((unsigned char)at[0]) || at[1] != ':' || !image_of(at[0], image, sizeof image))
        return fail(raw ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND), INVALID_HANDLE;

    int fd;
    if (raw)
        fd = at[2] ? (errno = ENOENT, -1) : open(image, O_RDONLY | O_CLOEXEC);
    else if (!mount_of(image, mounted, sizeof mounted))
        return fail(ERROR_NOT_READY), INVALID_HANDLE;
    else
        fd = (snprintf(full, sizeof full, "%s/%s", mounted, at + 2), open(full, O_RDONLY | O_CLOEXEC));
    if (fd < 0)
        return fail(errno == ENOENT ? ERROR_FILE_NOT_FOUND : errno == ENOTDIR ? ERROR_PATH_NOT_FOUND
            : errno == EACCES || errno == EPERM ? ERROR_ACCESS_DENIED : ERROR_INVALID_FUNCTION), INVALID_HANDLE;
    if (fd < 4096 && listing[fd])
    {
        closedir(listing[fd]);
        listing[fd] = NULL;
    }
    return fd;
}

/* The image's NTFS volume, read-only through libntfs-3g; errno holds the Windows error when there is none. */
static ntfs_volume *volume_of(const char *image)
{
    ntfs_log_set_handler(ntfs_log_handler_null);
    ntfs_volume *volume = ntfs_mount(image, NTFS_MNT_RDONLY);
    if (!volume) errno = ERROR_UNRECOGNIZED_VOLUME;
    return volume;
}

/* The volume at a root such as Z:\, or NULL with errno set. */
static ntfs_volume *volume_at(const WCHAR *root)
{
    char image[4096];
    if (!root || root[1] != ':' || root[0] > 127 || !image_of((char)root[0], image, sizeof image))
        return errno = ERROR_PATH_NOT_FOUND, NULL;
    return volume_of(image);
}

/* FSCTL_GET_RETRIEVAL_POINTERS on a file of a mounted image: its unnamed stream's extents from the
 * starting VCN, in RETRIEVAL_POINTERS_BUFFER form; a resident stream has none (ERROR_HANDLE_EOF). */
static BOOL retrieval_pointers(int fd, int64_t start, uint8_t *output, uint32_t length, uint32_t *returned)
{
    char link[64], path[4096];
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    ssize_t size = readlink(link, path, sizeof path - 1);
    if (size < 0 || length < 32) return fail(ERROR_INVALID_PARAMETER);
    path[size] = 0;

    FILE *mounts = setmntent("/proc/self/mounts", "r");
    struct mntent *mount;
    ntfs_volume *volume = NULL;
    const char *inside = NULL;
    while (mounts && !volume && (mount = getmntent(mounts)))
    {
        size_t at = strlen(mount->mnt_dir);
        if (strncmp(path, mount->mnt_dir, at) == 0 && (path[at] == '/' || !path[at]) && (volume = volume_of(mount->mnt_fsname)))
            inside = path[at] ? path + at : "/";
    }
    if (mounts) endmntent(mounts);
    if (!volume) return fail(ERROR_INVALID_FUNCTION);

    ntfs_inode *inode = ntfs_pathname_to_inode(volume, NULL, inside);
    ntfs_attr *data = inode ? ntfs_attr_open(inode, AT_DATA, AT_UNNAMED, 0) : NULL;
    BOOL ok = 0;
    if (!data || ntfs_attr_map_whole_runlist(data)) errno = ERROR_INVALID_FUNCTION;
    else if (!NAttrNonResident(data) || !data->rl) errno = ERROR_HANDLE_EOF;
    else
    {
        uint32_t extents = 0, room = (length - 16) / 16;
        int64_t first = -1;
        runlist_element *run = data->rl;
        for (; run->length; run++)
        {
            if (run->vcn + run->length <= start) continue;
            if (extents == room) break;
            if (first < 0) first = run->vcn < start ? start : run->vcn;
            int64_t *pair = (int64_t *)(output + 16 + 16 * extents++);
            pair[0] = run->vcn + run->length;
            pair[1] = run->lcn < 0 ? -1 : run->lcn + (run->vcn < start ? start - run->vcn : 0);
        }
        *(uint32_t *)output = extents;
        *(int64_t *)(output + 8) = first < 0 ? start : first;
        *returned = 16 + 16 * extents;
        ok = run->length ? (errno = ERROR_MORE_DATA, 0) : extents ? 1 : (errno = ERROR_HANDLE_EOF, 0);
    }
    int error = errno;
    if (data) ntfs_attr_close(data);
    if (inode) ntfs_inode_close(inode);
    ntfs_umount(volume, 0);
    return ok ? 1 : fail(error);
}

/* FSCTL_GET_VOLUME_BITMAP on \\.\X:: the image's $Bitmap from the starting cluster, rounded down to a
 * byte, in VOLUME_BITMAP_BUFFER form; ERROR_MORE_DATA while more of it remains than the buffer holds. */
static BOOL volume_bitmap(int fd, int64_t start, uint8_t *output, uint32_t length, uint32_t *returned)
{
    char link[64], image[4096];
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    ssize_t size = readlink(link, image, sizeof image - 1);
    if (size < 0 || start < 0) return fail(ERROR_INVALID_PARAMETER);
    if (length < 24) return fail(ERROR_INSUFFICIENT_BUFFER);
    image[size] = 0;
    ntfs_volume *volume = volume_of(image);
    if (!volume) return 0;

    start &= ~7LL;
    int64_t bytes = (volume->nr_clusters - start + 7) / 8, copy = bytes < length - 16 ? bytes : length - 16;
    BOOL ok = start < volume->nr_clusters && ntfs_attr_pread(volume->lcnbmp_na, start / 8, copy, output + 16) == copy;
    *(int64_t *)output = start;
    *(int64_t *)(output + 8) = volume->nr_clusters - start;
    *returned = 16 + (uint32_t)copy;
    ntfs_umount(volume, 0);
    return !ok ? fail(ERROR_INVALID_PARAMETER) : copy < bytes ? fail(ERROR_MORE_DATA) : 1;
}

/* An image has no USN journal; a file's extents and the volume's bitmap are read from its image; no
 * device here answers other control codes. */
BOOL DeviceIoControl(HANDLE device, uint32_t code, void *input, uint32_t inputLength, void *output,
    uint32_t outputLength, uint32_t *returned, void *overlapped)
{
    if (code == 0x90073 && input && inputLength >= 8)
        return retrieval_pointers((int)device, *(int64_t *)input, output, outputLength, returned);
    if (code == 0x9006F && input && inputLength >= 8)
        return volume_bitmap((int)device, *(int64_t *)input, output, outputLength, returned);
    return fail(code == 0x900F4 || code == 0x900BB ? ERROR_JOURNAL_NOT_ACTIVE : ERROR_INVALID_FUNCTION);
}

/* The drive letters RECLAIM_VOLUMES maps, each a fixed drive. */
uint32_t GetLogicalDrives(void)
{
    char image[4096];
    uint32_t letters = 0;
    for (int i = 0; i < 26; i++)
        if (image_of((char)('A' + i), image, sizeof image)) letters |= 1u << i;
    return letters;
}

uint32_t GetDriveTypeW(const WCHAR *root)
{
    char image[4096];
    return root && root[1] == ':' && root[0] < 128 && image_of((char)root[0], image, sizeof image) ? 3 : 1;
}

BOOL GetVolumeInformationW(const WCHAR *root, WCHAR *name, uint32_t nameSize, uint32_t *serial, uint32_t *maxComponent,
    uint32_t *flags, WCHAR *filesystem, uint32_t filesystemSize)
{
    ntfs_volume *volume = volume_at(root);
    if (!volume) return fail(errno);
    const char *label = volume->vol_name ? volume->vol_name : "";
    size_t bytes = nameSize ? convert("UTF-16LE", "UTF-8", label, strlen(label), name, (nameSize - 1) * 2) : 0;
    if (nameSize) name[bytes / 2] = 0;
    for (uint32_t i = 0; i < filesystemSize; i++)
        if (!(filesystem[i] = (WCHAR)"NTFS"[i < 4 ? i : 4])) break;
    *serial = (uint32_t)volume->nr_clusters;
    *maxComponent = 255;
    *flags = 0;
    ntfs_umount(volume, 0);
    return 1;
}

BOOL GetDiskFreeSpaceExW(const WCHAR *root, uint64_t *freeToCaller, uint64_t *total, uint64_t *free)
{
    ntfs_volume *volume = volume_at(root);
    if (!volume) return fail(errno);
    ntfs_volume_get_free_space(volume);
    *total = (uint64_t)volume->nr_clusters * volume->cluster_size;
    *free = *freeToCaller = (uint64_t)volume->free_clusters * volume->cluster_size;
    ntfs_umount(volume, 0);
    return 1;
}

BOOL GetDiskFreeSpaceW(const WCHAR *root, uint32_t *sectorsPerCluster, uint32_t *bytesPerSector, uint32_t *freeClusters,
    uint32_t *totalClusters)
{
    ntfs_volume *volume = volume_at(root);
    if (!volume) return fail(errno);
    ntfs_volume_get_free_space(volume);
    *sectorsPerCluster = volume->cluster_size / volume->sector_size;
    *bytesPerSector = volume->sector_size;
    *freeClusters = (uint32_t)volume->free_clusters;
    *totalClusters = (uint32_t)volume->nr_clusters;
    ntfs_umount(volume, 0);
    return 1;
}

/* The kernel's performance counters have no counterpart here. */
BOOL K32GetPerformanceInfo(void *information, uint32_t length)
{
    return fail(ERROR_NOT_SUPPORTED);
}

static int64_t filetime(struct timespec t)
{
    return (t.tv_sec + 11644473600LL) * 10000000LL + t.tv_nsec / 100;
}

/* FileIdInfo (18) and FileIdExtdDirectoryInfo (19), from the mount's own inode numbers and sizes. */
BOOL GetFileInformationByHandleEx(HANDLE file, int infoClass, void *buffer, uint32_t length)
{
    struct stat st;
    int fd = (int)file;
    if (infoClass == 18)
    {
        if (length < 24 || fstat(fd, &st)) return fail(ERROR_INVALID_PARAMETER);
        uint64_t *info = buffer;
        info[0] = st.st_dev;
        info[1] = st.st_ino;
        info[2] = 0;
        return 1;
    }
    if (infoClass != 19 || fd < 0 || fd >= 4096) return fail(ERROR_INVALID_PARAMETER);
    if (!listing[fd])
    {
        int copy = dup(fd);
        if (copy < 0 || !(listing[fd] = fdopendir(copy))) return fail(ERROR_INVALID_PARAMETER);
    }

    uint8_t *out = buffer, *previous = NULL;
    size_t used = 0;
    for (;;)
    {
        long mark = telldir(listing[fd]);
        struct dirent *entry = readdir(listing[fd]);
        if (!entry) break;
        WCHAR name[1024];
        size_t bytes = convert("UTF-16LE", "UTF-8", entry->d_name, strlen(entry->d_name), name, sizeof name);
        if (used + 88 + bytes > length)
        {
            seekdir(listing[fd], mark);
            break;
        }
        if (fstatat(dirfd(listing[fd]), entry->d_name, &st, AT_SYMLINK_NOFOLLOW)) continue;

        uint8_t *info = out + used;
        memset(info, 0, 88);
        if (previous) *(uint32_t *)previous = (uint32_t)(info - previous);
        previous = info;
        int64_t *sizes = (int64_t *)(info + 8);
        sizes[0] = filetime(st.st_mtim);
        sizes[1] = filetime(st.st_atim);
        sizes[2] = filetime(st.st_mtim);
        sizes[3] = filetime(st.st_ctim);
        sizes[4] = S_ISDIR(st.st_mode) ? 0 : st.st_size;
        sizes[5] = (int64_t)st.st_blocks * 512;
        *(uint32_t *)(info + 56) = S_ISDIR(st.st_mode) ? 0x10 : S_ISLNK(st.st_mode) ? 0x400 : 0x20;
        *(uint32_t *)(info + 60) = (uint32_t)bytes;
        *(uint64_t *)(info + 72) = st.st_ino;
        memcpy(info + 88, name, bytes);
        used += (88 + bytes + 7) & ~(size_t)7;
    }
    if (used) return 1;
    /* The listing is done: let go of the directory, so the mount can be unmounted. */
    closedir(listing[fd]);
    listing[fd] = NULL;
    return fail(ERROR_NO_MORE_FILES);
}

/* Files here are reached by path only. */
HANDLE OpenFileById(HANDLE volume, const void *id, uint32_t access, uint32_t share, void *security, uint32_t flags)
{
    return fail(ERROR_NOT_SUPPORTED), INVALID_HANDLE;
}

uint32_t GetFinalPathNameByHandleW(HANDLE file, WCHAR *path, uint32_t length, uint32_t flags)
{
    return fail(ERROR_NOT_SUPPORTED);
}

/* MEMORYSTATUSEX from sysinfo: the commit limit is memory and swap together. */
BOOL GlobalMemoryStatusEx(uint64_t *status)
{
    struct sysinfo s;
    if (sysinfo(&s)) return fail(ERROR_INVALID_FUNCTION);
    uint64_t unit = s.mem_unit, total = s.totalram * unit, available = (s.freeram + s.bufferram) * unit;
    memset(status + 1, 0, 7 * sizeof *status);
    ((uint32_t *)status)[1] = total ? (uint32_t)(100 - 100 * available / total) : 0;
    status[1] = total;
    status[2] = available;
    status[3] = total + s.totalswap * unit;
    status[4] = available + s.freeswap * unit;
    return 1;
}

/* RelationProcessorCore: one 48-byte entry per core, a core being a CPU that leads its thread siblings. */
BOOL GetLogicalProcessorInformationEx(int relationship, uint8_t *buffer, uint32_t *length)
{
    if (relationship != 0) return fail(ERROR_INVALID_PARAMETER);
    uint32_t cores = 0;
    for (int cpu = 0, count = (int)sysconf(_SC_NPROCESSORS_CONF); cpu < count; cpu++)
    {
        char path[96];
        int first = cpu;
        snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%d/topology/thread_siblings_list", cpu);
        FILE *siblings = fopen(path, "r");
        if (siblings && fscanf(siblings, "%d", &first) != 1) first = cpu;
        if (siblings) fclose(siblings);
        if (first != cpu) continue;
        if ((cores + 1) * 48 <= *length)
        {
            uint8_t *entry = buffer + cores * 48;
            memset(entry, 0, 48);
            *(uint32_t *)(entry + 4) = 48;
            *(uint16_t *)(entry + 30) = 1;
            *(uint64_t *)(entry + 32) = 1ULL << (cpu % 64);
            *(uint16_t *)(entry + 40) = (uint16_t)(cpu / 64);
        }
        cores++;
    }
    BOOL enough = cores * 48 <= *length;
    *length = cores * 48;
    return enough ? 1 : fail(ERROR_INSUFFICIENT_BUFFER);
}
