/*
 * Holds two runtime helpers. DebugIndex is a comparable integer wrapper for debugging operations
 * that also accepts -1 as an every-node value. ExplainErrorInformation is a composition export
 * that turns an error cluster into formatted text. GetExplainErrorInformation reads the cluster's
 * status, code and source from a rewritten copy, where ParseProtocolHeader strips a leading
 * numeric header from the source and chooses how the rest is read. JSON call chains and locations
 * become a location followed by an <err> section, while a JSON list of errors is expanded entry by
 * entry through ReadLocation and ReadDescription. An ArgumentException from the JSON serializer
 * yields empty text instead of propagating.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Diagnostics;
using System.Web.Script.Serialization;
using NationalInstruments.Core;
using NationalInstruments.DataValues;
using NationalInstruments.Design;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Equality, both operators and the hash use only the stored integer, so two indexes with the
    /// same value are interchangeable as dictionary keys; default(DebugIndex) holds 0.
    /// </summary>
    [DebuggerDisplay("Index = {_indexValue}")]
    public struct DebugIndex : IEquatable<DebugIndex>
    {
        #region Fields

        /// <summary>
        /// It is the only negative value the constructor lets through, so Value &lt; 0 identifies
        /// it.
        /// </summary>
        public static readonly DebugIndex AllNodes = new DebugIndex(-1);    //magic value for LabVIEW

        readonly int _indexValue;
        #endregion

        #region Construction

        /// <summary>
        /// The index is a non negative integer index into the current execution system.
        /// Any value passed in that is less than -1 will throw an exception. The special
        /// value of -1 is reserved for all nodes which is commonly used to set or clear debugging 
        /// for every node in the system.
        /// </summary>
        /// <param name="indexValue">The integer index value</param>
        public DebugIndex(int indexValue)
        {
            // Anything below -1 throws ArgumentOutOfRangeException naming indexValue; for example
            // -1 and 0 pass, while -2 throws.
            Verifier.Verify(indexValue, indexValue >= -1, paramName => { throw new ArgumentOutOfRangeException(paramName); }, 
                            nameof(indexValue));

            _indexValue = indexValue;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Current index value to use for operations on the current execution system
        /// </summary>
        public int Value => _indexValue;
        #endregion

        #region Overrides

        /// <summary>
        /// Returns the raw value, so distinct indexes hash distinctly and AllNodes hashes to -1.
        /// </summary>
        public override int GetHashCode()
        {
            return _indexValue;
        }

        public override bool Equals(object obj)
        {
            // Null and boxed values of any other type compare unequal instead of failing on the
            // cast.
            if (!(obj is DebugIndex))
                return false;
            return Equals((DebugIndex) obj);
        }

        public bool Equals(DebugIndex other)
        {
            return _indexValue == other._indexValue;
        }

        public static bool operator ==(DebugIndex index1, DebugIndex index2)
        {
            return index1.Equals(index2);
        }

        public static bool operator !=(DebugIndex index1, DebugIndex index2)
        {
            return !index1.Equals(index2);
        }

        public override string ToString()
        {
            // The invariant culture keeps the text the same on every machine, so -1 always prints
            // as "-1".
            return _indexValue.ToString(CultureInfo.InvariantCulture);
        }
        #endregion
    }

    /// <summary>
    /// Exported under the provider interface so a composition container can supply it.
    /// </summary>
    [Export(typeof(IExplainErrorInformationProvider))]
    public class ExplainErrorInformation : IExplainErrorInformationProvider
    {
        /// <summary>
        /// This is the result of CheckSpecialTags; &lt;err&gt; takes precedence over &lt;append&gt;
        /// wherever each appears in the string.
        /// </summary>
        private enum ErrorTagType
        {
            NoTag,  // no special tags
            Err,    // <err>
            Append  // <append>
        }

        /// <summary>
        /// Selected by ParseProtocolHeader from a leading &lt;n&gt; header; an unrecognized number
        /// gives Unknown, and no header at all gives Legacy.
        /// </summary>
        private enum ErrorProtocol
        {
            Unknown,        // Unknown protocol header
            Legacy,         // No protocol header
                            // Headers <1>
            JsonCallChain,  // Flattened JSON object (name-value pairs): { chain: [ str, str, ...str], desc: str }
                            // Headers <2>
            JsonLocation,   // Flattened JSON object (name-value pairs): { loc: str, desc: str }
                            // Headers <3>
            JsonMultiple,   // Flattened JSON array of objects (name-value pairs): [ { status: bool, code: int, source: str }, ... ]
                            // Headers <4>
        }

        private const string ErrorTag = "<err>";      //comparisons should be case insensitive
        private const string AppendTag = "<append>";  //comparisons should be case insensitive

        /// <summary>
        /// The cluster must hold a bool, an int and a string in slots 0 to 2 or the casts throw.
        /// For JSON sources the formatter receives the rewritten source, and for multiple errors it
        /// also receives the replaced code.
        /// </summary>
        public ErrorInformation GetExplainErrorInformation(ICluster errorCluster)
        {
            var translatedError = TranslateNGErrorToCGError(errorCluster);

            bool status = (bool)translatedError[0];
            int code = (int)translatedError[1];
            string source = (string)translatedError[2];

            return ErrorDatabase.GetFormattedErrorDescription(status, code, source);
        }

        private ICluster TranslateNGErrorToCGError(ICluster errorCluster)
        {
            bool status = (bool)errorCluster[0];
            int code = (int)errorCluster[1];
            string source = (string)errorCluster[2];
       
            // Works on a deep copy so the caller's cluster keeps its original source and code.
            var translatedError = errorCluster.DeepCopy() as ICluster;
            // The header is stripped from source through ref, so every branch, including default,
            // writes back text without its <n> prefix. Legacy has no case of its own and lands in
            // default: "<1>text" becomes "text", and an unheaded string is written back unchanged.
            switch (ParseProtocolHeader(ref source))
            {
                case ErrorProtocol.JsonCallChain:
                    translatedError[2] = JsonCallChainToDescription(source);
                    //Code is never used for JSON so we do not need to change it.
                    break;
                case ErrorProtocol.JsonLocation:
                    translatedError[2] = JsonLocationToDescription(source);
                    //Code is never used for JSON so we do not need to change it.
                    break;
                // Only this protocol also replaces the code, so the formatter sees the combined
                // description under that code.
                case ErrorProtocol.JsonMultiple:
                    translatedError[1] = 678100; //code for multiple errors
                    translatedError[2] = JsonMultipleDescriptionsToSingleDescription(source);
                    break;
                case ErrorProtocol.Unknown:
                default:
                    translatedError[2] = source;
                    break;
            }
            return translatedError;
        }

        /// <summary>
        /// Returns the location text, then an &lt;err&gt; tag and a line break before the
        /// description, trimmed of trailing whitespace; with no description only the location is
        /// returned. For example, chain ["A","B"] and desc "bad" give "B", newline, "
        /// --&gt;A&lt;err&gt;", newline, "bad".
        /// </summary>
        private string JsonCallChainToDescription(string source)
        {
            string description;
            string location = UnflattenErrorCallChain(source, out description);
            if (!string.IsNullOrEmpty(description))
            {
                description = ErrorTag + Environment.NewLine + description;
                description = description.TrimEnd(Array.Empty<char>());
            }
            return location + description;
        }

        /// <summary>
        /// Same shape as the call-chain case but uses the single loc value as the location; a
        /// missing loc is null and concatenates as empty.
        /// </summary>
        private string JsonLocationToDescription(string source)
        {
            string description;
            string location = UnflattenErrorLocation(source, out description);
            if (!string.IsNullOrEmpty(description))
            {
                description = ErrorTag + Environment.NewLine + description;
                description = description.TrimEnd(Array.Empty<char>());
            }
            return location + description;
        }

        /// <summary>
        /// Always emits the multiple-locations caption and an &lt;err&gt; section, even when the
        /// list could not be parsed and the expanded text is empty.
        /// </summary>
        private string JsonMultipleDescriptionsToSingleDescription(string source)
        {
            string description = ReadMultipleDescriptions(source);
            description = Resources.LocalizedStrings.MultipleLocations + ErrorTag + Environment.NewLine + description;
            description = description.TrimEnd(Array.Empty<char>());
            return description;
        }

        /// <summary>
        /// Gives the location part of one entry's source inside a JSON list. Each protocol is
        /// peeled with its own reader, and Legacy text is cut at the first tag, so
        /// "Main&lt;err&gt;oops" gives "Main".
        /// </summary>
        private string ReadLocation(string source)
        {
            var protocol = ParseProtocolHeader(ref source);
            switch (protocol)
            {
                case ErrorProtocol.JsonCallChain:
                    string discard;
                    return UnflattenErrorCallChain(source, out discard);
                case ErrorProtocol.JsonLocation:
                    return UnflattenErrorLocation(source, out discard);
                case ErrorProtocol.JsonMultiple:
                    return Resources.LocalizedStrings.MultipleLocations;
                case ErrorProtocol.Legacy:
                    string after, before;
                    CheckSpecialTags(source, out after, out before);
                    return before;
                case ErrorProtocol.Unknown:
                default:
                    return source;
            }
        }

        //if status == true || code != 0 then description string is read from source. If source has LabVIEW
        //description flags (< err> or <append> then those flags are handled appropriately).
        //If description is not supplied by source then code is used to query the ErrorDatabase for an
        //appropriate code. If the code is unkown a general error message is used.
        private string ReadDescription(bool status, int code, string source)
        {
            string description = string.Empty;
            // An entry with status false and code 0 gets an empty description part.
            if (status || code != 0)
            {
                var protocol = ParseProtocolHeader(ref source);
                switch (protocol)
                {
                    case ErrorProtocol.Legacy:
                        description = ReadLegacyDescription(source, code);
                        break;
                    case ErrorProtocol.JsonMultiple:
                        description = ReadMultipleDescriptions(source);
                        break;
                    case ErrorProtocol.JsonLocation:
                        UnflattenErrorLocation(source, out description);
                        
                        //If no description was supplied, use the code to produce the appropriate description instead.
                        if (string.IsNullOrEmpty(description))
                        {
                            description = ErrorDatabase.GetDescriptionOrDefault(code);
                        }
                        break;
                    case ErrorProtocol.JsonCallChain:
                        UnflattenErrorCallChain(source, out description);

                        //If no description was supplied, use the code to produce the appropriate description instead.
                        if (string.IsNullOrEmpty(description))
                        {
                            description = ErrorDatabase.GetDescriptionOrDefault(code);
                        }
                        break;
                    case ErrorProtocol.Unknown:
                    default:
                        description = ErrorDatabase.GetDescriptionOrDefault(code);
                        break;
                }
                // Tag removal also runs on database text, but only for plain <b>, <i> and their
                // closing forms in either case; tags with attributes stay.
                description = RemoveBoldAndItalicsTags(description);
            }
            return description;
        }

        //converts Legacy format: string desc <err>explanation <append>explanation <err><b> bold new error </b><nl>...
        //into user friendly description by removing LabVIEW markup tags.
        private string ReadLegacyDescription(string source, int code)
        {
            string afterTag;
            string beforeTag;
            switch (CheckSpecialTags(source, out afterTag, out beforeTag))
            {
                case ErrorTagType.Err:
                    // With <err>, the text after the tag replaces the database description
                    // entirely; an empty remainder gives an empty description.
                    return afterTag;
                case ErrorTagType.Append:
                    // With <append>, the database text for the code comes first, then a blank
                    // line, then the text after the tag.
                    return ErrorDatabase.GetDescriptionOrDefault(code) +  Environment.NewLine +  Environment.NewLine + afterTag;
                case ErrorTagType.NoTag:
                default:
                    return ErrorDatabase.GetDescriptionOrDefault(code);
            }            
        }

        private string ReadMultipleDescriptions(string source)
        {
            List<Dictionary<string, object>> clusters;

            // Malformed JSON surfaces as ArgumentException from the serializer and yields empty
            // text instead of failing the whole explanation.
            try
            { 
                var serializer = new JavaScriptSerializer();
                clusters = serializer.Deserialize<List<Dictionary<string, object>>>(source);               
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }

            string description = string.Empty;

            if (clusters != null)
            {
                // i counts every array position, including skipped null entries, so the numbers in
                // the output match the positions in the JSON array.
                int i = 0;
                foreach (Dictionary<string, object> cluster in clusters)
                {
                    if (cluster != null)
                    {
                        object statusObject;
                        cluster.TryGetValue("status", out statusObject);
                        object codeObject;
                        cluster.TryGetValue("code", out codeObject);
                        object sourceObject;
                        cluster.TryGetValue("source", out sourceObject);

                        // Missing or wrongly typed fields fall back to a warning, code 0 and an
                        // empty source; for example {"code":"5"} has a string code and is treated
                        // as 0.
                        bool status = statusObject is bool ? (bool)statusObject : false;
                        int code = codeObject is int ? (int)codeObject : 0;
                        string entrySource = sourceObject as string ?? string.Empty;

                        string location = ReadLocation(entrySource);
                        // An empty location, such as from a Legacy source that starts with <err>,
                        // is shown with the unknown-location caption.
                        if (string.IsNullOrEmpty(location))
                        {
                            location = Resources.LocalizedStrings.UnknownLocation;
                        }

                        string severity = status ? Resources.LocalizedStrings.Error : Resources.LocalizedStrings.Warning;

                        string partialDescription = ReadDescription(status, code, entrySource);
                        // Entries are concatenated with no separator added here, so any separation
                        // between them must come from the ExplainErrorMultipleErrors format.
                        description += string.Format(CultureInfo.CurrentCulture, ErrorReportedFormattingStrings.ExplainErrorMultipleErrors, i, severity, code, location, partialDescription);
                    }
                    ++i;
                }
            }
            return description;
        }

        private string RemoveBoldAndItalicsTags(string description)
        {
            description = description.Replace("<b>", string.Empty);
            description = description.Replace("<B>", string.Empty);
            description = description.Replace("<i>", string.Empty);
            description = description.Replace("<I>", string.Empty);
            description = description.Replace("</b>", string.Empty);
            description = description.Replace("</B>", string.Empty);
            description = description.Replace("</i>", string.Empty);
            description = description.Replace("</I>", string.Empty);
            return description;
        }

        private ErrorTagType CheckSpecialTags(string source, out string afterTag, out string beforeTag)
        {
            afterTag = string.Empty;
            beforeTag = string.Empty;
            // <err> is searched across the whole string first, so it wins over an earlier
            // <append>: "x<append>y<err>z" gives Err with before "x<append>y" and after "z".
            int tagIndex = source.IndexOf(ErrorTag, StringComparison.InvariantCultureIgnoreCase);
            if (tagIndex >= 0)
            {
                afterTag = source.Substring(tagIndex + ErrorTag.Length);
                beforeTag = source.Substring(0, tagIndex);
                return ErrorTagType.Err;
            }
            tagIndex = source.IndexOf(AppendTag, StringComparison.InvariantCultureIgnoreCase);
            if (tagIndex >= 0)
            {
                afterTag = source.Substring(tagIndex + AppendTag.Length);
                beforeTag = source.Substring(0, tagIndex);
                return ErrorTagType.Append;
            }

            // With no tag, the whole source counts as the part before, and the part after stays
            // empty.
            beforeTag = source;
            return ErrorTagType.NoTag;
        }

        private ErrorProtocol ParseProtocolHeader(ref string source)
        {
            // The header must sit at the very start and contain only digits, so "<3>{...}" matches
            // while " <3>" or "<a>" do not.
            var regex = new System.Text.RegularExpressions.Regex(@"^<[0-9]+>");
            if (!regex.IsMatch(source))
            {
                return ErrorProtocol.Legacy;
            }

            var match = regex.Match(source);

            string header = match.Value;

            // The header is removed from the caller's string even when its number turns out to be
            // unrecognized.
            source = source.Substring(match.Index + match.Value.Length);

            var number = header.Substring(1, header.Length - 2);

            // The number is compared as text, so "<01>" is Unknown rather than Legacy.
            switch (number)
            {
                case "1":
                    return ErrorProtocol.Legacy;
                case "2":
                    return ErrorProtocol.JsonCallChain;
                case "3":
                    return ErrorProtocol.JsonLocation;
                case "4":
                    return ErrorProtocol.JsonMultiple;
                default:
                    break;
            }
            return ErrorProtocol.Unknown;
        }

        private string UnflattenErrorCallChain(string source, out string description)
        {
            ArrayList callChain;

            try
            {
                var serializer = new JavaScriptSerializer();
                var cluster = serializer.Deserialize<Dictionary<string, object>>(source);
                if (cluster != null)
                {
                    object callChainObject;
                    cluster.TryGetValue("chain", out callChainObject);
                    object descriptionObject;
                    cluster.TryGetValue("desc", out descriptionObject);

                    // A chain value that is not an ArrayList, such as a plain string, leaves
                    // callChain null and produces the unknown-location caption.
                    callChain = callChainObject as ArrayList;
                    description = descriptionObject as string ?? string.Empty;
                }
                else
                {
                    description = string.Empty;
                    callChain = null;
                }
            }
            catch (ArgumentException)
            {
                description = string.Empty;
                callChain = null;
            }

            return CallChainToString(callChain);
        }

        private string UnflattenErrorLocation(string source, out string description)
        {
            try
            {
                var serializer = new JavaScriptSerializer();
                // Values are read as strings; a missing desc or loc key leaves null from
                // TryGetValue rather than an empty string.
                var cluster = serializer.Deserialize<Dictionary<string, string>>(source);
                if (cluster != null)
                {
                    cluster.TryGetValue("desc", out description);

                    string location;
                    cluster.TryGetValue("loc", out location);
                    return location;
                }
                description = string.Empty;
                return string.Empty;
            }
            catch (ArgumentException)
            {
                description = string.Empty;
                return string.Empty;
            }
        }

        private string CallChainToString(ArrayList callChain)
        {
            // A null or empty chain gives the unknown-location caption.
            if (callChain == null || callChain.Count == 0)
            {
                return Resources.LocalizedStrings.UnknownLocation;
            }
            else if (callChain.Count == 1)
            {
                return callChain[0].ToString();
            }
            else
            {
                string returnString = callChain[0].ToString();
                // Each later element is put in front of the text so far, so the last chain entry
                // ends up on top: ["A","B","C"] yields "C", "   -->B" and "   -->A" on three
                // lines.
                for (int i = 1; i < callChain.Count; i++)
                {
                    returnString = callChain[i].ToString() + Environment.NewLine + "   -->" + returnString;
                }
                return returnString;
            }
        }     
    }   
}
