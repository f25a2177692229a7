namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary> Options for adding data listeners. </summary>
    internal enum AddDataListenerOption
    {
        /// <summary> No option. </summary>
        None = 0,

        /// <summary> Whether to watch for dataspace changes. </summary>
        WatchForDataspaceChanges = 1
    }
}
