namespace NationalInstruments.NativeTarget.Runtime
{
    //// Make sure to keep these in synch with the native headers
    /// <summary>Different Execution States that LabVIEW has.</summary> 
    public enum ExecutionState
    {
        /// <summary>VI is no longer valid</summary>
        viBad = 0,

        /// <summary>VI isn't running</summary>
        viIdle = 1,

        /// <summary>VI is running</summary>
        viActive = 2,

        /// <summary>single threaded</summary>
        viReserved = 4,

        /// <summary>single threaded</summary>
        viIdleReserved = 5,

        /// <summary>single threaded</summary>
        viActiveReserved = 6,

        /// <summary>suspended</summary>
        viSuspended = 7,

        /// <summary>running</summary>
        viRunning = 8,

        /// <summary>retrying</summary>
        viRetrying = 9,

        /// <summary>running in multi-thread</summary>
        viIdleRunningReserved = 13,

        /// <summary>running in multi-thread</summary>
        viActiveRunningThread = 14,

        /// <summary>the runtime does not know the state</summary>
        viUnknown = -1
    }
}
