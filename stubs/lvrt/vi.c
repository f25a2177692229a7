/* Stand-in for the native runtime engine (lvrt): its VI part (application contexts, callback
 * registration, VIs, their dataspaces and runs). It is not the real engine.
 *
 * The host's part: LVStubCreateContext() makes an application context (the NativeLVContext is that
 * pointer); LVStubSetVIFolder(folder) names the folder VIs are loaded from. NCGGetVIReference loads
 * the VI with runtime name N from the plain definition file <folder>/N, once per (runtime name,
 * context), and answers the same nonzero VIReference on every later call until the VI is purged;
 * with a clone number it answers that clone of the VI (made by a call, below), 0 when there is none.
 * The definition file, one statement a line:
 *
 *   # comment lines and blank lines are ignored
 *   item <index> control|indicator <name> <type text>   a data item: its dataspace index (DcoIndex),
 *                                                        its name (one word) and its JSON type text,
 *                                                        the rest of the line, e.g. "F64" or
 *                                                        "{\"x\":I32,\"list\":[*]String}" (types.c)
 *   broken                                               the VI is broken and cannot run
 *   step copy <from-index> <to-index>                    the diagram deep-copies one data item to
 *                                                        another (same type) and marks it written
 *   step wait <milliseconds>                             the diagram waits; an abort ends the wait
 *   step register <event> <instance> <oracle>            the diagram's event structure registers oracle
 *                                                        <oracle> for event type <event> (the native
 *                                                        event code) of instance <instance>
 *   step unregister <event> <instance> <oracle>          it unregisters that registration
 *   step handle [discard]                                it handles the next event delivered to one of
 *                                                        its oracles (waits for one; an abort ends the
 *                                                        wait); with `discard` it sets the event data's
 *                                                        Boolean `Discard?` field
 *   step panel <to-index>                                the engine asks the context's get-VI-panel
 *                                                        callback for this VI's panel reference and
 *                                                        writes it into the item (a "U64"), marked written
 *   step testset added|removed                           the engine sends the context's added-to (with
 *                                                        the VI reference and id) or removed-from (with
 *                                                        the id) test-set callback for this VI; nothing
 *                                                        when none is registered (logged)
 *   step error <code> "<message>"                        the diagram reports an execution error through
 *                                                        the context's report-execution-error callback
 *                                                        (the VI is both top level and source, the source
 *                                                        id is the step's number from 1) and goes on
 *   step dialog one "<message>" "<ok>" "<title>"         the diagram asks for a one-button dialog
 *   step dialog two "<message>" "<ok>" "<cancel>" "<title>" <default> [<item>]
 *                                                        ... a two-button dialog (default: the button's
 *                                                        code); the button chosen goes into the item
 *   step dialog three "<message>" "<one>" "<two>" "<three>" "<title>" <default> <justification>
 *                     <shortcut> <shortcut> <shortcut> <allow-close> [<item>]
 *                                                        ... a three-button dialog: justification and
 *                                                        allow-close are the codes the callback takes,
 *                                                        a shortcut is none or [ctrl+][shift+]<key>
 *   step dialog details error|warning <code> "<source>" <type> <user-error-type> [<item>]
 *                                                        ... the details dialog, with the explanation
 *                                                        of the error (errors.c) and the engine's titles
 *                                                        Continue, Stop and OK; type and user error type
 *                                                        are the codes the callback takes; whether the
 *                                                        user chose stop goes into the item
 *   step dialog begin [<item>]                           a modal dialog begins (the owner window goes
 *   step dialog end                                      into the item) / ends
 * A text in quotes may hold spaces but no quote; <item> is the index of a data item of a scalar type
 * ("I8".."U64", "F32", "F64", "Bool") that takes the dialog's answer, as a run's copy marks it
 * written. Each dialog goes through the callback the context registered with
 * NCGSetNativeDialogHelperCallbacks, from the run's thread; without one it is skipped (logged).
 *   reentrant                                            each call of this VI runs in a clone with its
 *                                                        own clone number and dataspace
 *   step call <runtime name>                             the diagram calls a subVI (loaded from the
 *                                                        caller's folder in its context) and waits for
 *                                                        its end before going on
 *   step chart <to-index> <sizes> <v,v,...>              the diagram adds an entry to a chart history
 *                                                        item ("History(...)"): sizes N (1-D: N values
 *                                                        into the ring) or AxB / AxBxC (2-D, 3-D), the
 *                                                        values in order (lvrt_chart_append)
 *
 * Calls: the subVI runs on its caller's thread, through the same states reported the same way; a
 * subVI that is broken or running already is not called (logged). An abort of the caller aborts
 * the subVIs it is calling. While it runs, the subVI's caller chain is its call stack
 * (lvrt_vi_chain); the call site is "step <n>", the call step's place among the caller's steps.
 * A reentrant subVI is called in a clone of its own call site: the first call of a step makes it
 * (clone numbers 1, 2, ... per VI and context, the dataspace loaded anew from the definition), the
 * later calls of that step reuse it; a clone stays until it is purged, and its creator (the caller
 * whose step made it, a clone itself or not) with it.
 * The dataspace is one block: the items in index order at offsets aligned for their types, with
 * default data (lvrt_data_init: zeros, an empty string, an empty or fixed-size array...). A run
 * (NCGRunVirtualInstrument) goes idle -> reserved -> running, performs the steps in order on its own thread, and goes back to idle;
 * the context's execution state callback hears each change from that thread, with no engine lock
 * held. A run is refused with mgArgErr for a broken VI and with ncBusyErr while it runs.
 * NCGDoesBindingNeedUpdate is true for an item the diagram wrote, until the item is next read through
 * NCGReadFromVirtualInstrumentDataSpace.
 * Events: a registration or unregistration calls the context's event-registered callback with the
 * VI's id, source 1000 (the source of dynamic events), the event type, the instance and the oracle;
 * registrations still standing when a run ends are unregistered so. NCGOccurEvent (execution.c)
 * delivers an event to the running VI that registered its oracle, asking the context's
 * get-event-source-data-type callback for the data type (event index: the event type without its
 * filter and notify bits; source: the instance); a handle step takes it and calls the completion
 * callback with the event data.
 * Locks: g_lock (contexts, the folder, the VI list and reference counts, the links between callers
 * and subVIs) is never held while calling out; each VI has a data lock (its dataspace, held while the
 * managed copiers run) and a state lock (state, abort, reporting order), which may be taken with
 * g_lock held, never the other way round. */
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
    void *appDomainUnknown; /* its IUnknown, made when first asked for, released when it changes */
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
    void *dropped = NULL;
    if (c->appDomain != appDomain) {
        dropped = c->appDomainUnknown;
        c->appDomainUnknown = NULL;
    }
    c->appDomain = appDomain;
    unlock_context(c, ".NET AppDomain", "registered");
    lvrt_iunknown_release(dropped);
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

enum { kStepCopy, kStepWait, kStepError, kStepDialog, kStepCall };
enum { kStepPanel = 1300, kStepTestSetAdded, kStepTestSetRemoved }; /* panels and test sets */
enum { kStepChart = 1700 }; /* chart histories */

/* The dialogs of step dialog, in the order of the context's dialog callbacks. */
enum { kDialogOne, kDialogTwo, kDialogThree, kDialogDetails, kDialogBegin, kDialogEnd };
enum { kStepRegister = 1000, kStepUnregister, kStepHandle }; /* events */

typedef struct {
    int kind;
    int32_t from, to;     /* copy: item indices, then item slots once loaded */
    long milliseconds;    /* wait */
    uint32_t event, instance, oracle; /* register, unregister */
    int discard;          /* handle */
    int dialog;           /* dialog: which one */
    char *texts[5];       /* error: the message; dialog: message, titles / the source */
    int32_t numbers[9];   /* error: the code; dialog: default, justification, each shortcut's
                             control and shift, allow-close / status, code, type, user error type */
    char *keys[3];        /* dialog three: the shortcuts' keys */
    int32_t answer;       /* dialog: the answer's item index, then its slot; -1 for none */
    char *callee;         /* call: the subVI's runtime name */
    char *site;           /* call: the call site's identifier */
    VIReference clone;    /* call: this site's clone of a reentrant subVI, once made */
} Step;

static void free_step_texts(Step *step)
{
    for (int i = 0; i < 5; i++) {
        free(step->texts[i]);
    }
    for (int i = 0; i < 3; i++) {
        free(step->keys[i]);
    }
}

/* An oracle an event structure registered, and an event delivered to one, not yet handled. */
typedef struct Registration {
    struct Registration *next;
    uint32_t event, instance, oracle;
} Registration;

typedef void (*EventCompleteCallback)(void *eventData);

typedef struct Delivery {
    struct Delivery *next;
    uint32_t oracle;
    void *data;
    void *type;           /* a copy of the event data type, or NULL */
    EventCompleteCallback complete;
} Delivery;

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
    Registration *registrations; /* stateLock: those of the run */
    Delivery *deliveries;        /* stateLock: in the order they came */
    int reentrant;
    char *folder;              /* the folder it was loaded from */
    struct VI *caller;         /* g_lock: while it is called, its caller and the call site */
    const char *site;
    struct VI *callee;         /* g_lock: the subVI it is calling */
    struct VI *creator;        /* a clone: the VI whose call site made it (a reference held) */
    const char *creatorSite;
} VI;

static VI *g_vis;
static VIReference g_nextReference = 1;

static void release_vi(VI *vi);

static void free_vi(VI *vi)
{
    for (int i = 0; i < vi->stepCount; i++) {
        free_step_texts(&vi->steps[i]);
    }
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
    for (int i = 0; i < vi->stepCount; i++) {
        free(vi->steps[i].callee);
        free(vi->steps[i].site);
    }
    free(vi->steps);
    free(vi->data);
    free(vi->name);
    free(vi->folder);
    if (vi->creator) {
        release_vi(vi->creator);
    }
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

/* Reads the <event> <instance> <oracle> of a register or unregister step; 0 when malformed. */
static int parse_event(const char *event, const char *instance, char **cursor, Step *step)
{
    long values[3];
    if (!parse_long(event, 0, UINT32_MAX, &values[0]) || !parse_long(instance, 0, UINT32_MAX, &values[1]) ||
        !parse_long(next_word(cursor), 0, UINT32_MAX, &values[2])) {
        return 0;
    }
    step->event = (uint32_t)values[0];
    step->instance = (uint32_t)values[1];
    step->oracle = (uint32_t)values[2];
    return 1;
}

/* The next text of a line: "in quotes" (may hold spaces) or one word; NULL at its end or for an
 * unclosed quote. */
static char *next_text(char **cursor)
{
    char *start = *cursor + strspn(*cursor, " \t\r\n");
    if (*start != '"') {
        return next_word(cursor);
    }
    char *end = strchr(start + 1, '"');
    if (!end) {
        return NULL;
    }
    *end = '\0';
    *cursor = end + 1;
    return start + 1;
}

/* Reads `count` texts into step->texts from `first` on; 0 when one is missing or out of memory. */
static int parse_texts(Step *step, int first, int count, char **cursor)
{
    for (int i = first; i < first + count; i++) {
        char *text = next_text(cursor);
        if (!text || !(step->texts[i] = strdup(text))) {
            return 0;
        }
    }
    return 1;
}

/* Reads `count` numbers into step->numbers from `first` on; 0 when one is missing. */
static int parse_numbers(Step *step, int first, int count, char **cursor)
{
    long value;
    for (int i = first; i < first + count; i++) {
        if (!parse_long(next_word(cursor), INT32_MIN, INT32_MAX, &value)) {
            return 0;
        }
        step->numbers[i] = (int32_t)value;
    }
    return 1;
}

/* A shortcut: none, or [ctrl+][shift+]<key>; control and shift go into numbers[2 + 2n], [3 + 2n]. */
static int parse_shortcut(Step *step, int n, char **cursor)
{
    char *word = next_word(cursor);
    if (!word) {
        return 0;
    }
    if (!strcmp(word, "none")) {
        word = "";
    }
    for (int more = 1; more;) {
        more = 0;
        if (!strncmp(word, "ctrl+", 5)) {
            step->numbers[2 + 2 * n] = 1;
            word += 5;
            more = 1;
        }
        if (!strncmp(word, "shift+", 6)) {
            step->numbers[3 + 2 * n] = 1;
            word += 6;
            more = 1;
        }
    }
    return (step->keys[n] = strdup(word)) != NULL;
}

/* Reads a step error or step dialog (after the word step) into *step; 0 when it is malformed. */
static int parse_error_or_dialog_step(Step *step, char **cursor)
{
    char *kind = next_word(cursor), *word;
    long value;
    step->answer = -1;
    if (!strcmp(kind, "error")) {
        step->kind = kStepError;
        return parse_numbers(step, 0, 1, cursor) && parse_texts(step, 0, 1, cursor);
    }
    step->kind = kStepDialog;
    char *dialog = next_word(cursor);
    int ok = dialog != NULL;
    if (ok && !strcmp(dialog, "one")) {
        step->dialog = kDialogOne;
        return parse_texts(step, 0, 3, cursor);
    } else if (ok && !strcmp(dialog, "two")) {
        step->dialog = kDialogTwo;
        ok = parse_texts(step, 0, 4, cursor) && parse_numbers(step, 0, 1, cursor);
    } else if (ok && !strcmp(dialog, "three")) {
        step->dialog = kDialogThree;
        ok = parse_texts(step, 0, 5, cursor) && parse_numbers(step, 0, 2, cursor) && parse_shortcut(step, 0, cursor) &&
             parse_shortcut(step, 1, cursor) && parse_shortcut(step, 2, cursor) && parse_numbers(step, 8, 1, cursor);
    } else if (ok && !strcmp(dialog, "details")) {
        step->dialog = kDialogDetails;
        word = next_word(cursor);
        ok = word && (!strcmp(word, "error") || !strcmp(word, "warning"));
        step->numbers[0] = ok && !strcmp(word, "error");
        ok = ok && parse_numbers(step, 1, 1, cursor) && parse_texts(step, 0, 1, cursor) && parse_numbers(step, 2, 2, cursor);
    } else if (ok && !strcmp(dialog, "begin")) {
        step->dialog = kDialogBegin;
    } else if (ok && !strcmp(dialog, "end")) {
        step->dialog = kDialogEnd;
        return 1;
    } else {
        ok = 0;
    }
    if (ok && (word = next_word(cursor))) { /* the answer's item */
        ok = parse_long(word, 0, INT32_MAX, &value);
        step->answer = (int32_t)value;
    }
    return ok;
}

/* Appends a step to the VI; 0 when out of memory. */
static int add_step(VI *vi, const Step *step)
{
    Step *steps = realloc(vi->steps, (size_t)(vi->stepCount + 1) * sizeof *steps);
    if (!steps) {
        return 0;
    }
    vi->steps = steps;
    vi->steps[vi->stepCount++] = *step;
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
    if (!strcmp(word, "reentrant") && !next_word(&cursor)) {
        vi->reentrant = 1;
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
    if (!strcmp(word, "step") && (!strncmp(cursor + strspn(cursor, " \t"), "error ", 6) ||
                                  !strncmp(cursor + strspn(cursor, " \t"), "dialog ", 7))) {
        Step step = { 0 };
        if (!parse_error_or_dialog_step(&step, &cursor) || next_word(&cursor) || !add_step(vi, &step)) {
            free_step_texts(&step);
            return 0;
        }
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
        } else if (kind && (!strcmp(kind, "register") || !strcmp(kind, "unregister")) && parse_event(first, second, &cursor, &step)) {
            step.kind = !strcmp(kind, "register") ? kStepRegister : kStepUnregister;
        } else if (kind && !strcmp(kind, "handle") && (!first || !strcmp(first, "discard")) && !second) {
            step.kind = kStepHandle;
            step.discard = first != NULL;
        } else if (kind && !strcmp(kind, "panel") && parse_long(first, 0, INT32_MAX, &a) && !second) {
            step.kind = kStepPanel;
            step.to = (int32_t)a;
        } else if (kind && !strcmp(kind, "testset") && first && (!strcmp(first, "added") || !strcmp(first, "removed")) && !second) {
            step.kind = !strcmp(first, "added") ? kStepTestSetAdded : kStepTestSetRemoved;
        } else if (kind && !strcmp(kind, "chart") && parse_long(first, 0, INT32_MAX, &a) && second) {
            char *values = next_word(&cursor);
            step.kind = kStepChart;
            step.to = (int32_t)a;
            if (!values || !(step.texts[0] = strdup(second)) || !(step.texts[1] = strdup(values))) {
                free_step_texts(&step);
                return 0;
            }
        } else if (kind && !strcmp(kind, "call") && first && !second) {
            step.kind = kStepCall;
            step.callee = strdup(first);
            step.site = malloc(32);
            if (!step.callee || !step.site) {
                free(step.callee);
                free(step.site);
                return 0;
            }
            snprintf(step.site, 32, "step %d", vi->stepCount + 1);
        } else {
            return 0;
        }
        if (next_word(&cursor)) {
            return 0;
        }
        Step *steps = realloc(vi->steps, (size_t)(vi->stepCount + 1) * sizeof *steps);
        if (!steps) {
            free(step.callee);
            free(step.site);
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

/* Whether data of the type is a scalar that can take a dialog's answer. */
static int answer_type(const void *type)
{
    int32_t code = lvrt_tdr_code(type);
    return (code >= iB && code <= fD && code != fX) || code == boolCode;
}

/* Resolves a dialog step's answer item to its slot; 0 (logged) when it is not a scalar item. */
static int resolve_answer(VI *vi, Step *step, const char *path)
{
    int slot = step->answer < 0 ? -1 : item_slot(vi, step->answer);
    if (step->answer >= 0 && (slot < 0 || !answer_type(vi->items[slot].type))) {
        LVRT_LOG(kLogWarning, LOG_UID, "%s: step dialog: item %d is not a data item of a scalar type", path, (int)step->answer);
        return 0;
    }
    step->answer = slot;
    return 1;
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
        if (step->kind == kStepDialog && !resolve_answer(vi, step, path)) {
            return 0;
        }
        if (step->kind == kStepChart && (step->to = item_slot(vi, step->to)) < 0) {
            LVRT_LOG(kLogWarning, LOG_UID, "%s: step chart: no such item", path);
            return 0;
        }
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
    if (vi && (!ok || !build_dataspace(vi, path) || !(vi->folder = strndup(path, strlen(path) - strlen(name) - 1)))) {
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

/* The IUnknown of the AppDomain registered for the context of the VI (NCGSetDotNetAppDomain), made
 * from its handle outside g_lock when first asked for and kept by the context; NULL if none. */
void *lvrt_vi_app_domain(VIReference reference)
{
    pthread_mutex_lock(&g_lock);
    VI *vi = g_vis;
    while (vi && vi->reference != reference) {
        vi = vi->next;
    }
    Context *c = vi ? vi->context : NULL;
    void *appDomain = c ? c->appDomain : NULL, *unknown = c ? c->appDomainUnknown : NULL;
    pthread_mutex_unlock(&g_lock);
    if (!appDomain || unknown) {
        return unknown;
    }
    unknown = lvrt_iunknown_for_handle(appDomain);
    pthread_mutex_lock(&g_lock);
    if (c->appDomain == appDomain && !c->appDomainUnknown) {
        c->appDomainUnknown = unknown;
        unknown = NULL;
    }
    void *answer = c->appDomain == appDomain ? c->appDomainUnknown : NULL;
    pthread_mutex_unlock(&g_lock);
    lvrt_iunknown_release(unknown); /* made twice at once, or the AppDomain changed meanwhile */
    return answer;
}

/* The VI's reference, the VI loaded from the folder `from` (NULL: the one the host named) when it is
 * not yet; a clone is never loaded here. */
static VIReference vi_reference(const char *runtimeName, int32_t cloneNumber, NativeLVContext context, const char *from)
{
    pthread_mutex_lock(&g_lock);
    const char *folder = from ? from : g_folder;
    Context *c = find_context(context);
    VI *vi = c && runtimeName ? find_vi(runtimeName, cloneNumber, c) : NULL;
    VIReference reference = vi ? vi->reference : 0;
    char *path = NULL;
    if (!reference && !cloneNumber && c && runtimeName && folder &&
        (path = malloc(strlen(folder) + strlen(runtimeName) + 2))) {
        sprintf(path, "%s/%s", folder, runtimeName);
    }
    pthread_mutex_unlock(&g_lock);
    if (reference || !path) {
        if (!reference) {
            LVRT_LOG(kLogWarning, LOG_UID, "NCGGetVIReference %s: %s", runtimeName ? runtimeName : "(null)",
                     !c ? "not a context" : cloneNumber ? "no such clone" : "no VI folder set");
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

LVRT_EXPORT VIReference NCGGetVIReference(const char *runtimeName, int32_t cloneNumber, NativeLVContext context)
{
    return vi_reference(runtimeName, cloneNumber, context, NULL);
}

/* A new clone of a reentrant VI for a call site of `creator`, loaded from the VI's definition, with
 * the next free clone number; acquired (besides the VI list's reference), or NULL (logged). */
static VI *new_clone(VI *master, VI *creator, const char *site)
{
    char *path = malloc(strlen(master->folder) + strlen(master->name) + 2);
    if (path) {
        sprintf(path, "%s/%s", master->folder, master->name);
    }
    VI *clone = path ? load_vi(path, master->name, 0, master->context) : NULL;
    free(path);
    if (!clone) {
        return NULL;
    }
    pthread_mutex_lock(&g_lock);
    int32_t number = 1;
    for (VI *vi = g_vis; vi; vi = vi->next) {
        if (vi->context == master->context && vi->cloneNumber >= number && !strcmp(vi->name, master->name)) {
            number = vi->cloneNumber + 1;
        }
    }
    clone->cloneNumber = number;
    clone->creator = creator;
    creator->references++;
    clone->creatorSite = site;
    clone->reference = g_nextReference++;
    clone->references = 2;
    clone->next = g_vis;
    g_vis = clone;
    pthread_mutex_unlock(&g_lock);
    return clone;
}

/* The next VI of a chain: the caller, or for a clone the VI whose call site made it; g_lock held. */
static VI *chain_link(const VI *vi, int creators)
{
    return creators ? (vi->cloneNumber ? vi->creator : NULL) : vi->caller;
}

/* The VI's chain, outermost first and the VI last (lvrt.h); the strings are the VIs'. */
MgErr lvrt_vi_chain(int64_t reference, int creators, LvrtCallStackEntry **entries, int32_t *count)
{
    *entries = NULL;
    *count = 0;
    pthread_mutex_lock(&g_lock);
    VI *vi = g_vis;
    while (vi && vi->reference != reference) {
        vi = vi->next;
    }
    int32_t n = 0;
    for (VI *link = vi; link; link = chain_link(link, creators)) {
        n++;
    }
    LvrtCallStackEntry *chain = n ? malloc((size_t)n * sizeof *chain) : NULL;
    if (chain) {
        *count = n;
        for (VI *link = vi; link; link = chain_link(link, creators)) {
            chain[--n] = (LvrtCallStackEntry){ creators ? link->creatorSite : link->site, link->name, link->cloneNumber };
        }
    }
    pthread_mutex_unlock(&g_lock);
    if (!chain) {
        return vi ? mFullErr : mgArgErr;
    }
    *entries = chain;
    return mgNoErr;
}

static int compare_clones(const void *a, const void *b)
{
    int32_t x = ((const LvrtCloneInfo *)a)->cloneNumber, y = ((const LvrtCloneInfo *)b)->cloneNumber;
    return (x > y) - (x < y);
}

/* The clones of a VI in a context, by clone number (lvrt.h). */
MgErr lvrt_vi_clones(const char *runtimeName, void *context, LvrtCloneInfo **clones, int32_t *count)
{
    *clones = NULL;
    *count = 0;
    pthread_mutex_lock(&g_lock);
    Context *c = find_context(context);
    int32_t n = 0;
    for (VI *vi = g_vis; c && runtimeName && vi; vi = vi->next) {
        n += vi->context == c && vi->cloneNumber && !strcmp(vi->name, runtimeName);
    }
    LvrtCloneInfo *list = n ? malloc((size_t)n * sizeof *list) : NULL;
    for (VI *vi = g_vis; list && vi; vi = vi->next) {
        if (vi->context == c && vi->cloneNumber && !strcmp(vi->name, runtimeName)) {
            list[(*count)++] = (LvrtCloneInfo){ vi->reference, vi->cloneNumber };
        }
    }
    pthread_mutex_unlock(&g_lock);
    if (!c || (n && !list)) {
        return c ? mFullErr : mgArgErr;
    }
    if (n) {
        qsort(list, (size_t)n, sizeof *list, compare_clones);
    }
    *clones = list;
    return mgNoErr;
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

/* ---------------------------------------------------------------------------------------------
 * Events
 * ------------------------------------------------------------------------------------------- */

typedef void (*EventRegisteredCallback)(MarshallableExecutableId id, uint32_t sourceId, uint32_t eventType, uint32_t ddoId,
                                        uint32_t eventOracleId, int32_t registered);
typedef TdrPointer (*GetEventSourceDataTypeCallback)(MarshallableExecutableId id, uint32_t eventIndex, uint32_t sourceId);

enum { kEventSourceId = 1000 };                 /* the source of dynamic events */
#define EVENT_CODE_MASK 0x3FFFFFFFu             /* a native event code without its filter and notify bits */

/* Tells the context's event-registered callback; no lock held. */
static void tell_registration(VI *vi, uint32_t event, uint32_t instance, uint32_t oracle, int32_t registered)
{
    pthread_mutex_lock(&g_lock);
    EventRegisteredCallback callback = (EventRegisteredCallback)vi->context->eventRegistered;
    pthread_mutex_unlock(&g_lock);
    MarshallableExecutableId id = { vi->name, vi->cloneNumber, vi->context };
    if (callback) {
        callback(id, kEventSourceId, event, instance, oracle, registered);
    }
    LVRT_LOG(kLogWarning, LOG_UID, "%s: event %" PRIu32 " instance %" PRIu32 ": oracle %" PRIu32 " %s", vi->name, event,
             instance, oracle, registered ? "registered" : "unregistered");
}

static void register_step(VI *vi, const Step *step)
{
    Registration *registration = calloc(1, sizeof *registration);
    if (!registration) {
        LVRT_LOG(kLogWarning, LOG_UID, "%s: event registration failed: out of memory", vi->name);
        return;
    }
    registration->event = step->event;
    registration->instance = step->instance;
    registration->oracle = step->oracle;
    pthread_mutex_lock(&vi->stateLock);
    Registration **link = &vi->registrations;
    while (*link) {
        link = &(*link)->next;
    }
    *link = registration;
    pthread_mutex_unlock(&vi->stateLock);
    tell_registration(vi, step->event, step->instance, step->oracle, 1);
}

/* Drops the registration and the events delivered to its oracle that are not handled yet (their
 * data is the library's), then tells the callback. */
static void unregister_event(VI *vi, uint32_t event, uint32_t instance, uint32_t oracle)
{
    pthread_mutex_lock(&vi->stateLock);
    Registration **link = &vi->registrations, *registration;
    while (*link && ((*link)->event != event || (*link)->instance != instance || (*link)->oracle != oracle)) {
        link = &(*link)->next;
    }
    if ((registration = *link)) {
        *link = registration->next;
    }
    Delivery **delivery = &vi->deliveries, *dropped = NULL;
    while (registration && *delivery) {
        if ((*delivery)->oracle == oracle) {
            Delivery *next = (*delivery)->next;
            (*delivery)->next = dropped;
            dropped = *delivery;
            *delivery = next;
        } else {
            delivery = &(*delivery)->next;
        }
    }
    pthread_mutex_unlock(&vi->stateLock);
    while (dropped) {
        Delivery *next = dropped->next;
        lvrt_tdr_delete(dropped->type);
        free(dropped);
        dropped = next;
    }
    if (!registration) {
        LVRT_LOG(kLogWarning, LOG_UID, "%s: unregister: event %" PRIu32 " instance %" PRIu32 " oracle %" PRIu32 " not registered",
                 vi->name, event, instance, oracle);
        return;
    }
    free(registration);
    tell_registration(vi, event, instance, oracle, 0);
}

/* Sets the Boolean element named "Discard?" of event data of a cluster type. */
static void discard_event(VI *vi, const void *type, void *data)
{
    int32_t count = type && lvrt_tdr_code(type) == clusterCode ? lvrt_tdr_element_count(type) : 0;
    for (int32_t i = 0; i < count; i++) {
        const void *element = lvrt_tdr_element(type, i);
        if (lvrt_tdr_code(element) == boolCode && !strcmp(lvrt_tdr_name(element), "Discard?")) {
            *((uint8_t *)data + lvrt_tdr_element_offset(type, i)) = 1;
            return;
        }
    }
    LVRT_LOG(kLogWarning, LOG_UID, "%s: the event data has no Discard? field", vi->name);
}

/* Takes the next event delivered to the VI's oracles (waits for one; an abort ends the wait), sets
 * its Discard? field when asked, and calls its completion callback with its data. */
static void handle_step(VI *vi, int discard)
{
    pthread_mutex_lock(&vi->stateLock);
    while (!vi->abort && !vi->deliveries) {
        pthread_cond_wait(&vi->wake, &vi->stateLock);
    }
    Delivery *delivery = vi->abort ? NULL : vi->deliveries;
    if (delivery) {
        vi->deliveries = delivery->next;
    }
    pthread_mutex_unlock(&vi->stateLock);
    if (!delivery) {
        return;
    }
    if (discard) {
        discard_event(vi, delivery->type, delivery->data);
    }
    lvrt_tdr_delete(delivery->type);
    delivery->complete(delivery->data);
    free(delivery);
}

static int has_oracle(const VI *vi, uint32_t oracle)
{
    const Registration *registration = vi->registrations;
    while (registration && registration->oracle != oracle) {
        registration = registration->next;
    }
    return registration != NULL;
}

/* Delivers an event to the running VI that registered the oracle; mgArgErr when none did. */
MgErr lvrt_occur_event(uint32_t oracle, uint32_t eventType, uint32_t instance, void *data, void (*complete)(void *))
{
    pthread_mutex_lock(&g_lock);
    VI *vi = g_vis;
    while (vi) {
        pthread_mutex_lock(&vi->stateLock);
        int found = has_oracle(vi, oracle);
        pthread_mutex_unlock(&vi->stateLock);
        if (found) {
            break;
        }
        vi = vi->next;
    }
    GetEventSourceDataTypeCallback getType = NULL;
    if (vi) {
        vi->references++;
        getType = (GetEventSourceDataTypeCallback)vi->context->getEventSourceDataType;
    }
    pthread_mutex_unlock(&g_lock);
    if (!vi) {
        LVRT_LOG(kLogWarning, LOG_UID, "NCGOccurEvent: no VI registered oracle %" PRIu32, oracle);
        return mgArgErr;
    }
    MarshallableExecutableId id = { vi->name, vi->cloneNumber, vi->context };
    TdrPointer type = getType ? getType(id, eventType & EVENT_CODE_MASK, instance) : NULL;
    Delivery *delivery = calloc(1, sizeof *delivery);
    MgErr err = delivery ? mgNoErr : mFullErr;
    if (delivery) {
        delivery->oracle = oracle;
        delivery->data = data;
        delivery->type = lvrt_tdr_valid(type) ? lvrt_tdr_copy(type) : NULL;
        delivery->complete = complete;
        pthread_mutex_lock(&vi->stateLock);
        if (has_oracle(vi, oracle)) { /* still registered */
            Delivery **link = &vi->deliveries;
            while (*link) {
                link = &(*link)->next;
            }
            *link = delivery;
            delivery = NULL;
            pthread_cond_broadcast(&vi->wake);
        }
        pthread_mutex_unlock(&vi->stateLock);
    }
    if (delivery) {
        LVRT_LOG(kLogWarning, LOG_UID, "NCGOccurEvent: %s unregistered oracle %" PRIu32 " meanwhile", vi->name, oracle);
        lvrt_tdr_delete(delivery->type);
        free(delivery);
        err = mgArgErr;
    }
    release_vi(vi);
    return err;
}

/* Appends the step's entry (sizes "N" or "AxB[xC]", values "v,v,...") to its chart history item. */
static void chart_step(VI *vi, const Step *step)
{
    Item *to = &vi->items[step->to];
    int32_t sizes[3], rank = 0, count = 0;
    double *values = malloc((strlen(step->texts[1]) / 2 + 1) * sizeof *values);
    char *end = step->texts[0];
    do {
        char *at = end + (rank ? 1 : 0);
        sizes[rank++] = (int32_t)strtol(at, &end, 10);
    } while (rank < 3 && *end == 'x');
    for (char *at = step->texts[1]; values && *at; at = *end == ',' ? end + 1 : end) {
        values[count++] = strtod(at, &end);
        if (end == at) {
            break;
        }
    }
    pthread_mutex_lock(&vi->dataLock);
    MgErr err = values && !*end ? lvrt_chart_append(to->type, vi->data + to->offset, rank, sizes, values, count) : mgArgErr;
    to->written = 1;
    pthread_mutex_unlock(&vi->dataLock);
    free(values);
    if (err != mgNoErr) {
        LVRT_LOG(kLogWarning, LOG_UID, "%s: chart %d: not an entry for a chart history of its type (%d)", vi->name, (int)to->index, (int)err);
    }
}

/* NativeRuntimeExecutionLibrary.GetVIPanelReferenceCallback; PanelReference wraps one pointer. */
typedef struct {
    void *value;
} PanelReference;
typedef PanelReference (*GetVIPanelReferenceCallback)(VIReference reference);

/* Asks the context's get-VI-panel callback for the VI's panel reference (none without one) and
 * writes it into the step's item, which must be a U64. */
static void panel_step(VI *vi, const Step *step)
{
    int slot = item_slot(vi, step->to);
    if (slot < 0 || lvrt_tdr_code(vi->items[slot].type) != uQ) {
        LVRT_LOG(kLogWarning, LOG_UID, "%s: step panel %d: no such U64 item", vi->name, (int)step->to);
        return;
    }
    pthread_mutex_lock(&g_lock);
    GetVIPanelReferenceCallback callback = (GetVIPanelReferenceCallback)vi->context->getVIPanel;
    pthread_mutex_unlock(&g_lock);
    PanelReference panel = { NULL };
    if (callback) {
        panel = callback(vi->reference);
    }
    Item *item = &vi->items[slot];
    pthread_mutex_lock(&vi->dataLock);
    *(uint64_t *)(vi->data + item->offset) = (uintptr_t)panel.value;
    item->written = 1;
    pthread_mutex_unlock(&vi->dataLock);
}

/* The report-execution-error callback and the dialog callbacks, as the library declares them. */
typedef void (*ReportExecutionError)(MarshallableExecutableId topLevel, MarshallableExecutableId source, const char *sourceId,
                                     MgErr code, const char *message);
typedef void (*OneButtonDialog)(const char *message, const char *okTitle, const char *dialogTitle);
typedef int32_t (*TwoButtonDialog)(const char *message, const char *okTitle, const char *cancelTitle, int32_t defaultButton,
                                   const char *dialogTitle);
typedef struct {
    int32_t withControl;
    int32_t withShift;
    const char *key;
} ShortcutKey;
typedef struct {
    ShortcutKey one, two, three;
} Shortcuts;
typedef int32_t (*ThreeButtonDialog)(const char *message, const char *oneTitle, const char *twoTitle, const char *threeTitle,
                                     int32_t defaultButton, const char *dialogTitle, int32_t justification, Shortcuts shortcuts,
                                     int32_t allowClose);
typedef void (*DetailsDialog)(const int32_t *boldLengths, const int32_t *boldStarts, int32_t boldCount, const char *source,
                              const char *details, int32_t typeOfDialog, int32_t errorOrWarning, const char *continueTitle,
                              const char *stopTitle, const char *okTitle, int32_t userErrorType, int32_t *stopEventPropagated);
typedef void (*BeginModalDialog)(void **ownerWindow);
typedef void (*EndModalDialog)(void);

/* Reports the step's execution error through the context's callback; no lock held. */
static void error_step(VI *vi, const Step *step, int number)
{
    pthread_mutex_lock(&g_lock);
    ReportExecutionError callback = (ReportExecutionError)vi->context->reportExecutionError;
    pthread_mutex_unlock(&g_lock);
    MarshallableExecutableId id = { vi->name, vi->cloneNumber, vi->context };
    char sourceId[16];
    snprintf(sourceId, sizeof sourceId, "%d", number);
    if (callback) {
        callback(id, id, sourceId, step->numbers[0], step->texts[0]);
    } else {
        LVRT_LOG(kLogWarning, LOG_UID, "%s: execution error %d not reported: no callback", vi->name, (int)step->numbers[0]);
    }
}

/* Writes a dialog's answer into the step's item (converted to its type) and marks it written. */
static void store_answer(VI *vi, const Step *step, int64_t answer)
{
    if (step->answer < 0) {
        return;
    }
    Item *item = &vi->items[step->answer];
    uint8_t *data = vi->data + item->offset;
    pthread_mutex_lock(&vi->dataLock);
    switch (lvrt_tdr_code(item->type)) {
    case iB: case uB: *(int8_t *)data = (int8_t)answer; break;
    case iW: case uW: *(int16_t *)data = (int16_t)answer; break;
    case iL: case uL: *(int32_t *)data = (int32_t)answer; break;
    case iQ: case uQ: *(int64_t *)data = answer; break;
    case fS: *(float *)data = (float)answer; break;
    case fD: *(double *)data = (double)answer; break;
    default: *data = answer != 0; break; /* Bool */
    }
    item->written = 1;
    pthread_mutex_unlock(&vi->dataLock);
}

/* AddedToTestSetCallback and RemovedFromTestSetCallback. */
typedef void (*AddedToTestSetCallback)(VIReference reference, MarshallableExecutableId id);
typedef void (*RemovedFromTestSetCallback)(MarshallableExecutableId id);

/* Sends the context's added-to or removed-from test-set callback for the VI, if registered. */
static void test_set_step(VI *vi, int kind)
{
    pthread_mutex_lock(&g_lock);
    Callback callback = kind == kStepTestSetAdded ? vi->context->lifetimeAdded : vi->context->lifetimeRemoved;
    pthread_mutex_unlock(&g_lock);
    MarshallableExecutableId id = { vi->name, vi->cloneNumber, vi->context };
    if (!callback) {
        LVRT_LOG(kLogWarning, LOG_UID, "%s: no %s test set callback registered", vi->name,
                 kind == kStepTestSetAdded ? "added-to" : "removed-from");
    } else if (kind == kStepTestSetAdded) {
        ((AddedToTestSetCallback)callback)(vi->reference, id);
    } else {
        ((RemovedFromTestSetCallback)callback)(id);
    }
}

/* Asks for the step's dialog through the context's callback and keeps the answer; no lock held. */
static void dialog_step(VI *vi, const Step *step)
{
    pthread_mutex_lock(&g_lock);
    Callback callback = vi->context->dialogs[step->dialog];
    pthread_mutex_unlock(&g_lock);
    if (!callback) {
        LVRT_LOG(kLogWarning, LOG_UID, "%s: dialog %d not asked for: no callback", vi->name, step->dialog);
        return;
    }
    char *const *t = step->texts;
    const int32_t *n = step->numbers;
    if (step->dialog == kDialogOne) {
        ((OneButtonDialog)callback)(t[0], t[1], t[2]);
    } else if (step->dialog == kDialogTwo) {
        store_answer(vi, step, ((TwoButtonDialog)callback)(t[0], t[1], t[2], n[0], t[3]));
    } else if (step->dialog == kDialogThree) {
        Shortcuts shortcuts = { { n[2], n[3], step->keys[0] }, { n[4], n[5], step->keys[1] }, { n[6], n[7], step->keys[2] } };
        store_answer(vi, step, ((ThreeButtonDialog)callback)(t[0], t[1], t[2], t[3], n[0], t[4], n[1], shortcuts, n[8]));
    } else if (step->dialog == kDialogDetails) {
        char *source, *details;
        int32_t *boldStart, *boldLengths, boldCount, stop = 0;
        if (lvrt_format_error(n[0], n[1], t[0], &source, &details, &boldStart, &boldLengths, &boldCount) != mgNoErr) {
            LVRT_LOG(kLogWarning, LOG_UID, "%s: details dialog: out of memory", vi->name);
            return;
        }
        ((DetailsDialog)callback)(boldLengths, boldStart, boldCount, source, details, n[2], n[0], "Continue", "Stop", "OK", n[3], &stop);
        free(source);
        free(details);
        free(boldStart);
        free(boldLengths);
        store_answer(vi, step, stop);
    } else if (step->dialog == kDialogBegin) {
        void *ownerWindow = NULL;
        ((BeginModalDialog)callback)(&ownerWindow);
        store_answer(vi, step, (int64_t)(intptr_t)ownerWindow);
    } else {
        ((EndModalDialog)callback)();
    }
}

/* Aborts the subVIs a VI is calling, all the way down. */
static void abort_callees(VI *vi)
{
    pthread_mutex_lock(&g_lock);
    for (VI *callee = vi->callee; callee; callee = callee->callee) {
        pthread_mutex_lock(&callee->stateLock);
        callee->abort = 1;
        pthread_cond_broadcast(&callee->wake);
        pthread_mutex_unlock(&callee->stateLock);
    }
    pthread_mutex_unlock(&g_lock);
}

/* The subVI a call step calls, acquired: for a reentrant subVI the clone of this call site (made at
 * its first call), else the subVI itself, loaded from the caller's folder; NULL when it is none. */
static VI *callee_of(VI *vi, Step *step)
{
    VI *callee = step->clone ? acquire_vi(step->clone) : NULL;
    if (callee) {
        return callee;
    }
    VI *master = acquire_vi(vi_reference(step->callee, 0, vi->context, vi->folder));
    if (!master || !master->reentrant) {
        return master;
    }
    callee = new_clone(master, vi, step->site);
    release_vi(master);
    if (callee) {
        step->clone = callee->reference;
    }
    return callee;
}

static void *execute(void *argument);

/* Runs the step's subVI on the caller's thread, linked to its caller while it runs. */
static void call_step(VI *vi, Step *step)
{
    VI *callee = callee_of(vi, step);
    if (!callee) {
        LVRT_LOG(kLogWarning, LOG_UID, "%s: %s: no subVI %s", vi->name, step->site, step->callee);
        return;
    }
    pthread_mutex_lock(&callee->stateLock);
    int refused = callee->broken || callee->state != viIdle;
    if (!refused) {
        callee->state = viReserved;
        callee->abort = 0;
    }
    pthread_mutex_unlock(&callee->stateLock);
    if (refused) {
        LVRT_LOG(kLogWarning, LOG_UID, "%s: %s: %s not called: %s", vi->name, step->site, step->callee,
                 callee->broken ? "it is broken" : "it is running");
        release_vi(callee);
        return;
    }
    pthread_mutex_lock(&g_lock);
    callee->caller = vi;
    callee->site = step->site;
    callee->references++; /* the run's, which execute releases */
    vi->callee = callee;
    pthread_mutex_unlock(&g_lock);
    pthread_mutex_lock(&vi->stateLock);
    int aborted = vi->abort;
    pthread_mutex_unlock(&vi->stateLock);
    if (aborted) { /* came before the link */
        abort_callees(vi);
    }
    execute(callee);
    pthread_mutex_lock(&g_lock);
    callee->caller = NULL;
    callee->site = NULL;
    vi->callee = NULL;
    pthread_mutex_unlock(&g_lock);
    release_vi(callee);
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
        } else if (vi->steps[i].kind == kStepRegister) {
            register_step(vi, &vi->steps[i]);
        } else if (vi->steps[i].kind == kStepUnregister) {
            unregister_event(vi, vi->steps[i].event, vi->steps[i].instance, vi->steps[i].oracle);
        } else if (vi->steps[i].kind == kStepHandle) {
            handle_step(vi, vi->steps[i].discard);
        } else if (vi->steps[i].kind == kStepPanel) {
            panel_step(vi, &vi->steps[i]);
        } else if (vi->steps[i].kind == kStepTestSetAdded || vi->steps[i].kind == kStepTestSetRemoved) {
            test_set_step(vi, vi->steps[i].kind);
        } else if (vi->steps[i].kind == kStepError) {
            error_step(vi, &vi->steps[i], i + 1);
        } else if (vi->steps[i].kind == kStepDialog) {
            dialog_step(vi, &vi->steps[i]);
        } else if (vi->steps[i].kind == kStepCall) {
            call_step(vi, &vi->steps[i]);
        } else if (vi->steps[i].kind == kStepChart) {
            chart_step(vi, &vi->steps[i]);
        } else {
            wait_step(vi, vi->steps[i].milliseconds);
        }
    }
    while (vi->registrations) { /* only this thread changes them */
        unregister_event(vi, vi->registrations->event, vi->registrations->instance, vi->registrations->oracle);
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

/* Ends a run at once (a wait ends, the remaining steps are skipped, the subVIs it is calling are
 * aborted too); nothing to do when idle. */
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
    abort_callees(vi);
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
