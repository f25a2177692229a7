/* Stand-in for the native runtime engine (lvrt): its execution part (call stacks, clones, events,
 * .NET and ActiveX references). It is not the real engine. VIs, their dataspaces, runs, contexts
 * and callback registration are in vi.c.
 * Call stacks and clones follow the VIs' chains that vi.c keeps (lvrt_vi_chain, lvrt_vi_clones).
 * Every array handed back is allocated with malloc: the library frees the clone list with
 * Marshal.FreeCoTaskMem, and the P/Invoke marshaler frees each call-stack array (an out LPArray)
 * with the COM task allocator, and under Mono both are free(). The names and call sites that the
 * entries point to stay the engine's: the library frees none of them.
 * Not yet: each other export here is a placeholder that answers "not supported" (or nothing) until
 * a later issue gives it its work (.NET, ActiveX). Unflattening data works (format: types.c);
 * NCGOccurEvent delivers events to the VIs that registered for them (vi.c). */
#include "lvrt.h"

#include <stdlib.h>
#include <string.h>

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

LVRT_EXPORT void *NCGGetVIReferenceAppDomain(VIReference vi) { (void)vi; return 0; }
LVRT_EXPORT MgErr NCGReleaseClassReference(const char *className, NativeLVContext context)
{ (void)className; (void)context; return mgNotSupported; }

/* Unflattens data of the type (flattened data: types.c) from the first flattenedTdrDataSize of the
 * rawDataSize bytes (the library passes the byte count for both) into `destination`, raw memory of
 * the type's size (a new data buffer), which then holds data the caller deflates; the data must
 * take exactly those bytes. chartInfoTableEntryCount: no chart history here, callers pass 0. */
LVRT_EXPORT MgErr NCGUnflattenDataToTdrDataPointer(const uint8_t *rawData, uint32_t rawDataSize, uint32_t flattenedTdrDataSize,
                                                   uint32_t chartInfoTableEntryCount, TdrPointer type, void *destination)
{
    size_t used = 0;
    (void)chartInfoTableEntryCount;
    if (!lvrt_tdr_valid(type) || !destination || (!rawData && rawDataSize) || flattenedTdrDataSize > rawDataSize) {
        return mgArgErr;
    }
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

LVRT_EXPORT MgErr NCGGetCookieForDotNetObject(NativeLVContext context, void *object, uint32_t *cookie)
{ (void)context; (void)object; *cookie = 0; return mgNotSupported; }
LVRT_EXPORT MgErr NCGGetDotNetObjectForCookie(NativeLVContext context, uint32_t cookie, void **object)
{ (void)context; (void)cookie; *object = 0; return mgNotSupported; }
LVRT_EXPORT MgErr DNReleaseCookie(uint32_t cookie) { (void)cookie; return mgNotSupported; }

LVRT_EXPORT MgErr NCGGetActiveXRefnum(void *iUnknown, TdrPointer type, int32_t *refnum, int isControl)
{ (void)iUnknown; (void)type; (void)refnum; (void)isControl; return mgNotSupported; }
LVRT_EXPORT MgErr NCGReleaseActiveXRefnum(int32_t refnum) { (void)refnum; return mgNotSupported; }
LVRT_EXPORT MgErr NCGGetIUnknownPointerForActiveXRefnum(int32_t refnum, void **iUnknown)
{ (void)refnum; *iUnknown = 0; return mgNotSupported; }
