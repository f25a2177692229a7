/* Stand-in for the native runtime engine (lvrt): its execution part (VIs, their dataspaces,
 * call stacks, events, .NET and ActiveX references). It is not the real engine.
 * Not yet: each export here is a placeholder that answers "not supported" (or nothing) until a
 * later issue gives it its work (VIs, data items, runs, clones, call stacks, events). */
#include "lvrt.h"

typedef int64_t VIReference;
typedef void *NativeLVContext;
typedef void *TdrPointer;
typedef void (*Callback)(void);

typedef struct {
    const char *name;
    int32_t cloneNumber;
    NativeLVContext context;
} MarshallableExecutableId;

LVRT_EXPORT VIReference NCGGetVIReference(const char *runtimeName, int32_t cloneNumber, NativeLVContext context)
{ (void)runtimeName; (void)cloneNumber; (void)context; return 0; }

LVRT_EXPORT MarshallableExecutableId NCGGetVIIdentifier(VIReference vi)
{ (void)vi; MarshallableExecutableId none = { 0 }; return none; }

LVRT_EXPORT MgErr NCGLoadFrontPanelWithoutShowing(VIReference vi) { (void)vi; return mgNotSupported; }
LVRT_EXPORT MgErr NCGRunVirtualInstrument(VIReference vi) { (void)vi; return mgNotSupported; }
LVRT_EXPORT MgErr NCGAbortVirtualInstrument(VIReference vi) { (void)vi; return mgNotSupported; }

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

LVRT_EXPORT int32_t NCGGetExecutionState(VIReference vi) { (void)vi; return 0; }

LVRT_EXPORT void NCGRegisterExecutionStateChangedCallback(NativeLVContext context, Callback callback)
{ (void)context; (void)callback; }
LVRT_EXPORT void NCGSetNativeDialogHelperCallbacks(NativeLVContext context, Callback one, Callback two, Callback three,
                                                   Callback details, Callback beginModal, Callback endModal)
{ (void)context; (void)one; (void)two; (void)three; (void)details; (void)beginModal; (void)endModal; }
LVRT_EXPORT void NCGRegisterEventRegisteredCallback(NativeLVContext context, Callback callback)
{ (void)context; (void)callback; }
LVRT_EXPORT void NCGRegisterReportExecutionErrorCallback(NativeLVContext context, Callback callback)
{ (void)context; (void)callback; }
LVRT_EXPORT MgErr NCGRegisterMemoryAllocatorCallbacks(NativeLVContext context, Callback allocate, Callback release)
{ (void)context; (void)allocate; (void)release; return mgNotSupported; }
LVRT_EXPORT void NCGRegisterGetVIPanelCallbacks(NativeLVContext context, Callback callback)
{ (void)context; (void)callback; }
LVRT_EXPORT void NCGSetGetEventSourceDataTypeCallback(NativeLVContext context, Callback callback)
{ (void)context; (void)callback; }
LVRT_EXPORT void NCGRegisterLifetimeCallbacks(NativeLVContext context, Callback added, Callback removed, int needToCreateComponent)
{ (void)context; (void)added; (void)removed; (void)needToCreateComponent; }
LVRT_EXPORT void NCGUnregisterLifetimeCallbacks(NativeLVContext context) { (void)context; }

LVRT_EXPORT void *NCGGetVIReferenceAppDomain(VIReference vi) { (void)vi; return 0; }
LVRT_EXPORT MgErr NCGReleaseClassReference(const char *className, NativeLVContext context)
{ (void)className; (void)context; return mgNotSupported; }
LVRT_EXPORT void *NCGLVContextGetAppRef(NativeLVContext context) { (void)context; return 0; }

LVRT_EXPORT TdrPointer NCGGetDataItemType(VIReference vi, int32_t dataIndex) { (void)vi; (void)dataIndex; return 0; }
LVRT_EXPORT void *NCGGetOperateDataPointer(VIReference vi, int32_t dataIndex) { (void)vi; (void)dataIndex; return 0; }
LVRT_EXPORT void NCGWriteToVirtualInstrumentDataSpace(VIReference vi, int32_t dataIndex, void *operateData, Callback copier)
{ (void)vi; (void)dataIndex; (void)operateData; (void)copier; }
LVRT_EXPORT void NCGReadFromVirtualInstrumentDataSpace(VIReference vi, int32_t dataIndex, void *operateData, Callback copier)
{ (void)vi; (void)dataIndex; (void)operateData; (void)copier; }
LVRT_EXPORT uint8_t NCGDoesBindingNeedUpdate(VIReference vi, int32_t dataIndex) { (void)vi; (void)dataIndex; return 0; }
LVRT_EXPORT MgErr NCGSetUnSetHackyCheatingFlags(VIReference vi, uint8_t set) { (void)vi; (void)set; return mgNotSupported; }
LVRT_EXPORT void NCGPurge(VIReference vi) { (void)vi; }
LVRT_EXPORT void *NCGAllocateTdrDataBuffer(TdrPointer type, uint8_t isChart) { (void)type; (void)isChart; return 0; }
LVRT_EXPORT MgErr NCGUnflattenDataToTdrDataPointer(const uint8_t *rawData, uint32_t rawDataSize, uint32_t flattenedTdrDataSize,
                                                   uint32_t chartInfoTableEntryCount, TdrPointer type, void *destination)
{ (void)rawData; (void)rawDataSize; (void)flattenedTdrDataSize; (void)chartInfoTableEntryCount; (void)type; (void)destination; return mgNotSupported; }

LVRT_EXPORT MgErr NCGOccurEvent(uint32_t eventOracleId, uint32_t eventSourceTypeId, uint32_t eventTypeId, uint32_t eventFlags,
                                uint32_t timestamp, uint32_t eventSourceInstanceId, void *eventData, Callback eventComplete)
{ (void)eventOracleId; (void)eventSourceTypeId; (void)eventTypeId; (void)eventFlags; (void)timestamp; (void)eventSourceInstanceId;
  (void)eventData; (void)eventComplete; return mgNotSupported; }

LVRT_EXPORT MgErr NCGSetDotNetAppDomain(NativeLVContext context, void *appDomain) { (void)context; (void)appDomain; return mgNotSupported; }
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
