// Stand-in for small helpers of the outside framework.
using System;
using System.Text;
using System.Threading;

namespace NationalInstruments.Core
{
    /// <summary>Marks strings that are deliberately not localized.</summary>
    public static class LocalizationHelpers
    {
        /// <summary>Returns the text unchanged.</summary>
        public static string NotLocalized(this string text) => text;
    }

    /// <summary>Exception policy helpers.</summary>
    public static class ExceptionHelper
    {
        /// <summary>False for exceptions that no code should swallow (the process is in trouble).</summary>
        public static bool ShouldExceptionBeCaught(Exception e) =>
            !(e is OutOfMemoryException || e is StackOverflowException || e is ThreadAbortException || e is AccessViolationException);
    }

    /// <summary>Error code raised by native code.</summary>
    [Serializable]
    public class NIErrorException : Exception
    {
        /// <summary>Creates the exception for a code and the method that returned it.</summary>
        public NIErrorException(int code, string source)
            : base($"Error {code} from {source}")
        {
            Code = code;
            Source = source;
        }

        /// <summary>The error code.</summary>
        public int Code { get; }
    }

    /// <summary>A string kept as UTF-8 bytes.</summary>
    public class Utf8StringBuilder
    {
        private readonly byte[] _bytes;

        /// <summary>Encodes the text as UTF-8.</summary>
        public Utf8StringBuilder(string text)
        {
            _bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        }

        /// <summary>Number of UTF-8 bytes.</summary>
        public int Length => _bytes.Length;

        /// <summary>The UTF-8 bytes.</summary>
        public byte[] GetUtf8Bytes() => _bytes;

        /// <inheritdoc />
        public override string ToString() => Encoding.UTF8.GetString(_bytes);
    }
}

namespace NationalInstruments.Core
{
    /// <summary>Combines hash codes.</summary>
    public static class HashCodeHelper
    {
        /// <summary>Combines two hash codes, order sensitive.</summary>
        public static int CombineHashCodes(int h1, int h2) => unchecked(((h1 << 5) + h1) ^ h2);

        /// <summary>Combines two hash codes, order sensitive; a null code counts as zero.</summary>
        public static int CombineHashCodes(int? h1, int? h2) => CombineHashCodes(h1 ?? 0, h2 ?? 0);

        /// <summary>Combines the seed with the hash codes of the values, ignoring their order.</summary>
        public static int CombineHashCodesOrderInvariant<T>(int seed, System.Collections.Generic.IEnumerable<T> values)
        {
            if (values == null)
            {
                return seed;
            }
            unchecked
            {
                int sum = 0, count = 0;
                foreach (var value in values)
                {
                    uint h = (uint)(value?.GetHashCode() ?? 0) * 0x9E3779B1u;
                    sum += (int)(h ^ (h >> 15));
                    count++;
                }
                return CombineHashCodes(CombineHashCodes(seed, sum), count);
            }
        }
    }
}
