/* Stand-in for the native runtime engine (lvrt): its type-descriptor part. It is not the real engine.
 * - type descriptors (TDRs) built from the JSON type text the managed type serialization
 *   (JsonTypeSerializationTypeWalker) writes, and from flattened types (the same text as UTF-8);
 * - the exports of NativeDataLibrary that read TDRs; default data, deflate, deep copy and
 *   unflatten of data of a type (array dimensions, sub-arrays, sub-strings and paths: data.c).
 *
 * The JSON type text is a JSON string (white space around it is allowed); its content, once the
 * JSON escapes are undone, is the type code:
 *   type      := scalar | array | cluster | enum | fixed | typedef | subarray | "SubString"
 *                | measure | refnum | class | tag | chart
 *   scalar    := "Void" | "I8" | "I16" | "I32" | "I64" | "U8" | "U16" | "U32" | "U64" | "F32"
 *                | "F64" | "CF32" | "CF64" | "Bool" | "String" | "Path" | "Timestamp" | "Variant"
 *                | "ActiveXVariant"                 external data: an ActiveX variant
 *   array     := "[" dim ("," dim)* "]" type        one dim per dimension: "*" variable,
 *                                                    N fixed size N, "<N" at most N
 *   cluster   := "{" [name ":" type ("," name ":" type)*] "}"   elements in order, named
 *   enum      := ("E8" | "E16" | "E32") "(" name ("," name)* ")"  strings of values 0, 1...
 *   fixed     := ("FX" | "CFX") "(" ("s" | "u") "," wordLength "," integerWordLength [",o"] ")"
 *                (CFX: complex; ",o": with an overflow status)
 *   typedef   := "TD(" name "," type ")"             the type under a typedef name
 *   subarray  := "Sub" array                         a view of an array of that type
 *   measure   := "Waveform(" sample ")" | "DigitalWaveform" | "DigitalTable"
 *                sample: I8..U64, F32, F64, CF32, CF64 (analog and complex waveforms)
 *   refnum    := "Refnum(" kind ["," name ["," name ["," name]]] ")"   kind: the RefnumFlavor (the
 *                number of the refnum helper's RefnumKind), then its type name, class name and
 *                details (a VI refnum's connector pane) as the helper gave them
 *   class     := "Class(" name ")"                   class data (RefnumFlavor UDClassInstRefnumKind);
 *                the class a type is named for when the name is ""
 *   tag       := "T" number [":" name]               a tag (JsonSerializationHelper.SerializeTag)
 *   chart     := "History(" number-scalar "," capacity ")"   a chart history (HistoryBufferDataCopiers)
 *   name      := a quoted string with the JSON escapes (\" \\ \n \t \uXXXX...)
 * e.g. "[*,*]F64", "{\"x\":I32,\"list\":[*]String}", "TD(\"Color\",E16(\"Red\",\"Green\"))".
 * "Waveform(CF64)", "Refnum(20,\"Tag\",\"Shared Variable\")", "Class(\"Shapes.lvlib:Circle.lvclass\")",
 * "T1:\"Foo\"", "History(F64,1024)".
 *
 * A TDR is a heap object holding its parts (element types, names, enum strings, fixed-point
 * info, rank and dimensions, typedef name); its key is a descriptor kept for good for each
 * distinct type (lvrt_tdr_key), so equal types have equal keys however they were made.
 * Layout of data (what the managed copiers read and write): numbers in their natural size and
 * alignment (complex: real then imaginary), Bool and the enum codes their width (E8 one byte),
 * fixed point a 64-bit word (complex: two), Timestamp 16 bytes {uint64 fraction; int64 seconds};
 * String a pointer-sized handle (DSNewHandle) to {int32 count; uint8 utf8[count]}; Path a handle
 * to {int32 NativePathType; int32 count; count x {int32 bytes; uint8 utf8[bytes]}} (default: not
 * a path); array a handle to {int32 size[rank]; elements from the offset of 4*rank aligned for
 * the element, in row-major order}, default: fixed dimensions at their size, others empty; cluster
 * its elements at offsets aligned for each, its size rounded up to its largest alignment;
 * ActiveXVariant a pointer-sized slot (data.c: NULL for an empty variant, else the engine's block);
 * sub-array (a view, owning nothing) {UHandle array; per dimension {int32 first; int32 count;
 * int32 step}}, the elements array[first + i*step] of each dimension; sub-string {UHandle string;
 * int32 first; int32 count} (bytes).
 * Measurement data other than timestamps is laid out as the cluster that is its element 0: a waveform
 * {"t0":Timestamp,"dt":F64,"Y":[*]sample (DigitalWaveform: DigitalTable),"error":the error cluster
 * TD("Error Cluster",{"status":Bool,"code":I32,"source":String}),"attributes":Variant}; a digital
 * table {"transitions":[*]U32,"data":[*,*]U8}. A Variant is a pointer to a variant object (NULL:
 * empty; data.c), a tag refnum (flavors 20, 21) a pointer to a refnum object that names it (NULL:
 * none), class data a pointer to a class object (default: one of its type's class), any other refnum
 * a uint32 number; a tag a string handle (its name). A chart history is a record laid out as
 * HistoryBufferDataCopiers computes it from the type's parts (kChart*): the rank of the last entry,
 * the offset of its first element, the count of new entries and the insert index, and a pointer to
 * a block holding a 1-D ring of `capacity` entries, or, after a 2-D or 3-D entry, its uint64
 * sizes then its elements in rows (2-D: sizes[0] rows of sizes[1]; 3-D: sizes[1] rows of
 * sizes[0]*sizes[2]).
 *
 * Flattened data (NCGUnflattenDataToTdrDataPointer, lvrt_data_unflatten), little-endian with no
 * padding: numbers, Bool, enums, fixed point and timestamps as laid out in memory; a string an
 * int32 byte count then the UTF-8 bytes; a path int32 NativePathType, int32 count, then each
 * component as a string; an array one int32 size per dimension, then the elements in row-major
 * order; a cluster its elements in order; measurement data as its cluster; a tag as a string, a
 * numbered refnum its uint32. Sub-arrays, sub-strings, variants, refnum objects, class data, chart histories
 * and ActiveX variants are not flattened.
 *
 * Conventions (see data.c): every TdrPointer handed back is a new descriptor the caller owns and
 * deletes with NCGDeleteNativeType; strings handed back are DSNewPointer UTF-8 blocks. */
#include "lvrt.h"

#include <ctype.h>
#include <pthread.h>
#include <stdio.h>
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

enum { kNotAPathDefault = 2 }; /* NativePathType of default path data (data.c: kNotAPath) */

/* Scalars of the type text: their type code, size and alignment of their data. */
typedef struct {
    const char *text;
    int32_t code;
    int32_t size;
    int32_t alignment;
    int32_t flavor;
} Scalar;

static const Scalar g_scalars[] = {
    { "Void", kVoid, 0, 1, kNoMeasurementDataFlavor },
    { "I8", iB, 1, 1, kNoMeasurementDataFlavor },
    { "I16", iW, 2, _Alignof(int16_t), kNoMeasurementDataFlavor },
    { "I32", iL, 4, _Alignof(int32_t), kNoMeasurementDataFlavor },
    { "I64", iQ, 8, _Alignof(int64_t), kNoMeasurementDataFlavor },
    { "U8", uB, 1, 1, kNoMeasurementDataFlavor },
    { "U16", uW, 2, _Alignof(uint16_t), kNoMeasurementDataFlavor },
    { "U32", uL, 4, _Alignof(uint32_t), kNoMeasurementDataFlavor },
    { "U64", uQ, 8, _Alignof(uint64_t), kNoMeasurementDataFlavor },
    { "F32", fS, 4, _Alignof(float), kNoMeasurementDataFlavor },
    { "F64", fD, 8, _Alignof(double), kNoMeasurementDataFlavor },
    { "CF32", cS, 2 * sizeof(float), _Alignof(float), kNoMeasurementDataFlavor },
    { "CF64", cD, 2 * sizeof(double), _Alignof(double), kNoMeasurementDataFlavor },
    { "Bool", boolCode, 1, 1, kNoMeasurementDataFlavor },
    { "String", stringCode, sizeof(void *), _Alignof(void *), kNoMeasurementDataFlavor },
    { "Path", pathCode, sizeof(void *), _Alignof(void *), kNoMeasurementDataFlavor },
    { "Timestamp", measureDataCode, 16, _Alignof(int64_t), kTimestamp },
    { "ActiveXVariant", extDataCode, sizeof(void *), _Alignof(void *), kNoMeasurementDataFlavor },
    { "Variant", lvVariantCode, sizeof(void *), _Alignof(void *), kNoMeasurementDataFlavor },
};

/* Measurement data other than timestamps: its code in the type text and its flavor. Its data is
 * laid out as a cluster (MEASURE_CLUSTERS, %s: the sample type), the type's element 0. */
static const struct {
    const char *text;
    int32_t flavor;
    const char *sample;
} g_measures[] = {
    { "Waveform(I8)", kUniformInt8Waveform, "I8" },
    { "Waveform(I16)", kUniformInt16Waveform, "I16" },
    { "Waveform(I32)", kUniformInt32Waveform, "I32" },
    { "Waveform(I64)", kUniformInt64Waveform, "I64" },
    { "Waveform(U8)", kUniformUInt8Waveform, "U8" },
    { "Waveform(U16)", kUniformUInt16Waveform, "U16" },
    { "Waveform(U32)", kUniformUInt32Waveform, "U32" },
    { "Waveform(U64)", kUniformUInt64Waveform, "U64" },
    { "Waveform(F32)", kUniformFloat32Waveform, "F32" },
    { "Waveform(F64)", kUniformFloat64Waveform, "F64" },
    { "Waveform(CF32)", kUniformComplex64Waveform, "CF32" },
    { "Waveform(CF64)", kUniformComplex128Waveform, "CF64" },
    { "DigitalTable", kDigitalTable, NULL },
    { "DigitalWaveform", kDigitalWaveform, NULL },
};
#define ERROR_CLUSTER "TD(\"Error Cluster\",{\"status\":Bool,\"code\":I32,\"source\":String})"
#define WAVEFORM_CLUSTER "{\"t0\":Timestamp,\"dt\":F64,\"Y\":%s%s,\"error\":" ERROR_CLUSTER ",\"attributes\":Variant}"
#define DIGITAL_TABLE_CLUSTER "{\"transitions\":[*]U32,\"data\":[*,*]U8}"

/* RefnumFlavor values whose data is a pointer to an object the data owns (data.c); the data of
 * other refnums is a uint32 refnum number. */
enum { kTagRefnumFlavor = 20, kTagFlattenRefnumFlavor = 21, kClassRefnumFlavor = 23 };

#define TDR_MAGIC 0x54445231u

typedef struct Tdr {
    uint32_t magic;
    int32_t code;
    int32_t flavor;          /* MeasurementDataFlavor, -1 for other types */
    int32_t refnum;          /* refnums: RefnumFlavor; tags: the tag number; -1 otherwise */
    const char *scalar;      /* a scalar's or measurement data's code in the type text, else NULL */
    char *name;              /* "" when unnamed */
    char *typedefName;       /* NULL: no typedef */
    size_t size;
    size_t alignment;
    struct Tdr *element;     /* array: its element; sub-array: the array type; sub-string: String */
    int32_t rank;            /* arrays and sub-arrays; -1 otherwise */
    DimInfo *dims;           /* arrays: one per dimension */
    int32_t count;           /* cluster elements, enum strings, names of a refnum, class or tag */
    struct Tdr **fields;     /* cluster elements */
    size_t *offsets;         /* cluster element offsets */
    char **strings;          /* enum strings; a refnum's type name, class name and details; a
                              * class's name; a tag's class name */
    FixedPointInfo fxp;      /* fixed point and complex fixed point */
    const struct Tdr *key;   /* lvrt_tdr_key, once asked */
    int32_t chart;           /* 1: a chart history (its record: kChart*), 2: the type of its entries */
    int32_t capacity;        /* a chart history: entries its ring keeps */
    size_t chartOffsets[4];  /* a chart history: where its record keeps what kChart* names */
} Tdr;

/* The parts of a chart history's record (data), at chartOffsets: the rank of the last entry, the
 * offset of its first element in the array block, the record (its new-entry count at +4, insert
 * index at +8) and the pointer to the array block. */
enum { kChartRank, kChartFirstElement, kChartRecord, kChartArray };

/* ---------------------------------------------------------------------------------------------
 * Descriptors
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

static Tdr *new_tdr(int32_t code)
{
    Tdr *tdr = calloc(1, sizeof *tdr);
    if (tdr && !(tdr->name = strdup(""))) {
        free(tdr);
        tdr = NULL;
    }
    if (tdr) {
        tdr->magic = TDR_MAGIC;
        tdr->code = code;
        tdr->flavor = kNoMeasurementDataFlavor;
        tdr->refnum = kNoRefnumFlavor;
        tdr->rank = -1;
        tdr->alignment = 1;
    }
    return tdr;
}

void lvrt_tdr_delete(void *tdr)
{
    Tdr *t = tdr;
    if (!t) {
        return;
    }
    t->magic = 0;
    lvrt_tdr_delete(t->element);
    for (int32_t i = 0; i < t->count; i++) {
        if (t->fields) {
            lvrt_tdr_delete(t->fields[i]);
        }
        if (t->strings) {
            free(t->strings[i]);
        }
    }
    free(t->fields);
    free(t->offsets);
    free(t->strings);
    free(t->dims);
    free(t->typedefName);
    free(t->name);
    free(t);
}

void *lvrt_tdr_copy(const void *tdr)
{
    const Tdr *t = tdr;
    Tdr *copy = malloc(sizeof *copy);
    if (!copy) {
        return NULL;
    }
    *copy = *t;
    copy->name = NULL;
    copy->typedefName = NULL;
    copy->element = NULL;
    copy->dims = NULL;
    copy->fields = NULL;
    copy->offsets = NULL;
    copy->strings = NULL;
    int ok = (copy->name = strdup(t->name)) != NULL;
    ok = ok && (!t->typedefName || (copy->typedefName = strdup(t->typedefName)));
    ok = ok && (!t->element || (copy->element = lvrt_tdr_copy(t->element)));
    ok = ok && (!t->dims || (copy->dims = malloc((size_t)t->rank * sizeof *t->dims)));
    if (ok && t->dims) {
        memcpy(copy->dims, t->dims, (size_t)t->rank * sizeof *t->dims);
    }
    ok = ok && (!t->fields || ((copy->fields = calloc((size_t)t->count + 1, sizeof *copy->fields)) &&
                               (copy->offsets = malloc(((size_t)t->count + 1) * sizeof *copy->offsets))));
    ok = ok && (!t->strings || (copy->strings = calloc((size_t)t->count + 1, sizeof *copy->strings)));
    for (int32_t i = 0; ok && i < t->count; i++) {
        if (t->fields) {
            ok = (copy->fields[i] = lvrt_tdr_copy(t->fields[i])) != NULL;
            copy->offsets[i] = t->offsets[i];
        }
        if (ok && t->strings) {
            ok = (copy->strings[i] = strdup(t->strings[i])) != NULL;
        }
    }
    if (!ok) {
        lvrt_tdr_delete(copy);
        return NULL;
    }
    return copy;
}

int32_t lvrt_tdr_code(const void *tdr) { return ((const Tdr *)tdr)->code; }
size_t lvrt_tdr_size(const void *tdr) { return ((const Tdr *)tdr)->size; }
size_t lvrt_tdr_alignment(const void *tdr) { return ((const Tdr *)tdr)->alignment; }
const char *lvrt_tdr_name(const void *tdr) { return ((const Tdr *)tdr)->name; }
const char *lvrt_tdr_typedef_name(const void *tdr) { return ((const Tdr *)tdr)->typedefName; }
int32_t lvrt_tdr_rank(const void *tdr) { return ((const Tdr *)tdr)->rank; }
int32_t lvrt_tdr_refnum_flavor(const void *tdr) { return ((const Tdr *)tdr)->code == refNumCode ? ((const Tdr *)tdr)->refnum : kNoRefnumFlavor; }

const char *lvrt_tdr_class_name(const void *tdr)
{
    const Tdr *t = tdr;
    return t->code == refNumCode && t->refnum == kClassRefnumFlavor ? t->strings[0] : NULL;
}

int32_t lvrt_tdr_element_count(const void *tdr)
{
    const Tdr *t = tdr;
    return t->code == clusterCode ? t->count : 0;
}

const void *lvrt_tdr_element(const void *tdr, int32_t index)
{
    const Tdr *t = tdr;
    if (t->chart) { /* a chart history's parts; of its entry type: 3, the array of its entries */
        return t->chart == 1 ? (index >= 0 && index < t->count ? t->fields[index] : NULL) : index == 3 ? t->element : NULL;
    }
    if (t->code == clusterCode) {
        return index >= 0 && index < t->count ? t->fields[index] : NULL;
    }
    if (index == 0 && (t->code == arrayCode || t->code == measureDataCode)) {
        return t->element; /* measurement data: the cluster it is laid out as (timestamps: none) */
    }
    return index == 0 && t->code == subArrayCode ? t->element->element : NULL;
}

size_t lvrt_tdr_element_offset(const void *tdr, int32_t index)
{
    const Tdr *t = tdr;
    return t->code == clusterCode && index >= 0 && index < t->count ? t->offsets[index] : 0;
}

const DimInfo *lvrt_tdr_dims(const void *tdr)
{
    const Tdr *t = tdr;
    return t->code == arrayCode ? t->dims : NULL;
}

const void *lvrt_tdr_viewed(const void *tdr)
{
    const Tdr *t = tdr;
    return t->code == subArrayCode || t->code == substringCode ? t->element : NULL;
}

/* ---------------------------------------------------------------------------------------------
 * The type text
 * ------------------------------------------------------------------------------------------- */

/* Appends the UTF-8 bytes of a code point. */
static char *put_utf8(char *out, unsigned long c)
{
    if (c < 0x80) {
        *out++ = (char)c;
    } else if (c < 0x800) {
        *out++ = (char)(0xC0 | (c >> 6));
        *out++ = (char)(0x80 | (c & 0x3F));
    } else if (c < 0x10000) {
        *out++ = (char)(0xE0 | (c >> 12));
        *out++ = (char)(0x80 | ((c >> 6) & 0x3F));
        *out++ = (char)(0x80 | (c & 0x3F));
    } else {
        *out++ = (char)(0xF0 | (c >> 18));
        *out++ = (char)(0x80 | ((c >> 12) & 0x3F));
        *out++ = (char)(0x80 | ((c >> 6) & 0x3F));
        *out++ = (char)(0x80 | (c & 0x3F));
    }
    return out;
}

static int hex4(const char *p, unsigned long *value)
{
    *value = 0;
    for (int i = 0; i < 4; i++) {
        int c = (unsigned char)p[i];
        if (!isxdigit(c)) {
            return 0;
        }
        *value = *value * 16 + (unsigned long)(isdigit(c) ? c - '0' : tolower(c) - 'a' + 10);
    }
    return 1;
}

/* A quoted string with JSON escapes at *p (moved past it), undone into a new malloc'd string;
 * NULL when malformed. */
static char *parse_quoted(const char **p)
{
    const char *in = *p;
    if (*in != '"') {
        return NULL;
    }
    char *text = malloc(strlen(in) + 1), *out = text;
    if (!text) {
        return NULL;
    }
    for (in++; *in && *in != '"'; in++) {
        if (*in != '\\') {
            *out++ = *in;
            continue;
        }
        unsigned long c, low;
        switch (*++in) {
        case '"': case '\\': case '/': *out++ = *in; break;
        case 'b': *out++ = '\b'; break;
        case 'f': *out++ = '\f'; break;
        case 'n': *out++ = '\n'; break;
        case 'r': *out++ = '\r'; break;
        case 't': *out++ = '\t'; break;
        case 'u':
            if (!hex4(in + 1, &c)) {
                free(text);
                return NULL;
            }
            in += 4;
            if (c >= 0xD800 && c < 0xDC00 && in[1] == '\\' && in[2] == 'u' && hex4(in + 3, &low) && low >= 0xDC00 && low < 0xE000) {
                c = 0x10000 + ((c - 0xD800) << 10) + (low - 0xDC00);
                in += 6;
            }
            out = put_utf8(out, c);
            break;
        default:
            free(text);
            return NULL;
        }
    }
    if (*in != '"') {
        free(text);
        return NULL;
    }
    *out = '\0';
    *p = in + 1;
    return text;
}

static int parse_int(const char **p, long *value)
{
    if (!isdigit((unsigned char)**p)) {
        return 0;
    }
    char *end;
    *value = strtol(*p, &end, 10);
    *p = end;
    return *value >= 0 && *value <= INT32_MAX;
}

static int take(const char **p, char c)
{
    if (**p != c) {
        return 0;
    }
    (*p)++;
    return 1;
}

static size_t align_up(size_t offset, size_t alignment)
{
    return (offset + alignment - 1) / alignment * alignment;
}

/* Offset of the first element in an array's block. */
static size_t array_data_offset(const Tdr *array)
{
    return align_up(sizeof(int32_t) * (size_t)array->rank, array->element->alignment);
}

static Tdr *parse_type(const char **p);

/* "[" dims "]" type, for arrays and the arrays sub-arrays view. */
static Tdr *parse_array(const char **p)
{
    Tdr *t = new_tdr(arrayCode);
    if (!t || !take(p, '[')) {
        lvrt_tdr_delete(t);
        return NULL;
    }
    t->rank = 0;
    do {
        DimInfo dim = { kArrayTypeVariable, 0 };
        long size;
        if (take(p, '*')) {
        } else if (take(p, '<') && parse_int(p, &size)) {
            dim.arrayType = kArrayTypeBounded;
            dim.size = (int32_t)size;
        } else if (parse_int(p, &size)) {
            dim.arrayType = kArrayTypeFixed;
            dim.size = (int32_t)size;
        } else {
            lvrt_tdr_delete(t);
            return NULL;
        }
        DimInfo *dims = realloc(t->dims, (size_t)(t->rank + 1) * sizeof *dims);
        if (!dims) {
            lvrt_tdr_delete(t);
            return NULL;
        }
        t->dims = dims;
        t->dims[t->rank++] = dim;
    } while (take(p, ','));
    if (!take(p, ']') || !(t->element = parse_type(p))) {
        lvrt_tdr_delete(t);
        return NULL;
    }
    t->size = sizeof(void *);
    t->alignment = _Alignof(void *);
    return t;
}

/* "{" [name ":" type ("," name ":" type)*] "}" */
static Tdr *parse_cluster(const char **p)
{
    Tdr *t = new_tdr(clusterCode);
    if (!t || !take(p, '{') || !(t->fields = calloc(1, sizeof *t->fields)) || !(t->offsets = calloc(1, sizeof *t->offsets))) {
        lvrt_tdr_delete(t);
        return NULL;
    }
    if (take(p, '}')) {
        return t;
    }
    do {
        char *name = parse_quoted(p);
        Tdr *field = name && take(p, ':') ? parse_type(p) : NULL;
        Tdr **fields = field ? realloc(t->fields, (size_t)(t->count + 1) * sizeof *fields) : NULL;
        if (fields) {
            t->fields = fields;
        }
        size_t *offsets = fields ? realloc(t->offsets, (size_t)(t->count + 1) * sizeof *offsets) : NULL;
        if (offsets) {
            t->offsets = offsets;
        }
        if (!offsets) {
            free(name);
            lvrt_tdr_delete(field);
            lvrt_tdr_delete(t);
            return NULL;
        }
        free(field->name);
        field->name = name;
        size_t offset = align_up(t->count ? t->offsets[t->count - 1] + t->fields[t->count - 1]->size : 0, field->alignment);
        t->fields[t->count] = field;
        t->offsets[t->count++] = offset;
        if (field->alignment > t->alignment) {
            t->alignment = field->alignment;
        }
    } while (take(p, ','));
    if (!take(p, '}')) {
        lvrt_tdr_delete(t);
        return NULL;
    }
    t->size = align_up(t->offsets[t->count - 1] + t->fields[t->count - 1]->size, t->alignment);
    return t;
}

/* "(" name ("," name)* ")" after E8, E16, E32. */
static Tdr *parse_enum(const char **p, int32_t code, size_t size)
{
    Tdr *t = new_tdr(code);
    if (!t || !take(p, '(')) {
        lvrt_tdr_delete(t);
        return NULL;
    }
    t->size = t->alignment = size;
    do {
        char *name = parse_quoted(p);
        char **strings = name ? realloc(t->strings, (size_t)(t->count + 1) * sizeof *strings) : NULL;
        if (!strings) {
            free(name);
            lvrt_tdr_delete(t);
            return NULL;
        }
        t->strings = strings;
        t->strings[t->count++] = name;
    } while (take(p, ','));
    if (!take(p, ')')) {
        lvrt_tdr_delete(t);
        return NULL;
    }
    return t;
}

/* "(" s|u "," wordLength "," integerWordLength [",o"] ")" after FX and CFX. */
static Tdr *parse_fixed_point(const char **p, int32_t code)
{
    Tdr *t = new_tdr(code);
    long wordLength, integerWordLength;
    char sign = take(p, '(') ? **p : 0;
    if (!t || (sign != 's' && sign != 'u') || !take(p, sign) || !take(p, ',') || !parse_int(p, &wordLength) ||
        !take(p, ',') || !parse_int(p, &integerWordLength) || wordLength < 1 || wordLength > 64 || integerWordLength > wordLength) {
        lvrt_tdr_delete(t);
        return NULL;
    }
    t->fxp.isSigned = sign == 's';
    t->fxp.leftBits = (uint32_t)integerWordLength;
    t->fxp.rightBits = (uint32_t)(wordLength - integerWordLength);
    t->fxp.includeOverflow = take(p, ',') && take(p, 'o');
    if (!take(p, ')')) {
        lvrt_tdr_delete(t);
        return NULL;
    }
    t->size = code == cfpCode ? 2 * sizeof(uint64_t) : sizeof(uint64_t);
    t->alignment = _Alignof(uint64_t);
    return t;
}

/* Measurement data `g_measures[index]`: its data laid out as its cluster. */
static Tdr *new_measure(size_t index)
{
    char text[512];
    const char *sample = g_measures[index].sample;
    if (sample) {
        snprintf(text, sizeof text, WAVEFORM_CLUSTER, "[*]", sample);
    } else if (g_measures[index].flavor == kDigitalWaveform) {
        snprintf(text, sizeof text, WAVEFORM_CLUSTER, "", "DigitalTable");
    } else {
        snprintf(text, sizeof text, "%s", DIGITAL_TABLE_CLUSTER);
    }
    const char *cursor = text;
    Tdr *t = new_tdr(measureDataCode);
    if (!t || !(t->element = parse_type(&cursor))) {
        lvrt_tdr_delete(t);
        return NULL;
    }
    t->flavor = g_measures[index].flavor;
    t->scalar = g_measures[index].text;
    t->size = t->element->size;
    t->alignment = t->element->alignment;
    return t;
}

/* Up to `most` ("," name) into t->strings (t->count of them), then ")". */
static int parse_names(const char **p, Tdr *t, int32_t most)
{
    if (!(t->strings = calloc((size_t)most + 1, sizeof *t->strings))) {
        return 0;
    }
    while (t->count < most && take(p, ',')) {
        if (!(t->strings[t->count] = parse_quoted(p))) {
            return 0;
        }
        t->count++;
    }
    return take(p, ')');
}

/* "(" kind ("," name){0,3} ")" after Refnum: the RefnumFlavor, then the type name, the class name
 * and further details (a VI refnum's connector pane) as the refnum helper gave them. */
static Tdr *parse_refnum(const char **p)
{
    Tdr *t = new_tdr(refNumCode);
    long kind;
    if (!t || !take(p, '(') || !parse_int(p, &kind) || !parse_names(p, t, 3)) {
        lvrt_tdr_delete(t);
        return NULL;
    }
    t->refnum = (int32_t)kind;
    int owned = kind == kTagRefnumFlavor || kind == kTagFlattenRefnumFlavor;
    t->size = owned ? sizeof(void *) : sizeof(uint32_t);
    t->alignment = owned ? _Alignof(void *) : _Alignof(uint32_t);
    return t;
}

/* "(" number type "," capacity ")" after History: a chart history whose ring keeps `capacity`
 * entries. Its parts, as HistoryBufferDataCopiers walks them: 0 its entry type (element 3: the
 * array of entries), 1 U8, 2 to 4 I32; its record laid out as that walk computes it. */
static Tdr *parse_chart(const char **p)
{
    Tdr *t = new_tdr(clusterCode), *entry = NULL, *array = NULL;
    long capacity;
    char text[32];
    if (!t || !take(p, '(') || !(entry = parse_type(p)) || !entry->scalar || entry->code < iB || entry->code > fD || entry->code == fX ||
        !take(p, ',') || !parse_int(p, &capacity) || capacity < 1 || !take(p, ')') ||
        (snprintf(text, sizeof text, "[*]%s", entry->scalar), !(array = parse_type(&(const char *){ text }))) ||
        !(t->fields = calloc(5, sizeof *t->fields)) || !(t->offsets = calloc(5, sizeof *t->offsets))) {
        lvrt_tdr_delete(entry);
        lvrt_tdr_delete(array);
        lvrt_tdr_delete(t);
        return NULL;
    }
    entry->chart = 2;
    entry->element = array;
    t->fields[t->count++] = entry;
    const char *parts[] = { "U8", "I32", "I32", "I32" };
    for (int i = 0; i < 4; i++) {
        const char *cursor = parts[i];
        if (!(t->fields[t->count] = parse_type(&cursor))) {
            lvrt_tdr_delete(t);
            return NULL;
        }
        t->count++;
    }
    t->chart = 1;
    t->capacity = (int32_t)capacity;
    size_t elementSize = align_up(entry->size, 1);
    t->chartOffsets[kChartRank] = align_up(elementSize + 4, 4);
    t->chartOffsets[kChartFirstElement] = align_up(t->chartOffsets[kChartRank] + 2, 4);
    size_t rights = align_up(t->chartOffsets[kChartFirstElement] + 2, 4);
    t->chartOffsets[kChartRecord] = align_up(rights + 4, array->alignment);
    t->chartOffsets[kChartArray] = align_up(t->chartOffsets[kChartRecord] + 12, array->alignment);
    t->size = t->chartOffsets[kChartArray] + sizeof(void *);
    t->alignment = _Alignof(void *);
    return t;
}

static Tdr *parse_type(const char **p)
{
    for (size_t i = 0; i < sizeof g_measures / sizeof g_measures[0]; i++) {
        size_t n = strlen(g_measures[i].text);
        if (!strncmp(*p, g_measures[i].text, n) && !isalnum((unsigned char)(*p)[n])) {
            *p += n;
            return new_measure(i);
        }
    }
    if (**p == '[') {
        return parse_array(p);
    }
    if (**p == '{') {
        return parse_cluster(p);
    }
    const char *start = *p;
    while (isalnum((unsigned char)**p)) {
        (*p)++;
    }
    size_t length = (size_t)(*p - start);
#define IS(word) (length == strlen(word) && !memcmp(start, word, length))
    if (IS("Sub") && **p == '[') {
        Tdr *t = new_tdr(subArrayCode);
        if (t && !(t->element = parse_array(p))) {
            lvrt_tdr_delete(t);
            return NULL;
        }
        if (t) {
            t->rank = t->element->rank;
            t->size = sizeof(void *) + 3 * sizeof(int32_t) * (size_t)t->rank;
            t->alignment = _Alignof(void *);
        }
        return t;
    }
    if (IS("SubString")) {
        Tdr *t = new_tdr(substringCode);
        if (t && (t->element = new_tdr(stringCode))) {
            t->element->scalar = "String";
            t->element->size = sizeof(void *);
            t->element->alignment = _Alignof(void *);
            t->size = sizeof(void *) + 2 * sizeof(int32_t);
            t->alignment = _Alignof(void *);
            return t;
        }
        lvrt_tdr_delete(t);
        return NULL;
    }
    if (IS("Refnum")) {
        return parse_refnum(p);
    }
    if (IS("History")) {
        return parse_chart(p);
    }
    if (IS("Class")) {
        Tdr *t = new_tdr(refNumCode);
        if (!t || !take(p, '(') || !(t->strings = calloc(2, sizeof *t->strings)) || !(t->strings[0] = parse_quoted(p)) ||
            (t->count = 1, !take(p, ')'))) {
            lvrt_tdr_delete(t);
            return NULL;
        }
        t->refnum = kClassRefnumFlavor;
        t->size = sizeof(void *);
        t->alignment = _Alignof(void *);
        return t;
    }
    if (length > 1 && *start == 'T' && strspn(start + 1, "0123456789") == length - 1) {
        Tdr *t = new_tdr(tagCode);
        if (t && (t->strings = calloc(2, sizeof *t->strings)) && (!take(p, ':') || (t->strings[0] = parse_quoted(p)))) {
            t->count = t->strings[0] ? 1 : 0;
            t->refnum = (int32_t)strtol(start + 1, NULL, 10);
            t->size = sizeof(void *);
            t->alignment = _Alignof(void *);
            return t;
        }
        lvrt_tdr_delete(t);
        return NULL;
    }
    if (IS("E8") || IS("E16") || IS("E32")) {
        return parse_enum(p, IS("E8") ? eB : IS("E16") ? eW : eL, IS("E8") ? 1 : IS("E16") ? 2 : 4);
    }
    if (IS("FX") || IS("CFX")) {
        return parse_fixed_point(p, IS("FX") ? fxpCode : cfpCode);
    }
    if (IS("TD")) {
        char *name = take(p, '(') ? parse_quoted(p) : NULL;
        Tdr *t = name && take(p, ',') ? parse_type(p) : NULL;
        if (!t || !take(p, ')')) {
            free(name);
            lvrt_tdr_delete(t);
            return NULL;
        }
        free(t->typedefName);
        t->typedefName = name;
        return t;
    }
    for (size_t i = 0; i < sizeof g_scalars / sizeof g_scalars[0]; i++) {
        if (IS(g_scalars[i].text)) {
            Tdr *t = new_tdr(g_scalars[i].code);
            if (t) {
                t->scalar = g_scalars[i].text;
                t->size = (size_t)g_scalars[i].size;
                t->alignment = (size_t)g_scalars[i].alignment;
                t->flavor = g_scalars[i].flavor;
            }
            return t;
        }
    }
#undef IS
    return NULL;
}

MgErr lvrt_tdr_from_json(const char *jsonText, const char *name, void **tdr)
{
    *tdr = NULL;
    if (!jsonText) {
        return mgArgErr;
    }
    const char *p = jsonText;
    while (isspace((unsigned char)*p)) {
        p++;
    }
    char *content = parse_quoted(&p);
    while (content && isspace((unsigned char)*p)) {
        p++;
    }
    const char *cursor = content;
    Tdr *t = content && !*p ? parse_type(&cursor) : NULL;
    char *copy = t && !*cursor ? strdup(name ? name : "") : NULL;
    free(content);
    if (!copy) {
        LVRT_LOG(kLogWarning, 402, "type text not understood: %s", jsonText);
        lvrt_tdr_delete(t);
        return mgArgErr;
    }
    free(t->name);
    t->name = copy;
    if (t->code == refNumCode && t->refnum == kClassRefnumFlavor && !*t->strings[0] && (copy = strdup(t->name))) {
        free(t->strings[0]); /* a class the text does not name is the class the type is named for */
        t->strings[0] = copy;
    }
    *tdr = t;
    return mgNoErr;
}

MgErr lvrt_tdr_from_json_bytes(const uint8_t *jsonText, size_t length, const char *name, void **tdr)
{
    char *text = malloc(length + 1);
    *tdr = NULL;
    if (!text) {
        return mFullErr;
    }
    memcpy(text, jsonText, length);
    text[length] = '\0';
    MgErr err = strlen(text) == length ? lvrt_tdr_from_json(text, name, tdr) : mgArgErr;
    free(text);
    return err;
}

/* A growing text for the canonical form of a type. */
typedef struct {
    char *text;
    size_t length, capacity;
    int failed;
} Text;

static void put(Text *out, const char *text, size_t length)
{
    if (out->failed) {
        return;
    }
    if (out->length + length + 1 > out->capacity) {
        size_t capacity = (out->length + length + 1) * 2;
        char *grown = realloc(out->text, capacity);
        if (!grown) {
            out->failed = 1;
            return;
        }
        out->text = grown;
        out->capacity = capacity;
    }
    memcpy(out->text + out->length, text, length);
    out->length += length;
    out->text[out->length] = '\0';
}

static void puts_(Text *out, const char *text) { put(out, text, strlen(text)); }

static void put_quoted(Text *out, const char *text)
{
    puts_(out, "\"");
    for (; *text; text++) {
        char escape[8];
        if (*text == '"' || *text == '\\') {
            snprintf(escape, sizeof escape, "\\%c", *text);
        } else if ((unsigned char)*text < ' ') {
            snprintf(escape, sizeof escape, "\\u%04x", (unsigned)(unsigned char)*text);
        } else {
            snprintf(escape, sizeof escape, "%c", *text);
        }
        puts_(out, escape);
    }
    puts_(out, "\"");
}

/* The type code of a type (its own name aside), as the grammar at the top writes it. */
static void write_type(Text *out, const Tdr *t)
{
    char number[48];
    if (t->chart == 1) {
        snprintf(number, sizeof number, "History(%s,%d)", t->fields[0]->scalar, (int)t->capacity);
        puts_(out, number);
        return;
    }
    if (t->typedefName) {
        puts_(out, "TD(");
        put_quoted(out, t->typedefName);
        puts_(out, ",");
    }
    switch (t->code) {
    case arrayCode:
        for (int32_t i = 0; i < t->rank; i++) {
            const DimInfo *d = &t->dims[i];
            snprintf(number, sizeof number, "%s%s%d", i ? "," : "[", d->arrayType == kArrayTypeBounded ? "<" : "", (int)d->size);
            puts_(out, d->arrayType == kArrayTypeVariable ? (i ? ",*" : "[*") : number);
        }
        puts_(out, "]");
        write_type(out, t->element);
        break;
    case subArrayCode:
        puts_(out, "Sub");
        write_type(out, t->element);
        break;
    case substringCode:
        puts_(out, "SubString");
        break;
    case clusterCode:
        puts_(out, "{");
        for (int32_t i = 0; i < t->count; i++) {
            puts_(out, i ? "," : "");
            put_quoted(out, t->fields[i]->name);
            puts_(out, ":");
            write_type(out, t->fields[i]);
        }
        puts_(out, "}");
        break;
    case eB: case eW: case eL:
        puts_(out, t->code == eB ? "E8(" : t->code == eW ? "E16(" : "E32(");
        for (int32_t i = 0; i < t->count; i++) {
            puts_(out, i ? "," : "");
            put_quoted(out, t->strings[i]);
        }
        puts_(out, ")");
        break;
    case fxpCode: case cfpCode:
        snprintf(number, sizeof number, "%s(%c,%u,%u%s)", t->code == fxpCode ? "FX" : "CFX", t->fxp.isSigned ? 's' : 'u',
                 (unsigned)(t->fxp.leftBits + t->fxp.rightBits), (unsigned)t->fxp.leftBits, t->fxp.includeOverflow ? ",o" : "");
        puts_(out, number);
        break;
    case refNumCode:
        if (t->refnum == kClassRefnumFlavor) {
            puts_(out, "Class(");
            put_quoted(out, t->strings[0]);
        } else {
            snprintf(number, sizeof number, "Refnum(%d", (int)t->refnum);
            puts_(out, number);
            for (int32_t i = 0; i < t->count; i++) {
                puts_(out, ",");
                put_quoted(out, t->strings[i]);
            }
        }
        puts_(out, ")");
        break;
    case tagCode:
        snprintf(number, sizeof number, "T%d%s", (int)t->refnum, t->count ? ":" : "");
        puts_(out, number);
        if (t->count) {
            put_quoted(out, t->strings[0]);
        }
        break;
    default:
        puts_(out, t->scalar ? t->scalar : "Void");
        break;
    }
    if (t->typedefName) {
        puts_(out, ")");
    }
}

/* The types met so far, each once, kept for good: the keys. */
typedef struct Interned {
    struct Interned *next;
    char *text;
    Tdr *tdr;
} Interned;

static pthread_mutex_t g_internLock = PTHREAD_MUTEX_INITIALIZER;
static Interned *g_interned;

const void *lvrt_tdr_key(const void *tdr)
{
    Tdr *t = (Tdr *)tdr;
    if (t->key) {
        return t->key;
    }
    Text text = { 0 };
    write_type(&text, t);
    if (text.failed || !text.text) {
        free(text.text);
        return NULL;
    }
    pthread_mutex_lock(&g_internLock);
    Interned *entry = g_interned;
    while (entry && strcmp(entry->text, text.text)) {
        entry = entry->next;
    }
    if (!entry && (entry = calloc(1, sizeof *entry)) && (entry->tdr = lvrt_tdr_copy(t))) {
        free(entry->tdr->name);
        entry->tdr->name = strdup("");
        entry->tdr->key = entry->tdr;
        entry->text = text.text;
        text.text = NULL;
        entry->next = g_interned;
        g_interned = entry;
    } else if (entry && !entry->tdr) {
        free(entry);
        entry = NULL;
    }
    pthread_mutex_unlock(&g_internLock);
    free(text.text);
    t->key = entry ? entry->tdr : NULL;
    return t->key;
}

int lvrt_tdr_same(const void *a, const void *b)
{
    const void *key = lvrt_tdr_key(a);
    return key && key == lvrt_tdr_key(b);
}

/* ---------------------------------------------------------------------------------------------
 * Data
 * ------------------------------------------------------------------------------------------- */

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

/* Number of elements the array handle holds (its sizes, kept within the handle). */
static size_t array_count(const Tdr *array, UHandle handle)
{
    size_t size = DSGetHandleSize(handle), offset = array_data_offset(array), count = 1;
    if (!handle || size < offset) {
        return 0;
    }
    for (int32_t i = 0; i < array->rank; i++) {
        int32_t dim;
        memcpy(&dim, (char *)*handle + i * sizeof dim, sizeof dim);
        count *= dim > 0 ? (size_t)dim : 0;
    }
    size_t room = array->element->size ? (size - offset) / array->element->size : count;
    return count < room ? count : room;
}

static void tag_array(const Tdr *array, UHandle handle)
{
    LvrtArrayShape shape = { array->rank, (int32_t)array->element->size, (int64_t)array_data_offset(array), lvrt_tdr_key(array) };
    lvrt_handle_set_shape(handle, &shape);
}

UHandle lvrt_array_new(const void *arrayType, const int32_t *sizes)
{
    const Tdr *array = arrayType;
    size_t count = 1, offset = array_data_offset(array);
    for (int32_t i = 0; i < array->rank; i++) {
        count *= sizes[i] > 0 ? (size_t)sizes[i] : 0;
    }
    UHandle handle = DSNewHandle(offset + count * array->element->size);
    if (!handle) {
        return NULL;
    }
    memcpy(*handle, sizes, (size_t)array->rank * sizeof *sizes);
    tag_array(array, handle);
    for (size_t i = 0; i < count; i++) {
        if (lvrt_data_init(array->element, (char *)*handle + offset + i * array->element->size) != mgNoErr) {
            lvrt_data_deflate(array, &handle);
            return NULL;
        }
    }
    return handle;
}

/* A chart history's array block: malloc'd behind a header that keeps its size. */
static void *new_chart_block(size_t size)
{
    max_align_t *header = calloc(1, sizeof *header + size);
    if (!header) {
        return NULL;
    }
    *(size_t *)header = size;
    return header + 1;
}

static void free_chart_block(void *block)
{
    free(block ? (max_align_t *)block - 1 : NULL);
}

/* An int32 of a chart history's record (kChartRank, kChartFirstElement, kChartRecord + 4 or 8). */
static int32_t *chart_int(const Tdr *t, const void *data, int part, size_t plus)
{
    return (int32_t *)((char *)data + t->chartOffsets[part] + plus);
}

static void **chart_array(const Tdr *t, const void *data)
{
    return (void **)((char *)data + t->chartOffsets[kChartArray]);
}

MgErr lvrt_chart_append(const void *tdr, void *data, int32_t rank, const int32_t *sizes, const double *values, int32_t count)
{
    const Tdr *t = tdr, *entry = t->chart == 1 ? t->fields[0] : NULL;
    size_t total = 1, header = 0;
    for (int32_t d = 0; entry && d < rank; d++) {
        total *= sizes[d] > 0 ? (size_t)sizes[d] : 0;
    }
    if (!entry || rank < 1 || total != (size_t)count || (rank == 1 && count > t->capacity)) {
        return mgArgErr;
    }
    int32_t *newCount = chart_int(t, data, kChartRecord, 4), *insert = chart_int(t, data, kChartRecord, 8);
    void **array = chart_array(t, data);
    int32_t start = 0;
    if (rank == 1 && *chart_int(t, data, kChartRank, 0) == 1 && *array) {
        start = (*insert + *newCount) % t->capacity; /* after the entries the ring got last */
    } else {
        header = rank == 1 ? 0 : align_up((size_t)rank * sizeof(uint64_t), entry->alignment);
        void *block = new_chart_block(header + (rank == 1 ? (size_t)t->capacity : total) * entry->size);
        if (!block) {
            return mFullErr;
        }
        for (int32_t d = 0; rank > 1 && d < rank; d++) {
            ((uint64_t *)block)[d] = (uint64_t)sizes[d];
        }
        free_chart_block(*array);
        *array = block;
    }
    for (int32_t i = 0; i < count; i++) {
        char *at = (char *)*array + header + (size_t)((rank == 1 ? (start + i) % t->capacity : i)) * entry->size;
        double v = values[i];
        switch (entry->code) {
        case iB: *(int8_t *)at = (int8_t)v; break;
        case iW: *(int16_t *)at = (int16_t)v; break;
        case iL: *(int32_t *)at = (int32_t)v; break;
        case iQ: *(int64_t *)at = (int64_t)v; break;
        case uB: *(uint8_t *)at = (uint8_t)v; break;
        case uW: *(uint16_t *)at = (uint16_t)v; break;
        case uL: *(uint32_t *)at = (uint32_t)v; break;
        case uQ: *(uint64_t *)at = (uint64_t)v; break;
        case fS: *(float *)at = (float)v; break;
        default: *(double *)at = v; break;
        }
    }
    *chart_int(t, data, kChartRank, 0) = rank;
    *chart_int(t, data, kChartFirstElement, 0) = (int32_t)header;
    *insert = start;
    *newCount = rank == 1 ? count : rank == 2 ? sizes[0] : sizes[1]; /* the rows the entry adds */
    return mgNoErr;
}

MgErr lvrt_data_init(const void *tdr, void *data)
{
    const Tdr *t = tdr;
    memset(data, 0, t->size);
    if (t->chart == 1) { /* an empty ring of 1-D entries */
        *chart_int(t, data, kChartRank, 0) = 1;
        return (*chart_array(t, data) = new_chart_block((size_t)t->capacity * t->fields[0]->size)) ? mgNoErr : mFullErr;
    }
    switch (t->code) {
    case stringCode:
        return (*(UHandle *)data = DSNewHandle(sizeof(int32_t))) ? mgNoErr : mFullErr; /* count 0 */
    case pathCode: {
        UHandle handle = DSNewHandle(2 * sizeof(int32_t)); /* not a path, no components */
        if (!handle) {
            return mFullErr;
        }
        int32_t type = kNotAPathDefault;
        memcpy(*handle, &type, sizeof type);
        *(UHandle *)data = handle;
        return mgNoErr;
    }
    case arrayCode: {
        int32_t *sizes = calloc((size_t)t->rank, sizeof *sizes);
        for (int32_t i = 0; sizes && i < t->rank; i++) {
            sizes[i] = t->dims[i].arrayType == kArrayTypeFixed ? t->dims[i].size : 0;
        }
        *(UHandle *)data = sizes ? lvrt_array_new(t, sizes) : NULL;
        free(sizes);
        return *(UHandle *)data ? mgNoErr : mFullErr;
    }
    case clusterCode:
        for (int32_t i = 0; i < t->count; i++) {
            if (lvrt_data_init(t->fields[i], (char *)data + t->offsets[i]) != mgNoErr) {
                lvrt_data_deflate(t, data);
                return mFullErr;
            }
        }
        return mgNoErr;
    case measureDataCode:
        return t->element ? lvrt_data_init(t->element, data) : mgNoErr;
    case tagCode:
        return (*(UHandle *)data = DSNewHandle(sizeof(int32_t))) ? mgNoErr : mFullErr; /* no name */
    case refNumCode: /* a class's default object; other refnums: none (NULL or 0) */
        return t->refnum == kClassRefnumFlavor ? lvrt_class_new(t->strings[0], (void **)data) : mgNoErr;
    default:
        return mgNoErr; /* numbers; a variant: NULL, empty */
    }
}

void lvrt_data_deflate(const void *tdr, void *data)
{
    const Tdr *t = tdr;
    if (t->chart == 1) {
        free_chart_block(*chart_array(t, data));
        memset(data, 0, t->size);
        return;
    }
    switch (t->code) {
    case stringCode:
    case pathCode:
    case tagCode:
        DSDisposeHandle(*(UHandle *)data);
        break;
    case measureDataCode:
        if (t->element) {
            lvrt_data_deflate(t->element, data);
        }
        break;
    case lvVariantCode:
        lvrt_variant_free(*(void **)data);
        break;
    case refNumCode:
        if (t->refnum == kClassRefnumFlavor) {
            lvrt_class_free(*(void **)data);
        } else if (t->refnum == kTagRefnumFlavor || t->refnum == kTagFlattenRefnumFlavor) {
            lvrt_refnum_free(*(void **)data);
        }
        break;
    case arrayCode: {
        UHandle handle = *(UHandle *)data;
        size_t count = array_count(t, handle), offset = array_data_offset(t);
        for (size_t i = 0; i < count; i++) {
            lvrt_data_deflate(t->element, (char *)*handle + offset + i * t->element->size);
        }
        DSDisposeHandle(handle);
        break;
    }
    case clusterCode:
        for (int32_t i = 0; i < t->count; i++) {
            lvrt_data_deflate(t->fields[i], (char *)data + t->offsets[i]);
        }
        break;
    case extDataCode:
        lvrt_activex_variant_deflate(data);
        break;
    default:
        break;
    }
    memset(data, 0, t->size);
}

/* A new handle with the bytes of `handle` (NULL for NULL), or NULL with *err set. */
static UHandle copy_handle(UHandle handle, size_t size, MgErr *err)
{
    if (!handle) {
        return NULL;
    }
    UHandle copy = DSNewHandle(size);
    if (!copy) {
        *err = mFullErr;
        return NULL;
    }
    memcpy(*copy, *handle, size);
    return copy;
}

/* Deep copy of data into raw memory; on error `to` holds zeroed data. */
static MgErr clone_data(const Tdr *t, const void *from, void *to)
{
    MgErr err = mgNoErr;
    memset(to, 0, t->size);
    if (t->chart == 1) {
        void *block = *chart_array(t, from);
        size_t size = block ? *(size_t *)((max_align_t *)block - 1) : 0;
        memcpy(to, from, t->size);
        if (block && (*chart_array(t, to) = new_chart_block(size))) {
            memcpy(*chart_array(t, to), block, size);
        }
        return !block || *chart_array(t, to) ? mgNoErr : mFullErr;
    }
    switch (t->code) {
    case tagCode:
    case stringCode: {
        UHandle source = *(UHandle const *)from;
        int32_t count = source ? string_count(source) : 0;
        *(UHandle *)to = copy_handle(source, sizeof count + (size_t)count, &err);
        if (*(UHandle *)to) {
            memcpy(**(UHandle *)to, &count, sizeof count);
        }
        return err;
    }
    case pathCode: {
        UHandle source = *(UHandle const *)from;
        *(UHandle *)to = copy_handle(source, DSGetHandleSize(source), &err);
        return err;
    }
    case arrayCode: {
        UHandle source = *(UHandle const *)from;
        size_t count = array_count(t, source), offset = array_data_offset(t);
        UHandle copy = copy_handle(source, source ? offset + count * t->element->size : 0, &err);
        if (!copy) {
            return err;
        }
        memset((char *)*copy + offset, 0, count * t->element->size);
        tag_array(t, copy);
        *(UHandle *)to = copy;
        for (size_t i = 0; err == mgNoErr && i < count; i++) {
            err = clone_data(t->element, (char *)*source + offset + i * t->element->size, (char *)*copy + offset + i * t->element->size);
        }
        break;
    }
    case clusterCode:
        for (int32_t i = 0; err == mgNoErr && i < t->count; i++) {
            err = clone_data(t->fields[i], (const char *)from + t->offsets[i], (char *)to + t->offsets[i]);
        }
        break;
    case extDataCode:
        return lvrt_activex_variant_copy(from, to);
    case measureDataCode:
        if (!t->element) {
            memcpy(to, from, t->size); /* a timestamp */
            return mgNoErr;
        }
        err = clone_data(t->element, from, to);
        break;
    case lvVariantCode:
        return lvrt_variant_copy(*(void *const *)from, (void **)to);
    case refNumCode:
        if (t->refnum == kClassRefnumFlavor) {
            return lvrt_class_copy(*(void *const *)from, (void **)to);
        }
        if (t->refnum == kTagRefnumFlavor || t->refnum == kTagFlattenRefnumFlavor) {
            return lvrt_refnum_copy(*(void *const *)from, (void **)to);
        }
        memcpy(to, from, t->size);
        return mgNoErr;
    default:
        memcpy(to, from, t->size); /* numbers, and the views of sub-arrays and sub-strings */
        return mgNoErr;
    }
    if (err != mgNoErr) {
        lvrt_data_deflate(t, to);
    }
    return err;
}

MgErr lvrt_data_copy(const void *tdr, const void *from, void *to)
{
    const Tdr *t = tdr;
    if (from == to) {
        return mgNoErr;
    }
    void *copy = malloc(t->size ? t->size : 1);
    if (!copy) {
        return mFullErr;
    }
    MgErr err = clone_data(t, from, copy);
    if (err == mgNoErr) {
        lvrt_data_deflate(t, to);
        memcpy(to, copy, t->size);
    }
    free(copy);
    return err;
}

/* Reads `size` bytes of flattened data, or fails. */
static int read_bytes(const uint8_t **p, const uint8_t *end, void *to, size_t size)
{
    if ((size_t)(end - *p) < size) {
        return 0;
    }
    memcpy(to, *p, size);
    *p += size;
    return 1;
}

static int read_count(const uint8_t **p, const uint8_t *end, int32_t *count)
{
    return read_bytes(p, end, count, sizeof *count) && *count >= 0;
}

/* Flattened data into zeroed memory; on error what was built stays for the caller to deflate. */
static MgErr unflatten(const Tdr *t, const uint8_t **p, const uint8_t *end, void *data)
{
    int32_t count;
    if (t->chart) {
        return mgArgErr; /* chart histories are not flattened */
    }
    switch (t->code) {
    case tagCode:
    case stringCode: {
        if (!read_count(p, end, &count) || (size_t)(end - *p) < (size_t)count) {
            return mgArgErr;
        }
        UHandle handle = DSNewHandle(sizeof count + (size_t)count);
        if (!handle) {
            return mFullErr;
        }
        *(UHandle *)data = handle;
        memcpy(*handle, &count, sizeof count);
        return read_bytes(p, end, (char *)*handle + sizeof count, (size_t)count) ? mgNoErr : mgArgErr;
    }
    case pathCode: {
        const uint8_t *start = *p;
        int32_t type, length;
        if (!read_bytes(p, end, &type, sizeof type) || type < 0 || type > 3 || !read_count(p, end, &count)) {
            return mgArgErr;
        }
        for (int32_t i = 0; i < count; i++) {
            if (!read_count(p, end, &length) || (size_t)(end - *p) < (size_t)length) {
                return mgArgErr;
            }
            *p += length;
        }
        UHandle handle = DSNewHandle((size_t)(*p - start)); /* the same layout as in memory */
        if (!handle) {
            return mFullErr;
        }
        memcpy(*handle, start, (size_t)(*p - start));
        *(UHandle *)data = handle;
        return mgNoErr;
    }
    case arrayCode: {
        int32_t *sizes = calloc((size_t)t->rank, sizeof *sizes);
        size_t elements = 1, offset = array_data_offset(t);
        for (int32_t i = 0; sizes && i < t->rank; i++) {
            if (!read_count(p, end, &sizes[i])) {
                free(sizes);
                return mgArgErr;
            }
            elements *= (size_t)sizes[i];
        }
        if (!sizes || (t->element->size && elements > (size_t)(end - *p))) {
            free(sizes);
            return sizes ? mgArgErr : mFullErr;
        }
        UHandle handle = DSNewHandle(offset + elements * t->element->size);
        if (handle) {
            memcpy(*handle, sizes, (size_t)t->rank * sizeof *sizes);
            tag_array(t, handle);
            *(UHandle *)data = handle;
        }
        free(sizes);
        if (!handle) {
            return mFullErr;
        }
        for (size_t i = 0; i < elements; i++) {
            MgErr err = unflatten(t->element, p, end, (char *)*handle + offset + i * t->element->size);
            if (err != mgNoErr) {
                return err; /* the elements not reached are zeroed data */
            }
        }
        return mgNoErr;
    }
    case clusterCode:
        for (int32_t i = 0; i < t->count; i++) {
            MgErr err = unflatten(t->fields[i], p, end, (char *)data + t->offsets[i]);
            if (err != mgNoErr) {
                return err;
            }
        }
        return mgNoErr;
    case measureDataCode:
        return t->element ? unflatten(t->element, p, end, data) : read_bytes(p, end, data, t->size) ? mgNoErr : mgArgErr;
    case refNumCode:
        if (t->size == sizeof(uint32_t)) {
            return read_bytes(p, end, data, t->size) ? mgNoErr : mgArgErr;
        }
        return mgArgErr;
    case subArrayCode:
    case substringCode:
    case extDataCode:
    case lvVariantCode:
        return mgArgErr;
    default:
        return read_bytes(p, end, data, t->size) ? mgNoErr : mgArgErr;
    }
}

MgErr lvrt_data_unflatten(const void *tdr, const uint8_t *bytes, size_t size, void *data, size_t *used)
{
    const uint8_t *p = bytes;
    memset(data, 0, lvrt_tdr_size(tdr));
    MgErr err = unflatten(tdr, &p, bytes + size, data);
    if (err != mgNoErr) {
        lvrt_data_deflate(tdr, data);
    }
    if (used) {
        *used = (size_t)(p - bytes);
    }
    return err;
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

/* Hands back a new descriptor equal to `tdr` (NULL: mgArgErr). */
static MgErr hand_copy(const Tdr *tdr, TdrPointer *copy)
{
    *copy = tdr ? lvrt_tdr_copy(tdr) : NULL;
    return !tdr ? mgArgErr : *copy ? mgNoErr : mFullErr;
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
    return t ? t->code : kVoid;
}

/* MeasurementDataFlavor of a measurement data type (timestamps, waveforms, digital data); -1 for
 * other types. */
LVRT_EXPORT int32_t NCGGetMeasurementDataFlavor(TdrPointer tdr)
{
    const Tdr *t = tdr_of(tdr, "NCGGetMeasurementDataFlavor");
    return t ? t->flavor : kNoMeasurementDataFlavor;
}

/* Rank of an array or sub-array type; -1 for other types. */
LVRT_EXPORT int32_t NCGGetNativeDataTypeArrayRank(TdrPointer tdr)
{
    const Tdr *t = tdr_of(tdr, "NCGGetNativeDataTypeArrayRank");
    return t ? t->rank : -1;
}

/* Name of a type (of a cluster element: the element's name); "" when unnamed. */
LVRT_EXPORT MgErr NCGGetNativeDataTypeName(TdrPointer tdr, char **name)
{
    const Tdr *t = tdr_of(tdr, "NCGGetNativeDataTypeName");
    *name = t ? new_string(t->name) : NULL;
    return !t ? mgArgErr : *name ? mgNoErr : mFullErr;
}

/* Key equal for identical types (element names, enum strings and typedef information included,
 * the type's own name aside), even allocated separately. */
LVRT_EXPORT void *NCGGetNativeDataTypeKey(TdrPointer tdr)
{
    const Tdr *t = tdr_of(tdr, "NCGGetNativeDataTypeKey");
    return t ? (void *)lvrt_tdr_key(t) : NULL;
}

/* Bytes data of a type takes in place (a handle's size for strings, paths and arrays). */
LVRT_EXPORT int32_t NCGGetNativeDataSize(TdrPointer tdr)
{
    const Tdr *t = tdr_of(tdr, "NCGGetNativeDataSize");
    return t ? (int32_t)t->size : 0;
}

/* New descriptor of the element type of an array or sub-array (index 0) or of cluster element
 * `index` (from 0, named with the element's name); mgArgErr for other types and for an index out
 * of range. */
LVRT_EXPORT MgErr NCGGetNativeDataTypeElementType(TdrPointer tdr, uint32_t index, TdrPointer *elementType)
{
    const Tdr *t = tdr_of(tdr, "NCGGetNativeDataTypeElementType");
    return hand_copy(t && index <= INT32_MAX ? lvrt_tdr_element(t, (int32_t)index) : NULL, elementType);
}

/* Number of elements of a cluster type; 0 for other types. */
LVRT_EXPORT uint32_t NCGGetNativeDataTypeNumberOfElements(TdrPointer tdr)
{
    const Tdr *t = tdr_of(tdr, "NCGGetNativeDataTypeNumberOfElements");
    return t ? (uint32_t)lvrt_tdr_element_count(t) : 0;
}

/* `offset` rounded up to the alignment of data of the type; -1 for what is not a descriptor. */
LVRT_EXPORT int64_t NCGGetNativeDataSpaceAlignmentOffset(TdrPointer tdr, int64_t offset)
{
    const Tdr *t = tdr_of(tdr, "NCGGetNativeDataSpaceAlignmentOffset");
    if (!t || offset < 0) {
        return -1;
    }
    return (int64_t)align_up((size_t)offset, t->alignment);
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
    return hand_copy(tdr_of(tdr, "NCGCopyNativeDataType"), copy);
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
    const Tdr *t = tdr_of(subArrayType, "NCGGetArrayTypeFromSubArrayType");
    return hand_copy(t && t->code == subArrayCode ? t->element : NULL, arrayType);
}

/* New descriptor of the string type a sub-string type views; mgArgErr for other types. */
LVRT_EXPORT MgErr NCGGetStringTypeFromSubStringType(TdrPointer subStringType, TdrPointer *stringType)
{
    const Tdr *t = tdr_of(subStringType, "NCGGetStringTypeFromSubStringType");
    return hand_copy(t && t->code == substringCode ? t->element : NULL, stringType);
}

/* Names of an enum type's values in value order (a list, see data.c); mgArgErr for other types. */
LVRT_EXPORT MgErr NCGGetEnumInfo(TdrPointer tdr, int32_t *count, char ***names)
{
    const Tdr *t = tdr_of(tdr, "NCGGetEnumInfo");
    *count = 0;
    *names = NULL;
    if (!t || (t->code != eB && t->code != eW && t->code != eL)) {
        return mgArgErr;
    }
    char **list = DSNewPointer(((size_t)t->count + 1) * sizeof *list);
    for (int32_t i = 0; list && i < t->count; i++) {
        if (!(list[i] = new_string(t->strings[i]))) {
            for (int32_t j = 0; j < i; j++) {
                DSDisposePointer(list[j]);
            }
            DSDisposePointer(list);
            list = NULL;
        }
    }
    if (!list) {
        return mFullErr;
    }
    *count = t->count;
    *names = list;
    return mgNoErr;
}

/* RefnumFlavor of a refnum type (of class data: UDClassInstRefnumKind); -1 for other types. */
LVRT_EXPORT int32_t NCGGetRefnumFlavor(TdrPointer tdr)
{
    const Tdr *t = tdr_of(tdr, "NCGGetRefnumFlavor");
    return t ? lvrt_tdr_refnum_flavor(t) : kNoRefnumFlavor;
}

/* Nonzero when the type is a typedef. */
LVRT_EXPORT int32_t NCGHasTypedef(TdrPointer tdr)
{
    const Tdr *t = tdr_of(tdr, "NCGHasTypedef");
    return t && t->typedefName;
}

/* Name of the type's typedef; "" when it has none. */
LVRT_EXPORT MgErr NCGGetTypedefName(TdrPointer tdr, char **name)
{
    const Tdr *t = tdr_of(tdr, "NCGGetTypedefName");
    *name = t ? new_string(t->typedefName ? t->typedefName : "") : NULL;
    return !t ? mgArgErr : *name ? mgNoErr : mFullErr;
}

/* Assembly-qualified .NET type name the type carries; "" when it has none. */
LVRT_EXPORT MgErr NCGGetNativeDataTypeAssemblyQualifiedName(TdrPointer tdr, char **name)
{
    const Tdr *t = tdr_of(tdr, "NCGGetNativeDataTypeAssemblyQualifiedName");
    *name = t ? new_string("") : NULL;
    return !t ? mgArgErr : *name ? mgNoErr : mFullErr;
}

/* ExternalDataTypeKind of an external data type (the ActiveX variant is the only one);
 * kUnknownExternalDataType for other types. */
LVRT_EXPORT int32_t NCGGetExternalDataTypeKind(TdrPointer tdr)
{
    const Tdr *t = tdr_of(tdr, "NCGGetExternalDataTypeKind");
    return t && t->code == extDataCode ? kActiveXVariant : kUnknownExternalDataType;
}

/* Representation of a fixed-point or complex fixed-point type: leftBits the integer word length,
 * rightBits the word length less it; mgArgErr for other types. */
LVRT_EXPORT MgErr NCGGetFixedPointInfo(TdrPointer tdr, FixedPointInfo *info)
{
    const Tdr *t = tdr_of(tdr, "NCGGetFixedPointInfo");
    memset(info, 0, sizeof *info);
    if (!t || (t->code != fxpCode && t->code != cfpCode)) {
        return mgArgErr;
    }
    *info = t->fxp;
    return mgNoErr;
}

/* Fills dims[0..rank-1] for an array type of that rank and gives a new descriptor of its element
 * type; mgArgErr for other types and when `rank` is not the type's rank. */
LVRT_EXPORT MgErr NCGGetArrayInfo(TdrPointer arrayType, int32_t rank, DimInfo *dims, TdrPointer *elementType)
{
    const Tdr *t = tdr_of(arrayType, "NCGGetArrayInfo");
    if (!t || t->code != arrayCode || rank != t->rank) {
        *elementType = NULL;
        return mgArgErr;
    }
    memcpy(dims, t->dims, (size_t)rank * sizeof *dims);
    return hand_copy(t->element, elementType);
}

/* New descriptor built from a flattened type of `flattenedTypeSize` bytes: the UTF-8 bytes of the
 * JSON type text. */
LVRT_EXPORT MgErr NCGUnflattenNativeDataType(NativeLVContext context, const uint8_t *flattenedType, uint32_t flattenedTypeSize,
    TdrPointer *tdr)
{
    (void)context;
    return lvrt_tdr_from_json_bytes(flattenedType, flattenedTypeSize, "", tdr);
}

/* ---------------------------------------------------------------------------------------------
 * Data of a type
 * ------------------------------------------------------------------------------------------- */

/* Frees what data of the type owns (handles of strings, paths and arrays, at every depth) and
 * leaves it zeroed; the memory the data sits in stays. */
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
    MgErr err = clone_data(tdr, data, block);
    if (err != mgNoErr) {
        DSDisposePointer(block);
        return err;
    }
    *copy = block;
    return mgNoErr;
}

/* A block holding default data of the type (the chart flag does not matter yet); zeroed data,
 * should default data not be made, is valid data too (NULL handles hold nothing). The library frees
 * it with DSDisposePointer (NativeDataBuffer) or, for event data, with DSDisposeHandle: both work. */
LVRT_EXPORT void *NCGAllocateTdrDataBuffer(TdrPointer tdr, uint8_t isChart)
{
    (void)isChart;
    void *block = tdr_of(tdr, "NCGAllocateTdrDataBuffer") ? lvrt_new_data_buffer(lvrt_tdr_size(tdr)) : NULL;
    if (block && lvrt_data_init(tdr, block) != mgNoErr) {
        memset(block, 0, lvrt_tdr_size(tdr));
    }
    return block;
}
