/* Stand-in for the native runtime engine (lvrt): shared declarations of its parts.
 * It is not the real engine; everything it answers is computed from what it was given. */
#ifndef LVRT_STUB_H
#define LVRT_STUB_H

#include <stddef.h>
#include <stdint.h>

#define LVRT_EXPORT __attribute__((visibility("default")))

typedef int32_t MgErr;
enum {
    mgNoErr = 0,
    mgArgErr = 1,
    mFullErr = 2,
    bogusError = 42,
    mgNotSupported = 53
};

/* Log levels, as DebugOutputLevel on the managed side. */
enum {
    kLogInternal = 0,
    kLogDump = 1,
    kLogInform = 2,
    kLogWarning = 3,
    kLogAbort = 4,
    kLogCrash = 5
};

/* Sends an entry to the registered global log callback when its level is high enough. */
void lvrt_log(int level, const char *file, int line, int uid, const char *format, ...)
    __attribute__((format(printf, 5, 6)));
#define LVRT_LOG(level, uid, ...) lvrt_log((level), __FILE__, __LINE__, (uid), __VA_ARGS__)

/* Whether the calling thread is the engine's main thread. */
int lvrt_on_main_thread(void);

/* Memory manager: a handle points to a pointer to a block whose size is kept in front of it. */
typedef void **UHandle;
UHandle DSNewHandle(size_t size);
MgErr DSSetHandleSize(UHandle handle, size_t size);
size_t DSGetHandleSize(UHandle handle);
MgErr DSDisposeHandle(UHandle handle);
void *DSNewPointer(size_t size);
MgErr DSDisposePointer(void *pointer);

#endif
