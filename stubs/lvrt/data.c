/* Stand-in for the native runtime engine (lvrt): its data part. It is not the real engine.
 * - the memory manager (DSNewHandle, DSSetHandleSize, DSGetHandleSize, DSDisposeHandle,
 *   DSNewPointer, DSDisposePointer), done for real: a handle points to a master pointer that
 *   points to the block, and every block (the master pointer too) has a header in front of it
 *   that keeps its size and what it is; the host sees how many blocks are live through
 *   LVStubLiveBlockCount;
 * - the exports that NativeDataLibrary binds for data of arrays (dimensions), sub-arrays and
 *   sub-strings, paths (layouts: types.c), variants with attributes, tag refnums and their names,
 *   class data and its cookies (the objects their data points to: their sections below), and for
 *   ActiveX variants (see their section). Type descriptors and default data, deflate, copy and
 *   unflatten of data are in types.c.
 * - a handle's master pointer block also keeps the shape of the array the handle holds
 *   (LvrtArrayShape: rank, element size and offset, its type when known), so that the array
 *   exports, which are given only the place that holds the handle, know its rank.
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

#include <pthread.h>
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

/* Blocks allocated and not yet freed (master pointers of handles included). */
static int64_t g_liveBlocks;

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
    __atomic_add_fetch(&g_liveBlocks, 1, __ATOMIC_RELAXED);
    return header + 1;
}

static void free_block(void *block)
{
    BlockHeader *header = block_header(block);
    header->info.magic = 0;
    free(header);
    __atomic_sub_fetch(&g_liveBlocks, 1, __ATOMIC_RELAXED);
}

/* Host side: how many blocks of the memory manager are live (allocated and not yet freed; a
 * handle counts two, its master pointer and its block), so the host can see data being freed. */
LVRT_EXPORT int64_t LVStubLiveBlockCount(void)
{
    return __atomic_load_n(&g_liveBlocks, __ATOMIC_RELAXED);
}

/* The master pointer block of a handle: the pointer to the block first (a handle is a pointer to
 * it), then what the engine knows of the array the handle holds, if it holds one. */
typedef struct {
    void *block;
    LvrtArrayShape shape;
} Master;

LVRT_EXPORT UHandle DSNewHandle(size_t size)
{
    void **masterPointer = new_block(sizeof(Master), MASTER_BLOCK_MAGIC);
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

int lvrt_handle_shape(UHandle handle, LvrtArrayShape *shape)
{
    if (!handle || !handle_header(handle, "lvrt_handle_shape") || ((Master *)handle)->shape.rank <= 0) {
        memset(shape, 0, sizeof *shape);
        return 0;
    }
    *shape = ((Master *)handle)->shape;
    return 1;
}

void lvrt_handle_set_shape(UHandle handle, const LvrtArrayShape *shape)
{
    if (handle && handle_header(handle, "lvrt_handle_set_shape")) {
        ((Master *)handle)->shape = *shape;
    }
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

/* A list of `count` strings (see the top), or NULL. */
static char **new_string_list(int32_t count)
{
    return DSNewPointer(((size_t)count + 1) * sizeof(char *));
}

/* Frees a list of strings of which the first `count` are filled. */
static void free_string_list(char **list, int32_t count)
{
    for (int32_t i = 0; list && i < count; i++) {
        DSDisposePointer(list[i]);
    }
    DSDisposePointer(list);
}

/* Copies the elements a sub-array views (sub-array data, types.c) into a new handle of data of
 * the array type it views: element [i0, i1...] is the viewed array's element
 * [first0 + i0*step0, first1 + i1*step1...]; mgArgErr when a viewed element is out of range. */
static MgErr subarray_to_array(const void *subArrayType, const void *subArray, UHandle *arrayHandle)
{
    const void *arrayType = lvrt_tdr_viewed(subArrayType), *elementType = lvrt_tdr_element(arrayType, 0);
    int32_t rank = lvrt_tdr_rank(subArrayType);
    UHandle source = *(UHandle const *)subArray;
    const int32_t *view = (const int32_t *)((const char *)subArray + sizeof(UHandle)); /* {first, count, step} each */
    LvrtArrayShape shape;
    size_t elementSize = lvrt_tdr_size(elementType), total = 1;
    int32_t *sizes = calloc((size_t)rank, sizeof *sizes), *index = calloc((size_t)rank, sizeof *index);
    *arrayHandle = NULL;
    if (!sizes || !index) {
        free(sizes);
        free(index);
        return mFullErr;
    }
    if (!lvrt_handle_shape(source, &shape)) {
        shape.rank = rank;
        shape.dataOffset = (int64_t)(((size_t)rank * sizeof(int32_t) + lvrt_tdr_alignment(elementType) - 1) /
                                     lvrt_tdr_alignment(elementType) * lvrt_tdr_alignment(elementType));
    }
    MgErr err = shape.rank == rank ? mgNoErr : mgArgErr;
    for (int32_t d = 0; err == mgNoErr && d < rank; d++) {
        int32_t first = view[3 * d], count = view[3 * d + 1], step = view[3 * d + 2], dim = 0;
        if (source) {
            memcpy(&dim, (char *)*source + d * sizeof dim, sizeof dim);
        }
        int64_t last = (int64_t)first + (int64_t)(count - 1) * step;
        if (count < 0 || (count > 0 && (first < 0 || first >= dim || last < 0 || last >= dim))) {
            err = mgArgErr;
        }
        sizes[d] = count;
        total *= count > 0 ? (size_t)count : 0;
    }
    UHandle array = err == mgNoErr ? lvrt_array_new(arrayType, sizes) : NULL;
    if (err == mgNoErr && !array) {
        err = mFullErr;
    }
    for (size_t i = 0; err == mgNoErr && i < total; i++) {
        size_t from = 0;
        for (int32_t d = 0; d < rank; d++) {
            int32_t dim;
            memcpy(&dim, (char *)*source + d * sizeof dim, sizeof dim);
            from = from * (size_t)dim + (size_t)(view[3 * d] + index[d] * view[3 * d + 2]);
        }
        err = lvrt_data_copy(elementType, (char *)*source + shape.dataOffset + from * elementSize,
                             (char *)*array + shape.dataOffset + i * elementSize);
        for (int32_t d = rank - 1; d >= 0 && ++index[d] == sizes[d]; d--) {
            index[d] = 0;
        }
    }
    free(sizes);
    free(index);
    if (err != mgNoErr) {
        lvrt_data_deflate(arrayType, &array);
        return err;
    }
    *arrayHandle = array;
    return mgNoErr;
}

/* The characters a sub-string (sub-string data, types.c) views, in a new string handle. */
static MgErr substring_to_string(const void *subString, UHandle *stringHandle)
{
    UHandle source = *(UHandle const *)subString;
    int32_t first, count, length = 0;
    memcpy(&first, (const char *)subString + sizeof(UHandle), sizeof first);
    memcpy(&count, (const char *)subString + sizeof(UHandle) + sizeof first, sizeof count);
    if (source && DSGetHandleSize(source) >= sizeof length) {
        memcpy(&length, *source, sizeof length);
    }
    *stringHandle = NULL;
    if (first < 0 || count < 0 || (int64_t)first + count > length) {
        return mgArgErr;
    }
    UHandle string = DSNewHandle(sizeof count + (size_t)count);
    if (!string) {
        return mFullErr;
    }
    memcpy(*string, &count, sizeof count);
    if (count) {
        memcpy((char *)*string + sizeof count, (char *)*source + sizeof length + first, (size_t)count);
    }
    *stringHandle = string;
    return mgNoErr;
}

/* `handle` put in a new DSNewPointer block holding data of a handle's type, or NULL. */
static void *data_holding(UHandle handle)
{
    void **block = handle ? DSNewPointer(sizeof handle) : NULL;
    if (block) {
        *block = handle;
    } else {
        DSDisposeHandle(handle);
    }
    return block;
}

/* The elements a sub-array views, copied into a new DSNewPointer block holding data of the
 * matching array type. */
LVRT_EXPORT MgErr NCGCopyNativeSubArrayToArray(TdrPointer subArrayType, const void *subArray, void **copy)
{
    UHandle array = NULL;
    *copy = NULL;
    if (!lvrt_tdr_valid(subArrayType) || lvrt_tdr_code(subArrayType) != subArrayCode || !subArray) {
        return mgArgErr;
    }
    MgErr err = subarray_to_array(subArrayType, subArray, &array);
    if (err == mgNoErr && !(*copy = data_holding(array))) {
        err = mFullErr;
    }
    return err;
}

/* The characters a sub-string views, copied into a new DSNewPointer block holding data of the
 * matching string type. */
LVRT_EXPORT MgErr NCGCopyNativeSubStringToString(TdrPointer subStringType, const void *subString, void **copy)
{
    UHandle string = NULL;
    *copy = NULL;
    if (!lvrt_tdr_valid(subStringType) || lvrt_tdr_code(subStringType) != substringCode || !subString) {
        return mgArgErr;
    }
    MgErr err = substring_to_string(subString, &string);
    if (err == mgNoErr && !(*copy = data_holding(string))) {
        err = mFullErr;
    }
    return err;
}

/* The elements a sub-array views, copied into a new array handle the caller disposes. */
LVRT_EXPORT MgErr NCGConvertSubArrayToArray(TdrPointer subArrayType, const void *subArray, UHandle *arrayHandle)
{
    *arrayHandle = NULL;
    if (!lvrt_tdr_valid(subArrayType) || lvrt_tdr_code(subArrayType) != subArrayCode || !subArray) {
        return mgArgErr;
    }
    return subarray_to_array(subArrayType, subArray, arrayHandle);
}

/* The characters a sub-string views, copied into a new string handle the caller disposes. */
LVRT_EXPORT MgErr NCGConvertSubStringToString(TdrPointer subStringType, const void *subString, UHandle *stringHandle)
{
    *stringHandle = NULL;
    if (!lvrt_tdr_valid(subStringType) || lvrt_tdr_code(subStringType) != substringCode || !subString) {
        return mgArgErr;
    }
    return substring_to_string(subString, stringHandle);
}

/* Current dimension sizes of the array held at `arrayData` (`*rank` int32 values in a DSNewPointer
 * block) and its sub-types (`*subTypeCount` new descriptors in a DSNewPointer block: its element
 * type, when the engine knows the array's type). mgArgErr when the place holds no array the
 * engine knows of (NULL, or a handle that never held one). */
LVRT_EXPORT MgErr NCGGetArrayInformation(const void *arrayData, int32_t *rank, int32_t **sizes, int32_t *subTypeCount,
    TdrPointer **subTypes)
{
    LvrtArrayShape shape;
    UHandle handle = arrayData ? *(UHandle const *)arrayData : NULL;
    *rank = 0;
    *sizes = NULL;
    *subTypeCount = 0;
    *subTypes = NULL;
    if (!lvrt_handle_shape(handle, &shape)) {
        return mgArgErr;
    }
    int32_t *dims = DSNewPointer((size_t)shape.rank * sizeof *dims);
    TdrPointer *types = shape.type ? DSNewPointer(sizeof *types) : NULL;
    if (!dims || (shape.type && (!types || !(*types = lvrt_tdr_copy(lvrt_tdr_element(shape.type, 0)))))) {
        DSDisposePointer(dims);
        DSDisposePointer(types);
        return mFullErr;
    }
    memcpy(dims, *handle, (size_t)shape.rank * sizeof *dims);
    *rank = shape.rank;
    *sizes = dims;
    *subTypeCount = types ? 1 : 0;
    *subTypes = types;
    return mgNoErr;
}

/* Resizes the array held at `place` for elements of the given sizes and writes the sizes:
 * allocates the handle when the place holds NULL (with the shape given), frees the elements
 * dropped (when the array's type is known), zeroes the ones added (valid data). */
static MgErr resize_array(UHandle *place, const int32_t *sizes, const LvrtArrayShape *given)
{
    LvrtArrayShape shape;
    if (!lvrt_handle_shape(*place, &shape)) {
        if (*place || !given) {
            return mgArgErr;
        }
        shape = *given;
    }
    if (given && given->rank != shape.rank) {
        return mgArgErr;
    }
    size_t count = 1, old = 0;
    for (int32_t d = 0; d < shape.rank; d++) {
        if (sizes[d] < 0) {
            return mgArgErr;
        }
        count *= (size_t)sizes[d];
    }
    if (*place) {
        old = 1;
        for (int32_t d = 0; d < shape.rank; d++) {
            int32_t dim;
            memcpy(&dim, (char *)**place + d * sizeof dim, sizeof dim);
            old *= dim > 0 ? (size_t)dim : 0;
        }
        for (size_t i = count; shape.type && i < old; i++) {
            lvrt_data_deflate(lvrt_tdr_element(shape.type, 0), (char *)**place + shape.dataOffset + i * (size_t)shape.elementSize);
        }
    }
    size_t size = (size_t)shape.dataOffset + count * (size_t)shape.elementSize;
    if (!*place) {
        if (!(*place = DSNewHandle(size))) {
            return mFullErr;
        }
        lvrt_handle_set_shape(*place, &shape);
    } else if (DSSetHandleSize(*place, size) != mgNoErr) {
        return mFullErr;
    } else if (count > old) {
        memset((char *)**place + shape.dataOffset + old * (size_t)shape.elementSize, 0, (count - old) * (size_t)shape.elementSize);
    }
    memcpy(**place, sizes, (size_t)shape.rank * sizeof *sizes);
    return mgNoErr;
}

/* Sets the dimension sizes of the array held at `arrayData` to dims[i].size, resizing it (new
 * elements zeroed). */
LVRT_EXPORT MgErr NCGSetArrayDim(void *arrayData, const DimInfo *dims, int32_t rank)
{
    int32_t *sizes = calloc((size_t)(rank > 0 ? rank : 1), sizeof *sizes);
    LvrtArrayShape shape;
    if (!arrayData || !sizes || !lvrt_handle_shape(*(UHandle *)arrayData, &shape) || shape.rank != rank) {
        free(sizes);
        return sizes ? mgArgErr : mFullErr;
    }
    for (int32_t d = 0; d < rank; d++) {
        sizes[d] = dims[d].size;
    }
    MgErr err = resize_array(arrayData, sizes, NULL);
    free(sizes);
    return err;
}

/* Writes the dimension sizes dims[0..rank-1] of the array held at `arrayData` after its elements
 * were written; a fixed or bounded dimension (dimInfos, NULL: all variable) takes at most its
 * size; rank 0 empties it (every dimension 0). The handle keeps room for the elements written. */
LVRT_EXPORT MgErr NCGSetArrayDims(void *arrayData, const DimInfo *dimInfos, const int32_t *dims, int32_t rank)
{
    LvrtArrayShape shape;
    if (!arrayData || !lvrt_handle_shape(*(UHandle *)arrayData, &shape) || (rank != 0 && rank != shape.rank)) {
        return mgArgErr;
    }
    UHandle handle = *(UHandle *)arrayData;
    for (int32_t d = 0; d < shape.rank; d++) {
        int32_t size = rank ? dims[d] : 0;
        if (dimInfos && dimInfos[d].arrayType != kArrayTypeVariable && size > dimInfos[d].size) {
            size = dimInfos[d].size;
        }
        memcpy((char *)*handle + d * sizeof size, &size, sizeof size);
    }
    return mgNoErr;
}

/* Checks the data's dimension sizes dims[0..rank-1] against the type's fixed and bounded
 * dimensions (dimInfos, NULL: all variable) and makes the array held at `arrayData` large enough
 * for the elements (allocating the handle when the place holds NULL). sizeOfRankSizes: bytes the
 * sizes take; dataOffset: offset of the first element in the block; validOnly nonzero: data that
 * does not fit (other than a fixed size, larger than a bound) is mgArgErr, zero: it is written
 * whole and cut to the dimension by NCGSetArrayDims. reservedA/B: callers pass 0. */
LVRT_EXPORT MgErr NCGValidateArrayDims(void *arrayData, const int32_t *dims, const DimInfo *dimInfos, int32_t rank,
    int64_t sizeOfRankSizes, int64_t dataOffset, int32_t elementSize, int32_t reservedA, int32_t reservedB,
    int32_t validOnly)
{
    (void)reservedA;
    (void)reservedB;
    if (!arrayData || rank <= 0 || sizeOfRankSizes != (int64_t)rank * (int64_t)sizeof(int32_t) || dataOffset < sizeOfRankSizes ||
        elementSize < 0) {
        return mgArgErr;
    }
    for (int32_t d = 0; validOnly && dimInfos && d < rank; d++) {
        if ((dimInfos[d].arrayType == kArrayTypeFixed && dims[d] != dimInfos[d].size) ||
            (dimInfos[d].arrayType == kArrayTypeBounded && dims[d] > dimInfos[d].size)) {
            return mgArgErr;
        }
    }
    LvrtArrayShape shape = { rank, elementSize, dataOffset, NULL };
    return resize_array(arrayData, dims, &shape);
}

/* ---------------------------------------------------------------------------------------------
 * Variants
 * ------------------------------------------------------------------------------------------- */

/* Variant data is a pointer to a VariantObject (NULL: empty, no attributes). Attribute values are
 * variant data in DSNewPointer blocks of their own (as NCGCreateVariant makes them). */
#define VARIANT_MAGIC 0x56415231u
typedef struct {
    uint32_t magic;
    void *type;      /* the type of the data it holds (a TDR; Void when it holds none) */
    void *data;      /* malloc block of data of that type; NULL for Void */
    int32_t count;   /* attributes */
    char **names;    /* malloc strings */
    void **values;   /* variant data blocks (DSNewPointer) */
} VariantObject;

static VariantObject *variant_of(void *variantData)
{
    VariantObject *object = variantData ? *(VariantObject **)variantData : NULL;
    return object && object->magic == VARIANT_MAGIC ? object : NULL;
}

/* Frees a variant data block (an attribute value) and the object it points to. */
static void free_variant_block(void *block)
{
    if (block) {
        lvrt_variant_free(*(void **)block);
        DSDisposePointer(block);
    }
}

void lvrt_variant_free(void *variant)
{
    VariantObject *object = variant;
    if (!object) {
        return;
    }
    if (object->data) {
        lvrt_data_deflate(object->type, object->data);
    }
    free(object->data);
    lvrt_tdr_delete(object->type);
    for (int32_t i = 0; i < object->count; i++) {
        free(object->names[i]);
        free_variant_block(object->values[i]);
    }
    free(object->names);
    free(object->values);
    object->magic = 0;
    free(object);
}

/* A new variant object holding default data of the type it takes over (NULL on error, type deleted). */
static VariantObject *new_variant(void *type)
{
    VariantObject *object = type ? calloc(1, sizeof *object) : NULL;
    size_t size = type ? lvrt_tdr_size(type) : 0;
    if (object) {
        object->magic = VARIANT_MAGIC;
        object->type = type;
        if (lvrt_tdr_code(type) != kVoid && (!(object->data = calloc(1, size ? size : 1)) || lvrt_data_init(type, object->data) != mgNoErr)) {
            free(object->data);
            object->data = NULL;
            lvrt_variant_free(object);
            return NULL;
        }
        return object;
    }
    lvrt_tdr_delete(type);
    return NULL;
}

/* Adds (or replaces) an attribute, taking over the value block. */
static MgErr add_attribute(VariantObject *object, const char *name, void *value)
{
    for (int32_t i = 0; i < object->count; i++) {
        if (!strcmp(object->names[i], name)) {
            free_variant_block(object->values[i]);
            object->values[i] = value;
            return mgNoErr;
        }
    }
    char *copy = strdup(name);
    char **names = copy ? realloc(object->names, ((size_t)object->count + 1) * sizeof *names) : NULL;
    if (names) {
        object->names = names;
    }
    void **values = names ? realloc(object->values, ((size_t)object->count + 1) * sizeof *values) : NULL;
    if (!values) {
        free(copy);
        return mFullErr;
    }
    object->values = values;
    object->names[object->count] = copy;
    object->values[object->count++] = value;
    return mgNoErr;
}

/* A new variant data block holding a copy of the variant data at `from`, or NULL. */
static void *copy_variant_block(const void *from)
{
    void **block = DSNewPointer(sizeof(void *));
    if (block && lvrt_variant_copy(*(void *const *)from, block) != mgNoErr) {
        DSDisposePointer(block);
        block = NULL;
    }
    return block;
}

MgErr lvrt_variant_copy(const void *variant, void **copy)
{
    const VariantObject *from = variant;
    *copy = NULL;
    if (!from) {
        return mgNoErr;
    }
    void *type = lvrt_tdr_copy(from->type);
    VariantObject *object = new_variant(type);
    MgErr err = object ? mgNoErr : mFullErr;
    if (err == mgNoErr && object->data) {
        err = lvrt_data_copy(object->type, from->data, object->data);
    }
    for (int32_t i = 0; err == mgNoErr && i < from->count; i++) {
        void *value = copy_variant_block(from->values[i]);
        err = value ? add_attribute(object, from->names[i], value) : mFullErr;
        if (err != mgNoErr) {
            free_variant_block(value);
        }
    }
    if (err != mgNoErr) {
        lvrt_variant_free(object);
        return err;
    }
    *copy = object;
    return mgNoErr;
}

/* New descriptor of the type of the data the variant holds (void when empty) and a pointer to
 * that data inside the variant (NULL for void). */
LVRT_EXPORT MgErr NCGGetInnerTypeAndDataPtrOfVariant(void *variant, TdrPointer *innerType, void **dataPointer)
{
    VariantObject *object = variant_of(variant);
    *innerType = NULL;
    *dataPointer = NULL;
    if (!variant) {
        return mgArgErr;
    }
    MgErr err = object ? ((*innerType = lvrt_tdr_copy(object->type)) ? mgNoErr : mFullErr) : lvrt_tdr_from_json("\"Void\"", "", innerType);
    if (err == mgNoErr && object) {
        *dataPointer = object->data;
    }
    return err;
}

/* Makes the variant hold the default data of the type given as JSON type text, dropping what it
 * held (attributes included). */
LVRT_EXPORT MgErr NCGSetVariantInnerTypeAndInflateDefaultData(void *variant, NativeLVContext context, const char *jsonInnerType)
{
    (void)context;
    void *type;
    if (!variant) {
        return mgArgErr;
    }
    MgErr err = lvrt_tdr_from_json(jsonInnerType, "", &type);
    VariantObject *object = err == mgNoErr ? new_variant(type) : NULL;
    if (err == mgNoErr && !object) {
        err = mFullErr;
    }
    if (err == mgNoErr) {
        lvrt_variant_free(*(void **)variant);
        *(void **)variant = object;
    }
    return err;
}

/* A new empty variant (a DSNewPointer block laid out as variant data), to become an attribute
 * value through NCGAddAttributeToVariant. */
LVRT_EXPORT MgErr NCGCreateVariant(void **variant)
{
    *variant = DSNewPointer(sizeof(void *)); /* NULL: empty */
    return *variant ? mgNoErr : mFullErr;
}

/* The variant's attributes: `*count` names in a list (see the top) and, in a DSNewPointer block of
 * pointers, copies of their values (each variant data of its own), freed with
 * NCGDeallocateCopiedAttributes. */
LVRT_EXPORT MgErr NCGGetNamesAndValuePtrsOfVariantAttributes(void *variant, int32_t *count, char ***names, void ***values)
{
    VariantObject *object = variant_of(variant);
    int32_t n = object ? object->count : 0;
    char **list = new_string_list(n);
    void **copies = DSNewPointer(((size_t)n + 1) * sizeof *copies);
    *count = 0;
    *names = NULL;
    *values = NULL;
    int32_t i = 0;
    while (list && copies && i < n && (list[i] = DSNewPointer(strlen(object->names[i]) + 1)) &&
           (copies[i] = copy_variant_block(object->values[i]))) {
        strcpy(list[i], object->names[i]);
        i++;
    }
    if (!variant || !list || !copies || i < n) {
        if (list && copies && i < n) {
            DSDisposePointer(list[i]);
        }
        free_string_list(list, i);
        for (int32_t j = 0; copies && j < i; j++) {
            free_variant_block(copies[j]);
        }
        DSDisposePointer(copies);
        return variant ? mFullErr : mgArgErr;
    }
    *count = n;
    *names = list;
    *values = copies;
    return mgNoErr;
}

/* Frees the attribute value copies from NCGGetNamesAndValuePtrsOfVariantAttributes (the block of
 * pointers is the caller's). */
LVRT_EXPORT MgErr NCGDeallocateCopiedAttributes(void *const *values, int32_t count)
{
    for (int32_t i = 0; values && i < count; i++) {
        free_variant_block(values[i]);
    }
    return count < 0 || (count && !values) ? mgArgErr : mgNoErr;
}

/* Gives the variant the named attributes: copies the names, takes over the values (from
 * NCGCreateVariant); an attribute of the same name is replaced. An empty variant becomes one
 * holding void. */
LVRT_EXPORT MgErr NCGAddAttributeToVariant(void *variant, const char *const *names, void *const *values, int32_t count)
{
    if (!variant || count < 0 || (count && (!names || !values))) {
        return mgArgErr;
    }
    VariantObject *object = variant_of(variant);
    if (!object) {
        void *type;
        if (lvrt_tdr_from_json("\"Void\"", "", &type) != mgNoErr || !(object = new_variant(type))) {
            return mFullErr;
        }
        *(void **)variant = object;
    }
    MgErr err = mgNoErr;
    for (int32_t i = 0; i < count; i++) {
        if (err == mgNoErr && names[i]) {
            err = add_attribute(object, names[i], values[i]);
        } else {
            free_variant_block(values[i]);
        }
    }
    return err;
}

/* ---------------------------------------------------------------------------------------------
 * Paths
 * ------------------------------------------------------------------------------------------- */

/* Kind (NativePathType) and components (`*count` strings in a list, see the top) of path data:
 * a handle to {int32 NativePathType; int32 count; count x {int32 bytes; uint8 utf8[bytes]}};
 * a place holding NULL is not a path. */
LVRT_EXPORT MgErr NCGReadNativePath(const void *pathData, int32_t *pathType, int32_t *count, char ***components)
{
    UHandle handle = pathData ? *(UHandle const *)pathData : NULL;
    size_t size = DSGetHandleSize(handle), at = 2 * sizeof(int32_t);
    int32_t header[2] = { kNotAPath, 0 };
    *pathType = kNotAPath;
    *count = 0;
    *components = NULL;
    if (handle && (size < at || (memcpy(header, *handle, sizeof header), header[1] < 0))) {
        return mgArgErr;
    }
    char **list = new_string_list(header[1]);
    if (!list) {
        return mFullErr;
    }
    for (int32_t i = 0; i < header[1]; i++) {
        int32_t length;
        if (size - at < sizeof length || (memcpy(&length, (char *)*handle + at, sizeof length), length < 0) ||
            size - at - sizeof length < (size_t)length || !(list[i] = DSNewPointer((size_t)length + 1))) {
            free_string_list(list, i);
            return mgArgErr;
        }
        memcpy(list[i], (char *)*handle + at + sizeof length, (size_t)length);
        list[i][length] = '\0';
        at += sizeof length + (size_t)length;
    }
    *pathType = header[0];
    *count = header[1];
    *components = list;
    return mgNoErr;
}

/* Replaces path data with a path of the given kind and components (none for kNotAPath). */
LVRT_EXPORT MgErr NCGWriteNativePath(void *pathData, int32_t pathType, const char *const *components, int32_t count)
{
    if (!pathData || pathType < kAbsolutePath || pathType > kUncPath || count < 0 || (count && !components)) {
        return mgArgErr;
    }
    size_t size = 2 * sizeof(int32_t);
    for (int32_t i = 0; i < count; i++) {
        size += sizeof(int32_t) + (components[i] ? strlen(components[i]) : 0);
    }
    UHandle *place = pathData;
    if (!*place ? !(*place = DSNewHandle(size)) : DSSetHandleSize(*place, size) != mgNoErr) {
        return mFullErr;
    }
    char *at = **place;
    int32_t header[2] = { pathType, count };
    memcpy(at, header, sizeof header);
    at += sizeof header;
    for (int32_t i = 0; i < count; i++) {
        int32_t length = components[i] ? (int32_t)strlen(components[i]) : 0;
        memcpy(at, &length, sizeof length);
        memcpy(at + sizeof length, components[i] ? components[i] : "", (size_t)length);
        at += sizeof length + (size_t)length;
    }
    return mgNoErr;
}

/* ---------------------------------------------------------------------------------------------
 * Refnums
 * ------------------------------------------------------------------------------------------- */

/* Data of a tag refnum (kGenClassTagRefnumKind, kGenClassTagFlattenRefnumKind) is a pointer to a
 * RefnumObject (NULL: none, no name); other refnums are a uint32 number. */
#define REFNUM_MAGIC 0x52464e31u
typedef struct {
    uint32_t magic;
    int32_t kind;
    UHandle name;    /* int32 byte count, then the UTF-8 bytes */
} RefnumObject;

void lvrt_refnum_free(void *refnum)
{
    RefnumObject *object = refnum;
    if (object) {
        DSDisposeHandle(object->name);
        object->magic = 0;
        free(object);
    }
}

/* A new refnum object of the kind named with `length` bytes of `name`, or NULL. */
static RefnumObject *new_refnum(int32_t kind, const char *name, int32_t length)
{
    RefnumObject *object = calloc(1, sizeof *object);
    if (object && !(object->name = DSNewHandle(sizeof length + (size_t)length))) {
        free(object);
        return NULL;
    }
    if (object) {
        object->magic = REFNUM_MAGIC;
        object->kind = kind;
        memcpy(*object->name, &length, sizeof length);
        memcpy((char *)*object->name + sizeof length, name, (size_t)length);
    }
    return object;
}

MgErr lvrt_refnum_copy(const void *refnum, void **copy)
{
    const RefnumObject *from = refnum;
    int32_t length = 0;
    if (from) {
        memcpy(&length, *from->name, sizeof length);
    }
    *copy = from ? new_refnum(from->kind, (const char *)*from->name + sizeof length, length) : NULL;
    return !from || *copy ? mgNoErr : mFullErr;
}

/* A new refnum object of the kind (kGenClassTagRefnumKind or kGenClassTagFlattenRefnumKind)
 * named `name`; the refnum data it is stored in owns it. */
LVRT_EXPORT MgErr NCGCreateRefnum(const char *name, int32_t kind, void **refnum)
{
    *refnum = NULL;
    if (!name || (kind != kGenClassTagRefnumKind && kind != kGenClassTagFlattenRefnumKind)) {
        return mgArgErr;
    }
    *refnum = new_refnum(kind, name, (int32_t)strlen(name));
    return *refnum ? mgNoErr : mFullErr;
}

/* The name handle (owned by the refnum object) of the refnum object held by refnum data; NULL
 * for data that holds none. */
LVRT_EXPORT MgErr NCGExtractNameFromRefObj(const void *refnumData, UHandle *nameHandle)
{
    const RefnumObject *object = refnumData ? *(RefnumObject *const *)refnumData : NULL;
    *nameHandle = NULL;
    if (!refnumData || (object && object->magic != REFNUM_MAGIC)) {
        return mgArgErr;
    }
    *nameHandle = object ? object->name : NULL;
    return mgNoErr;
}

/* ---------------------------------------------------------------------------------------------
 * Class data
 * ------------------------------------------------------------------------------------------- */

/* Class data is a pointer to a ClassObject: an object of the class it names (the default object
 * of its type's class, lvrt_tdr_class_name). Cookies keep copies of class data. */
#define CLASS_MAGIC 0x434c5331u
typedef struct {
    uint32_t magic;
    char *className;
} ClassObject;

MgErr lvrt_class_new(const char *className, void **object)
{
    ClassObject *created = calloc(1, sizeof *created);
    if (created && !(created->className = strdup(className ? className : ""))) {
        free(created);
        created = NULL;
    }
    if (created) {
        created->magic = CLASS_MAGIC;
    }
    *object = created;
    return created ? mgNoErr : mFullErr;
}

void lvrt_class_free(void *object)
{
    ClassObject *instance = object;
    if (instance) {
        free(instance->className);
        instance->magic = 0;
        free(instance);
    }
}

MgErr lvrt_class_copy(const void *object, void **copy)
{
    *copy = NULL;
    return object ? lvrt_class_new(((const ClassObject *)object)->className, copy) : mgNoErr;
}

typedef struct Cookie {
    struct Cookie *next;
    uint32_t cookie;
    void *object;    /* the kept copy (a ClassObject, or NULL) */
} Cookie;

static pthread_mutex_t g_cookieLock = PTHREAD_MUTEX_INITIALIZER;
static Cookie *g_cookies;
static uint32_t g_lastCookie;

/* The entry of a cookie (the lock held), or NULL. */
static Cookie *find_cookie(uint32_t cookie)
{
    Cookie *entry = g_cookies;
    while (entry && entry->cookie != cookie) {
        entry = entry->next;
    }
    return entry;
}

/* Keeps a copy of class data under a new cookie (never 0). */
LVRT_EXPORT MgErr NCGAllocateCookieForClassDataItem(const void *classData, uint32_t *cookie)
{
    const ClassObject *object = classData ? *(ClassObject *const *)classData : NULL;
    Cookie *entry = calloc(1, sizeof *entry);
    *cookie = 0;
    if (!classData || (object && object->magic != CLASS_MAGIC) || !entry || lvrt_class_copy(object, &entry->object) != mgNoErr) {
        free(entry);
        return classData && (!object || object->magic == CLASS_MAGIC) ? mFullErr : mgArgErr;
    }
    pthread_mutex_lock(&g_cookieLock);
    do {
        entry->cookie = ++g_lastCookie;
    } while (!entry->cookie || find_cookie(entry->cookie));
    entry->next = g_cookies;
    g_cookies = entry;
    *cookie = entry->cookie;
    pthread_mutex_unlock(&g_cookieLock);
    return mgNoErr;
}

/* Writes a copy of the class data kept under the cookie into class data of the type (freeing the
 * object it held). */
LVRT_EXPORT MgErr NCGMarshalClassDataItem(uint32_t cookie, TdrPointer tdr, void *classData)
{
    if (!classData || !lvrt_tdr_valid(tdr) || !lvrt_tdr_class_name(tdr)) {
        return mgArgErr;
    }
    void *copy = NULL;
    pthread_mutex_lock(&g_cookieLock);
    Cookie *entry = find_cookie(cookie);
    MgErr err = entry ? lvrt_class_copy(entry->object, &copy) : mgArgErr;
    pthread_mutex_unlock(&g_cookieLock);
    if (err == mgNoErr) {
        lvrt_class_free(*(void **)classData);
        *(void **)classData = copy;
    }
    return err;
}

/* Qualified name of the class of the data kept under the cookie. */
LVRT_EXPORT MgErr NCGGetClassNameFromCookie(uint32_t cookie, char **className)
{
    *className = NULL;
    pthread_mutex_lock(&g_cookieLock);
    Cookie *entry = find_cookie(cookie);
    const char *name = entry && entry->object ? ((ClassObject *)entry->object)->className : "";
    if (entry && (*className = DSNewPointer(strlen(name) + 1))) {
        strcpy(*className, name);
    }
    pthread_mutex_unlock(&g_cookieLock);
    return !entry ? mgArgErr : *className ? mgNoErr : mFullErr;
}

/* Frees the class data kept under the cookie. */
LVRT_EXPORT MgErr NCGReleaseClassDataCookie(uint32_t cookie)
{
    pthread_mutex_lock(&g_cookieLock);
    Cookie **link = &g_cookies;
    while (*link && (*link)->cookie != cookie) {
        link = &(*link)->next;
    }
    Cookie *entry = *link;
    if (entry) {
        *link = entry->next;
    }
    pthread_mutex_unlock(&g_cookieLock);
    if (!entry) {
        return mgArgErr;
    }
    lvrt_class_free(entry->object);
    free(entry);
    return mgNoErr;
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
