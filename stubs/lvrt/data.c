/* Stand-in for the native runtime engine (lvrt): its data part. It is not the real engine.
 * - the memory manager (DSNewHandle, DSSetHandleSize, DSGetHandleSize, DSDisposeHandle,
 *   DSNewPointer, DSDisposePointer), done for real: a handle points to a master pointer that
 *   points to the block, and every block (the master pointer too) has a header in front of it
 *   that keeps its size and what it is;
 * - the exports that NativeDataLibrary binds for data of arrays (dimensions), sub-arrays and
 *   sub-strings, paths (layouts: types.c), ActiveX variants (see their section), and for
 *   variants, refnums and class data. Not yet: each of the latter is a placeholder that answers
 *   "not supported" (or nothing) until a later issue gives it its work. Type descriptors and
 *   default data, deflate, copy and unflatten of data are in types.c.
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
