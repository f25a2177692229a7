// Stand-in for the outside framework's precision time values (timestamps as 64.64 fixed-point seconds since 1904-01-01 UTC) and waveform timing.
using System;
using System.Globalization;
using System.Linq;

namespace NationalInstruments
{
    /// <summary>An instant with 2^-64 s resolution, kept as seconds and fraction since 1904-01-01 UTC.</summary>
    public struct PrecisionDateTime : IEquatable<PrecisionDateTime>
    {
        private const double FractionScale = 18446744073709551616.0; // 2^64

        /// <summary>Seconds from 0001-01-01 to the 1904-01-01 epoch.</summary>
        private static readonly long EpochSeconds = new DateTime(1904, 1, 1).Ticks / TimeSpan.TicksPerSecond;

        private static readonly long MinSeconds = -EpochSeconds;
        private static readonly long MaxSeconds = (DateTime.MaxValue.Ticks / TimeSpan.TicksPerSecond) - EpochSeconds;

        private readonly long _seconds;
        private readonly ulong _fraction;
        private readonly DateTimeKind _kind;

        private PrecisionDateTime(long seconds, ulong fraction, DateTimeKind kind)
        {
            _seconds = seconds;
            _fraction = fraction;
            _kind = kind;
        }

        /// <summary>The earliest instant: 0001-01-01 00:00:00 UTC.</summary>
        public static PrecisionDateTime MinValue => new PrecisionDateTime(MinSeconds, 0, DateTimeKind.Utc);

        /// <summary>The latest instant: the last fraction of 9999-12-31 23:59:59 UTC.</summary>
        public static PrecisionDateTime MaxValue => new PrecisionDateTime(MaxSeconds, ulong.MaxValue, DateTimeKind.Utc);

        /// <summary>
        /// Makes the instant from the engine's parts: whole seconds since 1904-01-01 UTC and the
        /// fraction of a second in units of 2^-64. Throws ArgumentOutOfRangeException outside
        /// <see cref="MinValue"/>..<see cref="MaxValue"/>.
        /// </summary>
        public static PrecisionDateTime FromLabViewTime(long seconds, ulong fraction, DateTimeKind kind)
        {
            if (seconds < MinSeconds || seconds > MaxSeconds)
            {
                throw new ArgumentOutOfRangeException(nameof(seconds), seconds, "The time is outside the range of PrecisionDateTime.");
            }
            return new PrecisionDateTime(seconds, fraction, kind);
        }

        /// <summary>Gives the engine's parts: whole seconds since 1904-01-01 UTC and the fraction in units of 2^-64 s.</summary>
        public void ToLabViewTime(out long seconds, out ulong fraction)
        {
            seconds = _seconds;
            fraction = _fraction;
        }

        /// <summary>The same instant, marked as UTC.</summary>
        public PrecisionDateTime ToUniversalTime() => new PrecisionDateTime(_seconds, _fraction, DateTimeKind.Utc);

        /// <inheritdoc />
        public bool Equals(PrecisionDateTime other) => _seconds == other._seconds && _fraction == other._fraction;

        /// <inheritdoc />
        public override bool Equals(object obj) => obj is PrecisionDateTime other && Equals(other);

        /// <inheritdoc />
        public override int GetHashCode() => _seconds.GetHashCode() ^ (_fraction.GetHashCode() * 397);

        /// <summary>Value equality (the same instant).</summary>
        public static bool operator ==(PrecisionDateTime a, PrecisionDateTime b) => a.Equals(b);

        /// <summary>Value inequality.</summary>
        public static bool operator !=(PrecisionDateTime a, PrecisionDateTime b) => !a.Equals(b);

        /// <inheritdoc />
        public override string ToString()
        {
            long fractionTicks = Math.Min(TimeSpan.TicksPerSecond - 1, (long)(_fraction / FractionScale * TimeSpan.TicksPerSecond));
            var utc = new DateTime(((_seconds + EpochSeconds) * TimeSpan.TicksPerSecond) + fractionTicks, DateTimeKind.Utc);
            return _kind == DateTimeKind.Local
                ? utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture)
                : utc.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture) + "Z";
        }
    }

    /// <summary>A signed time span, kept as the number of seconds it was made from.</summary>
    public struct PrecisionTimeSpan : IEquatable<PrecisionTimeSpan>
    {
        private readonly double _seconds;

        /// <summary>Makes the span from a finite number of seconds.</summary>
        public PrecisionTimeSpan(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds))
            {
                throw new ArgumentOutOfRangeException(nameof(seconds), seconds, "The span must be a finite number of seconds.");
            }
            _seconds = seconds;
        }

        /// <summary>The empty span.</summary>
        public static PrecisionTimeSpan Zero => default(PrecisionTimeSpan);

        /// <summary>The span in seconds.</summary>
        public double TotalSeconds => _seconds;

        /// <inheritdoc />
        public bool Equals(PrecisionTimeSpan other) => _seconds.Equals(other._seconds);

        /// <inheritdoc />
        public override bool Equals(object obj) => obj is PrecisionTimeSpan other && Equals(other);

        /// <inheritdoc />
        public override int GetHashCode() => _seconds.GetHashCode();

        /// <summary>Value equality.</summary>
        public static bool operator ==(PrecisionTimeSpan a, PrecisionTimeSpan b) => a.Equals(b);

        /// <summary>Value inequality.</summary>
        public static bool operator !=(PrecisionTimeSpan a, PrecisionTimeSpan b) => !a.Equals(b);

        /// <inheritdoc />
        public override string ToString() => _seconds.ToString("R", CultureInfo.InvariantCulture) + " s";
    }

    /// <summary>How the samples of a waveform are spaced in time.</summary>
    public enum WaveformSampleIntervalMode
    {
        /// <summary>No timing information.</summary>
        None,

        /// <summary>A constant interval between samples.</summary>
        Regular,

        /// <summary>One timestamp per sample.</summary>
        Irregular,
    }

    /// <summary>The timing of a waveform's samples. Instances are immutable and compare by value.</summary>
    public sealed class PrecisionWaveformTiming : IEquatable<PrecisionWaveformTiming>
    {
        private readonly PrecisionDateTime[] _timestamps;

        private PrecisionWaveformTiming(WaveformSampleIntervalMode mode, bool hasTimeStamp, PrecisionDateTime startTime, PrecisionTimeSpan interval, PrecisionDateTime[] timestamps)
        {
            SampleIntervalMode = mode;
            HasTimeStamp = hasTimeStamp;
            StartTime = startTime;
            SampleInterval = interval;
            _timestamps = timestamps ?? new PrecisionDateTime[0];
        }

        /// <summary>No timing: no start time and no interval.</summary>
        public static PrecisionWaveformTiming Empty { get; } =
            new PrecisionWaveformTiming(WaveformSampleIntervalMode.None, false, default(PrecisionDateTime), PrecisionTimeSpan.Zero, null);

        /// <summary>The timing of a new waveform: a regular 1 s interval and no start time.</summary>
        internal static PrecisionWaveformTiming Default { get; } =
            new PrecisionWaveformTiming(WaveformSampleIntervalMode.Regular, false, default(PrecisionDateTime), new PrecisionTimeSpan(1.0), null);

        /// <summary>The time of the first sample; meaningful when <see cref="HasTimeStamp"/>.</summary>
        public PrecisionDateTime StartTime { get; }

        /// <summary>The interval between samples; zero unless the mode is Regular.</summary>
        public PrecisionTimeSpan SampleInterval { get; }

        /// <summary>How the samples are spaced.</summary>
        public WaveformSampleIntervalMode SampleIntervalMode { get; }

        /// <summary>Whether the timing has a start time.</summary>
        public bool HasTimeStamp { get; }

        /// <summary>Regular timing: a start time and a constant interval.</summary>
        public static PrecisionWaveformTiming CreateWithRegularInterval(PrecisionTimeSpan interval, PrecisionDateTime start) =>
            new PrecisionWaveformTiming(WaveformSampleIntervalMode.Regular, true, start, interval, null);

        /// <summary>Irregular timing: one timestamp per sample (copied); the first is the start time.</summary>
        public static PrecisionWaveformTiming CreateWithIrregularInterval(PrecisionDateTime[] timestamps)
        {
            if (timestamps == null)
            {
                throw new ArgumentNullException(nameof(timestamps));
            }
            var copy = (PrecisionDateTime[])timestamps.Clone();
            return new PrecisionWaveformTiming(
                WaveformSampleIntervalMode.Irregular,
                copy.Length > 0,
                copy.Length > 0 ? copy[0] : default(PrecisionDateTime),
                PrecisionTimeSpan.Zero,
                copy);
        }

        /// <inheritdoc />
        public bool Equals(PrecisionWaveformTiming other) =>
            !ReferenceEquals(other, null)
            && SampleIntervalMode == other.SampleIntervalMode
            && HasTimeStamp == other.HasTimeStamp
            && StartTime == other.StartTime
            && SampleInterval == other.SampleInterval
            && _timestamps.SequenceEqual(other._timestamps);

        /// <inheritdoc />
        public override bool Equals(object obj) => Equals(obj as PrecisionWaveformTiming);

        /// <inheritdoc />
        public override int GetHashCode() =>
            ((int)SampleIntervalMode * 397) ^ StartTime.GetHashCode() ^ (SampleInterval.GetHashCode() * 31) ^ _timestamps.Length;

        /// <inheritdoc />
        public override string ToString()
        {
            string start = HasTimeStamp ? StartTime.ToString() : "no start time";
            switch (SampleIntervalMode)
            {
                case WaveformSampleIntervalMode.Regular:
                    return $"Regular, {start}, dt = {SampleInterval}";
                case WaveformSampleIntervalMode.Irregular:
                    return $"Irregular, {start}, {_timestamps.Length} timestamps";
                default:
                    return "None";
            }
        }
    }
}
