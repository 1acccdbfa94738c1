using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;
using PME.Contracts.ErrorHandler;

namespace PME.Core.ErrorHandler
{
    /// <summary>
    /// This class can analyze and translate error codes into error code information
    /// </summary>
    public class ErrorHandler
    {
        #region Properties

        /// <summary>
        /// This is the pattern expression for the windows returned info.
        /// </summary>
        private static readonly string PATTERN;

        /// <summary>
        /// All exception mapping parsen into an performance dictionary for quick access.
        /// Key is the numeric HRESULT and Value is the associated ErrorInfo object.
        /// </summary>
        private static Dictionary<int, ErrorInfo> _errorInfoDictionary;
        #endregion

        #region ctor

        #region static
        /// <summary>
        /// .ctor of the static class loads the xml.
        /// </summary>
        static ErrorHandler()
        {
            // Captures the word after "HRESULT:" or "HRESULT=". For example, "HRESULT: 0x80070005"
            // captures "0x80070005", which Convert with base 16 accepts.
            PATTERN = @"HRESULT\s*[:|=]\s*(\w*)";

            using(Stream stream = Assembly.GetAssembly(typeof(ErrorHandler)).GetManifestResourceStream("PME.Core.ErrorHandler.ErrorDefinitions.xml"))
            {
                XmlSerializer se = new XmlSerializer(typeof(List<ErrorInfo>));
                // If the resource is missing, the dictionary stays null, and both lookups then
                // throw NullReferenceException.
                if (stream != null)
                {
                    InitializeHResultDictionary(se.Deserialize(stream) as IEnumerable<ErrorInfo>);
                }
            }
        }
        #endregion
        #endregion

        #region Methods

        #region public methods
        /// <summary>
        /// This method can transform an exception message into an ErrorInfo object
        /// </summary>
        /// <param name="message">
        /// The exception to analysis. Can be null.
        /// </param>
        /// <returns>
        /// Returns exception translation information. Null on exception == null.
        /// </returns>
        public static ErrorInfo LookupByMessage(string message)
        {
            if (message == null)
            {
                return null;
            }

            Match m = Regex.Match(message, PATTERN, RegexOptions.IgnoreCase);
            ErrorInfo eInfo = null;

            if (m.Success)
            {
                /* groups[1] is the HRESULT*/
                string hresult = m.Groups[1].ToString();
                
                // A captured token that is not hex, including an empty capture, is an unknown
                // code. Values above 0x7FFFFFFF wrap to negative ints, matching how the keys were
                // built.
                try
                {
                    _errorInfoDictionary.TryGetValue(Convert.ToInt32(hresult, 16), out eInfo);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
                {
                }
            }

            return eInfo;
        }

        /// <summary>
        /// This method can transform an exception message into an ErrorInfo object
        /// </summary>
        /// <param name="resultCode">
        /// The code to analysis.
        /// </param>
        /// <returns>
        /// Returns exception translation information. Null on not found.
        /// </returns>
        public static ErrorInfo LookupByCode(int resultCode)
        {
            ErrorInfo eInfo;
            // The lookup returns null when the code is unknown.
            _errorInfoDictionary.TryGetValue(resultCode, out eInfo);

            return eInfo;
        }

        #endregion

        #region private methods
        /// <summary>
        /// This methods transforms the sperate definition objects into a performance dictionary.
        /// </summary>
        /// <param name="definitions">
        /// The loaded object definitions of all error codes
        /// </param>
        private static void InitializeHResultDictionary(IEnumerable<ErrorInfo> definitions)
        {
            // ToDictionary throws on duplicate HResult values, so the static constructor fails and
            // the type becomes unusable.
            _errorInfoDictionary = definitions
                .ToDictionary(definition => Convert.ToInt32(definition.HResult, 16), definition => definition);
        }
        #endregion

        #endregion
    }
}
