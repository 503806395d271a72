/* Stand-in for the two kernel32.dll calls the program makes (Engine: SetDllDirectory,
 * SystemMemory: GlobalMemoryStatusEx), which Mono cannot resolve on Linux. Built by the
 * project's build into libkernel32.so beside MelmeVex.exe; App.config maps both entries here. */
#include <stdint.h>
#include <sys/resource.h>
#include <sys/sysinfo.h>

typedef struct {
    uint32_t length, load;
    uint64_t total, available, total_page, available_page, total_virtual, available_virtual, extended;
} memory_status;

/* Libraries are found through the system's loader paths here (libvlc.so.5), so there is no
 * search directory to change: accept any path, as Windows does for a folder that is missing. */
int SetDllDirectory(const uint16_t *path)
{
    (void)path;
    return 1;
}

/* Fills the status from sysinfo(2); like Windows it refuses a structure of the wrong size. */
int GlobalMemoryStatusEx(memory_status *status)
{
    struct sysinfo info;
    struct rlimit limit;
    if (status == 0 || status->length != sizeof(memory_status) || sysinfo(&info) != 0) return 0;
    uint64_t unit = info.mem_unit ? info.mem_unit : 1;
    status->total = (uint64_t)info.totalram * unit;
    status->available = ((uint64_t)info.freeram + info.bufferram) * unit;
    status->load = status->total ? (uint32_t)(100 - status->available * 100 / status->total) : 0;
    status->total_page = status->total + (uint64_t)info.totalswap * unit;
    status->available_page = status->available + (uint64_t)info.freeswap * unit;
    status->total_virtual = getrlimit(RLIMIT_AS, &limit) == 0 && limit.rlim_cur != RLIM_INFINITY ? limit.rlim_cur : (uint64_t)1 << 47;
    status->available_virtual = status->total_virtual;
    status->extended = 0;
    return 1;
}
