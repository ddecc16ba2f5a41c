/*
 * STAND-IN for Windows' kernel32.dll off Windows, with only GetFileInformationByHandle, which
 * FileLines calls to tell one log file from another under the same name. Mono hands a FileStream's
 * handle over as its file descriptor, so the answer comes from fstat: the volume serial from the
 * device, the file index from the inode, and the size, link count and times. A file deleted and
 * written again often gets the same inode at once; the inode's generation, which the file system
 * changes on reuse as NTFS changes its sequence number, goes into the index's high half.
 * App.csproj builds it into libkernel32.so beside the program, where Mono finds it for
 * "kernel32.dll".
 */
#include <stdint.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <linux/fs.h>

typedef struct { uint32_t low, high; } FILETIME;

/* The layout of Win32's BY_HANDLE_FILE_INFORMATION. */
typedef struct {
    uint32_t attributes;
    FILETIME creation, last_access, last_write;
    uint32_t volume_serial, size_high, size_low, links, index_high, index_low;
} FILE_INFORMATION;

/* Windows counts file times in 100 ns steps from 1601-01-01. */
static FILETIME file_time(struct timespec t)
{
    uint64_t ticks = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)t.tv_nsec / 100;
    return (FILETIME){ (uint32_t)ticks, (uint32_t)(ticks >> 32) };
}

/* Non-zero on success; 0 with errno set when the descriptor can't be read. */
int GetFileInformationByHandle(intptr_t handle, FILE_INFORMATION *information)
{
    struct stat st;
    unsigned int generation = 0;
    if (fstat((int)handle, &st) != 0)
        return 0;
    /* A file system without generations leaves it 0. */
    ioctl((int)handle, FS_IOC_GETVERSION, &generation);
    information->attributes = S_ISDIR(st.st_mode) ? 0x10 : 0x80;
    information->creation = file_time(st.st_ctim);
    information->last_access = file_time(st.st_atim);
    information->last_write = file_time(st.st_mtim);
    information->volume_serial = (uint32_t)st.st_dev;
    information->size_high = (uint32_t)((uint64_t)st.st_size >> 32);
    information->size_low = (uint32_t)st.st_size;
    information->links = (uint32_t)st.st_nlink;
    information->index_high = (uint32_t)((uint64_t)st.st_ino >> 32) ^ generation;
    information->index_low = (uint32_t)st.st_ino;
    return 1;
}
