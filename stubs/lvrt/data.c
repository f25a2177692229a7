/* Stand-in for the native runtime engine (lvrt): its data part. It is not the real engine.
 * - the memory manager (DSNewHandle, DSSetHandleSize, DSGetHandleSize, DSDisposeHandle,
 *   DSNewPointer, DSDisposePointer), done for real: a handle points to a master pointer that
 *   points to the block, and every block (handle or pointer) has a header in front of it that
 *   keeps its size;
 * - the exports that NativeDataLibrary binds for type descriptors (TDRs), data, variants, paths,
 *   refnums, class data and ActiveX variants. Not yet: each of those is a placeholder that answers
 *   "not supported" (or nothing) until a later issue gives it its work.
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

/* NativeDataLibrary.ArrayType */
enum {
    kArrayTypeVariable = 0,
    kArrayTypeFixed = 1,
    kArrayTypeBounded = 2
};

/* NativeDataLibrary.MeasurementDataFlavor (-1: not measurement data) */
enum {
    kTimestamp = 0,
    kUniformFloat32Waveform = 1,
    kUniformFloat64Waveform = 2,
    kUniformInt8Waveform = 3,
    kUniformInt16Waveform = 4,
    kUniformInt32Waveform = 5,
    kUniformInt64Waveform = 6,
    kUniformUInt8Waveform = 7,
    kUniformUInt16Waveform = 8,
    kUniformUInt32Waveform = 9,
    kUniformUInt64Waveform = 10,
    kUniformComplex64Waveform = 11,
    kUniformComplex128Waveform = 12,
    kDigitalTable = 13,
    kDigitalWaveform = 14
};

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

/* ExternalDataTypeKind (managed, existing) */
enum {
    kUnknownExternalDataType = 0,
    kActiveXVariant = 1,
    kActiveXIDispatch = 2,
    kActiveXIUnknown = 3
};

/* NativeDataLibrary.DimInfo */
typedef struct {
    int32_t arrayType;
    int32_t size;       /* fixed size or bound; 0 for a variable dimension */
} DimInfo;

/* NativeDataLibrary.FixedPointInfo */
typedef struct {
    int32_t isSigned;
    uint32_t leftBits;  /* bits left of the binary point */
    uint32_t rightBits; /* bits right of the binary point (fractional bits) */
    int32_t includeOverflow;
} FixedPointInfo;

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
#define POINTER_BLOCK_MAGIC ((size_t)0x50544c42u) /* block of a pointer */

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
    void **masterPointer = malloc(sizeof(void *));
    if (!masterPointer) {
        LVRT_LOG(kLogWarning, 301, "DSNewHandle: out of memory");
        return NULL;
    }
    void *block = new_block(size, HANDLE_BLOCK_MAGIC);
    if (!block) {
        free(masterPointer);
        LVRT_LOG(kLogWarning, 302, "DSNewHandle: out of memory for %zu bytes", size);
        return NULL;
    }
    *masterPointer = block;
    return masterPointer;
}

/* The header of a handle's block, or NULL (logged) when the handle is not one. */
static BlockHeader *handle_header(UHandle handle, const char *function)
{
    if (!handle || !*handle) {
        LVRT_LOG(kLogWarning, 303, "%s: not a handle", function);
        return NULL;
    }
    BlockHeader *header = block_header(*handle);
    if (header->info.magic != HANDLE_BLOCK_MAGIC) {
        LVRT_LOG(kLogWarning, 304, "%s: not a handle", function);
        return NULL;
    }
    return header;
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

LVRT_EXPORT MgErr DSDisposeHandle(UHandle handle)
{
    if (!handle) {
        return mgNoErr;
    }
    if (!handle_header(handle, "DSDisposeHandle")) {
        return mgArgErr;
    }
    free_block(*handle);
    *handle = NULL;
    free(handle);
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

LVRT_EXPORT MgErr DSDisposePointer(void *pointer)
{
    if (!pointer) {
        return mgNoErr;
    }
    if (block_header(pointer)->info.magic != POINTER_BLOCK_MAGIC) {
        LVRT_LOG(kLogWarning, 307, "DSDisposePointer: not a pointer from DSNewPointer");
        return mgArgErr;
    }
    free_block(pointer);
    return mgNoErr;
}

/* ---------------------------------------------------------------------------------------------
 * Type descriptors
 * ------------------------------------------------------------------------------------------- */

/* Type code (NativeTypeCode) of a type. */
LVRT_EXPORT int32_t NCGGetNativeDataTypeTypeCode(TdrPointer tdr)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    return 0;
}

/* MeasurementDataFlavor of a measurement data type; -1 for other types. */
LVRT_EXPORT int32_t NCGGetMeasurementDataFlavor(TdrPointer tdr)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    return -1;
}

/* Rank of an array or sub-array type; -1 for other types. */
LVRT_EXPORT int32_t NCGGetNativeDataTypeArrayRank(TdrPointer tdr)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    return -1;
}

/* Name of a type (of a cluster element: the element's name); "" when unnamed. */
LVRT_EXPORT MgErr NCGGetNativeDataTypeName(TdrPointer tdr, char **name)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    *name = NULL;
    return mgNotSupported;
}

/* Key equal for identical types (typedef information included), even allocated separately. */
LVRT_EXPORT void *NCGGetNativeDataTypeKey(TdrPointer tdr)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    return NULL;
}

/* Bytes data of a type takes in place (a handle's size for strings and arrays). */
LVRT_EXPORT int32_t NCGGetNativeDataSize(TdrPointer tdr)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    return 0;
}

/* New descriptor of the element type of an array or sub-array (index 0) or of cluster element
 * `index` (counted from 0); mgArgErr for an index out of range. */
LVRT_EXPORT MgErr NCGGetNativeDataTypeElementType(TdrPointer tdr, uint32_t index, TdrPointer *elementType)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    (void)index;
    *elementType = NULL;
    return mgNotSupported;
}

/* Number of elements of a cluster type; 0 for other types. */
LVRT_EXPORT uint32_t NCGGetNativeDataTypeNumberOfElements(TdrPointer tdr)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    return 0;
}

/* `offset` rounded up to the alignment of data of the type. */
LVRT_EXPORT int64_t NCGGetNativeDataSpaceAlignmentOffset(TdrPointer tdr, int64_t offset)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    (void)offset;
    return -1;
}

/* Nonzero when data of the type is flattened through an external deep copy. */
LVRT_EXPORT int32_t NCGIsDataValueReferenceExternal(TdrPointer tdr)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    return 0;
}

/* New descriptor equal to `tdr`. */
LVRT_EXPORT MgErr NCGCopyNativeDataType(TdrPointer tdr, TdrPointer *copy)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    *copy = NULL;
    return mgNotSupported;
}

/* Deletes a descriptor handed out by this part; NULL is ignored. */
LVRT_EXPORT MgErr NCGDeleteNativeType(TdrPointer tdr)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    return mgNotSupported;
}

/* New descriptor of the array type a sub-array type views. */
LVRT_EXPORT MgErr NCGGetArrayTypeFromSubArrayType(TdrPointer subArrayType, TdrPointer *arrayType)
{
    /* not yet: later issue (type descriptors/data) */
    (void)subArrayType;
    *arrayType = NULL;
    return mgNotSupported;
}

/* New descriptor of the string type a sub-string type views. */
LVRT_EXPORT MgErr NCGGetStringTypeFromSubStringType(TdrPointer subStringType, TdrPointer *stringType)
{
    /* not yet: later issue (type descriptors/data) */
    (void)subStringType;
    *stringType = NULL;
    return mgNotSupported;
}

/* Names of an enum type's values in value order: `*count` strings in a list (see the top). */
LVRT_EXPORT MgErr NCGGetEnumInfo(TdrPointer tdr, int32_t *count, char ***names)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    *count = 0;
    *names = NULL;
    return mgNotSupported;
}

/* RefnumFlavor of a refnum type. */
LVRT_EXPORT int32_t NCGGetRefnumFlavor(TdrPointer tdr)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    return -1;
}

/* Nonzero when the type is a typedef. */
LVRT_EXPORT int32_t NCGHasTypedef(TdrPointer tdr)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    return 0;
}

/* Name of the type's typedef; "" when it has none. */
LVRT_EXPORT MgErr NCGGetTypedefName(TdrPointer tdr, char **name)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    *name = NULL;
    return mgNotSupported;
}

/* Assembly-qualified .NET type name the type carries; "" when it has none. */
LVRT_EXPORT MgErr NCGGetNativeDataTypeAssemblyQualifiedName(TdrPointer tdr, char **name)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    *name = NULL;
    return mgNotSupported;
}

/* ExternalDataTypeKind of an external data type; kUnknownExternalDataType for other types. */
LVRT_EXPORT int32_t NCGGetExternalDataTypeKind(TdrPointer tdr)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    return kUnknownExternalDataType;
}

/* Representation of a fixed-point or complex fixed-point type. */
LVRT_EXPORT MgErr NCGGetFixedPointInfo(TdrPointer tdr, FixedPointInfo *info)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    memset(info, 0, sizeof *info);
    return mgNotSupported;
}

/* Fills dims[0..rank-1] for an array type of that rank and gives a new descriptor of its element
 * type; mgArgErr when `rank` is not the type's rank. */
LVRT_EXPORT MgErr NCGGetArrayInfo(TdrPointer arrayType, int32_t rank, DimInfo *dims, TdrPointer *elementType)
{
    /* not yet: later issue (type descriptors/data) */
    (void)arrayType;
    (void)rank;
    (void)dims;
    *elementType = NULL;
    return mgNotSupported;
}

/* New descriptor built from the JSON type text that the managed type serialization writes,
 * named `name` (may be ""). */
LVRT_EXPORT MgErr NCGCreateNativeDataTypeFromJsonFlatTDR(const char *jsonFlatTdr, const char *name, TdrPointer *tdr)
{
    /* not yet: later issue (type descriptors/data) */
    (void)jsonFlatTdr;
    (void)name;
    *tdr = NULL;
    return mgNotSupported;
}

/* New descriptor built from a flattened type of `flattenedTypeSize` bytes. */
LVRT_EXPORT MgErr NCGUnflattenNativeDataType(NativeLVContext context, const uint8_t *flattenedType, uint32_t flattenedTypeSize,
    TdrPointer *tdr)
{
    /* not yet: later issue (type descriptors/data) */
    (void)context;
    (void)flattenedType;
    (void)flattenedTypeSize;
    *tdr = NULL;
    return mgNotSupported;
}

/* ---------------------------------------------------------------------------------------------
 * Data
 * ------------------------------------------------------------------------------------------- */

/* Frees what data of the type owns (handles, variant contents...) and leaves it at its default;
 * the memory the data sits in stays. */
LVRT_EXPORT MgErr NCGDeflateNativeData(TdrPointer tdr, void *data)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    (void)data;
    return mgNotSupported;
}

/* Deep copy of data of the type into a new DSNewPointer block of the type's size. */
LVRT_EXPORT MgErr NCGCopyNativeData(TdrPointer tdr, const void *data, void **copy)
{
    /* not yet: later issue (type descriptors/data) */
    (void)tdr;
    (void)data;
    *copy = NULL;
    return mgNotSupported;
}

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

/* Type and a copy (the caller's) of the ActiveX variant held by external data. */
LVRT_EXPORT MgErr NCGGetActiveXVariantInformation(const void *externalData, ActiveXVariantInformation *info)
{
    /* not yet: later issue (type descriptors/data) */
    (void)externalData;
    memset(info, 0, sizeof *info);
    return mgNotSupported;
}

/* Makes external data hold a copy of the given ActiveX variant. */
LVRT_EXPORT MgErr NCGSetActiveXVariantInformation(void *externalData, const ActiveXVariantInformation *info)
{
    /* not yet: later issue (type descriptors/data) */
    (void)externalData;
    (void)info;
    return mgNotSupported;
}
