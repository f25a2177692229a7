// Stand-in for the outside framework's argument and state checks.
using System;

namespace NationalInstruments
{
    /// <summary>Checks conditions and reports the ones that fail.</summary>
    public static class Verifier
    {
        /// <summary>Calls onFailure when the condition does not hold.</summary>
        public static void Verify(bool condition, Action onFailure)
        {
            if (!condition)
            {
                onFailure();
            }
        }

        /// <summary>Calls onFailure with the message when the condition does not hold.</summary>
        public static void Verify(bool condition, Action<string> onFailure, string message)
        {
            if (!condition)
            {
                onFailure(message);
            }
        }

        /// <summary>Calls onFailure with the value's name when the condition on it does not hold.</summary>
        public static void Verify<T>(T value, bool condition, Action<string> onFailure, string name)
        {
            if (!condition)
            {
                onFailure(name);
            }
        }

        /// <summary>Throws ArgumentNullException for a null argument.</summary>
        public static void VerifyArgumentIsNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        /// <summary>Throws for a null or empty string argument.</summary>
        public static void VerifyArgumentIsNotNullOrEmpty(string value, string name)
        {
            VerifyArgumentIsNotNull(value, name);
            if (value.Length == 0)
            {
                throw new ArgumentException("The string is empty.", name);
            }
        }

        /// <summary>Throws InvalidOperationException for a null value.</summary>
        public static void VerifyValueIsNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new InvalidOperationException(name + " is null.");
            }
        }

        /// <summary>Throws InvalidOperationException when the value is not a T.</summary>
        public static void VerifyValueIsOfType<T>(object value, string name)
        {
            if (!(value is T))
            {
                throw new InvalidOperationException(name + " is not a " + typeof(T).Name + ".");
            }
        }
    }
}
