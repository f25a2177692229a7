// Stand-in for the outside framework's error codes.
namespace NationalInstruments.Core
{
    /// <summary>Error codes.</summary>
    public static class NIError
    {
        /// <summary>No error.</summary>
        public const int Success = 0;
    }
}
