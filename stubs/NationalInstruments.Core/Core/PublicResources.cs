// Stand-in for the outside framework's shared strings (dialog button captions).
namespace NationalInstruments.Core
{
    /// <summary>Shared captions.</summary>
    public static class PublicResources
    {
        /// <summary>"OK".</summary>
        public static string DialogOK => "OK";

        /// <summary>"Cancel".</summary>
        public static string DialogCancel => "Cancel";

        /// <summary>"Yes".</summary>
        public static string DialogYes => "Yes";

        /// <summary>"No".</summary>
        public static string DialogNo => "No";
    }
}
