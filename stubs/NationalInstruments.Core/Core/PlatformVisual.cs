// Stand-in for the outside framework's platform visual: the root element of a front panel.
using System.Windows.Controls;

namespace NationalInstruments.Core
{
    /// <summary>The root visual of a panel; it holds the panel's content as its child.</summary>
    public class PlatformVisual : Decorator
    {
    }
}
