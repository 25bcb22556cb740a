/*
 * Stand-in for the five kernel32.dll calls QuaroTia.Core uses to read raw volumes
 * (CreateFile, ReadFile, SetFilePointerEx, GetFileSizeEx, CloseHandle).
 * Not Windows: on Linux "\\.\X:" opens, read-only, the disk image file named by the
 * environment variable QUAROTIA_VOLUME_X (X the drive letter, upper case); any other
 * name, or no such variable, gives INVALID_HANDLE_VALUE (-1). Reads are real reads, and,
 * as on a Windows volume handle, ReadFile fails (FALSE, 0 bytes read) unless the count and
 * the current file position are whole 512-byte sectors.
 * Built as libkernel32.dll.so beside the test assembly, where .NET's DllImport finds it.
 */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int32_t BOOL;

intptr_t CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                    uint32_t disposition, uint32_t flags, void *template_file)
{
    char var[] = "QUAROTIA_VOLUME_X";
    const char *image;
    int fd;

    if (!name || name[0] != '\\' || name[1] != '\\' || name[2] != '.' || name[3] != '\\'
        || name[4] < 'A' || name[4] > 'z' || name[5] != ':' || name[6] != 0)
        return -1;
    var[sizeof(var) - 2] = (char)(name[4] >= 'a' ? name[4] - 'a' + 'A' : name[4]);
    image = getenv(var);
    if (!image)
        return -1;
    fd = open(image, O_RDONLY);
    return fd < 0 ? -1 : fd;
}

BOOL ReadFile(intptr_t handle, void *buffer, uint32_t count, uint32_t *read_count, void *overlapped)
{
    uint32_t done = 0;
    if (count % 512 != 0 || lseek((int)handle, 0, SEEK_CUR) % 512 != 0) {
        if (read_count) *read_count = 0;
        return 0;
    }
    while (done < count) {
        ssize_t n = read((int)handle, (char *)buffer + done, count - done);
        if (n < 0) {
            if (read_count) *read_count = done;
            return 0;
        }
        if (n == 0)
            break;
        done += (uint32_t)n;
    }
    if (read_count) *read_count = done;
    return 1;
}

BOOL SetFilePointerEx(intptr_t handle, int64_t distance, int64_t *new_position, uint32_t method)
{
    /* FILE_BEGIN, FILE_CURRENT and FILE_END are SEEK_SET, SEEK_CUR and SEEK_END */
    off_t pos = lseek((int)handle, (off_t)distance, (int)method);
    if (pos < 0)
        return 0;
    if (new_position) *new_position = pos;
    return 1;
}

BOOL GetFileSizeEx(intptr_t handle, int64_t *size)
{
    struct stat st;
    if (fstat((int)handle, &st) != 0)
        return 0;
    *size = st.st_size;
    return 1;
}

BOOL CloseHandle(intptr_t handle)
{
    return close((int)handle) == 0;
}
