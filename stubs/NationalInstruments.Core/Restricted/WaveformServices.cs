// Stand-in for the outside framework's waveform service interfaces and waveform factory.
using System;

namespace NationalInstruments.Restricted
{
    /// <summary>What every waveform has: samples, their timing and extended properties, and services.</summary>
    public interface ITimedWaveform
    {
        /// <summary>The number of samples.</summary>
        int SampleCount { get; }

        /// <summary>The timing of the samples.</summary>
        PrecisionWaveformTiming PrecisionTiming { get; set; }

        /// <summary>Named attributes of the waveform.</summary>
        ExtendedPropertyDictionary ExtendedProperties { get; }

        /// <summary>The service of the given kind, or null when the waveform has none.</summary>
        T GetService<T>();
    }

    /// <summary>Direct access to the samples of an analog waveform.</summary>
    public interface IAnalogWaveformService2<T>
    {
        /// <summary>The samples: the backing array (it may be longer) with the sample count.</summary>
        ArraySegment<T> GetBuffer();

        /// <summary>Makes the array (kept, not copied) the waveform's samples.</summary>
        void LoadDataNoChangedEvent(T[] data);
    }

    /// <summary>Direct access to the samples of a complex waveform.</summary>
    public interface IComplexWaveformService2<T>
    {
        /// <summary>The samples: the backing array (it may be longer) with the sample count.</summary>
        ArraySegment<T> GetBuffer();

        /// <summary>Makes the array (kept, not copied) the waveform's samples.</summary>
        void LoadDataNoChangedEvent(T[] data);
    }

    /// <summary>Direct access to the states of a digital waveform.</summary>
    public interface IDigitalWaveformService
    {
        /// <summary>The states, indexed [sample, signal].</summary>
        DigitalState[,] GetData();

        /// <summary>Makes the states (kept, not copied), indexed [sample, signal], the waveform's data.</summary>
        void LoadData(DigitalState[,] data);

        /// <summary>Sets the timing.</summary>
        void SetTimingNoChangedEvent(PrecisionWaveformTiming timing);
    }

    /// <summary>Creates waveforms.</summary>
    public static class WaveformHelpers
    {
        /// <summary>A digital waveform of the given size, every state <see cref="DigitalState.ForceDown"/>.</summary>
        public static DigitalWaveform CreateDigitalWaveform(int samples, int signals) => new DigitalWaveform(samples, signals);

        /// <summary>An analog waveform of the given number of default samples.</summary>
        public static ITimedWaveform CreateAnalogWaveform<T>(int samples) => new AnalogWaveform<T>(samples);

        /// <summary>A complex waveform of the given number of default samples.</summary>
        public static ITimedWaveform CreateComplexWaveform<T>(int samples) => new ComplexWaveform<T>(samples);
    }
}
