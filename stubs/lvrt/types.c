/* Stand-in for the native runtime engine (lvrt): its type-descriptor part. It is not the real engine.
 * - type descriptors (TDRs) built from the JSON type text the managed type serialization writes.
 *   So far the text is a JSON string naming a scalar: "Void", "I8", "I16", "I32", "I64", "U8",
 *   "U16", "U32", "U64", "F32", "F64", "Bool" or "String" (white space around it is allowed);
 * - the exports of NativeDataLibrary that read TDRs, and deflate / deep copy of data of a type.
 * A TDR is a heap object {magic, kind, name}; its key is its kind's entry in the table below, so
 * equal types have equal keys however they were made. Layout of data: numbers in their natural
 * size and alignment, Bool one byte, String a pointer-sized handle (DSNewHandle) to a block
 * {int32 count; uint8 utf8[count]}.
 * Not yet (later issues): arrays, clusters, enums, fixed point, paths, variants, refnums,
 * measurement data, typedefs and flattened types; for those the exports answer as for a type that
 * is not of that kind, or "not supported" when they would have to build one.
 * Conventions (see data.c): every TdrPointer handed back is a new descriptor the caller owns and
 * deletes with NCGDeleteNativeType; strings handed back are DSNewPointer UTF-8 blocks. */
#include "lvrt.h"

#include <ctype.h>
#include <stdlib.h>
#include <string.h>

typedef void *TdrPointer;
typedef void *NativeLVContext;

/* NativeDataLibrary.FixedPointInfo */
typedef struct {
    int32_t isSigned;
    uint32_t leftBits;
    uint32_t rightBits;
    int32_t includeOverflow;
} FixedPointInfo;

/* NativeDataLibrary.MeasurementDataFlavor (-1: not measurement data) */
enum {
    kNoMeasurementDataFlavor = -1,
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

enum { kNoRefnumFlavor = -1 }; /* RefnumFlavor of what is not a refnum (flavors: data.c) */

/* ExternalDataTypeKind (managed, existing) */
enum {
    kUnknownExternalDataType = 0,
    kActiveXVariant = 1,
    kActiveXIDispatch = 2,
    kActiveXIUnknown = 3
};

typedef struct {
    const char *json;
    int32_t code;
    int32_t size;
    int32_t alignment;
} Kind;

static const Kind g_kinds[] = {
    { "Void", kVoid, 0, 1 },
    { "I8", iB, 1, 1 },
    { "I16", iW, 2, _Alignof(int16_t) },
    { "I32", iL, 4, _Alignof(int32_t) },
    { "I64", iQ, 8, _Alignof(int64_t) },
    { "U8", uB, 1, 1 },
    { "U16", uW, 2, _Alignof(uint16_t) },
    { "U32", uL, 4, _Alignof(uint32_t) },
    { "U64", uQ, 8, _Alignof(uint64_t) },
    { "F32", fS, 4, _Alignof(float) },
    { "F64", fD, 8, _Alignof(double) },
    { "Bool", boolCode, 1, 1 },
    { "String", stringCode, sizeof(void *), _Alignof(void *) },
};

#define TDR_MAGIC 0x54445231u

typedef struct {
    uint32_t magic;
    const Kind *kind;
    char *name;
} Tdr;

/* ---------------------------------------------------------------------------------------------
 * The engine's own calls
 * ------------------------------------------------------------------------------------------- */

int lvrt_tdr_valid(const void *tdr)
{
    return tdr && ((const Tdr *)tdr)->magic == TDR_MAGIC;
}

/* The descriptor, or NULL (logged) when `tdr` is not one. */
static const Tdr *tdr_of(const void *tdr, const char *function)
{
    if (!lvrt_tdr_valid(tdr)) {
        LVRT_LOG(kLogWarning, 401, "%s: not a type descriptor", function);
        return NULL;
    }
    return tdr;
}

static Tdr *new_tdr(const Kind *kind, const char *name)
{
    Tdr *tdr = malloc(sizeof *tdr);
    char *copy = strdup(name ? name : "");
    if (!tdr || !copy) {
        free(tdr);
        free(copy);
        return NULL;
    }
    tdr->magic = TDR_MAGIC;
    tdr->kind = kind;
    tdr->name = copy;
    return tdr;
}

MgErr lvrt_tdr_from_json(const char *jsonText, const char *name, void **tdr)
{
    *tdr = NULL;
    if (!jsonText) {
        return mgArgErr;
    }
    const char *start = jsonText;
    while (isspace((unsigned char)*start)) {
        start++;
    }
    const char *end = *start == '"' ? strchr(start + 1, '"') : NULL;
    const char *rest = end ? end + 1 : NULL;
    while (rest && isspace((unsigned char)*rest)) {
        rest++;
    }
    if (!end || *rest) {
        LVRT_LOG(kLogWarning, 402, "type text not understood: %s", jsonText);
        return mgArgErr;
    }
    size_t length = (size_t)(end - start - 1);
    for (size_t i = 0; i < sizeof g_kinds / sizeof g_kinds[0]; i++) {
        if (strlen(g_kinds[i].json) == length && !memcmp(g_kinds[i].json, start + 1, length)) {
            *tdr = new_tdr(&g_kinds[i], name);
            return *tdr ? mgNoErr : mFullErr;
        }
    }
    LVRT_LOG(kLogWarning, 403, "type not known: %s", jsonText);
    return mgArgErr;
}

void *lvrt_tdr_copy(const void *tdr)
{
    const Tdr *t = tdr;
    return new_tdr(t->kind, t->name);
}

void lvrt_tdr_delete(void *tdr)
{
    Tdr *t = tdr;
    if (t) {
        t->magic = 0;
        free(t->name);
        free(t);
    }
}

int32_t lvrt_tdr_code(const void *tdr) { return ((const Tdr *)tdr)->kind->code; }
size_t lvrt_tdr_size(const void *tdr) { return (size_t)((const Tdr *)tdr)->kind->size; }
size_t lvrt_tdr_alignment(const void *tdr) { return (size_t)((const Tdr *)tdr)->kind->alignment; }
int lvrt_tdr_same(const void *a, const void *b) { return ((const Tdr *)a)->kind == ((const Tdr *)b)->kind; }

MgErr lvrt_data_init(const void *tdr, void *data)
{
    memset(data, 0, lvrt_tdr_size(tdr));
    if (lvrt_tdr_code(tdr) == stringCode) {
        UHandle handle = DSNewHandle(sizeof(int32_t)); /* count 0 */
        if (!handle) {
            return mFullErr;
        }
        *(UHandle *)data = handle;
    }
    return mgNoErr;
}

void lvrt_data_deflate(const void *tdr, void *data)
{
    if (lvrt_tdr_code(tdr) == stringCode) {
        DSDisposeHandle(*(UHandle *)data);
    }
    memset(data, 0, lvrt_tdr_size(tdr));
}

/* Bytes of text a string handle holds (its count, kept within the handle). */
static int32_t string_count(UHandle handle)
{
    size_t size = DSGetHandleSize(handle);
    if (size < sizeof(int32_t)) {
        return 0;
    }
    int32_t count;
    memcpy(&count, *handle, sizeof count);
    return count < 0 ? 0 : (size_t)count > size - sizeof count ? (int32_t)(size - sizeof count) : count;
}

MgErr lvrt_data_copy(const void *tdr, const void *from, void *to)
{
    if (from == to) {
        return mgNoErr;
    }
    if (lvrt_tdr_code(tdr) != stringCode) {
        memcpy(to, from, lvrt_tdr_size(tdr));
        return mgNoErr;
    }
    UHandle source = *(UHandle const *)from, *target = (UHandle *)to;
    if (!source) {
        DSDisposeHandle(*target);
        *target = NULL;
        return mgNoErr;
    }
    if (source == *target) {
        return mgNoErr;
    }
    int32_t count = string_count(source);
    size_t size = sizeof count + (size_t)count;
    if (!*target) {
        *target = DSNewHandle(size);
        if (!*target) {
            return mFullErr;
        }
    } else if (DSSetHandleSize(*target, size) != mgNoErr) {
        return mFullErr;
    }
    memcpy(**target, *source, size); /* count, then the text */
    memcpy(**target, &count, sizeof count);
    return mgNoErr;
}

/* A DSNewPointer copy of `text` for the managed side, or NULL. */
static char *new_string(const char *text)
{
    size_t size = strlen(text) + 1;
    char *copy = DSNewPointer(size);
    if (copy) {
        memcpy(copy, text, size);
    }
    return copy;
}

/* ---------------------------------------------------------------------------------------------
 * Type descriptors
 * ------------------------------------------------------------------------------------------- */

/* New descriptor built from the JSON type text, named `name` (may be ""). */
LVRT_EXPORT MgErr NCGCreateNativeDataTypeFromJsonFlatTDR(const char *jsonFlatTdr, const char *name, TdrPointer *tdr)
{
    return lvrt_tdr_from_json(jsonFlatTdr, name, tdr);
}

/* Type code (NativeTypeCode) of a type; kVoid for what is not a descriptor. */
LVRT_EXPORT int32_t NCGGetNativeDataTypeTypeCode(TdrPointer tdr)
{
    const Tdr *t = tdr_of(tdr, "NCGGetNativeDataTypeTypeCode");
    return t ? t->kind->code : kVoid;
}

/* MeasurementDataFlavor of a measurement data type; -1 for other types. */
LVRT_EXPORT int32_t NCGGetMeasurementDataFlavor(TdrPointer tdr)
{
    (void)tdr_of(tdr, "NCGGetMeasurementDataFlavor");
    return kNoMeasurementDataFlavor;
}

/* Rank of an array or sub-array type; -1 for other types. */
LVRT_EXPORT int32_t NCGGetNativeDataTypeArrayRank(TdrPointer tdr)
{
    (void)tdr_of(tdr, "NCGGetNativeDataTypeArrayRank");
    return -1;
}

/* Name of a type (of a cluster element: the element's name); "" when unnamed. */
LVRT_EXPORT MgErr NCGGetNativeDataTypeName(TdrPointer tdr, char **name)
{
    const Tdr *t = tdr_of(tdr, "NCGGetNativeDataTypeName");
    *name = t ? new_string(t->name) : NULL;
    return !t ? mgArgErr : *name ? mgNoErr : mFullErr;
}

/* Key equal for identical types (typedef information included), even allocated separately. */
LVRT_EXPORT void *NCGGetNativeDataTypeKey(TdrPointer tdr)
{
    const Tdr *t = tdr_of(tdr, "NCGGetNativeDataTypeKey");
    return t ? (void *)t->kind : NULL;
}

/* Bytes data of a type takes in place (a handle's size for strings and arrays). */
LVRT_EXPORT int32_t NCGGetNativeDataSize(TdrPointer tdr)
{
    const Tdr *t = tdr_of(tdr, "NCGGetNativeDataSize");
    return t ? t->kind->size : 0;
}

/* New descriptor of the element type of an array or sub-array (index 0) or of cluster element
 * `index`; mgArgErr for other types and for an index out of range. */
LVRT_EXPORT MgErr NCGGetNativeDataTypeElementType(TdrPointer tdr, uint32_t index, TdrPointer *elementType)
{
    (void)tdr_of(tdr, "NCGGetNativeDataTypeElementType");
    (void)index;
    *elementType = NULL;
    return mgArgErr;
}

/* Number of elements of a cluster type; 0 for other types. */
LVRT_EXPORT uint32_t NCGGetNativeDataTypeNumberOfElements(TdrPointer tdr)
{
    (void)tdr_of(tdr, "NCGGetNativeDataTypeNumberOfElements");
    return 0;
}

/* `offset` rounded up to the alignment of data of the type; -1 for what is not a descriptor. */
LVRT_EXPORT int64_t NCGGetNativeDataSpaceAlignmentOffset(TdrPointer tdr, int64_t offset)
{
    const Tdr *t = tdr_of(tdr, "NCGGetNativeDataSpaceAlignmentOffset");
    if (!t || offset < 0) {
        return -1;
    }
    int64_t alignment = t->kind->alignment;
    return (offset + alignment - 1) / alignment * alignment;
}

/* Nonzero when data of the type is flattened through an external deep copy. */
LVRT_EXPORT int32_t NCGIsDataValueReferenceExternal(TdrPointer tdr)
{
    (void)tdr_of(tdr, "NCGIsDataValueReferenceExternal");
    return 0;
}

/* New descriptor equal to `tdr`. */
LVRT_EXPORT MgErr NCGCopyNativeDataType(TdrPointer tdr, TdrPointer *copy)
{
    const Tdr *t = tdr_of(tdr, "NCGCopyNativeDataType");
    *copy = t ? lvrt_tdr_copy(t) : NULL;
    return !t ? mgArgErr : *copy ? mgNoErr : mFullErr;
}

/* Deletes a descriptor handed out by this part; NULL is ignored. */
LVRT_EXPORT MgErr NCGDeleteNativeType(TdrPointer tdr)
{
    if (!tdr) {
        return mgNoErr;
    }
    if (!tdr_of(tdr, "NCGDeleteNativeType")) {
        return mgArgErr;
    }
    lvrt_tdr_delete(tdr);
    return mgNoErr;
}

/* New descriptor of the array type a sub-array type views; mgArgErr for other types. */
LVRT_EXPORT MgErr NCGGetArrayTypeFromSubArrayType(TdrPointer subArrayType, TdrPointer *arrayType)
{
    (void)tdr_of(subArrayType, "NCGGetArrayTypeFromSubArrayType");
    *arrayType = NULL;
    return mgArgErr;
}

/* New descriptor of the string type a sub-string type views; mgArgErr for other types. */
LVRT_EXPORT MgErr NCGGetStringTypeFromSubStringType(TdrPointer subStringType, TdrPointer *stringType)
{
    (void)tdr_of(subStringType, "NCGGetStringTypeFromSubStringType");
    *stringType = NULL;
    return mgArgErr;
}

/* Names of an enum type's values in value order; mgArgErr for other types. */
LVRT_EXPORT MgErr NCGGetEnumInfo(TdrPointer tdr, int32_t *count, char ***names)
{
    (void)tdr_of(tdr, "NCGGetEnumInfo");
    *count = 0;
    *names = NULL;
    return mgArgErr;
}

/* RefnumFlavor of a refnum type; -1 for other types. */
LVRT_EXPORT int32_t NCGGetRefnumFlavor(TdrPointer tdr)
{
    (void)tdr_of(tdr, "NCGGetRefnumFlavor");
    return kNoRefnumFlavor;
}

/* Nonzero when the type is a typedef. */
LVRT_EXPORT int32_t NCGHasTypedef(TdrPointer tdr)
{
    (void)tdr_of(tdr, "NCGHasTypedef");
    return 0;
}

/* Name of the type's typedef; "" when it has none. */
LVRT_EXPORT MgErr NCGGetTypedefName(TdrPointer tdr, char **name)
{
    const Tdr *t = tdr_of(tdr, "NCGGetTypedefName");
    *name = t ? new_string("") : NULL;
    return !t ? mgArgErr : *name ? mgNoErr : mFullErr;
}

/* Assembly-qualified .NET type name the type carries; "" when it has none. */
LVRT_EXPORT MgErr NCGGetNativeDataTypeAssemblyQualifiedName(TdrPointer tdr, char **name)
{
    const Tdr *t = tdr_of(tdr, "NCGGetNativeDataTypeAssemblyQualifiedName");
    *name = t ? new_string("") : NULL;
    return !t ? mgArgErr : *name ? mgNoErr : mFullErr;
}

/* ExternalDataTypeKind of an external data type; kUnknownExternalDataType for other types. */
LVRT_EXPORT int32_t NCGGetExternalDataTypeKind(TdrPointer tdr)
{
    (void)tdr_of(tdr, "NCGGetExternalDataTypeKind");
    return kUnknownExternalDataType;
}

/* Representation of a fixed-point or complex fixed-point type; mgArgErr for other types. */
LVRT_EXPORT MgErr NCGGetFixedPointInfo(TdrPointer tdr, FixedPointInfo *info)
{
    (void)tdr_of(tdr, "NCGGetFixedPointInfo");
    memset(info, 0, sizeof *info);
    return mgArgErr;
}

/* Fills dims[0..rank-1] for an array type of that rank and gives a new descriptor of its element
 * type; mgArgErr for other types and when `rank` is not the type's rank. */
LVRT_EXPORT MgErr NCGGetArrayInfo(TdrPointer arrayType, int32_t rank, DimInfo *dims, TdrPointer *elementType)
{
    (void)tdr_of(arrayType, "NCGGetArrayInfo");
    (void)rank;
    (void)dims;
    *elementType = NULL;
    return mgArgErr;
}

/* New descriptor built from a flattened type of `flattenedTypeSize` bytes. */
LVRT_EXPORT MgErr NCGUnflattenNativeDataType(NativeLVContext context, const uint8_t *flattenedType, uint32_t flattenedTypeSize,
    TdrPointer *tdr)
{
    /* not yet: later issue (flattened types) */
    (void)context;
    (void)flattenedType;
    (void)flattenedTypeSize;
    *tdr = NULL;
    return mgNotSupported;
}

/* ---------------------------------------------------------------------------------------------
 * Data of a type
 * ------------------------------------------------------------------------------------------- */

/* Frees what data of the type owns (a string's handle) and leaves it zeroed; the memory the data
 * sits in stays. */
LVRT_EXPORT MgErr NCGDeflateNativeData(TdrPointer tdr, void *data)
{
    if (!tdr_of(tdr, "NCGDeflateNativeData") || !data) {
        return mgArgErr;
    }
    lvrt_data_deflate(tdr, data);
    return mgNoErr;
}

/* Deep copy of data of the type into a new DSNewPointer block of the type's size. */
LVRT_EXPORT MgErr NCGCopyNativeData(TdrPointer tdr, const void *data, void **copy)
{
    *copy = NULL;
    if (!tdr_of(tdr, "NCGCopyNativeData") || !data) {
        return mgArgErr;
    }
    void *block = DSNewPointer(lvrt_tdr_size(tdr));
    if (!block) {
        return mFullErr;
    }
    MgErr err = lvrt_data_copy(tdr, data, block);
    if (err != mgNoErr) {
        DSDisposePointer(block);
        return err;
    }
    *copy = block;
    return mgNoErr;
}

/* A zeroed block for data of the type (the chart flag does not matter yet). The library frees it
 * with DSDisposePointer (NativeDataBuffer) or, for event data, with DSDisposeHandle: both work. */
LVRT_EXPORT void *NCGAllocateTdrDataBuffer(TdrPointer tdr, uint8_t isChart)
{
    (void)isChart;
    return tdr_of(tdr, "NCGAllocateTdrDataBuffer") ? lvrt_new_data_buffer(lvrt_tdr_size(tdr)) : NULL;
}
