// Stand-in for the outside editor framework's explain-error information and the MEF contract of
// the parts that provide it.
using System.Collections.Generic;
using NationalInstruments.DataValues;

namespace NationalInstruments.Design
{
    /// <summary>An error explained for display: its source, its details, and the ranges of the details to show in bold.</summary>
    public class ErrorInformation
    {
        /// <summary>Creates the information.</summary>
        /// <param name="source">Where the error came from.</param>
        /// <param name="details">The explanation.</param>
        /// <param name="boldStart">Start of each bold range in <paramref name="details"/>.</param>
        /// <param name="boldLengths">Length of each bold range.</param>
        public ErrorInformation(string source, string details, int[] boldStart, int[] boldLengths)
        {
            Source = source;
            Details = details;
            BoldStart = boldStart ?? new int[0];
            BoldLengths = boldLengths ?? new int[0];
        }

        /// <summary>Where the error came from.</summary>
        public string Source { get; }

        /// <summary>The explanation.</summary>
        public string Details { get; }

        /// <summary>Start of each bold range in <see cref="Details"/>.</summary>
        public IReadOnlyList<int> BoldStart { get; }

        /// <summary>Length of each bold range.</summary>
        public IReadOnlyList<int> BoldLengths { get; }
    }

    /// <summary>A part (MEF export) that explains error clusters.</summary>
    public interface IExplainErrorInformationProvider
    {
        /// <summary>Explains an error cluster (status, code, source).</summary>
        ErrorInformation GetExplainErrorInformation(ICluster errorCluster);
    }
}
