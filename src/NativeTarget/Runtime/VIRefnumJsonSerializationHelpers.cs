using System;
using System.Globalization;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Helper methods for serializing and deserializing <see cref="NIType"/> properties into JSON.
    /// </summary>
    public static class VIRefnumJsonSerializationHelpers
    {
        /// <summary>
        /// Encode connector pane size string.
        /// </summary>
        /// <param name="height">Height of the connector pane.</param>
        /// <param name="width">Width of the connector pane.</param>
        /// <returns>Encoded connector pane size.</returns>
        public static string EncodeConnectorPaneSize(int height, int width)
        {
            // Width in tenths goes to bits 8 and up, and height in tenths goes to the low byte;
            // both divisions truncate. For height 40 and width 60 the result is (6 << 8) | 4 =
            // 1540. Height must stay below 2560 to keep clear of the width bits.
            int result = (width / 10) << 8;
            result |= height / 10;

            return result.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Encode connector pane position as a string.
        /// </summary>
        /// <param name="connectorPaneParameterName">Connector Pane parameter name.</param>
        /// <returns>Encoded connector pane position.</returns>
        public static string EncodeConnectorPanePositionValue(string connectorPaneParameterName)
        {
            short encodedSide = 0;
            SideIndex sideIndex;

            // Null, empty or unparsable names all encode as "-1", the same as an Unspecified side.
            if (String.IsNullOrEmpty(connectorPaneParameterName) || !SideIndex.TryParseSideIndex(connectorPaneParameterName, out sideIndex))
            {
                return LocalizationHelpers.NotLocalized("-1");
            }

            // The side occupies bits 7 and 8: Top is 0, Right 128, Left 256 and Bottom 384. Any
            // side not listed leaves 0.
            switch (sideIndex.Side)
            {
                case TerminalSide.Unspecified:
                    return LocalizationHelpers.NotLocalized("-1");
                case TerminalSide.Left:
                    encodedSide = 256;
                    break;
                case TerminalSide.Top:
                    encodedSide = 0;
                    break;
                case TerminalSide.Right:
                    encodedSide = 128;
                    break;
                case TerminalSide.Bottom:
                    encodedSide = 384;
                    break;
            }

            // The index must stay below 128 to keep clear of the side bits. Left with index 3
            // gives 256 | 3 = 259.
            var encodedValue = (short)sideIndex.Index | encodedSide;
            return encodedValue.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Calculates the Ptab Value.
        /// </summary>
        /// <param name="parameter">The parameter whose ptab we are calculating.</param>
        /// <returns>The ptab as an unsigned integer.</returns>
        public static uint GetPtabValue(NIType parameter)
        {
            uint ptab = 0;
            var passingRule = parameter.GetInputParameterPassingRule();

            // Output-only parameters set 0x100 and use the output passing rule instead of the
            // input one.
            if (parameter.IsOutputOnlyParameter())
            {
                ptab |= 0x100;
                passingRule = parameter.GetOutputParameterPassingRule();
            }

            // Each listed rule sets its own flag, and other rules add nothing. An output-only
            // ByReference parameter gives 0x100 | 0x800 = 0x900.
            switch (passingRule)
            {
                case NIParameterPassingRule.ByReference:
                    ptab |= 0x800;
                    break;
                case NIParameterPassingRule.ForceByReference:
                    ptab |= 0x1000;
                    break;
                case NIParameterPassingRule.Inline:
                    ptab |= 0x8000;
                    break;
                default:
                    break;
            }

            return ptab;
        }
    }
}
