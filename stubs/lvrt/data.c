/* Stand-in for the native runtime engine (lvrt): its data part. It is not the real engine.
 * - the memory manager (DSNewHandle, DSSetHandleSize, DSGetHandleSize, DSDisposeHandle,
 *   DSNewPointer, DSDisposePointer), done for real: a handle points to a master pointer that
 *   points to the block, and every block (the master pointer too) has a header in front of it
 *   that keeps its size and what it is;
 * - the exports that NativeDataLibrary binds for data of arrays, sub-arrays and sub-strings,
 *   variants, paths, refnums, class data and ActiveX variants (done: ActiveX variants, see their
 *   section). Not yet: each of the others is a placeholder that answers "not supported" (or
 *   nothing) until a later issue gives it its work.
 *   Type descriptors and deflate / copy of data are in types.c.
 *
 * Conventions of those exports (the managed side relies on them):
 * - every TdrPointer handed back is a new descriptor that the caller owns and deletes with
 *   NCGDeleteNativeType;
 * - strings going in are null-terminated UTF-8; strings handed back are null-terminated UTF-8
 *   blocks from DSNewPointer that the caller frees with DSDisposePointer (never NULL on success:
 *   "" when there is nothing); a list of strings is a DSNewPointer block of such pointers, freed
 *   the same way (the block and each string);
 * - "data" is data as it sits in a dataspace or a cluster: for strings, arrays and paths, the
 *   place that holds the handle; a string handle holds an int32 byte count followed by the UTF-8
 *   bytes, an array handle holds one int32 size per dimension followed by the aligned elements;
 * - on error, out parameters are set to NULL/0 and nothing is handed over. */
#include "lvrt.h"

#include <stdlib.h>
#include <string.h>

typedef void *TdrPointer;
typedef void *NativeLVContext;

/* NativeDataLibrary.NativePathType */
enum {
    kAbsolutePath = 0,
    kRelativePath = 1,
    kNotAPath = 2,
    kUncPath = 3
};

/* NativeDataLibrary.RefnumFlavor; NativeDataLibrary.RefnumKind uses the two tag values. */
enum {
    kUnusedRefnumKind = 0,
    kGenericRefnumKind = 1,
    kAutoRefnumKind = 2,
    kByteStreamRefnumKind = 3,
    kDataLogRefnumKind = 4,
    kDeviceRefnumKind = 5,
    kOccurRefnumKind = 6,
    kTcpNetConnRefnumKind = 7,
    kUdpNetConnRefnumKind = 8,
    kIrdaNetConnRefnumKind = 9,
    kMenuRefnumKind = 10,
    kQueueRefnumKind = 11,
    kNotifierRefnumKind = 12,
    kDataSocketRefnumKind = 13,
    kVisaRefnumKind = 14,
    kOldVisaRefnumKind = 15,
    kIviRefnumKind = 16,
    kOldIviRefnumKind = 17,
    kDaqmxRefnumKind = 18,
    kGenClassRefnumKind = 19,
    kGenClassTagRefnumKind = 20,
    kGenClassTagFlattenRefnumKind = 21,
    kEngineObjectRefnumKind = 22, /* the engine's own objects (application, VI, control...) */
    kUDClassInstRefnumKind = 23
};

/* Marshaling.ActiveXVariantInformationStruct: the variant type (VT_*) and a native VARIANT in COM
 * task memory. Handed back, the VARIANT is the caller's (the managed side frees it with
 * Marshal.FreeCoTaskMem, which is free() under Mono, so the stand-in allocates it with malloc);
 * passed in, it stays the caller's and is copied. */
typedef struct {
    int32_t activeXVariantType;
    void *variantDataPointer;
} ActiveXVariantInformation;

/* ---------------------------------------------------------------------------------------------
 * Memory manager
 * ------------------------------------------------------------------------------------------- */

#define HANDLE_BLOCK_MAGIC ((size_t)0x48444c42u)  /* block of a handle */
#define MASTER_BLOCK_MAGIC ((size_t)0x4d53544cu)  /* master pointer of a handle */
#define POINTER_BLOCK_MAGIC ((size_t)0x50544c42u) /* block of a pointer */
#define BUFFER_BLOCK_MAGIC ((size_t)0x42554642u)  /* data buffer (NCGAllocateTdrDataBuffer) */

/* The header in front of every block; the union keeps the block aligned for any type. */
typedef union {
    struct {
        size_t size;
        size_t magic;
    } info;
    max_align_t alignment;
} BlockHeader;

static BlockHeader *block_header(void *block)
{
    return (BlockHeader *)block - 1;
}

static size_t block_magic(void *block)
{
    return block_header(block)->info.magic;
}

/* A new zeroed block of the given size with its header filled in, or NULL. */
static void *new_block(size_t size, size_t magic)
{
    if (size > SIZE_MAX - sizeof(BlockHeader)) {
        return NULL;
    }
    BlockHeader *header = calloc(1, sizeof(BlockHeader) + size);
    if (!header) {
        return NULL;
    }
    header->info.size = size;
    header->info.magic = magic;
    return header + 1;
}

static void free_block(void *block)
{
    BlockHeader *header = block_header(block);
    header->info.magic = 0;
    free(header);
}

LVRT_EXPORT UHandle DSNewHandle(size_t size)
{
    void **masterPointer = new_block(sizeof(void *), MASTER_BLOCK_MAGIC);
    void *block = masterPointer ? new_block(size, HANDLE_BLOCK_MAGIC) : NULL;
    if (!block) {
        if (masterPointer) {
            free_block(masterPointer);
        }
        LVRT_LOG(kLogWarning, 302, "DSNewHandle: out of memory for %zu bytes", size);
        return NULL;
    }
    *masterPointer = block;
    return masterPointer;
}

/* The header of a handle's block, or NULL (logged) when the handle is not one. */
static BlockHeader *handle_header(UHandle handle, const char *function)
{
    if (!handle || block_magic(handle) != MASTER_BLOCK_MAGIC || !*handle || block_magic(*handle) != HANDLE_BLOCK_MAGIC) {
        LVRT_LOG(kLogWarning, 304, "%s: not a handle", function);
        return NULL;
    }
    return block_header(*handle);
}

LVRT_EXPORT MgErr DSSetHandleSize(UHandle handle, size_t size)
{
    BlockHeader *header = handle_header(handle, "DSSetHandleSize");
    if (!header) {
        return mgArgErr;
    }
    if (size > SIZE_MAX - sizeof(BlockHeader)) {
        return mFullErr;
    }
    size_t oldSize = header->info.size;
    BlockHeader *resized = realloc(header, sizeof(BlockHeader) + size);
    if (!resized) {
        LVRT_LOG(kLogWarning, 305, "DSSetHandleSize: out of memory for %zu bytes", size);
        return mFullErr;
    }
    if (size > oldSize) {
        memset((char *)(resized + 1) + oldSize, 0, size - oldSize);
    }
    resized->info.size = size;
    *handle = resized + 1;
    return mgNoErr;
}

LVRT_EXPORT size_t DSGetHandleSize(UHandle handle)
{
    if (!handle) {
        return 0;
    }
    BlockHeader *header = handle_header(handle, "DSGetHandleSize");
    return header ? header->info.size : 0;
}

/* Also frees a data buffer from NCGAllocateTdrDataBuffer: the library frees event data that way. */
LVRT_EXPORT MgErr DSDisposeHandle(UHandle handle)
{
    if (!handle) {
        return mgNoErr;
    }
    if (block_magic(handle) == BUFFER_BLOCK_MAGIC) {
        free_block(handle);
        return mgNoErr;
    }
    if (!handle_header(handle, "DSDisposeHandle")) {
        return mgArgErr;
    }
    free_block(*handle);
    *handle = NULL;
    free_block(handle);
    return mgNoErr;
}

LVRT_EXPORT void *DSNewPointer(size_t size)
{
    void *block = new_block(size, POINTER_BLOCK_MAGIC);
    if (!block) {
        LVRT_LOG(kLogWarning, 306, "DSNewPointer: out of memory for %zu bytes", size);
    }
    return block;
}

/* Frees a block from DSNewPointer or a data buffer from NCGAllocateTdrDataBuffer. */
LVRT_EXPORT MgErr DSDisposePointer(void *pointer)
{
    if (!pointer) {
        return mgNoErr;
    }
    if (block_magic(pointer) != POINTER_BLOCK_MAGIC && block_magic(pointer) != BUFFER_BLOCK_MAGIC) {
        LVRT_LOG(kLogWarning, 307, "DSDisposePointer: not a pointer from DSNewPointer");
        return mgArgErr;
    }
    free_block(pointer);
    return mgNoErr;
}

void *lvrt_new_data_buffer(size_t size)
{
    void *block = new_block(size, BUFFER_BLOCK_MAGIC);
    if (!block) {
        LVRT_LOG(kLogWarning, 308, "NCGAllocateTdrDataBuffer: out of memory for %zu bytes", size);
    }
    return block;
}

/* ---------------------------------------------------------------------------------------------
 * Data
 * ------------------------------------------------------------------------------------------- */

/* The elements a sub-array views, copied into a new DSNewPointer block holding data of the
 * matching array type. */
LVRT_EXPORT MgErr NCGCopyNativeSubArrayToArray(TdrPointer subArrayType, const void *subArray, void **copy)
{
    /* not yet: later issue (type descriptors/data) */
    (void)subArrayType;
    (void)subArray;
    *copy = NULL;
    return mgNotSupported;
}

/* The characters a sub-string views, copied into a new DSNewPointer block holding data of the
 * matching string type. */
LVRT_EXPORT MgErr NCGCopyNativeSubStringToString(TdrPointer subStringType, const void *subString, void **copy)
{
    /* not yet: later issue (type descriptors/data) */
    (void)subStringType;
    (void)subString;
    *copy = NULL;
    return mgNotSupported;
}

/* The elements a sub-array views, copied into a new array handle the caller disposes. */
LVRT_EXPORT MgErr NCGConvertSubArrayToArray(TdrPointer subArrayType, const void *subArray, UHandle *arrayHandle)
{
    /* not yet: later issue (type descriptors/data) */
    (void)subArrayType;
    (void)subArray;
    *arrayHandle = NULL;
    return mgNotSupported;
}

/* The characters a sub-string views, copied into a new string handle the caller disposes. */
LVRT_EXPORT MgErr NCGConvertSubStringToString(TdrPointer subStringType, const void *subString, UHandle *stringHandle)
{
    /* not yet: later issue (type descriptors/data) */
    (void)subStringType;
    (void)subString;
    *stringHandle = NULL;
    return mgNotSupported;
}

/* Current dimension sizes of the array held at `arrayData` (`*rank` int32 values in a DSNewPointer
 * block) and its sub-types (`*subTypeCount` new descriptors in a DSNewPointer block). */
LVRT_EXPORT MgErr NCGGetArrayInformation(const void *arrayData, int32_t *rank, int32_t **sizes, int32_t *subTypeCount,
    TdrPointer **subTypes)
{
    /* not yet: later issue (type descriptors/data) */
    (void)arrayData;
    *rank = 0;
    *sizes = NULL;
    *subTypeCount = 0;
    *subTypes = NULL;
    return mgNotSupported;
}

/* Sets the dimension sizes of the array held at `arrayData` to dims[i].size. */
LVRT_EXPORT MgErr NCGSetArrayDim(void *arrayData, const DimInfo *dims, int32_t rank)
{
    /* not yet: later issue (type descriptors/data) */
    (void)arrayData;
    (void)dims;
    (void)rank;
    return mgNotSupported;
}

/* Writes the dimension sizes dims[0..rank-1] of the array held at `arrayData` after its elements
 * were written; dimInfos (NULL: all variable) are the type's dimensions; rank 0 empties it. */
LVRT_EXPORT MgErr NCGSetArrayDims(void *arrayData, const DimInfo *dimInfos, const int32_t *dims, int32_t rank)
{
    /* not yet: later issue (type descriptors/data) */
    (void)arrayData;
    (void)dimInfos;
    (void)dims;
    (void)rank;
    return mgNotSupported;
}

/* Checks the data's dimension sizes dims[0..rank-1] against the type's fixed and bounded
 * dimensions (dimInfos, NULL: all variable) and makes the array held at `arrayData` large enough
 * for the elements (allocating the handle when the place holds NULL). sizeOfRankSizes: bytes the
 * sizes take; dataOffset: offset of the first element in the block; validOnly nonzero: data that
 * does not fit is mgArgErr, zero: it is cut to the dimension. reservedA/B: callers pass 0. */
LVRT_EXPORT MgErr NCGValidateArrayDims(void *arrayData, const int32_t *dims, const DimInfo *dimInfos, int32_t rank,
    int64_t sizeOfRankSizes, int64_t dataOffset, int32_t elementSize, int32_t reservedA, int32_t reservedB,
    int32_t validOnly)
{
    /* not yet: later issue (type descriptors/data) */
    (void)arrayData;
    (void)dims;
    (void)dimInfos;
    (void)rank;
    (void)sizeOfRankSizes;
    (void)dataOffset;
    (void)elementSize;
    (void)reservedA;
    (void)reservedB;
    (void)validOnly;
    return mgNotSupported;
}

/* ---------------------------------------------------------------------------------------------
 * Variants
 * ------------------------------------------------------------------------------------------- */

/* New descriptor of the type of the data the variant holds (void when empty) and a pointer to
 * that data inside the variant. */
LVRT_EXPORT MgErr NCGGetInnerTypeAndDataPtrOfVariant(void *variant, TdrPointer *innerType, void **dataPointer)
{
    /* not yet: later issue (type descriptors/data) */
    (void)variant;
    *innerType = NULL;
    *dataPointer = NULL;
    return mgNotSupported;
}

/* Makes the variant hold the default data of the type given as JSON type text, dropping what it
 * held (attributes included). */
LVRT_EXPORT MgErr NCGSetVariantInnerTypeAndInflateDefaultData(void *variant, NativeLVContext context, const char *jsonInnerType)
{
    /* not yet: later issue (type descriptors/data) */
    (void)variant;
    (void)context;
    (void)jsonInnerType;
    return mgNotSupported;
}

/* A new empty variant (a DSNewPointer block laid out as variant data), to become an attribute
 * value through NCGAddAttributeToVariant. */
LVRT_EXPORT MgErr NCGCreateVariant(void **variant)
{
    /* not yet: later issue (type descriptors/data) */
    *variant = NULL;
    return mgNotSupported;
}

/* The variant's attributes: `*count` names in a list (see the top) and, in a DSNewPointer block of
 * pointers, copies of their values (each variant data of its own), freed with
 * NCGDeallocateCopiedAttributes. */
LVRT_EXPORT MgErr NCGGetNamesAndValuePtrsOfVariantAttributes(void *variant, int32_t *count, char ***names, void ***values)
{
    /* not yet: later issue (type descriptors/data) */
    (void)variant;
    *count = 0;
    *names = NULL;
    *values = NULL;
    return mgNotSupported;
}

/* Frees the attribute value copies from NCGGetNamesAndValuePtrsOfVariantAttributes. */
LVRT_EXPORT MgErr NCGDeallocateCopiedAttributes(void *const *values, int32_t count)
{
    /* not yet: later issue (type descriptors/data) */
    (void)values;
    (void)count;
    return mgNotSupported;
}

/* Gives the variant the named attributes: copies the names, takes over the values (from
 * NCGCreateVariant); an attribute of the same name is replaced. */
LVRT_EXPORT MgErr NCGAddAttributeToVariant(void *variant, const char *const *names, void *const *values, int32_t count)
{
    /* not yet: later issue (type descriptors/data) */
    (void)variant;
    (void)names;
    (void)values;
    (void)count;
    return mgNotSupported;
}

/* ---------------------------------------------------------------------------------------------
 * Paths
 * ------------------------------------------------------------------------------------------- */

/* Kind (NativePathType) and components (`*count` strings in a list, see the top) of path data. */
LVRT_EXPORT MgErr NCGReadNativePath(const void *pathData, int32_t *pathType, int32_t *count, char ***components)
{
    /* not yet: later issue (type descriptors/data) */
    (void)pathData;
    *pathType = kNotAPath;
    *count = 0;
    *components = NULL;
    return mgNotSupported;
}

/* Replaces path data with a path of the given kind and components. */
LVRT_EXPORT MgErr NCGWriteNativePath(void *pathData, int32_t pathType, const char *const *components, int32_t count)
{
    /* not yet: later issue (type descriptors/data) */
    (void)pathData;
    (void)pathType;
    (void)components;
    (void)count;
    return mgNotSupported;
}

/* ---------------------------------------------------------------------------------------------
 * Refnums
 * ------------------------------------------------------------------------------------------- */

/* A new refnum object of the kind (kGenClassTagRefnumKind or kGenClassTagFlattenRefnumKind)
 * named `name`; the refnum data it is stored in owns it. */
LVRT_EXPORT MgErr NCGCreateRefnum(const char *name, int32_t kind, void **refnum)
{
    /* not yet: later issue (type descriptors/data) */
    (void)name;
    (void)kind;
    *refnum = NULL;
    return mgNotSupported;
}

/* The name handle (owned by the refnum object) of the refnum object held by refnum data. */
LVRT_EXPORT MgErr NCGExtractNameFromRefObj(const void *refnumData, UHandle *nameHandle)
{
    /* not yet: later issue (type descriptors/data) */
    (void)refnumData;
    *nameHandle = NULL;
    return mgNotSupported;
}

/* ---------------------------------------------------------------------------------------------
 * Class data
 * ------------------------------------------------------------------------------------------- */

/* Keeps a copy of class data under a new cookie (never 0). */
LVRT_EXPORT MgErr NCGAllocateCookieForClassDataItem(const void *classData, uint32_t *cookie)
{
    /* not yet: later issue (type descriptors/data) */
    (void)classData;
    *cookie = 0;
    return mgNotSupported;
}

/* Writes a copy of the class data kept under the cookie into class data of the type. */
LVRT_EXPORT MgErr NCGMarshalClassDataItem(uint32_t cookie, TdrPointer tdr, void *classData)
{
    /* not yet: later issue (type descriptors/data) */
    (void)cookie;
    (void)tdr;
    (void)classData;
    return mgNotSupported;
}

/* Qualified name of the class of the data kept under the cookie. */
LVRT_EXPORT MgErr NCGGetClassNameFromCookie(uint32_t cookie, char **className)
{
    /* not yet: later issue (type descriptors/data) */
    (void)cookie;
    *className = NULL;
    return mgNotSupported;
}

/* Frees the class data kept under the cookie. */
LVRT_EXPORT MgErr NCGReleaseClassDataCookie(uint32_t cookie)
{
    /* not yet: later issue (type descriptors/data) */
    (void)cookie;
    return mgNotSupported;
}

/* ---------------------------------------------------------------------------------------------
 * ActiveX variants
 * ------------------------------------------------------------------------------------------- */

/* ActiveX variants as external data. The data is a pointer-sized slot: NULL for an empty variant
 * (default data), else an engine block (DSNewPointer) holding the variant type given by the library
 * and the engine's own copy of the native VARIANT. A VARIANT is copied by its own VT: a BSTR (its
 * byte count in the 4 bytes before it, UTF-16 text, two zero bytes) is copied into a new malloc
 * block; numbers, booleans, empty and null, and interface pointers are copied as they are (the
 * stand-in makes no COM calls, so takes no reference on an object); what points to further memory
 * (VT_ARRAY, VT_BYREF, VT_VARIANT, VT_RECORD) is not supported. A VARIANT handed back keeps the
 * BSTR copy it holds: the library frees only the VARIANT block. */

enum {
    VT_EMPTY = 0, VT_BSTR = 8, VT_VARIANT = 12, VT_RECORD = 36, VT_ARRAY = 0x2000, VT_BYREF = 0x4000
};

/* Marshaling.NativeVariantStructure */
typedef struct {
    uint16_t vt;
    uint16_t reserved[3];
    void *data[2];
} Variant;

typedef struct {
    int32_t activeXVariantType;
    Variant variant;
} ExternalVariant;

/* Copies a VARIANT into `to` (raw memory). */
static MgErr variant_copy(const Variant *from, Variant *to)
{
    if ((from->vt & (VT_ARRAY | VT_BYREF)) || from->vt == VT_VARIANT || from->vt == VT_RECORD) {
        LVRT_LOG(kLogWarning, 309, "ActiveX variant of VT 0x%x: not supported", from->vt);
        return mgNotSupported;
    }
    *to = *from;
    if (from->vt == VT_BSTR && from->data[0]) {
        const uint8_t *text = from->data[0];
        uint32_t bytes;
        memcpy(&bytes, text - 4, sizeof bytes);
        uint8_t *copy = malloc(4 + (size_t)bytes + 2);
        if (!copy) {
            return mFullErr;
        }
        memcpy(copy, text - 4, 4 + (size_t)bytes);
        copy[4 + bytes] = copy[5 + bytes] = 0;
        to->data[0] = copy + 4;
    }
    return mgNoErr;
}

static void variant_clear(Variant *variant)
{
    if (variant->vt == VT_BSTR && variant->data[0]) {
        free((uint8_t *)variant->data[0] - 4);
    }
    memset(variant, 0, sizeof *variant);
}

/* A new engine block holding a copy of the variant, or NULL (*error set). */
static ExternalVariant *new_external_variant(int32_t activeXVariantType, const Variant *variant, MgErr *error)
{
    ExternalVariant *held = DSNewPointer(sizeof *held);
    *error = held ? variant_copy(variant, &held->variant) : mFullErr;
    if (*error) {
        DSDisposePointer(held);
        return NULL;
    }
    held->activeXVariantType = activeXVariantType;
    return held;
}

void lvrt_activex_variant_deflate(void *data)
{
    ExternalVariant **slot = data;
    if (*slot) {
        variant_clear(&(*slot)->variant);
        DSDisposePointer(*slot);
        *slot = NULL;
    }
}

MgErr lvrt_activex_variant_copy(const void *from, void *to)
{
    const ExternalVariant *source = *(ExternalVariant *const *)from;
    MgErr error = mgNoErr;
    ExternalVariant *copy = source ? new_external_variant(source->activeXVariantType, &source->variant, &error) : NULL;
    if (error) {
        return error;
    }
    lvrt_activex_variant_deflate(to);
    *(ExternalVariant **)to = copy;
    return mgNoErr;
}

/* Type and a copy (the caller's, from malloc) of the ActiveX variant held by external data. */
LVRT_EXPORT MgErr NCGGetActiveXVariantInformation(const void *externalData, ActiveXVariantInformation *info)
{
    memset(info, 0, sizeof *info);
    if (!externalData) {
        return mgArgErr;
    }
    const ExternalVariant *held = *(ExternalVariant *const *)externalData;
    Variant *copy = calloc(1, sizeof *copy);
    MgErr error = !copy ? mFullErr : held ? variant_copy(&held->variant, copy) : mgNoErr;
    if (error) {
        free(copy);
        return error;
    }
    info->activeXVariantType = held ? held->activeXVariantType : VT_EMPTY;
    info->variantDataPointer = copy;
    return mgNoErr;
}

/* Makes external data hold a copy of the given ActiveX variant; the given VARIANT stays the caller's. */
LVRT_EXPORT MgErr NCGSetActiveXVariantInformation(void *externalData, const ActiveXVariantInformation *info)
{
    if (!externalData || !info->variantDataPointer) {
        return mgArgErr;
    }
    MgErr error;
    ExternalVariant *held = new_external_variant(info->activeXVariantType, info->variantDataPointer, &error);
    if (!held) {
        return error;
    }
    lvrt_activex_variant_deflate(externalData);
    *(ExternalVariant **)externalData = held;
    return mgNoErr;
}
