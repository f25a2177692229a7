/* Stand-in for the native runtime engine (lvrt): its VI part (application contexts, callback
 * registration, VIs, their dataspaces and runs). It is not the real engine.
 *
 * The host's part: LVStubCreateContext() makes an application context (the NativeLVContext is that
 * pointer); LVStubSetVIFolder(folder) names the folder VIs are loaded from. NCGGetVIReference loads
 * the VI with runtime name N from the plain definition file <folder>/N, once per (runtime name,
 * clone number, context), and answers the same nonzero VIReference on every later call until the
 * VI is purged. The definition file, one statement a line:
 *
 *   # comment lines and blank lines are ignored
 *   item <index> control|indicator <name> <type text>   a data item: its dataspace index (DcoIndex),
 *                                                        its name (one word) and its JSON type text,
 *                                                        the rest of the line, e.g. "F64"
 *   broken                                               the VI is broken and cannot run
 *   step copy <from-index> <to-index>                    the diagram copies one data item to another
 *                                                        (same type) and marks it written
 *   step wait <milliseconds>                             the diagram waits; an abort ends the wait
 *
 * The dataspace is one block: the items in index order at offsets aligned for their types, default
 * data zeros (a string: a handle to an empty string). A run (NCGRunVirtualInstrument) goes
 * idle -> reserved -> running, performs the steps in order on its own thread, and goes back to idle;
 * the context's execution state callback hears each change from that thread, with no engine lock
 * held. A run is refused with mgArgErr for a broken VI and with ncBusyErr while it runs.
 * NCGDoesBindingNeedUpdate is true for an item the diagram wrote, until the item is next read through
 * NCGReadFromVirtualInstrumentDataSpace.
 * Locks: g_lock (contexts, the folder, the VI list and reference counts) is never held while calling
 * out; each VI has a data lock (its dataspace, held while the managed copiers run) and a state lock
 * (state, abort, reporting order). */
#include "lvrt.h"

#include <errno.h>
#include <inttypes.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int64_t VIReference;
typedef void *NativeLVContext;
typedef void *TdrPointer;
typedef void (*Callback)(void);

typedef struct {
    const char *name;
    int32_t cloneNumber;
    NativeLVContext context;
} MarshallableExecutableId;

typedef struct {
    int32_t value;
} DcoIndex;

typedef void (*DataCopier)(uint8_t *buffer, DcoIndex index);
typedef void (*ExecutionStateChangedCallback)(MarshallableExecutableId id, int32_t oldState, int32_t oldActive,
                                              int32_t newState, int32_t newActive, int32_t reason);

/* ExecutionState */
enum { viBad = 0, viIdle = 1, viReserved = 4, viRunning = 8 };

#define LOG_UID 10

/* ---------------------------------------------------------------------------------------------
 * Contexts
 * ------------------------------------------------------------------------------------------- */

typedef struct Context {
    struct Context *next;
    ExecutionStateChangedCallback executionStateChanged;
    Callback dialogs[6];
    Callback eventRegistered, reportExecutionError, getVIPanel, getEventSourceDataType;
    Callback allocate, release, lifetimeAdded, lifetimeRemoved;
    int32_t needToCreateComponent;
    void *appDomain;
    char application; /* its address is the context's application reference */
} Context;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static Context *g_contexts;
static char *g_folder;

/* The context `pointer` is, or NULL; g_lock held. */
static Context *find_context(const void *pointer)
{
    Context *context = g_contexts;
    while (context && context != pointer) {
        context = context->next;
    }
    return context;
}

LVRT_EXPORT void *LVStubCreateContext(void)
{
    Context *context = calloc(1, sizeof *context);
    if (context) {
        pthread_mutex_lock(&g_lock);
        context->next = g_contexts;
        g_contexts = context;
        pthread_mutex_unlock(&g_lock);
    }
    return context;
}

LVRT_EXPORT void LVStubSetVIFolder(const char *folder)
{
    char *copy = folder ? strdup(folder) : NULL;
    pthread_mutex_lock(&g_lock);
    free(g_folder);
    g_folder = copy;
    pthread_mutex_unlock(&g_lock);
}

/* The context with g_lock held, or NULL (lock released, logged) when `context` is not one. */
static Context *lock_context(NativeLVContext context, const char *what)
{
    pthread_mutex_lock(&g_lock);
    Context *found = find_context(context);
    if (!found) {
        pthread_mutex_unlock(&g_lock);
        LVRT_LOG(kLogWarning, LOG_UID, "context 0x%" PRIxPTR ": %s callback not registered: not a context",
                 (uintptr_t)context, what);
    }
    return found;
}

/* Releases g_lock and logs the registration. */
static void unlock_context(Context *context, const char *what, const char *done)
{
    pthread_mutex_unlock(&g_lock);
    LVRT_LOG(kLogWarning, LOG_UID, "context 0x%" PRIxPTR ": %s callback %s", (uintptr_t)context, what, done);
}

LVRT_EXPORT void NCGRegisterExecutionStateChangedCallback(NativeLVContext context, ExecutionStateChangedCallback callback)
{
    Context *c = lock_context(context, "execution state changed");
    if (c) {
        c->executionStateChanged = callback;
        unlock_context(c, "execution state changed", "registered");
    }
}

LVRT_EXPORT void NCGSetNativeDialogHelperCallbacks(NativeLVContext context, Callback one, Callback two, Callback three,
                                                   Callback details, Callback beginModal, Callback endModal)
{
    Context *c = lock_context(context, "dialog helper");
    if (c) {
        Callback dialogs[6] = { one, two, three, details, beginModal, endModal };
        memcpy(c->dialogs, dialogs, sizeof dialogs);
        unlock_context(c, "dialog helper", "registered");
    }
}

LVRT_EXPORT void NCGRegisterEventRegisteredCallback(NativeLVContext context, Callback callback)
{
    Context *c = lock_context(context, "event registered");
    if (c) {
        c->eventRegistered = callback;
        unlock_context(c, "event registered", "registered");
    }
}

LVRT_EXPORT void NCGRegisterReportExecutionErrorCallback(NativeLVContext context, Callback callback)
{
    Context *c = lock_context(context, "report execution error");
    if (c) {
        c->reportExecutionError = callback;
        unlock_context(c, "report execution error", "registered");
    }
}

LVRT_EXPORT MgErr NCGRegisterMemoryAllocatorCallbacks(NativeLVContext context, Callback allocate, Callback release)
{
    Context *c = lock_context(context, "memory allocator");
    if (!c) {
        return mgArgErr;
    }
    c->allocate = allocate;
    c->release = release;
    unlock_context(c, "memory allocator", "registered");
    return mgNoErr;
}

LVRT_EXPORT void NCGRegisterGetVIPanelCallbacks(NativeLVContext context, Callback callback)
{
    Context *c = lock_context(context, "get VI panel");
    if (c) {
        c->getVIPanel = callback;
        unlock_context(c, "get VI panel", "registered");
    }
}

LVRT_EXPORT void NCGSetGetEventSourceDataTypeCallback(NativeLVContext context, Callback callback)
{
    Context *c = lock_context(context, "get event source data type");
    if (c) {
        c->getEventSourceDataType = callback;
        unlock_context(c, "get event source data type", "registered");
    }
}

/* needToCreateComponent is a four-byte BOOL. */
LVRT_EXPORT void NCGRegisterLifetimeCallbacks(NativeLVContext context, Callback added, Callback removed, int32_t needToCreateComponent)
{
    Context *c = lock_context(context, "lifetime");
    if (c) {
        c->lifetimeAdded = added;
        c->lifetimeRemoved = removed;
        c->needToCreateComponent = needToCreateComponent;
        unlock_context(c, "lifetime", "registered");
    }
}

LVRT_EXPORT void NCGUnregisterLifetimeCallbacks(NativeLVContext context)
{
    Context *c = lock_context(context, "lifetime");
    if (c) {
        c->lifetimeAdded = c->lifetimeRemoved = NULL;
        c->needToCreateComponent = 0;
        unlock_context(c, "lifetime", "unregistered");
    }
}

LVRT_EXPORT MgErr NCGSetDotNetAppDomain(NativeLVContext context, void *appDomain)
{
    Context *c = lock_context(context, ".NET AppDomain");
    if (!c) {
        return mgArgErr;
    }
    c->appDomain = appDomain;
    unlock_context(c, ".NET AppDomain", "registered");
    return mgNoErr;
}

/* The application reference of a context (nonzero), NULL for what is not a context. */
LVRT_EXPORT void *NCGLVContextGetAppRef(NativeLVContext context)
{
    pthread_mutex_lock(&g_lock);
    Context *c = find_context(context);
    pthread_mutex_unlock(&g_lock);
    return c ? &c->application : NULL;
}

/* ---------------------------------------------------------------------------------------------
 * VIs
 * ------------------------------------------------------------------------------------------- */

typedef struct {
    int32_t index;
    int indicator;
    char *name;
    void *type;
    size_t offset;
    int written; /* by the diagram, since the item was last read */
} Item;

enum { kStepCopy, kStepWait };

typedef struct {
    int kind;
    int32_t from, to;     /* copy: item indices, then item slots once loaded */
    long milliseconds;    /* wait */
} Step;

typedef struct VI {
    struct VI *next;
    VIReference reference;
    int references;       /* g_lock: the VI list's and each running thread's */
    char *name;
    int32_t cloneNumber;
    Context *context;
    int broken;
    Item *items;
    int itemCount;
    Step *steps;
    int stepCount;
    uint8_t *data;
    pthread_mutex_t dataLock;  /* recursive: a copier may call back in */
    pthread_mutex_t stateLock;
    pthread_cond_t wake;       /* abort; a run's reports ended */
    int32_t state;
    int abort;
    int reporting;             /* a run thread is reporting its states */
    int cheatingFlags;
} VI;

static VI *g_vis;
static VIReference g_nextReference = 1;

static void free_vi(VI *vi)
{
    for (int i = 0; i < vi->itemCount; i++) {
        if (vi->data) {
            lvrt_data_deflate(vi->items[i].type, vi->data + vi->items[i].offset);
        }
        lvrt_tdr_delete(vi->items[i].type);
        free(vi->items[i].name);
    }
    pthread_mutex_destroy(&vi->dataLock);
    pthread_mutex_destroy(&vi->stateLock);
    pthread_cond_destroy(&vi->wake);
    free(vi->items);
    free(vi->steps);
    free(vi->data);
    free(vi->name);
    free(vi);
}

static VI *new_vi(const char *name, int32_t cloneNumber, Context *context)
{
    VI *vi = calloc(1, sizeof *vi);
    if (!vi || !(vi->name = strdup(name))) {
        free(vi);
        return NULL;
    }
    vi->cloneNumber = cloneNumber;
    vi->context = context;
    vi->state = viIdle;
    pthread_mutexattr_t recursive;
    pthread_mutexattr_init(&recursive);
    pthread_mutexattr_settype(&recursive, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&vi->dataLock, &recursive);
    pthread_mutexattr_destroy(&recursive);
    pthread_mutex_init(&vi->stateLock, NULL);
    pthread_condattr_t monotonic;
    pthread_condattr_init(&monotonic);
    pthread_condattr_setclock(&monotonic, CLOCK_MONOTONIC);
    pthread_cond_init(&vi->wake, &monotonic);
    pthread_condattr_destroy(&monotonic);
    return vi;
}

/* The slot of the item with dataspace index `index`, or -1. */
static int item_slot(const VI *vi, int32_t index)
{
    for (int i = 0; i < vi->itemCount; i++) {
        if (vi->items[i].index == index) {
            return i;
        }
    }
    return -1;
}

/* The next word of a line (NUL-terminated in place), or NULL at its end. */
static char *next_word(char **cursor)
{
    char *start = *cursor + strspn(*cursor, " \t\r\n");
    char *end = start + strcspn(start, " \t\r\n");
    *cursor = *end ? end + 1 : end;
    *end = '\0';
    return *start ? start : NULL;
}

static int parse_long(const char *text, long minimum, long maximum, long *value)
{
    char *end;
    errno = 0;
    long parsed = text ? strtol(text, &end, 10) : 0;
    if (!text || errno || end == text || *end || parsed < minimum || parsed > maximum) {
        return 0;
    }
    *value = parsed;
    return 1;
}

/* Reads one statement into the VI; 0 when it is malformed. */
static int parse_line(VI *vi, char *line)
{
    char *cursor = line, *word = next_word(&cursor);
    long a, b;
    if (!word || word[0] == '#') {
        return 1;
    }
    if (!strcmp(word, "broken") && !next_word(&cursor)) {
        vi->broken = 1;
        return 1;
    }
    if (!strcmp(word, "item")) {
        char *index = next_word(&cursor), *kind = next_word(&cursor), *name = next_word(&cursor);
        if (!parse_long(index, 0, INT32_MAX, &a) || !kind || (strcmp(kind, "control") && strcmp(kind, "indicator")) || !name) {
            return 0;
        }
        size_t length = strlen(cursor);
        while (length && strchr(" \t\r\n", cursor[length - 1])) {
            cursor[--length] = '\0'; /* the type text: the rest of the line */
        }
        Item item = { (int32_t)a, !strcmp(kind, "indicator"), strdup(name), NULL, 0, 0 };
        Item *items = realloc(vi->items, (size_t)(vi->itemCount + 1) * sizeof *items);
        if (items) {
            vi->items = items;
        }
        if (!items || !item.name || lvrt_tdr_from_json(cursor, name, &item.type) != mgNoErr) {
            free(item.name);
            return 0;
        }
        vi->items[vi->itemCount++] = item;
        return 1;
    }
    if (!strcmp(word, "step")) {
        Step step = { 0 };
        char *kind = next_word(&cursor), *first = next_word(&cursor), *second = next_word(&cursor);
        if (kind && !strcmp(kind, "copy") && parse_long(first, 0, INT32_MAX, &a) && parse_long(second, 0, INT32_MAX, &b)) {
            step.kind = kStepCopy;
            step.from = (int32_t)a;
            step.to = (int32_t)b;
        } else if (kind && !strcmp(kind, "wait") && parse_long(first, 0, INT32_MAX, &a) && !second) {
            step.kind = kStepWait;
            step.milliseconds = a;
        } else {
            return 0;
        }
        if (next_word(&cursor)) {
            return 0;
        }
        Step *steps = realloc(vi->steps, (size_t)(vi->stepCount + 1) * sizeof *steps);
        if (!steps) {
            return 0;
        }
        vi->steps = steps;
        vi->steps[vi->stepCount++] = step;
        return 1;
    }
    return 0;
}

static int compare_items(const void *a, const void *b)
{
    int32_t x = ((const Item *)a)->index, y = ((const Item *)b)->index;
    return (x > y) - (x < y);
}

/* Lays the dataspace out, fills it with default data and resolves the steps' items; 0 on error. */
static int build_dataspace(VI *vi, const char *path)
{
    if (vi->itemCount) {
        qsort(vi->items, (size_t)vi->itemCount, sizeof *vi->items, compare_items);
    }
    size_t size = 0;
    for (int i = 0; i < vi->itemCount; i++) {
        Item *item = &vi->items[i];
        if (i && item->index == vi->items[i - 1].index) {
            LVRT_LOG(kLogWarning, LOG_UID, "%s: item %d declared twice", path, (int)item->index);
            return 0;
        }
        size_t alignment = lvrt_tdr_alignment(item->type);
        item->offset = (size + alignment - 1) / alignment * alignment;
        size = item->offset + lvrt_tdr_size(item->type);
    }
    for (int i = 0; i < vi->stepCount; i++) {
        Step *step = &vi->steps[i];
        if (step->kind != kStepCopy) {
            continue;
        }
        int from = item_slot(vi, step->from), to = item_slot(vi, step->to);
        if (from < 0 || to < 0 || !lvrt_tdr_same(vi->items[from].type, vi->items[to].type)) {
            LVRT_LOG(kLogWarning, LOG_UID, "%s: step copy %d %d: no such items, or not of one type", path,
                     (int)step->from, (int)step->to);
            return 0;
        }
        step->from = from;
        step->to = to;
    }
    vi->data = calloc(1, size ? size : 1);
    if (!vi->data) {
        return 0;
    }
    for (int i = 0; i < vi->itemCount; i++) {
        if (lvrt_data_init(vi->items[i].type, vi->data + vi->items[i].offset) != mgNoErr) {
            return 0;
        }
    }
    return 1;
}

/* A VI loaded from its definition file, or NULL (logged). */
static VI *load_vi(const char *path, const char *name, int32_t cloneNumber, Context *context)
{
    FILE *file = fopen(path, "r");
    if (!file) {
        LVRT_LOG(kLogWarning, LOG_UID, "no VI definition %s: %s", path, strerror(errno));
        return NULL;
    }
    VI *vi = new_vi(name, cloneNumber, context);
    char *line = NULL;
    size_t capacity = 0;
    int number = 0, ok = vi != NULL;
    while (ok && getline(&line, &capacity, file) >= 0) {
        number++;
        ok = parse_line(vi, line);
        if (!ok) {
            LVRT_LOG(kLogWarning, LOG_UID, "%s:%d: not understood", path, number);
        }
    }
    free(line);
    fclose(file);
    if (vi && (!ok || !build_dataspace(vi, path))) {
        free_vi(vi);
        vi = NULL;
    }
    return vi;
}

/* The VI a reference names, with a reference taken (release with release_vi), or NULL. */
static VI *acquire_vi(VIReference reference)
{
    pthread_mutex_lock(&g_lock);
    VI *vi = g_vis;
    while (vi && vi->reference != reference) {
        vi = vi->next;
    }
    if (vi) {
        vi->references++;
    }
    pthread_mutex_unlock(&g_lock);
    return vi;
}

static void release_vi(VI *vi)
{
    pthread_mutex_lock(&g_lock);
    int last = --vi->references == 0;
    pthread_mutex_unlock(&g_lock);
    if (last) {
        free_vi(vi);
    }
}

/* The VI already loaded for (name, clone, context); g_lock held. */
static VI *find_vi(const char *name, int32_t cloneNumber, const Context *context)
{
    VI *vi = g_vis;
    while (vi && (vi->cloneNumber != cloneNumber || vi->context != context || strcmp(vi->name, name))) {
        vi = vi->next;
    }
    return vi;
}

/* The reference of the VI already loaded for (name, clone, context), without loading it; 0 if none. */
VIReference lvrt_find_vi_reference(const char *name, int32_t cloneNumber, NativeLVContext context)
{
    pthread_mutex_lock(&g_lock);
    Context *c = find_context(context);
    VI *vi = c ? find_vi(name, cloneNumber, c) : NULL;
    VIReference reference = vi ? vi->reference : 0;
    pthread_mutex_unlock(&g_lock);
    return reference;
}

/* The AppDomain registered for the context of the VI (NCGSetDotNetAppDomain); NULL if none. */
void *lvrt_vi_app_domain(VIReference reference)
{
    pthread_mutex_lock(&g_lock);
    VI *vi = g_vis;
    while (vi && vi->reference != reference) {
        vi = vi->next;
    }
    void *appDomain = vi ? vi->context->appDomain : NULL;
    pthread_mutex_unlock(&g_lock);
    return appDomain;
}

LVRT_EXPORT VIReference NCGGetVIReference(const char *runtimeName, int32_t cloneNumber, NativeLVContext context)
{
    pthread_mutex_lock(&g_lock);
    Context *c = find_context(context);
    VI *vi = c && runtimeName ? find_vi(runtimeName, cloneNumber, c) : NULL;
    VIReference reference = vi ? vi->reference : 0;
    char *path = NULL;
    if (!reference && c && runtimeName && g_folder &&
        (path = malloc(strlen(g_folder) + strlen(runtimeName) + 2))) {
        sprintf(path, "%s/%s", g_folder, runtimeName);
    }
    pthread_mutex_unlock(&g_lock);
    if (reference || !path) {
        if (!reference) {
            LVRT_LOG(kLogWarning, LOG_UID, "NCGGetVIReference %s: %s", runtimeName ? runtimeName : "(null)",
                     !c ? "not a context" : "no VI folder set");
        }
        return reference;
    }
    VI *loaded = load_vi(path, runtimeName, cloneNumber, c);
    free(path);
    if (!loaded) {
        return 0;
    }
    pthread_mutex_lock(&g_lock);
    vi = find_vi(runtimeName, cloneNumber, c); /* loaded meanwhile by another thread? */
    if (!vi) {
        vi = loaded;
        vi->reference = g_nextReference++;
        vi->references = 1;
        vi->next = g_vis;
        g_vis = vi;
        loaded = NULL;
    }
    reference = vi->reference;
    pthread_mutex_unlock(&g_lock);
    if (loaded) {
        free_vi(loaded);
    }
    return reference;
}

/* {name (stable while the VI lives), clone number, context}; all zero for an unknown VI. */
LVRT_EXPORT MarshallableExecutableId NCGGetVIIdentifier(VIReference reference)
{
    MarshallableExecutableId id = { 0 };
    VI *vi = acquire_vi(reference);
    if (vi) {
        id.name = vi->name;
        id.cloneNumber = vi->cloneNumber;
        id.context = vi->context;
        release_vi(vi);
    }
    return id;
}

LVRT_EXPORT MgErr NCGLoadFrontPanelWithoutShowing(VIReference reference)
{
    VI *vi = acquire_vi(reference);
    if (!vi) {
        return mgArgErr;
    }
    release_vi(vi);
    return mgNoErr;
}

LVRT_EXPORT MgErr NCGSetUnSetHackyCheatingFlags(VIReference reference, uint8_t set)
{
    VI *vi = acquire_vi(reference);
    if (!vi) {
        return mgArgErr;
    }
    pthread_mutex_lock(&vi->stateLock);
    vi->cheatingFlags = set != 0;
    pthread_mutex_unlock(&vi->stateLock);
    release_vi(vi);
    return mgNoErr;
}

/* Forgets the VI; its dataspace goes with it, at the end of a run still going (which is aborted). */
LVRT_EXPORT void NCGPurge(VIReference reference)
{
    pthread_mutex_lock(&g_lock);
    VI **link = &g_vis;
    while (*link && (*link)->reference != reference) {
        link = &(*link)->next;
    }
    VI *vi = *link;
    if (vi) {
        *link = vi->next;
    }
    pthread_mutex_unlock(&g_lock);
    if (vi) {
        pthread_mutex_lock(&vi->stateLock);
        vi->abort = 1;
        pthread_cond_broadcast(&vi->wake);
        pthread_mutex_unlock(&vi->stateLock);
        release_vi(vi);
    }
}

/* ---------------------------------------------------------------------------------------------
 * Dataspaces
 * ------------------------------------------------------------------------------------------- */

/* The VI (acquired) and its item, or NULL (logged). */
static VI *acquire_item(VIReference reference, int32_t index, const char *function, Item **item)
{
    VI *vi = acquire_vi(reference);
    int slot = vi ? item_slot(vi, index) : -1;
    if (slot < 0) {
        LVRT_LOG(kLogWarning, LOG_UID, "%s: no %s %d", function, vi ? "data item" : "VI for data item", (int)index);
        if (vi) {
            release_vi(vi);
        }
        return NULL;
    }
    *item = &vi->items[slot];
    return vi;
}

/* A new descriptor (the caller's) of the item's type, or NULL. */
LVRT_EXPORT TdrPointer NCGGetDataItemType(VIReference reference, int32_t dataIndex)
{
    Item *item;
    VI *vi = acquire_item(reference, dataIndex, "NCGGetDataItemType", &item);
    if (!vi) {
        return NULL;
    }
    TdrPointer type = lvrt_tdr_copy(item->type);
    release_vi(vi);
    return type;
}

/* The item's data in the VI's dataspace, or NULL. */
LVRT_EXPORT void *NCGGetOperateDataPointer(VIReference reference, int32_t dataIndex)
{
    Item *item;
    VI *vi = acquire_item(reference, dataIndex, "NCGGetOperateDataPointer", &item);
    if (!vi) {
        return NULL;
    }
    void *data = vi->data + item->offset;
    release_vi(vi);
    return data;
}

/* Runs the copier on the item's data under the VI's data lock; a read also clears the item's
 * written flag. */
static void copy_item(VIReference reference, int32_t dataIndex, void *operateData, DataCopier copier, int read,
                      const char *function)
{
    Item *item;
    VI *vi = acquire_item(reference, dataIndex, function, &item);
    if (!vi) {
        return;
    }
    uint8_t *data = vi->data + item->offset;
    if (operateData && operateData != data) {
        LVRT_LOG(kLogWarning, LOG_UID, "%s: data item %d is not at the operate data pointer given", function, (int)dataIndex);
    }
    pthread_mutex_lock(&vi->dataLock);
    if (copier) {
        copier(data, (DcoIndex){ dataIndex });
    }
    if (read) {
        item->written = 0;
    }
    pthread_mutex_unlock(&vi->dataLock);
    release_vi(vi);
}

LVRT_EXPORT void NCGWriteToVirtualInstrumentDataSpace(VIReference reference, int32_t dataIndex, void *operateData, DataCopier copier)
{
    copy_item(reference, dataIndex, operateData, copier, 0, "NCGWriteToVirtualInstrumentDataSpace");
}

LVRT_EXPORT void NCGReadFromVirtualInstrumentDataSpace(VIReference reference, int32_t dataIndex, void *operateData, DataCopier copier)
{
    copy_item(reference, dataIndex, operateData, copier, 1, "NCGReadFromVirtualInstrumentDataSpace");
}

/* True (one byte) when the diagram wrote the item since it was last read. */
LVRT_EXPORT uint8_t NCGDoesBindingNeedUpdate(VIReference reference, int32_t dataIndex)
{
    Item *item;
    VI *vi = acquire_item(reference, dataIndex, "NCGDoesBindingNeedUpdate", &item);
    if (!vi) {
        return 0;
    }
    pthread_mutex_lock(&vi->dataLock);
    uint8_t written = item->written != 0;
    pthread_mutex_unlock(&vi->dataLock);
    release_vi(vi);
    return written;
}

/* ---------------------------------------------------------------------------------------------
 * Runs
 * ------------------------------------------------------------------------------------------- */

/* The callback reports brief states (idle, reserved, running); "active" means paused at a
 * breakpoint, which these diagrams never are. */
enum { kBriefIdle = 0, kBriefReserved = 1, kBriefRunning = 2 };

static int32_t brief_state(int32_t state)
{
    return state == viRunning ? kBriefRunning : state == viReserved ? kBriefReserved : kBriefIdle;
}

/* Tells the context's callback about a state change; no lock held. */
static void report(VI *vi, int32_t oldState, int32_t newState)
{
    pthread_mutex_lock(&g_lock);
    ExecutionStateChangedCallback callback = vi->context->executionStateChanged;
    pthread_mutex_unlock(&g_lock);
    MarshallableExecutableId id = { vi->name, vi->cloneNumber, vi->context };
    if (callback) {
        callback(id, brief_state(oldState), 0, brief_state(newState), 0, 0);
    }
}

static void set_state(VI *vi, int32_t state)
{
    pthread_mutex_lock(&vi->stateLock);
    vi->state = state;
    pthread_mutex_unlock(&vi->stateLock);
}

/* Waits the step's time, or less when the VI is aborted. */
static void wait_step(VI *vi, long milliseconds)
{
    struct timespec deadline;
    clock_gettime(CLOCK_MONOTONIC, &deadline);
    deadline.tv_sec += milliseconds / 1000;
    deadline.tv_nsec += milliseconds % 1000 * 1000000L;
    if (deadline.tv_nsec >= 1000000000L) {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000L;
    }
    pthread_mutex_lock(&vi->stateLock);
    while (!vi->abort && pthread_cond_timedwait(&vi->wake, &vi->stateLock, &deadline) != ETIMEDOUT) {
    }
    pthread_mutex_unlock(&vi->stateLock);
}

static void copy_step(VI *vi, const Step *step)
{
    Item *from = &vi->items[step->from], *to = &vi->items[step->to];
    pthread_mutex_lock(&vi->dataLock);
    MgErr err = lvrt_data_copy(from->type, vi->data + from->offset, vi->data + to->offset);
    to->written = 1;
    pthread_mutex_unlock(&vi->dataLock);
    if (err != mgNoErr) {
        LVRT_LOG(kLogWarning, LOG_UID, "%s: copy %d -> %d failed (%d)", vi->name, (int)from->index, (int)to->index, (int)err);
    }
}

/* A run's thread: it holds a reference to the VI, taken over from NCGRunVirtualInstrument. */
static void *execute(void *argument)
{
    VI *vi = argument;
    pthread_mutex_lock(&vi->stateLock);
    while (vi->reporting) { /* the previous run is still telling its end */
        pthread_cond_wait(&vi->wake, &vi->stateLock);
    }
    vi->reporting = 1;
    pthread_mutex_unlock(&vi->stateLock);

    report(vi, viIdle, viReserved);
    set_state(vi, viRunning);
    report(vi, viReserved, viRunning);
    for (int i = 0; i < vi->stepCount; i++) {
        pthread_mutex_lock(&vi->stateLock);
        int aborted = vi->abort;
        pthread_mutex_unlock(&vi->stateLock);
        if (aborted) {
            break;
        }
        if (vi->steps[i].kind == kStepCopy) {
            copy_step(vi, &vi->steps[i]);
        } else {
            wait_step(vi, vi->steps[i].milliseconds);
        }
    }
    set_state(vi, viIdle);
    report(vi, viRunning, viIdle);

    pthread_mutex_lock(&vi->stateLock);
    vi->reporting = 0;
    pthread_cond_broadcast(&vi->wake);
    pthread_mutex_unlock(&vi->stateLock);
    release_vi(vi);
    return NULL;
}

/* Starts a run; mgArgErr for an unknown or broken VI, ncBusyErr while one runs. */
LVRT_EXPORT MgErr NCGRunVirtualInstrument(VIReference reference)
{
    VI *vi = acquire_vi(reference);
    if (!vi) {
        LVRT_LOG(kLogWarning, LOG_UID, "NCGRunVirtualInstrument: no VI %" PRId64, reference);
        return mgArgErr;
    }
    pthread_mutex_lock(&vi->stateLock);
    MgErr err = vi->broken ? mgArgErr : vi->state != viIdle ? ncBusyErr : mgNoErr;
    if (err == mgNoErr) {
        vi->state = viReserved;
        vi->abort = 0;
    }
    pthread_mutex_unlock(&vi->stateLock);
    if (err != mgNoErr) {
        LVRT_LOG(kLogWarning, LOG_UID, "%s: run refused: %s", vi->name, vi->broken ? "the VI is broken" : "it is running");
        release_vi(vi);
        return err;
    }
    pthread_t thread;
    pthread_attr_t attributes;
    pthread_attr_init(&attributes);
    pthread_attr_setdetachstate(&attributes, PTHREAD_CREATE_DETACHED);
    int failed = pthread_create(&thread, &attributes, execute, vi);
    pthread_attr_destroy(&attributes);
    if (failed) {
        set_state(vi, viIdle);
        release_vi(vi);
        return mFullErr;
    }
    return mgNoErr;
}

/* Ends a run at once (a wait ends, the remaining steps are skipped); nothing to do when idle. */
LVRT_EXPORT MgErr NCGAbortVirtualInstrument(VIReference reference)
{
    VI *vi = acquire_vi(reference);
    if (!vi) {
        return mgArgErr;
    }
    pthread_mutex_lock(&vi->stateLock);
    if (brief_state(vi->state) != kBriefIdle) {
        vi->abort = 1;
        pthread_cond_broadcast(&vi->wake);
    }
    pthread_mutex_unlock(&vi->stateLock);
    release_vi(vi);
    return mgNoErr;
}

/* viBad for a broken or unknown VI, else viIdle, viReserved (a run about to start) or viRunning. */
LVRT_EXPORT int32_t NCGGetExecutionState(VIReference reference)
{
    VI *vi = acquire_vi(reference);
    if (!vi) {
        return viBad;
    }
    pthread_mutex_lock(&vi->stateLock);
    int32_t state = vi->broken ? viBad : vi->state;
    pthread_mutex_unlock(&vi->stateLock);
    release_vi(vi);
    return state;
}
