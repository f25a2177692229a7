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

/* What the engine knows of the array a handle holds (kept with the handle, data.c): its rank, the
 * size of one element, the offset of the first element in the block (after the rank int32 sizes,
 * aligned for the element) and, when known, the array's type (a descriptor that lives for good:
 * lvrt_tdr_key). rank 0: the handle holds no array the engine knows of. */
typedef struct {
    int32_t rank;
    int32_t elementSize;
    int64_t dataOffset;
    const void *type;
} LvrtArrayShape;
int lvrt_handle_shape(UHandle handle, LvrtArrayShape *shape); /* 0 (shape zeroed) when unknown */
void lvrt_handle_set_shape(UHandle handle, const LvrtArrayShape *shape);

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
 * "data" is data as it sits in a dataspace: for strings, arrays and paths, the place that holds
 * the handle. Layouts and the type text: types.c. */
MgErr lvrt_tdr_from_json(const char *jsonText, const char *name, void **tdr);
/* The same from `length` bytes of JSON type text (a flattened type), not NUL-terminated. */
MgErr lvrt_tdr_from_json_bytes(const uint8_t *jsonText, size_t length, const char *name, void **tdr);
void *lvrt_tdr_copy(const void *tdr);         /* NULL when out of memory */
void lvrt_tdr_delete(void *tdr);
int lvrt_tdr_valid(const void *tdr);
int32_t lvrt_tdr_code(const void *tdr);
size_t lvrt_tdr_size(const void *tdr);
size_t lvrt_tdr_alignment(const void *tdr);
int lvrt_tdr_same(const void *a, const void *b); /* same type (names aside) */
/* The parts of a type, borrowed (they live as long as `tdr`): */
const char *lvrt_tdr_name(const void *tdr);          /* "" when unnamed; a cluster element's name */
const char *lvrt_tdr_typedef_name(const void *tdr);  /* NULL when the type is no typedef */
int32_t lvrt_tdr_element_count(const void *tdr);     /* cluster elements; 0 for other types */
const void *lvrt_tdr_element(const void *tdr, int32_t index); /* cluster element `index`, the
                                                      * element of an array / sub-array (index 0);
                                                      * NULL otherwise */
size_t lvrt_tdr_element_offset(const void *tdr, int32_t index); /* of cluster element `index` */
int32_t lvrt_tdr_rank(const void *tdr);              /* arrays and sub-arrays; -1 otherwise */
const DimInfo *lvrt_tdr_dims(const void *tdr);       /* an array's dimensions; NULL otherwise */
const void *lvrt_tdr_viewed(const void *tdr);        /* the array type a sub-array views, the string
                                                      * type a sub-string views; NULL otherwise */
const void *lvrt_tdr_key(const void *tdr);           /* one descriptor per distinct type (names of
                                                      * elements, enum strings, typedefs included,
                                                      * the type's own name aside); lives for good */
MgErr lvrt_data_init(const void *tdr, void *data);  /* default data into raw memory */
void lvrt_data_deflate(const void *tdr, void *data); /* frees what the data owns, zeroes it */
MgErr lvrt_data_copy(const void *tdr, const void *from, void *to); /* deep copy over valid data */
/* Flattened data (format: types.c) of `size` bytes into raw memory `data`; on error the memory
 * holds zeroed data and mgArgErr is returned. `*used` (may be NULL) gets the bytes read. */
MgErr lvrt_data_unflatten(const void *tdr, const uint8_t *bytes, size_t size, void *data, size_t *used);
int32_t lvrt_tdr_refnum_flavor(const void *tdr);     /* RefnumFlavor of a refnum type; -1 otherwise */
const char *lvrt_tdr_class_name(const void *tdr);    /* of class data's type; NULL otherwise */
/* Default array data of `rank` with the given sizes (shape tagged), elements default: a new handle. */
UHandle lvrt_array_new(const void *arrayType, const int32_t *sizes);

/* Appends an entry of `rank` dimensions (sizes) to chart history data of the type (History(...),
 * layout: types.c): a 1-D entry's `count` values go into the ring after the entries it got last, a
 * 2-D or 3-D entry replaces the array; values are converted to the entry type. mgArgErr when the
 * type is no chart history or the values do not fit. */
MgErr lvrt_chart_append(const void *tdr, void *data, int32_t rank, const int32_t *sizes, const double *values, int32_t count);

/* The objects that data of variants, tag refnums and classes points to (data.c; layouts there): each
 * free takes NULL too; each copy (NULL for NULL) and new sets *copy / *object, NULL on error. */
void lvrt_variant_free(void *variant);
MgErr lvrt_variant_copy(const void *variant, void **copy);
void lvrt_refnum_free(void *refnum);
MgErr lvrt_refnum_copy(const void *refnum, void **copy);
MgErr lvrt_class_new(const char *className, void **object);
void lvrt_class_free(void *object);
MgErr lvrt_class_copy(const void *object, void **copy);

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

/* ActiveX variant external data (data.c): a pointer-sized slot, NULL (zeros) for an empty
 * variant; deflate frees what it holds and zeroes it, copy is a deep copy over valid data. */
void lvrt_activex_variant_deflate(void *data);
MgErr lvrt_activex_variant_copy(const void *from, void *to);

/* VIs (vi.c): the reference of the VI loaded for (name, clone, context) without loading it, 0 if
 * none; the IUnknown of the AppDomain registered for the context of a VI, NULL if none; NCGPurge
 * forgets a VI. */
int64_t lvrt_find_vi_reference(const char *name, int32_t cloneNumber, void *context);
void *lvrt_vi_app_domain(int64_t reference);
void NCGPurge(int64_t reference);

/* .NET (execution.c): the IUnknown of the object a GCHandle holds, made by the host's function (one
 * reference taken; NULL when the host handed in none); releasing such an IUnknown (NULL: nothing). */
void *lvrt_iunknown_for_handle(void *handle);
void lvrt_iunknown_release(void *unknown);

/* Events (vi.c): delivers an event to the running VI whose event structure registered the oracle,
 * to be handled there and completed with complete(data); mgArgErr when no running VI did. */
MgErr lvrt_occur_event(uint32_t oracle, uint32_t eventType, uint32_t instance, void *data, void (*complete)(void *));

#endif
