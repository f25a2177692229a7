using NationalInstruments.Compiler;
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;
using System;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
    /// <summary>
    /// Internal runtime helper class that augments the arrays and waveforms in a hybrid system 
    /// by seamlessly updating the <see cref="NativeDataWrapper"/>s with the latest data.
    /// </summary>
    /// <remarks>
    /// A hybrid system - contrary to a 'pure mode' system - is one in which legacy VIs are included; 
    /// a legacy VI is using the '1D arrays' that are passed around + exchanges these arrays 
    /// in any operation (setting an element, resizing an array, ...).
    /// Given that:
    /// 1. The call flow of a legacy VI into this system is a symmetric marshaling of data in and out, and
    /// 2. The arrays are updated by exchanging the old instance for the returned new instance,
    /// it is possible to make the distinction by just checking whether 
    /// or not the passed into the back-end code the same instance as the one returned afterwards.
    /// </remarks>
    internal static class NativeDataWrapperDataCopiers
    {
        /// <summary>
        /// Only arrays and measurement data get wrapper-aware readers; every other type uses the
        /// marshaler's plain reader.
        /// </summary>
        internal static BufferToDataCopier CreateReader(NativeMarshal marshaler, NativeDataType nativeType)
        {
            switch (nativeType.NativeTypeCode)
            {
                case NativeTypeCode.arrayCode:
                    return WrapArrayReader(ArrayDataCopiers.CreateArrayReader(marshaler, nativeType));
                case NativeTypeCode.measureDataCode:
                    return WrapWaveformReader(MeasurementDataCopiers.CreateMeasurementDataReader(marshaler, nativeType));
                default:
                    return marshaler.GetReader(nativeType);
            }
        }

        private static unsafe BufferToDataCopier WrapArrayReader(BufferToDataCopier read)
        {
            // With the toggle off, the plain reader is returned, and no NativeDataWrapper is
            // created or updated.
            if (!NativeDataWrapperFeatureToggle.EnableArrays)
            {
                return read;
            }

            return (void* buffer, object currentData) =>
            {
                IWriteLockedArrayView currentView = currentData as IWriteLockedArrayView;
                Array currentArrayData = currentView?.Value;
                // The current array goes in as ReusableData so the reader can hand back the same
                // instance.
                object newData = read(buffer, ReusableData.Wrap(currentArrayData));

                // if the instance was the same it's a legacy system
                if (currentArrayData != null && currentArrayData == newData)
                {
                    return MarkNativeDataWrapperAsChanged(currentView);
                }

                // arrays are technically unsupported, but as a helper: convert if applicable,
                // otherwise (in practice this happens for an empty or 32 bit array) return the IArray
                return NativeDataWrapperArrayHelper.Create(newData as Array) ?? newData;
            };
        }

        private static unsafe BufferToDataCopier WrapWaveformReader(BufferToDataCopier read)
        {
            if (!NativeDataWrapperFeatureToggle.EnableWaveforms)
            {
                return read;
            }

            return (void* buffer, object currentData) =>
            {
                IWriteLockedArrayView currentWaveformsView = currentData as IWriteLockedArrayView;
                // Only element 0 of the wrapped array is offered to the reader as the previous
                // waveform.
                object currentSingleWaveform = NativeDataWrapperArrayHelper.UnwrapSingleItem(currentWaveformsView);
                object newWaveform = read(buffer, ReusableData.Wrap(currentSingleWaveform));

                // check whether or not it's not a waveform - this can happen in an hybrid system
                // because or legacy VIs that haven't been updated (those would be returned as a 1D array of <T>)
                // or a VI that has had an incompatible change to the waveform in the signature
                if (!IsAnalogWaveform(newWaveform))
                {
                    return newWaveform;
                }

                // With no previous waveform, a new one-element wrapper is built instead.
                return ReuseWaveformWrapper(currentWaveformsView, currentSingleWaveform, newWaveform) ??
                    WrapNewWaveform(newWaveform);
            };
        }

        private static bool IsAnalogWaveform(object data)
        {
            Type type = data?.GetType();

            return type != null &&
                type.IsGenericType && type.GetGenericTypeDefinition() == typeof(AnalogWaveform<>);
        }

        private static NativeDataWrapper ReuseWaveformWrapper(IWriteLockedArrayView waveformsView, object waveformToReuse, object newWaveform)
        {
            if (waveformToReuse == null)
            {
                return null;
            }

            // This is a reference comparison. A different instance replaces element 0 in place
            // before the wrapper is marked as changed.
            if (waveformToReuse != newWaveform)
            {
                waveformsView.Value.SetValue(newWaveform, 0);
            }

            return MarkNativeDataWrapperAsChanged(waveformsView);
        }

        private static NativeDataWrapper WrapNewWaveform(object newWaveform)
        {
            // The array's element type is the waveform's runtime type, so an
            // AnalogWaveform<double> gives an AnalogWaveform<double>[] of length 1.
            Array waveformsArray = Array.CreateInstance(newWaveform.GetType(), 1);
            waveformsArray.SetValue(newWaveform, 0);

            return NativeDataWrapperArrayHelper.Create(waveformsArray);
        }

        /// <summary>
        /// The shallow copy hands callers a new wrapper instance, which marks the data as changed
        /// even when the array inside is the same.
        /// </summary>
        private static NativeDataWrapper MarkNativeDataWrapperAsChanged(IWriteLockedArrayView arrayView)
        {
            return arrayView.Parent.CreateShallowCopy();
        }

        internal static DataToBufferCopier CreateArrayWriter(
            NativeMarshal marshaler,
            NativeDataType nativeType)
        {
            return WrapArrayWriter(
                ArrayDataCopiers.CreateArrayWriter(marshaler, nativeType),
                view => view?.Value,
                NativeDataWrapperFeatureToggle.EnableArrays);
        }

        internal static DataToBufferCopier CreateWaveformWriter(
            NativeMarshal marshaler,
            NativeDataType nativeType)
        {
            // The waveform writer receives only the single waveform, while the array writer
            // receives the whole Array. A null view gives the writer null.
            return WrapArrayWriter(
                MeasurementDataCopiers.CreateMeasurementDataWriter(marshaler, nativeType),
                view => view == null ? null : NativeDataWrapperArrayHelper.UnwrapSingleItem(view),
                NativeDataWrapperFeatureToggle.EnableWaveforms);
        }

        private static unsafe DataToBufferCopier WrapArrayWriter(
            DataToBufferCopier write,
            Func<IReadLockedArrayView, object> getValue,
            bool isFeatureEnabled)
        {
            // When the feature is enabled, data must be an IReadLockedArrayView or null; any other
            // type throws InvalidCastException.
            return !isFeatureEnabled ? write : (void* buffer, object data) => write(buffer, getValue((IReadLockedArrayView)data));
        }
    }
}
