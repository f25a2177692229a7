// Stand-in for the outside framework's connector-pane terminal positions (side and index).
using System;
using System.Globalization;

namespace NationalInstruments.DataTypes
{
    /// <summary>The side of the connector pane a terminal is on.</summary>
    public enum TerminalSide
    {
        /// <summary>No side.</summary>
        Unspecified,

        /// <summary>Left side.</summary>
        Left,

        /// <summary>Top side.</summary>
        Top,

        /// <summary>Right side.</summary>
        Right,

        /// <summary>Bottom side.</summary>
        Bottom,
    }

    /// <summary>A terminal's position on the connector pane: its side and its index on that side.</summary>
    public struct SideIndex
    {
        private SideIndex(TerminalSide side, int index)
        {
            Side = side;
            Index = index;
        }

        /// <summary>The side.</summary>
        public TerminalSide Side { get; }

        /// <summary>The index on the side, from zero.</summary>
        public int Index { get; }

        /// <summary>
        /// Parses a connector-pane parameter name made of a side name and an index, e.g. "Left3" or
        /// "Bottom0" (side names are case-insensitive; "Unspecified" may omit the index).
        /// </summary>
        public static bool TryParseSideIndex(string name, out SideIndex sideIndex)
        {
            sideIndex = default(SideIndex);
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            var digitsStart = name.Length;
            while (digitsStart > 0 && char.IsDigit(name[digitsStart - 1]))
            {
                --digitsStart;
            }
            var sideName = name.Substring(0, digitsStart);
            var digits = name.Substring(digitsStart);
            TerminalSide side;
            if (sideName.Length == 0 || char.IsDigit(sideName[0]) || !Enum.TryParse(sideName, true, out side) || !Enum.IsDefined(typeof(TerminalSide), side))
            {
                return false;
            }
            int index = 0;
            if (digits.Length == 0 ? side != TerminalSide.Unspecified : !int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out index))
            {
                return false;
            }
            sideIndex = new SideIndex(side, index);
            return true;
        }
    }
}
