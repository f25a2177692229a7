// Stand-in for the outside framework's waveforms: samples (or digital states) with their timing and extended properties.
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.DataValues;
using NationalInstruments.Restricted;

namespace NationalInstruments
{
    /// <summary>The state of one digital signal in one sample; the numbers are the engine's.</summary>
    public enum DigitalState : byte
    {
        /// <summary>Drive low (0).</summary>
        ForceDown = 0,

        /// <summary>Drive high (1).</summary>
        ForceUp = 1,

        /// <summary>Do not drive (Z).</summary>
        ForceOff = 2,

        /// <summary>Expect low (L).</summary>
        CompareLow = 3,

        /// <summary>Expect high (H).</summary>
        CompareHigh = 4,

        /// <summary>Expect unknown (X).</summary>
        CompareUnknown = 5,

        /// <summary>Expect off (T).</summary>
        CompareOff = 6,

        /// <summary>Do nothing (V).</summary>
        NoAction = 7,
    }

    /// <summary>Named attributes of a waveform.</summary>
    public class ExtendedPropertyDictionary
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        internal ExtendedPropertyDictionary()
        {
        }

        /// <summary>The names of the properties.</summary>
        public ICollection<string> Keys => _properties.Keys;

        /// <summary>The value of a property; reading a missing one throws KeyNotFoundException.</summary>
        public object this[string key]
        {
            get => _properties[key];
            set => _properties[key] = value;
        }

        /// <summary>Whether the property exists.</summary>
        public bool Contains(string key) => _properties.ContainsKey(key);

        /// <summary>Removes the property if it exists.</summary>
        public void Remove(string key) => _properties.Remove(key);

        /// <summary>Puts deep copies of these properties into the target.</summary>
        internal void CopyTo(ExtendedPropertyDictionary target)
        {
            foreach (var property in _properties)
            {
                target[property.Key] = DataCopyHelper.DeepCopy(property.Value);
            }
        }

        /// <summary>Same names with equivalent values.</summary>
        internal bool ContentEquals(ExtendedPropertyDictionary other) =>
            _properties.Count == other._properties.Count
            && _properties.All(p => other._properties.TryGetValue(p.Key, out object value) && DataValueEquality.AreEquivalent(p.Value, value));
    }

    /// <summary>The samples of an analog or complex waveform: a backing array and how many of its elements are samples.</summary>
    internal sealed class WaveformSamples<T>
    {
        private T[] _buffer;
        private int _count;

        internal WaveformSamples(int count)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            _buffer = new T[count];
            _count = count;
        }

        internal int Count => _count;

        internal ArraySegment<T> GetBuffer() => new ArraySegment<T>(_buffer, 0, _count);

        internal void Load(T[] data)
        {
            _buffer = data ?? throw new ArgumentNullException(nameof(data));
            _count = data.Length;
        }

        internal void CopyTo(WaveformSamples<T> target) => target.Load(GetBuffer().ToArray());

        internal bool ContentEquals(WaveformSamples<T> other) => GetBuffer().SequenceEqual(other.GetBuffer());
    }

    /// <summary>Samples of T with timing and extended properties: what analog and complex waveforms share.</summary>
    public abstract class SampledWaveform<T> : ITimedWaveform, IDeepCopyData
    {
        private readonly WaveformSamples<T> _samples;
        private PrecisionWaveformTiming _timing = PrecisionWaveformTiming.Default;

        internal SampledWaveform(int sampleCount)
        {
            _samples = new WaveformSamples<T>(sampleCount);
        }

        /// <summary>The number of samples.</summary>
        public int SampleCount => _samples.Count;

        /// <summary>The timing of the samples (a regular 1 s interval without start time when new).</summary>
        public PrecisionWaveformTiming PrecisionTiming
        {
            get => _timing;
            set => _timing = value ?? throw new ArgumentNullException(nameof(value));
        }

        /// <summary>Named attributes.</summary>
        public ExtendedPropertyDictionary ExtendedProperties { get; } = new ExtendedPropertyDictionary();

        /// <summary>The waveform as the service of the given kind, else null.</summary>
        public TService GetService<TService>() => this is TService service ? service : default(TService);

        internal ArraySegment<T> GetBuffer() => _samples.GetBuffer();

        internal void LoadData(T[] data) => _samples.Load(data);

        /// <summary>A new, empty waveform of the same kind.</summary>
        private protected abstract SampledWaveform<T> CreateEmpty();

        object IDeepCopyData.DeepCopy()
        {
            var copy = CreateEmpty();
            copy._timing = _timing;
            _samples.CopyTo(copy._samples);
            ExtendedProperties.CopyTo(copy.ExtendedProperties);
            return copy;
        }

        /// <inheritdoc />
        public override bool Equals(object obj) =>
            obj is SampledWaveform<T> other && other.GetType() == GetType()
            && _samples.ContentEquals(other._samples) && _timing.Equals(other._timing) && ExtendedProperties.ContentEquals(other.ExtendedProperties);

        /// <inheritdoc />
        public override int GetHashCode() => (SampleCount * 397) ^ _timing.GetHashCode();

        /// <inheritdoc />
        public override string ToString() => $"{GetType().Name.Split('`')[0]}<{typeof(T).Name}>: {SampleCount} samples, {_timing}";
    }

    /// <summary>An analog waveform: samples of T with timing and extended properties.</summary>
    public class AnalogWaveform<T> : SampledWaveform<T>, IAnalogWaveformService2<T>, IEquatable<AnalogWaveform<T>>
    {
        internal AnalogWaveform(int sampleCount)
            : base(sampleCount)
        {
        }

        ArraySegment<T> IAnalogWaveformService2<T>.GetBuffer() => GetBuffer();

        void IAnalogWaveformService2<T>.LoadDataNoChangedEvent(T[] data) => LoadData(data);

        private protected override SampledWaveform<T> CreateEmpty() => new AnalogWaveform<T>(0);

        /// <inheritdoc />
        public bool Equals(AnalogWaveform<T> other) => Equals((object)other);
    }

    /// <summary>A complex waveform: complex samples of T with timing and extended properties.</summary>
    public class ComplexWaveform<T> : SampledWaveform<T>, IComplexWaveformService2<T>, IEquatable<ComplexWaveform<T>>
    {
        internal ComplexWaveform(int sampleCount)
            : base(sampleCount)
        {
        }

        ArraySegment<T> IComplexWaveformService2<T>.GetBuffer() => GetBuffer();

        void IComplexWaveformService2<T>.LoadDataNoChangedEvent(T[] data) => LoadData(data);

        private protected override SampledWaveform<T> CreateEmpty() => new ComplexWaveform<T>(0);

        /// <inheritdoc />
        public bool Equals(ComplexWaveform<T> other) => Equals((object)other);
    }

    /// <summary>A digital waveform: states indexed [sample, signal] with timing and extended properties.</summary>
    public class DigitalWaveform : ITimedWaveform, IDigitalWaveformService, IDeepCopyData, IEquatable<DigitalWaveform>
    {
        private DigitalState[,] _data;
        private PrecisionWaveformTiming _timing = PrecisionWaveformTiming.Default;

        internal DigitalWaveform(int samples, int signals)
        {
            if (samples < 0 || signals < 0)
            {
                throw new ArgumentOutOfRangeException(samples < 0 ? nameof(samples) : nameof(signals));
            }
            _data = new DigitalState[samples, signals];
        }

        /// <summary>The number of samples.</summary>
        public int SampleCount => _data.GetLength(0);

        /// <summary>The timing of the samples (a regular 1 s interval without start time when new).</summary>
        public PrecisionWaveformTiming PrecisionTiming
        {
            get => _timing;
            set => _timing = value ?? throw new ArgumentNullException(nameof(value));
        }

        /// <summary>Named attributes.</summary>
        public ExtendedPropertyDictionary ExtendedProperties { get; } = new ExtendedPropertyDictionary();

        /// <summary>The waveform as the service of the given kind (<see cref="IDigitalWaveformService"/>), else null.</summary>
        public TService GetService<TService>() => this is TService service ? service : default(TService);

        DigitalState[,] IDigitalWaveformService.GetData() => _data;

        void IDigitalWaveformService.LoadData(DigitalState[,] data) => _data = data ?? throw new ArgumentNullException(nameof(data));

        void IDigitalWaveformService.SetTimingNoChangedEvent(PrecisionWaveformTiming timing) => PrecisionTiming = timing;

        object IDeepCopyData.DeepCopy()
        {
            var copy = new DigitalWaveform(0, 0) { _data = (DigitalState[,])_data.Clone(), _timing = _timing };
            ExtendedProperties.CopyTo(copy.ExtendedProperties);
            return copy;
        }

        /// <inheritdoc />
        public bool Equals(DigitalWaveform other) =>
            !ReferenceEquals(other, null)
            && _data.GetLength(0) == other._data.GetLength(0)
            && _data.GetLength(1) == other._data.GetLength(1)
            && _data.Cast<DigitalState>().SequenceEqual(other._data.Cast<DigitalState>())
            && _timing.Equals(other._timing)
            && ExtendedProperties.ContentEquals(other.ExtendedProperties);

        /// <inheritdoc />
        public override bool Equals(object obj) => Equals(obj as DigitalWaveform);

        /// <inheritdoc />
        public override int GetHashCode() => (SampleCount * 397) ^ _data.GetLength(1) ^ _timing.GetHashCode();

        /// <inheritdoc />
        public override string ToString() => $"DigitalWaveform: {SampleCount} samples x {_data.GetLength(1)} signals, {_timing}";
    }
}
