using System;
using System.Collections.Generic;
using NationalInstruments.Core;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Table in which the current probe data is stored for a Native ProbeHost.
    /// </summary>
    public class ProbeDataTable : Disposable
    {
        /// <summary>
        /// One buffer per probe id. The table owns the buffers and disposes them when they are
        /// replaced, cleared or the table is disposed.
        /// </summary>
        private readonly Dictionary<string, NativeDataBuffer> _probeDataTable = new Dictionary<string, NativeDataBuffer>();

        /// <summary>
        /// Gets the latest probe value.
        /// </summary>
        /// <param name="probeId">The probe id to get the data for.</param>
        /// <param name="currentValue">The current value of the probe.</param>
        /// <param name="lastUpdate">Last time that this probe data was updated.</param>
        /// <returns>True if a current value exists for the given probeId, False otherwise.</returns>
        public bool GetLatestProbeValue(string probeId, out object currentValue, out DateTime lastUpdate)
        {
            ThrowIfDisposed();

            var hasValue = false;            
            currentValue = null;
            lastUpdate = DateTime.MinValue;
            
            // A null id returns false without a lookup, since Dictionary throws on a null key.
            if (probeId != null)
            {
                lock (_probeDataTable)
                {
                    NativeDataBuffer value;
                    hasValue = _probeDataTable.TryGetValue(probeId, out value);
                    // A stored null buffer still reports true, with a null value and
                    // DateTime.MinValue.
                    if (value != null)
                    {
                        // The first read releases the buffer's native data; later reads return the
                        // stored managed value.
                        currentValue = value.GetManagedValue();
                        lastUpdate = value.GetLastUpdate();
                    }
                }
                
            }

            return hasValue;
        }

        /// <summary>
        /// Clears the probe data associated with the given probe id
        /// </summary>
        /// <param name="probeId">The probe id to clear probe values from</param>
        public void ClearProbeValues(string probeId)
        {
            ThrowIfDisposed();

            lock (_probeDataTable)
            {
                NativeDataBuffer value;
                // Unlike GetLatestProbeValue, a null probeId is not checked here, so Dictionary
                // throws ArgumentNullException.
                if (_probeDataTable.TryGetValue(probeId, out value))
                {
                    // A probe that the engine reported no data for holds null.
                    value?.Dispose();
                    _probeDataTable.Remove(probeId);
                }
            }
        }

        /// <summary>
        /// Called by Native code when data becomes available on a Probe.
        /// </summary>
        /// <param name="signalId">The probe id of the probe.</param>
        /// <param name="buffer">NativeDataBuffer containing the probe data.</param>        
        public void OnProbeDataAvailable(string signalId, NativeDataBuffer buffer)
        {
            ThrowIfDisposed();

            lock (_probeDataTable)
            {
                NativeDataBuffer value;
                if (_probeDataTable.TryGetValue(signalId, out value))
                {
                    //dispose the old one
                    if (value != null)
                    {
                        // The incoming buffer must not be the instance already stored, because the
                        // stored one is disposed first.
                        value.Dispose();
                    }
                }

                //put the new one in
                _probeDataTable[signalId] = buffer;
            }
        }

        /// <summary>Releases managed resources...</summary>
        protected override void DisposeManagedResources()
        {
            lock(_probeDataTable)
            {
                foreach (var value in _probeDataTable.Values)
                {
                    if (value != null)
                    {
                        value.Dispose();
                    }
                }
            }
        }
    }
}
