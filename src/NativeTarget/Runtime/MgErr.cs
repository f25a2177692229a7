namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    ///     Copied from mgerr.h in the source code.
    /// </summary>
    public enum MgErr
    {
        /// <summary> <see cref="MgErr" /> No error </summary>
        mgNoErr = 0,

        /// <summary> <see cref="MgErr" /> Error in calling arguments </summary>
        mgArgErr = 1,

        /// <summary> <see cref="MgErr" /> Not enough space for requested operation </summary>
        mFullErr = 2,

        /// <summary> <see cref="MgErr" /> Address out of range </summary>
        mZoneErr = 3,

        /// <summary> <see cref="MgErr" /> End of File encountered </summary>
        fEOF = 4,

        /// <summary> <see cref="MgErr" /> File is already open </summary>
        fIsOpen = 5,

        /// <summary> <see cref="MgErr" /> IO error occurred during operation </summary>
        fIOErr = 6,

        /// <summary> <see cref="MgErr" /> File not found on disk </summary>
        fNotFound = 7,

        /// <summary> <see cref="MgErr" /> Permission denied </summary>
        fNoPerm = 8,

        /// <summary> <see cref="MgErr" /> Not enough space on disk for requested operation </summary>
        fDiskFull = 9,

        /// <summary> <see cref="MgErr" /> Attempted to create a file or folder that already exists </summary>
        fDupPath = 10,

        /// <summary> <see cref="MgErr" /> Attempted to open temp memory file that is already open </summary>
        fTMFOpen = 11,

        /// <summary> <see cref="MgErr" /> Operation is not enabled </summary>
        fNotEnabled = 12,

        /// <summary> <see cref="MgErr" /> Resource file not found </summary>
        rFNotFound = 13,

        /// <summary> <see cref="MgErr" /> Unable to add resource </summary>
        rAddFailed = 14,

        /// <summary> <see cref="MgErr" /> Resource not found </summary>
        rNotFound = 15,

        /// <summary> <see cref="MgErr" /> Internet resource not found </summary>
        iNotFound = 16,

        /// <summary> <see cref="MgErr" /> Not enough internal memory available for requested operation </summary>
        iMemoryErr = 17,

        /// <summary> <see cref="MgErr" /> System pen format settings do not match the format settings in the current process </summary>
        dPenNotExist = 18,

        /// <summary> <see cref="MgErr" /> Config data type error </summary>
        cfgBadType = 19,

        /// <summary> <see cref="MgErr" /> Config data token not found </summary>
        cfgTokenNotFound = 20,

        /// <summary> <see cref="MgErr" /> Config file parse error </summary>
        cfgParseError = 21,

        /// <summary> <see cref="MgErr" /> Config memory allocation error </summary>
        cfgAllocError = 22,

        /// <summary> <see cref="MgErr" /> LabVIEW&#x02D9;s virtual stack overflow </summary>
        ecLVSBFormatError = 23,

        /// <summary> <see cref="MgErr" /> SBSubrError </summary>
        ecLVSBSubrError = 24,

        /// <summary> <see cref="MgErr" /> SBNoCodeError </summary>
        ecLVSBNoCodeError = 25,

        /// <summary> <see cref="MgErr" /> Null window error. </summary>
        wNullWindow = 26,

        /// <summary> <see cref="MgErr" /> A mixup with an existing window </summary>
        wDestroyMixup = 27,

        /// <summary> <see cref="MgErr" /> Null menu error. </summary>
        menuNullMenu = 28,

        /// <summary> <see cref="MgErr" /> Print job aborted </summary>
        pAbortJob = 29,

        /// <summary> <see cref="MgErr" /> Bad print record </summary>
        pBadPrintRecord = 30,

        /// <summary> <see cref="MgErr" /> Printer driver error </summary>
        pDriverError = 31,

        /// <summary> <see cref="MgErr" /> Windows error </summary>
        pWindowsError = 32,

        /// <summary> <see cref="MgErr" /> Memory error </summary>
        pMemoryError = 33,

        /// <summary> <see cref="MgErr" /> Dialog error </summary>
        pDialogError = 34,

        /// <summary> <see cref="MgErr" /> Miscellaneous error </summary>
        pMiscError = 35,

        /// <summary> <see cref="MgErr" /> Invalid refnum passed </summary>
        dvInvalidRefnum = 36,

        /// <summary> <see cref="MgErr" /> Requested device or unit not found </summary>
        dvDeviceNotFound = 37,

        /// <summary> <see cref="MgErr" /> There was an error in the parameters </summary>
        dvParamErr = 38,

        /// <summary> <see cref="MgErr" /> Unit does not exist </summary>
        dvUnitErr = 39,

        /// <summary> <see cref="MgErr" /> Error while opening reference </summary>
        dvOpenErr = 40,

        /// <summary> <see cref="MgErr" /> Operation was aborted using the abort configuration </summary>
        dvAbortErr = 41,

        /// <summary> <see cref="MgErr" /> Unknown error occurred or an error we didn&#x02D9;t expect </summary>
        bogusError = 42,

        /// <summary> <see cref="MgErr" /> Reserved </summary>
        cancelError = 43,

        /// <summary> <see cref="MgErr" /> Object signature is below the range of valid signatures </summary>
        OMObjLowErr = 44,

        /// <summary> <see cref="MgErr" /> Object signature is above the range of valid signatures </summary>
        OMObjHiErr = 45,

        /// <summary> <see cref="MgErr" /> Object is in the object tables but the DSPtr is out of the range of the heap </summary>
        OMObjNotInHeapErr = 46,

        /// <summary> <see cref="MgErr" /> Object Management does not know about the heap for the given DSPtr </summary>
        OMOHeapNotKnownErr = 47,

        /// <summary> <see cref="MgErr" /> DIPtr specified was invalid </summary>
        OMBadDPIdErr = 48,

        /// <summary> <see cref="MgErr" /> Very bad juju </summary>
        OMNoDPinTabErr = 49,

        /// <summary> <see cref="MgErr" /> Requested method is beyond the valid methods </summary>
        OMMsgOutOfRangeErr = 50,

        /// <summary> <see cref="MgErr" /> Requested method is null </summary>
        OMMethodNullErr = 51,

        /// <summary> <see cref="MgErr" /> Bad message description </summary>
        OMUnknownMsgErr = 52,

        /// <summary> <see cref="MgErr" /> Requested operation is not supported </summary>
        mgNotSupported = 53,

        /// <summary> <see cref="MgErr" /> Net address is missing or invalid. </summary>
        ncBadAddressErr = 54,

        /// <summary> <see cref="MgErr" /> Operation is already in progress </summary>
        ncInProgress = 55,

        /// <summary> <see cref="MgErr" /> Operation timed out </summary>
        ncTimeOutErr = 56,

        /// <summary> <see cref="MgErr" /> Port is busy with a previous operation </summary>
        ncBusyErr = 57,

        /// <summary> <see cref="MgErr" /> Operation is not supported </summary>
        ncNotSupportedErr = 58,

        /// <summary> <see cref="MgErr" /> General Network Error. </summary>
        ncNetErr = 59,

        /// <summary> <see cref="MgErr" /> IP Address was already in use </summary>
        ncAddrInUseErr = 60,

        /// <summary> <see cref="MgErr" /> Insufficient memory to satisfy the request. </summary>
        ncSysOutOfMem = 61,

        /// <summary> <see cref="MgErr" /> Connection was aborted due to an excessive number of socket timeouts in protocol negotiation. </summary>
        ncSysConnAbortedErr = 62,

        /// <summary> <see cref="MgErr" /> The server refused the connection. </summary>
        ncConnRefusedErr = 63,

        /// <summary> <see cref="MgErr" /> There is no underlying connection </summary>
        ncNotConnectedErr = 64,

        /// <summary> <see cref="MgErr" /> The socket already has an underlying connection </summary>
        ncAlreadyConnectedErr = 65,

        /// <summary> <see cref="MgErr" /> The link to the peer is closed </summary>
        ncConnClosedErr = 66,

        /// <summary> <see cref="MgErr" /> Broken or corrupted installation </summary>
        amInitErr = 67,

        /// <summary> <see cref="MgErr" /> The specified occurrence does not exist. </summary>
        occBadOccurrenceErr = 68,

        /// <summary> <see cref="MgErr" /> An AwaitOccurrence was interrupted by the unbinding of the specified handler.  Some event handlers may have been missed. </summary>
        occWaitOnUnBoundHdlrErr = 69,

        /// <summary> <see cref="MgErr" /> Notifier Queue overflowed.  Some Notifier events were lost.  Increase the size of the queue to avoid this error. </summary>
        occFunnyQOverFlowErr = 70,

        /// <summary> <see cref="MgErr" /> This error occurs if you attempt to open a log stream on a file.  If the log file already exists then the existing records must be of the current record type. This error results if the file items are of a different type. </summary>
        fDataLogTypeConflict = 71,

        /// <summary> <see cref="MgErr" /> This error occurs if you attempt to call into System/Calling Library/Calling Library Node from a thread (instead of the main LabVIEW thread). </summary>
        ecLVSBCannotBeCalledFromThread = 72,

        /// <summary> <see cref="MgErr" /> Variant attribute type not supported by utility VIs </summary>
        amUnrecognizedType = 73,

        /// <summary> <see cref="MgErr" /> Corrupt File Structure </summary>
        mCorruptErr = 74,

        /// <summary> <see cref="MgErr" /> When LabVIEW attempts to load the compiled code (or temp file used for calling code) we write out a .LL file but the OS will not allow this DLL to be loaded and we get an error instead. </summary>
        ecLVSBErrorMakingTempDLL = 75,

        /// <summary> <see cref="MgErr" /> Old version of CIN </summary>
        ecLVSBOldCIN = 76,

        /// <summary> <see cref="MgErr" /> LabVIEW ErrorCode for Drag and Drop. Drag data not found at load resource time. </summary>
        dragSktNotFound = 77,

        /// <summary> <see cref="MgErr" /> LabVIEW Error Code for Drag and Drop Can't load the drop data or extra data </summary>
        dropLoadErr = 78,

        /// <summary> <see cref="MgErr" /> Error registering with the OLE Clipboard or DragDrop subsystem </summary>
        oleRegisterErr = 79,

        /// <summary> <see cref="MgErr" /> Error unregistering from the OLE Clipboard or DragDrop subsystem </summary>
        oleReleaseErr = 80,

        /// <summary> <see cref="MgErr" /> Type of the input doesn't match the type of the corresponding format specifier </summary>
        fmtTypeMismatch = 81,

        /// <summary> <see cref="MgErr" /> Some of the format specifier are inconsistent with the input (e.g. specifying fraction length greater than the number of delta inputs in %^ format specifier) </summary>
        fmtUnknownConversion = 82,

        /// <summary> <see cref="MgErr" /> Too many format items detected for the given inputs </summary>
        fmtTooFew = 83,

        /// <summary> <see cref="MgErr" /> Not enough format items to convert the given inputs </summary>
        fmtTooMany = 84,

        /// <summary> <see cref="MgErr" /> An error was encountered during scanning generally, because the conversion will not produce INF or NaN output if so configured. </summary>
        fmtScanError = 85,

        /// <summary> <see cref="MgErr" /> Found a CIN with an id that suggests the CIN was created with a future version of LabVIEW. </summary>
        ecLVSBFutureCIN = 86,

        /// <summary> <see cref="MgErr" /> An error converting to an OLE object. </summary>
        lvOLEConvertErr = 87,

        /// <summary> <see cref="MgErr" /> An error manipulating a run-time menu. </summary>
        rtMenuErr = 88,

        /// <summary> <see cref="MgErr" /> No matching row found during lookup operation. </summary>
        pwdTampered = 89,

        /// <summary> <see cref="MgErr" /> Variant attribute not present for set/get operation. </summary>
        LvVariantAttrNotFound = 90,

        /// <summary> <see cref="MgErr" /> Variant attribute type doesn't match given type on get operation. </summary>
        LvVariantTypeMismatch = 91,

        /// <summary> <see cref="MgErr" /> ActiveX Event Oracle Library s error for event data not available (means no longer available) </summary>
        axEventDataNotAvailable = 92,

        /// <summary> <see cref="MgErr" /> ActiveX Event Oracle Library s error for event store not present </summary>
        axEventStoreNotPresent = 93,

        /// <summary> <see cref="MgErr" /> ActiveX Event Oracle Library s error for occurrence not found </summary>
        axOccurrenceNotFound = 94,

        /// <summary> <see cref="MgErr" /> ActiveX Event Oracle Library s error for event queue not created </summary>
        axEventQueueNotCreated = 95,

        /// <summary> <see cref="MgErr" /> ActiveX Event Oracle Library s error for event info not available (means no longer available) </summary>
        axEventInfoNotAvailable = 96,

        /// <summary> <see cref="MgErr" /> Attempted to register a callback using a refnum to an object that isn't an event source or event sink. </summary>
        oleNullRefnumPassed = 97,

        /// <summary> <see cref="MgErr" /> An error occurred getting the ClassGUID. </summary>
        omidGetClassGUIDErr = 98,

        /// <summary> <see cref="MgErr" /> An error occurred getting the CoClassGUID. </summary>
        omidGetCoClassGUIDErr = 99,

        /// <summary> <see cref="MgErr" /> An error occurred getting the LIBID. </summary>
        omidGetTypeLibGUIDErr = 100,

        /// <summary> <see cref="MgErr" /> An error occurred getting the LIBID. </summary>
        appMagicBad = 101,

        /// <summary> <see cref="MgErr" /> An error occurred getting the LIBID. </summary>
        iviInvalidDowncast = 102,

        /// <summary> <see cref="MgErr" /> An error occurred getting the LIBID. </summary>
        iviInvalidClassSesn = 103,

        /// <summary> <see cref="MgErr" /> Generic Max Error </summary>
        maxErr = 104,

        /// <summary> <see cref="MgErr" /> Max configuration error </summary>
        maxConfigErr = 105,

        /// <summary> <see cref="MgErr" /> Max configuration loading error </summary>
        maxConfigLoadErr = 106,

        /// <summary> <see cref="MgErr" /> The operation was not successful because the object or task group does not support groups. </summary>
        maxGroupNotSupported = 107,

        /// <summary> <see cref="MgErr" /> Multicast socket operation attempted on a non-multicast network. </summary>
        ncSockNotMulticast = 108,

        /// <summary> <see cref="MgErr" /> Singlecast socket operation attempted on a non-singlecast network. </summary>
        ncSockNotSinglecast = 109,

        /// <summary> <see cref="MgErr" /> Bad multicast group address. </summary>
        ncBadMulticastAddr = 110,

        /// <summary> <see cref="MgErr" /> Attempted a read operation on a multicast socket that is write-only. </summary>
        ncMcastSockReadOnly = 111,

        /// <summary> <see cref="MgErr" /> Attempted a write operation on a multicast socket that is read-only. </summary>
        ncMcastSockWriteOnly = 112,

        /// <summary> <see cref="MgErr" /> Attempted to transmit a datagram message whose size exceeds the size limit of that multicast network. </summary>
        ncDatagramMsgSzErr = 113,

        /// <summary> <see cref="MgErr" /> TDData is a reference to an empty buffer. </summary>
        bufferEmpty = 114,

        /// <summary> <see cref="MgErr" /> TDData is a reference to a full buffer and the caller tried to deposit data without overwriting the oldest data or growing the buffer size. </summary>
        bufferFull = 115,

        /// <summary> <see cref="MgErr" /> A CRC check failed, indicating that the data received is not what was actually sent. </summary>
        dataCorruptErr = 116,

        /// <summary> <see cref="MgErr" /> The path specified is a relative path but an absolute path is required. </summary>
        requireFullPathErr = 117,

        /// <summary> <see cref="MgErr" /> A specified folder does not exist on the system. </summary>
        folderNotExistErr = 118,

        /// <summary> <see cref="MgErr" /> Invalid mode input. </summary>
        ncBtInvalidModeErr = 119,

        /// <summary> <see cref="MgErr" /> System failed to set the mode. </summary>
        ncBtSetModeErr = 120,

        /// <summary> <see cref="MgErr" /> Invalid GUID string was passed in. </summary>
        mgBtInvalidGUIDStrErr = 121,

        /// <summary> <see cref="MgErr" /> The errors above this item were added since last release. </summary>
        rVersInFuture = 122,

        /// <summary> <see cref="MgErr" /> Timed out while attempting to complete an operation. </summary>
        mgErrTimeOut = 123,

        /// <summary> <see cref="MgErr" /> NULL byte exists in characters to add into a NIString (native LabVIEW string). </summary>
        mgErrStringCannotContainNull = 124,

        /// <summary> <see cref="MgErr" /> Stack overflow. </summary>
        mgErrStackOverflow = 125,

        /// <summary> <see cref="MgErr" /> A marker used to indicate the last error code in this list. It should never be returned. </summary>
        mgErrSentinel = 126,

        /// <summary> <see cref="MgErr" /> PrivErrrBase </summary>
        mgPrivErrBase = 500,

        /// <summary> <see cref="MgErr" /> PrivErrrLast </summary>
        mgPrivErrLast = 599,

        /// <summary> <see cref="MgErr" /> App Error Base </summary>
        kAppErrorBase = 1000,

        /// <summary> <see cref="MgErr" /> VI is bad </summary>
        kLVVIBad = 1003,

        /// <summary> <see cref="MgErr" /> VI is not in memory </summary>
        kLVNotInMem = 1004,

        /// <summary> <see cref="MgErr" /> The VI reference is wrong </summary>
        kLVBadVIRefErr = 1026,

        /// <summary> <see cref="MgErr" /> Recursive RunVI calls are no longer permited in LabVIEW.  Use a CIN (or a node like it) if you need to reentrantly call a VI or use the Invoke Node. </summary>
        kRecursiveCall = 1042,

        /// <summary> <see cref="MgErr" /> System/addon license error </summary>
        kAppLicenseErr = 1380,

        /// <summary> <see cref="MgErr" /> Error converting character encodings </summary>
        kAppCharsetConvertErr = 1396,

        /// <summary> <see cref="MgErr" /> App Error Last </summary>
        kAppErrorLast = 1399,

        /// <summary> <see cref="MgErr" /> Attempted to obtain an object reference from a component with the wrong class. </summary>
        kLVClassBadCast = 1448,

        /// <summary> <see cref="MgErr" /> Attempted to make a vi to vi call deeper than the specified configuration ini level. </summary>
        kAppVICallChainTooDeep = 1529,

        /// <summary> <see cref="MgErr" /> Attempted to overwrite a LabVIEW dll function. </summary>
        kDllFunctionOverwriteErr = 1516,

        /// <summary> <see cref="MgErr" /> Version mismatch, LabVIEW and dependee class's version do not match. </summary>
        kLVLibpVersionErr = 1571,

        /// <summary> <see cref="MgErr" /> Nonexistent data encountered. </summary>
        kLVNonexistentData = 1645,

        /// <summary> <see cref="MgErr" /> A byte sequence which does not conform to UTF-8 specification was passed to LabVIEW.  Check to ensure you are not trying to pass a later version UTF-8 Byte Sequence (4byte) to a previous version of LabVIEW (3byte or lower). </summary>
        kAppInvalidUTF8ByteSequence = 1675,

        /// <summary> <see cref="MgErr" /> The file load failed because a auto-populating type library lease could not be acquired to load the type library.  Check that the AutoTypeLibAdapt.exe and supporting components are installed correctly. </summary>
        kAutoTypeLibNotFound = 3002
    }
}
