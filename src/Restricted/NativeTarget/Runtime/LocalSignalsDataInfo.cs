using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.Core;
using NationalInstruments.NativeTarget.Runtime;
using NationalInstruments.NativeTarget.Runtime.Marshaling;

namespace NationalInstruments.Restricted.NativeTarget.Runtime
{
    ///<summary>Class for processing the events for the DataValueReference Wire Events</summary>
    public class LocalSignalsDataInfo : ISignalsDataInfo
    {
        private readonly SignalDataInfo[] _signalDataInfoArray;
        private readonly IEnumerable<string> _wireIdentifiers;
        private readonly object[] _wireValues;
        private readonly NativeMarshal _marshaler;

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="signalDataInfoArray">The signals whose values are read.</param>
        /// <param name="marshaler">The marshaler used to read the signal values.</param>
        public unsafe LocalSignalsDataInfo(SignalDataInfo[] signalDataInfoArray, NativeMarshal marshaler)
        {
            _signalDataInfoArray = signalDataInfoArray;
            // Deferred query: each enumeration of WireIdentifiers, and the Count() check below,
            // decodes every native id again, so the id pointers must stay valid as long as
            // identifiers are read.
            _wireIdentifiers = _signalDataInfoArray.Select(signalDataInfo => signalDataInfo.MarshalSignalId());
            _marshaler = marshaler;

            // Values, unlike identifiers, are read once here, so later calls return this snapshot
            // rather than the current data behind DataPointer.
            _wireValues = new object[_signalDataInfoArray.Length];

            for (int i = 0; i < _signalDataInfoArray.Length; i++)
            {
                // The type wrapper is disposed right after its reader copies the value; each
                // signal gets its own wrapper and reader. The TDR is the engine's, so the wrapper
                // lets go of it instead of deleting it.
                using (NativeDataType nativeDataType = new NativeDataType(_signalDataInfoArray[i].DataTdr, NativeRuntimeExecutionLibrary.Instance))
                {
                    BufferToDataCopier valueGetter = _marshaler.GetReader(nativeDataType);
                    _wireValues[i] = valueGetter((void*)_signalDataInfoArray[i].DataPointer, null);
                    nativeDataType.SetTdrToNull();
                }
            }

            CheckObjectInvariant();
        }

        private void CheckObjectInvariant()
        {
            Verifier.VerifyArgumentIsNotNull(_signalDataInfoArray, nameof(_signalDataInfoArray));
            Verifier.VerifyArgumentIsNotNull(_wireIdentifiers, nameof(_wireIdentifiers));
            Verifier.VerifyArgumentIsNotNull(_wireValues, nameof(_wireValues));

            Verifier.Verify(_signalDataInfoArray.Length == _wireIdentifiers.Count(),
                () => { throw new InvalidOperationException($"{nameof(_wireIdentifiers)}.Count() is wrong"); });
            Verifier.Verify(_signalDataInfoArray.Length == _wireValues.Length,
                () => { throw new InvalidOperationException($"{nameof(_wireValues)}.Length is wrong"); });
        }

        /// <summary>
        ///     Gets a wire data for a specific wire identifier.
        /// </summary>
        /// <param name="wireIdentifier">The identifier of the wire.</param>
        /// <returns>The value of the wire.</returns>
        public object GetNewWireValue(string wireIdentifier)
        {
            // Linear search that decodes each id on every call; with duplicate identifiers the
            // first matching signal's value is returned.
            for (int i = 0; i < _signalDataInfoArray.Length; i++)
            {
                if (_signalDataInfoArray[i].MarshalSignalId() == wireIdentifier)
                {
                    return _wireValues[i];
                }
            }

            // An identifier not among WireIdentifiers throws instead of returning null.
            throw new ArgumentException(LocalizationHelpers.NotLocalized("WireIdentifier '") + wireIdentifier
                + LocalizationHelpers.NotLocalized("' not valid.  Don't call this function with a wire Identifier not reported as available."));
        }

        #region ISignalDataInfo Members

        IEnumerable<string> ISignalsDataInfo.WireIdentifiers => _wireIdentifiers;

        #endregion
    }
}
