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

/* Errors (errors.c). The table's description of a code, or NULL for a code it does not know. */
const char *lvrt_error_description(int32_t code);
/* The explanation of an error (status nonzero: an error, else a warning; no error for 0 and 0):
 * the location (the source before its tag), the explanation, and the bold runs in it (starts and
 * lengths in UTF-16 units, boldCount of each; NULL when there are none). All malloc blocks, the
 * caller's; on failure (mFullErr) all NULL and 0. */
MgErr lvrt_format_error(int status, int32_t code, const char *source, char **sourceOut, char **details,
                        int32_t **boldStart, int32_t **boldLengths, int32_t *boldCount);

/* VIs (vi.c). One VI of a chain, laid out as the library's CallStackEntryData: the call site in the
 * VI before it in the chain (NULL for the first), its runtime name, its clone number; the strings
 * belong to the VIs and stay while they live. */
typedef struct {
    const char *callerIdentifier;
    const char *viName;
    int32_t cloneNumber;
} LvrtCallStackEntry;

/* A VI's chain, outermost first and the VI last, in a malloc'd array of *count (>= 1) entries: with
 * creators 0 its callers at this moment, with creators 1 the call sites that made it a clone, back
 * to the first VI that is not a clone. mgArgErr for an unknown VI. */
MgErr lvrt_vi_chain(int64_t reference, int creators, LvrtCallStackEntry **entries, int32_t *count);

/* The library's CloneVIInfo. */
typedef struct {
    int64_t viReference;
    int32_t cloneNumber;
} LvrtCloneInfo;

/* The clones of the VI named so in a context, by clone number, in a malloc'd array (NULL when there
 * are none). mgArgErr for what is not a context. */
MgErr lvrt_vi_clones(const char *runtimeName, void *context, LvrtCloneInfo **clones, int32_t *count);

#endif
