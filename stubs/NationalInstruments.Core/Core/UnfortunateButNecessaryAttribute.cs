// Stand-in for the outside framework's code annotation for members kept despite a design rule.
using System;

namespace NationalInstruments.Core
{
    /// <summary>Marks code that breaks a design rule on purpose.</summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class UnfortunateButNecessaryAttribute : Attribute
    {
    }
}
