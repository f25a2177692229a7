/* Stand-in for the native runtime engine (lvrt): its execution part (call stacks, clones, events,
 * .NET and ActiveX references). It is not the real engine. VIs, their dataspaces, runs, contexts
 * and callback registration are in vi.c.
 * Not yet: each export here is a placeholder that answers "not supported" (or nothing) until a
 * later issue gives it its work (clones, call stacks, events, .NET, ActiveX). Unflattening data
 * works (format: types.c). */
#include "lvrt.h"

typedef int64_t VIReference;
typedef void *NativeLVContext;
typedef void *TdrPointer;
typedef void (*Callback)(void);

LVRT_EXPORT MgErr NCGGetFullCallStack(VIReference vi, void **entries, int32_t *count)
{ (void)vi; *entries = 0; *count = 0; return mgNotSupported; }
LVRT_EXPORT MgErr NCGGetImmediateCaller(VIReference vi, void **entries, int32_t *count)
{ (void)vi; *entries = 0; *count = 0; return mgNotSupported; }
LVRT_EXPORT MgErr NCGGetCloneCallStack(VIReference vi, void **entries, int32_t *count)
{ (void)vi; *entries = 0; *count = 0; return mgNotSupported; }
LVRT_EXPORT MgErr NCGGetCloneFullCallStack(VIReference vi, void **entries, int32_t *count)
{ (void)vi; *entries = 0; *count = 0; return mgNotSupported; }
LVRT_EXPORT MgErr NCGGetAllClones(const char *runtimeName, NativeLVContext context, void **clones, int32_t *count)
{ (void)runtimeName; (void)context; *clones = 0; *count = 0; return mgNotSupported; }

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

LVRT_EXPORT MgErr NCGOccurEvent(uint32_t eventOracleId, uint32_t eventSourceTypeId, uint32_t eventTypeId, uint32_t eventFlags,
                                uint32_t timestamp, uint32_t eventSourceInstanceId, void *eventData, Callback eventComplete)
{ (void)eventOracleId; (void)eventSourceTypeId; (void)eventTypeId; (void)eventFlags; (void)timestamp; (void)eventSourceInstanceId;
  (void)eventData; (void)eventComplete; return mgNotSupported; }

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
