/* Stand-in for the native runtime engine (lvrt): its execution part (call stacks, clones, events,
 * .NET and ActiveX references). It is not the real engine. VIs, their dataspaces, runs, contexts
 * and callback registration are in vi.c.
 * Call stacks and clones follow the VIs' chains that vi.c keeps (lvrt_vi_chain, lvrt_vi_clones).
 * Every array handed back is allocated with malloc: the library frees the clone list with
 * Marshal.FreeCoTaskMem, and the P/Invoke marshaler frees each call-stack array (an out LPArray)
 * with the COM task allocator, and under Mono both are free(). The names and call sites that the
 * entries point to stay the engine's: the library frees none of them.
 * Unflattening data works (format: types.c); NCGOccurEvent delivers events to the VIs that
 * registered for them (vi.c).
 *
 * .NET and ActiveX references:
 * - a cookie table: NCGGetCookieForDotNetObject stores the handle it is given (the library's
 *   GCHandle of the object, which stays the library's: the stand-in never frees it) with its
 *   context under a new nonzero cookie, NCGGetDotNetObjectForCookie gives it back for that context,
 *   DNReleaseCookie drops it; an unknown cookie gives mgArgErr;
 * - NCGGetVIReferenceAppDomain answers the COM IUnknown of the AppDomain registered for the VI's
 *   context with NCGSetDotNetAppDomain (vi.c), NULL for an unknown VI or a context with none: as the
 *   engine's own .NET support does, it turns the library's GCHandle into its object's IUnknown, here
 *   through the function the host hands in (LVStubSetIUnknownForHandle); the context holds that
 *   IUnknown until its AppDomain changes, and then releases it;
 * - NCGReleaseClassReference releases the context's reference to the class of that runtime name,
 *   which the stand-in loads as it loads a VI (NCGGetVIReference): the class is purged; mgArgErr
 *   when it is not loaded in the context;
 * - a refnum table for ActiveX objects: NCGGetActiveXRefnum makes a new nonzero refnum for an
 *   interface pointer (kept as given: the stand-in makes no COM calls, so takes no reference on the
 *   object), NCGGetIUnknownPointerForActiveXRefnum gives the pointer back, NCGReleaseActiveXRefnum
 *   drops it; an unknown refnum gives mgArgErr. */
#include "lvrt.h"

#include <pthread.h>
#include <stdlib.h>
#include <string.h>

#define LOG_UID 12

typedef int64_t VIReference;
typedef void *NativeLVContext;
typedef void *TdrPointer;
typedef void (*Callback)(void);

/* The VI's call stack at this moment: the top-level VI first, the VI last, each entry with the call
 * site in the one before it; a VI that nobody calls is its own stack. mgArgErr for an unknown VI. */
LVRT_EXPORT MgErr NCGGetFullCallStack(VIReference vi, LvrtCallStackEntry **entries, int32_t *count)
{
    return lvrt_vi_chain(vi, 0, entries, count);
}

/* The VI's caller alone, its entry as in the full call stack; bogusError when the VI has no caller
 * (a top-level VI, as it leaves), which the library takes for "no caller". */
LVRT_EXPORT MgErr NCGGetImmediateCaller(VIReference vi, LvrtCallStackEntry **entries, int32_t *count)
{
    MgErr err = lvrt_vi_chain(vi, 0, entries, count);
    if (err == mgNoErr && *count < 2) {
        free(*entries);
        *entries = NULL;
        *count = 0;
        return bogusError;
    }
    if (err == mgNoErr) {
        (*entries)[0] = (*entries)[*count - 2];
        *count = 1;
    }
    return err;
}

/* The call sites that made the VI a clone: the first VI that is not a clone, then each clone made
 * at a call site of the one before it, the VI last; a VI that is not a clone is its own path. */
LVRT_EXPORT MgErr NCGGetCloneCallStack(VIReference vi, LvrtCallStackEntry **entries, int32_t *count)
{
    return lvrt_vi_chain(vi, 1, entries, count);
}

/* The call stack from the VI's nearest caller that is not a clone (the VI itself when it is none)
 * down to the VI; none (NULL, 0) when the whole stack is clones. */
LVRT_EXPORT MgErr NCGGetCloneFullCallStack(VIReference vi, LvrtCallStackEntry **entries, int32_t *count)
{
    MgErr err = lvrt_vi_chain(vi, 0, entries, count);
    int32_t first = *count - 1;
    while (first >= 0 && (*entries)[first].cloneNumber) {
        first--;
    }
    if (err == mgNoErr && first < 0) {
        free(*entries);
        *entries = NULL;
        *count = 0;
    } else if (err == mgNoErr) {
        memmove(*entries, *entries + first, (size_t)(*count - first) * sizeof **entries);
        *count -= first;
    }
    return err;
}

/* Every clone of the VI with that runtime name in the context, by clone number: {VI reference, clone
 * number} each; none (NULL, 0) when it has none. mgArgErr for what is not a context. */
LVRT_EXPORT MgErr NCGGetAllClones(const char *runtimeName, NativeLVContext context, LvrtCloneInfo **clones, int32_t *count)
{
    return lvrt_vi_clones(runtimeName, context, clones, count);
}

/* The IUnknown of the AppDomain registered for the context of the VI; NULL when there is none. */
LVRT_EXPORT void *NCGGetVIReferenceAppDomain(VIReference vi) { return lvrt_vi_app_domain(vi); }

typedef void *(*IUnknownForHandle)(void *handle);
static IUnknownForHandle g_iUnknownForHandle;

/* Host side: the host hands in the function that turns a GCHandle into its object's IUnknown (with
 * a reference taken), which the engine's own .NET support does itself. */
LVRT_EXPORT void LVStubSetIUnknownForHandle(IUnknownForHandle function)
{
    __atomic_store_n(&g_iUnknownForHandle, function, __ATOMIC_RELEASE);
}

void *lvrt_iunknown_for_handle(void *handle)
{
    IUnknownForHandle function = __atomic_load_n(&g_iUnknownForHandle, __ATOMIC_ACQUIRE);
    if (!function) {
        LVRT_LOG(kLogWarning, LOG_UID, "no IUnknown for a .NET object: the host handed in no function for it");
        return NULL;
    }
    return function(handle);
}

/* The first three entries of every COM interface's table. */
typedef struct {
    void *queryInterface;
    uint32_t (*addRef)(void *self);
    uint32_t (*release)(void *self);
} IUnknownVtbl;

void lvrt_iunknown_release(void *unknown)
{
    if (unknown) {
        (*(IUnknownVtbl **)unknown)->release(unknown);
    }
}

/* Releases the context's reference to the class of that runtime name: the class is purged. */
LVRT_EXPORT MgErr NCGReleaseClassReference(const char *className, NativeLVContext context)
{
    VIReference reference = className ? lvrt_find_vi_reference(className, 0, context) : 0;
    LVRT_LOG(kLogWarning, LOG_UID, "NCGReleaseClassReference %s: %s", className ? className : "(null)",
             reference ? "class reference released" : "not loaded in the context");
    if (!reference) {
        return mgArgErr;
    }
    NCGPurge(reference);
    return mgNoErr;
}

/* Unflattens data of the type (flattened data: types.c) from the first flattenedTdrDataSize of the
 * rawDataSize bytes (the library passes the byte count for both) into `destination`, data of the
 * type (a new data buffer, holding default data, which is freed first), which then holds data the
 * caller deflates; the data must take exactly those bytes. chartInfoTableEntryCount: no chart
 * history here, callers pass 0. */
LVRT_EXPORT MgErr NCGUnflattenDataToTdrDataPointer(const uint8_t *rawData, uint32_t rawDataSize, uint32_t flattenedTdrDataSize,
                                                   uint32_t chartInfoTableEntryCount, TdrPointer type, void *destination)
{
    size_t used = 0;
    (void)chartInfoTableEntryCount;
    if (!lvrt_tdr_valid(type) || !destination || (!rawData && rawDataSize) || flattenedTdrDataSize > rawDataSize) {
        return mgArgErr;
    }
    lvrt_data_deflate(type, destination);
    MgErr err = lvrt_data_unflatten(type, rawData, flattenedTdrDataSize, destination, &used);
    if (err == mgNoErr && used != flattenedTdrDataSize) {
        lvrt_data_deflate(type, destination);
        err = mgArgErr;
    }
    if (err != mgNoErr) {
        LVRT_LOG(kLogWarning, 403, "NCGUnflattenDataToTdrDataPointer: flattened data does not fit its type");
    }
    return err;
}

/* Delivers an event (type, instance, data) to the event structure that registered the oracle (vi.c);
 * once a handle step of that VI has handled it, the engine calls eventComplete(eventData) from the
 * VI's thread. The data stays the caller's. mgArgErr for an oracle that no running VI registered. */
LVRT_EXPORT MgErr NCGOccurEvent(uint32_t eventOracleId, uint32_t eventSourceTypeId, uint32_t eventTypeId, uint32_t eventFlags,
                                uint32_t timestamp, uint32_t eventSourceInstanceId, void *eventData, Callback eventComplete)
{
    (void)eventSourceTypeId;
    (void)eventFlags;
    (void)timestamp;
    if (!eventComplete) {
        return mgArgErr;
    }
    return lvrt_occur_event(eventOracleId, eventTypeId, eventSourceInstanceId, eventData, (void (*)(void *))eventComplete);
}

/* ---------------------------------------------------------------------------------------------
 * .NET cookies and ActiveX refnums
 * ------------------------------------------------------------------------------------------- */

/* An entry of the cookie table or of the refnum table. */
typedef struct Entry {
    struct Entry *next;
    uint32_t key;           /* cookie or refnum */
    NativeLVContext context; /* cookies: the context that registered the object */
    void *pointer;          /* the object's handle or the interface pointer */
} Entry;

typedef struct {
    Entry *entries;
    uint32_t next;  /* the key the next entry gets */
} Table;

static pthread_mutex_t g_tableLock = PTHREAD_MUTEX_INITIALIZER;
static Table g_cookies = { NULL, 1 };
static Table g_refnums = { NULL, 0x1000 };

/* Adds an entry under a new nonzero key; 0 when out of memory. */
static uint32_t table_add(Table *table, NativeLVContext context, void *pointer)
{
    Entry *entry = calloc(1, sizeof *entry);
    if (!entry) {
        return 0;
    }
    entry->context = context;
    entry->pointer = pointer;
    pthread_mutex_lock(&g_tableLock);
    if (table->next == 0) {
        table->next = 1;
    }
    entry->key = table->next++;
    entry->next = table->entries;
    table->entries = entry;
    pthread_mutex_unlock(&g_tableLock);
    return entry->key;
}

/* The pointer under a key (for a context when `context` is not NULL); 0 when there is none. */
static int table_find(Table *table, uint32_t key, NativeLVContext context, void **pointer)
{
    pthread_mutex_lock(&g_tableLock);
    Entry *entry = table->entries;
    while (entry && (entry->key != key || (context && entry->context != context))) {
        entry = entry->next;
    }
    *pointer = entry ? entry->pointer : NULL;
    pthread_mutex_unlock(&g_tableLock);
    return entry != NULL;
}

/* Drops the entry under a key; 0 when there is none. */
static int table_remove(Table *table, uint32_t key)
{
    pthread_mutex_lock(&g_tableLock);
    Entry **link = &table->entries;
    while (*link && (*link)->key != key) {
        link = &(*link)->next;
    }
    Entry *entry = *link;
    if (entry) {
        *link = entry->next;
    }
    pthread_mutex_unlock(&g_tableLock);
    free(entry);
    return entry != NULL;
}

/* Stores the handle of a .NET object for the context under a new cookie. */
LVRT_EXPORT MgErr NCGGetCookieForDotNetObject(NativeLVContext context, void *object, uint32_t *cookie)
{
    *cookie = object ? table_add(&g_cookies, context, object) : 0;
    return !object ? mgArgErr : *cookie ? mgNoErr : mFullErr;
}

/* The handle of the .NET object stored for the context under the cookie. */
LVRT_EXPORT MgErr NCGGetDotNetObjectForCookie(NativeLVContext context, uint32_t cookie, void **object)
{
    return table_find(&g_cookies, cookie, context, object) ? mgNoErr : mgArgErr;
}

/* Drops the .NET object stored under the cookie. */
LVRT_EXPORT MgErr DNReleaseCookie(uint32_t cookie)
{
    return table_remove(&g_cookies, cookie) ? mgNoErr : mgArgErr;
}

/* Makes a new refnum for an ActiveX object's interface pointer, given the refnum's type (a control's
 * refnum or not: isControl is a four-byte BOOL; the stand-in makes both alike). */
LVRT_EXPORT MgErr NCGGetActiveXRefnum(void *iUnknown, TdrPointer type, int32_t *refnum, int32_t isControl)
{
    (void)isControl;
    if (!iUnknown || !lvrt_tdr_valid(type)) {
        LVRT_LOG(kLogWarning, LOG_UID, "NCGGetActiveXRefnum: %s", !iUnknown ? "no interface pointer" : "not a type descriptor");
        return mgArgErr;
    }
    uint32_t key = table_add(&g_refnums, NULL, iUnknown);
    if (!key) {
        return mFullErr;
    }
    *refnum = (int32_t)key;
    return mgNoErr;
}

/* Releases an ActiveX refnum. */
LVRT_EXPORT MgErr NCGReleaseActiveXRefnum(int32_t refnum)
{
    return table_remove(&g_refnums, (uint32_t)refnum) ? mgNoErr : mgArgErr;
}

/* The interface pointer an ActiveX refnum was made for. */
LVRT_EXPORT MgErr NCGGetIUnknownPointerForActiveXRefnum(int32_t refnum, void **iUnknown)
{
    return table_find(&g_refnums, (uint32_t)refnum, NULL, iUnknown) ? mgNoErr : mgArgErr;
}
