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
    mgNotSupported = 53,
    ncBusyErr = 57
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

/* A zeroed block for data of a type (NCGAllocateTdrDataBuffer): freed by DSDisposePointer, and also
 * by DSDisposeHandle, since the library frees such blocks either way. */
void *lvrt_new_data_buffer(size_t size);

/* NativeTypeCode on the managed side. */
enum {
    kVoid = 0, iB, iW, iL, iQ, uB, uW, uL, uQ, fS, fD, fX, cS, cD, cX, eB, eW, eL,
    boolCode, stringCode, pathCode, arrayCode, subArrayCode, substringCode, clusterCode, fxpCode,
    cfpCode, lvVariantCode, measureDataCode, refNumCode, tagCode, extDataCode
};

/* NativeDataLibrary.ArrayType and NativeDataLibrary.DimInfo */
enum {
    kArrayTypeVariable = 0,
    kArrayTypeFixed = 1,
    kArrayTypeBounded = 2
};
typedef struct {
    int32_t arrayType;
    int32_t size;       /* fixed size or bound; 0 for a variable dimension */
} DimInfo;

/* Type descriptors (types.c). A TDR is an opaque heap object; these are the engine's own calls.
 * "data" is data as it sits in a dataspace: for strings, the place that holds the handle. */
MgErr lvrt_tdr_from_json(const char *jsonText, const char *name, void **tdr);
void *lvrt_tdr_copy(const void *tdr);         /* NULL when out of memory */
void lvrt_tdr_delete(void *tdr);
int lvrt_tdr_valid(const void *tdr);
int32_t lvrt_tdr_code(const void *tdr);
size_t lvrt_tdr_size(const void *tdr);
size_t lvrt_tdr_alignment(const void *tdr);
int lvrt_tdr_same(const void *a, const void *b); /* same type (names aside) */
MgErr lvrt_data_init(const void *tdr, void *data);  /* default data into raw memory */
void lvrt_data_deflate(const void *tdr, void *data); /* frees what the data owns, zeroes it */
MgErr lvrt_data_copy(const void *tdr, const void *from, void *to); /* deep copy over valid data */

/* ActiveX variant external data (data.c): a pointer-sized slot, NULL (zeros) for an empty
 * variant; deflate frees what it holds and zeroes it, copy is a deep copy over valid data. */
void lvrt_activex_variant_deflate(void *data);
MgErr lvrt_activex_variant_copy(const void *from, void *to);

/* VIs (vi.c): the reference of the VI loaded for (name, clone, context) without loading it, 0 if
 * none; the AppDomain registered for the context of a VI, NULL if none; NCGPurge forgets a VI. */
int64_t lvrt_find_vi_reference(const char *name, int32_t cloneNumber, void *context);
void *lvrt_vi_app_domain(int64_t reference);
void NCGPurge(int64_t reference);

#endif
