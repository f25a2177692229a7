/*
 * Wraps a class data cookie from the interop library so that class data can pass through managed
 * code as an opaque value. The reader asks the library for a new cookie for the item in a native
 * buffer; the writer hands a wrapped cookie and the type descriptor back to fill a buffer. The
 * holder owns its cookie and releases it only in its finalizer.
 */
using System;
using System.Globalization;
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;
using NationalInstruments.NativeTarget.Runtime.Resources;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
    /// <summary>
    /// Container object that holds a class data magic cookie and provides a GetDisplayString
    /// method. The cookie is automatically deallocated/released during garbage collection.
    /// </summary>
    internal class ClassDataCopyCookieHolder : IDataValueDisplayProvider
    {
        private readonly NativeDataLibrary _interopHelper;
        private readonly ClassDataMagicCookie _cookie;
        
        private ClassDataCopyCookieHolder(ClassDataMagicCookie cookie, NativeDataLibrary interopHelper)
        {
            // Rejects the sentinel cookie, so every constructed holder carries a cookie that
            // passed the validity check.
            if (!cookie.IsValidCookie)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid cookie value for {0}.", "cookie"));
            }
            Verifier.VerifyArgumentIsNotNull(interopHelper, "interopHelper");

            _cookie = cookie;
            _interopHelper = interopHelper;
        }

        /// <summary>BufferToDataCopier for marshaling a cookie from class data</summary>
        /// <param name="interopHelper">interopHelper</param>
        public static unsafe BufferToDataCopier CreateReader(NativeDataLibrary interopHelper)
        {
            // The current data is ignored; each read allocates a new cookie and a new holder.
            return (buffer, data) => new ClassDataCopyCookieHolder(interopHelper.AllocateCookieForClassDataItem(new IntPtr(buffer)), interopHelper);
        }

        /// <summary>DataToBufferCopier for marshaling a cookie from class data</summary>
        /// <param name="interopHelper">interopHelper</param>
        /// <param name="tdr">tdr</param>
        public static unsafe DataToBufferCopier CreateWriter(NativeDataLibrary interopHelper, TdrPointer tdr)
        {
            // The tdr is checked once, when the writer is built, not on every write.
            if (tdr.IsNull())
            {
                throw new ArgumentException("Cannot marshal class data with null tdr.");
            }
            return (buffer, data) =>
            {
                // Data must be a ClassDataCopyCookieHolder; the cookie stays owned by that holder
                // and is not released here.
                var cookie = ((ClassDataCopyCookieHolder)data)._cookie;
                interopHelper.MarshalClassDataItem(cookie, tdr, new IntPtr(buffer));
            };
        }

        /// <summary>
        /// Get a display string
        /// </summary> 
        public string GetDisplayString(NIType niType, int maxLength, out bool condensed)
        {
            string className = null;
            // Once the library is disposed, the name is not requested and the localized error text
            // is shown instead.
            if (!_interopHelper.IsDisposed)
            {
                className = _interopHelper.GetClassNameFromCookie(_cookie);
            }

            if (string.IsNullOrEmpty(className))
            {
                className = LocalizedStrings.ErrorGettingClassName;
            }
            return DataDisplayHelper.CondenseStringIfNeededTrimFromBeginning(className, maxLength, out condensed);
        }

        ~ClassDataCopyCookieHolder()
        {
            // The null check matters because a finalizer also runs on an instance whose
            // constructor threw before the fields were set; a disposed library leaves the cookie
            // unreleased.
            if (_interopHelper != null && !_interopHelper.IsDisposed)
            {
                _interopHelper.ReleaseClassDataCookie(_cookie);
            }    
        }
    }
}
