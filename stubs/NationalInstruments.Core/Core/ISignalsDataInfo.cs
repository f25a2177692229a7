// Stand-in for the outside framework's contract for the values of probed wires.
using System.Collections.Generic;

namespace NationalInstruments.Core
{
    /// <summary>New values of probed wires.</summary>
    public interface ISignalsDataInfo
    {
        /// <summary>The wires that have a new value.</summary>
        IEnumerable<string> WireIdentifiers { get; }

        /// <summary>The new value of one of <see cref="WireIdentifiers"/>.</summary>
        object GetNewWireValue(string wireIdentifier);
    }
}
