// Stand-in for values of the outside execution framework that cross the native boundary.
using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.ExecutionFramework
{
    /// <summary>Native reference to an application instance.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ApplicationReference : IEquatable<ApplicationReference>
    {
        private readonly IntPtr _value;

        /// <summary>Wraps a native application reference.</summary>
        public ApplicationReference(IntPtr value)
        {
            _value = value;
        }

        /// <summary>The native value; zero for none.</summary>
        public IntPtr Value => _value;

        /// <inheritdoc />
        public bool Equals(ApplicationReference other) => _value == other._value;

        /// <inheritdoc />
        public override bool Equals(object obj) => obj is ApplicationReference other && Equals(other);

        /// <inheritdoc />
        public override int GetHashCode() => _value.GetHashCode();
    }

    /// <summary>Native reference to a front panel.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PanelReference : IEquatable<PanelReference>
    {
        private readonly IntPtr _value;

        /// <summary>Wraps a native panel reference.</summary>
        public PanelReference(IntPtr value)
        {
            _value = value;
        }

        /// <summary>The native value; zero for none.</summary>
        public IntPtr Value => _value;

        /// <inheritdoc />
        public bool Equals(PanelReference other) => _value == other._value;

        /// <inheritdoc />
        public override bool Equals(object obj) => obj is PanelReference other && Equals(other);

        /// <inheritdoc />
        public override int GetHashCode() => _value.GetHashCode();
    }

    /// <summary>How an error reached the user.</summary>
    public enum UserErrorType
    {
        /// <summary>The error was handled by the diagram.</summary>
        Handled = 0,

        /// <summary>Nobody handled the error.</summary>
        Unhandled = 1,

        /// <summary>The error is reported without asking the user.</summary>
        NonInteractive = 2
    }

    /// <summary>Helpers for runtime names, written "component::qualified name".</summary>
    public static class RuntimeNameHelper
    {
        private const string ComponentSeparator = "::";

        /// <summary>The component part of a runtime name; empty when it names none, null for null.</summary>
        public static string GetComponentNameFromRuntimeString(string runtimeName)
        {
            if (runtimeName == null)
            {
                return null;
            }
            int separator = runtimeName.IndexOf(ComponentSeparator, StringComparison.Ordinal);
            return separator < 0 ? string.Empty : runtimeName.Substring(0, separator);
        }
    }
}
