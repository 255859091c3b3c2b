/*
 * Reads and writes Windows INI files through the kernel32 profile-string functions and logs each
 * call. Read is the base reader. The typed readers call it without a default, so they get an empty
 * string for a missing key and then fall back to their own default on empty or unparseable text.
 * Deleting is done by writing: a null value removes a key, and a null key removes a whole section.
 * Every call names the file path, so the service holds no state beyond the logger.
 */
using ZalsaLix.Utilities.Common.BLL.Interfaces;
using ZalsaLix.Utilities.Common.Interfaces;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalsaLix.Utilities.Common.BLL.Services
{
    public class IniService : IIniService
    {
        #region Fields
        private readonly ILoggingService _log;
        #endregion

        #region Constructor
        public IniService(ILoggingService logger)
        {
            _log = logger;
        }
        #endregion

        #region Dll Imports
        /// <summary>
        /// With CharSet.Unicode these bind to the wide-character API variants, so section, key,
        /// value and path are passed as UTF-16 strings.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern long WritePrivateProfileString(string section, string key, string Value, string FilePath);

        /// <summary>
        /// Copies at most Size characters, terminator included, into RetVal, and falls back to
        /// defaultValue when the key or section is absent.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder RetVal, int Size, string FilePath);
        #endregion

        #region Methods
        public string Read(string path, string key, string section, string defaultValue = "")
        {
            _log.Write("Ini Read (" + path + "): " + section + "->" + key);

            // The buffer holds 255 characters, so a longer value comes back truncated to 254
            // characters plus the terminating null, with no error.
            var retVal = new StringBuilder(255);
            // An empty API default is passed so that a missing key and an empty value both come
            // back empty, letting the check below substitute defaultValue. The returned character
            // count is not used.
            GetPrivateProfileString(section, key, "", retVal, 255, path);
            string result = retVal.ToString();

            // If the result is not null return it
            if (!string.IsNullOrWhiteSpace(result))
            {
                return result;
            }

            // Else, we use the default value passed in or an empty string
            return defaultValue;
        }

        /// <summary>
        /// bool.TryParse accepts only true or false, in any letter case. For example, a stored
        /// "yes" or "1" logs an error and returns defaultValue.
        /// </summary>
        public bool ReadAsBool(string path, string key, string section, bool defaultValue = false)
        {
            // Read is called without a default, so a missing key yields an empty string here and
            // can be told apart from a value that fails to parse.
            string iniValueAsString = Read(path, key, section);

            // Check that a non empty string was returned
            if (string.IsNullOrWhiteSpace(iniValueAsString))
            {
                _log.Write("No value was found in ini. Default value used instead: " + defaultValue.ToString());
                return defaultValue;
            }

            // Ini value is a non empty string, try to convert to a boolean
            bool parsedValue;
            bool parseSuccessful = bool.TryParse(iniValueAsString, out parsedValue);

            // Check that parse was successful
            if (parseSuccessful)
            {
                return parsedValue;
            }

            _log.Write("Value from ini could not be converted to boolean. Ini value: " + iniValueAsString + ". Default value used instead: " + defaultValue.ToString(), LogLevel.ERROR);
            return defaultValue;
        }

        /// <summary>
        /// int.TryParse uses integer style and the current culture. A stored "42" gives 42, while
        /// "4.5", "0x10" or a number outside the Int32 range logs an error and returns
        /// defaultValue.
        /// </summary>
        public int ReadAsInt(string path, string key, string section, int defaultValue = 0)
        {
            string iniValueAsString = Read(path, key, section);

            // Check that a non empty string was returned
            if (string.IsNullOrWhiteSpace(iniValueAsString))
            {
                _log.Write("No value was found in ini. Default value used instead: " + defaultValue.ToString());
                return defaultValue;
            }

            // Ini value is a non empty string, try to convert to an integer
            int parsedValue;
            bool parseSuccessful = int.TryParse(iniValueAsString, out parsedValue);

            // Check that parse was successful
            if (parseSuccessful)
            {
                return parsedValue;
            }

            _log.Write("Value from ini could not be converted to integer. Ini value: " + iniValueAsString + ". Default value will be used instead: " + defaultValue.ToString(), LogLevel.ERROR);
            return defaultValue;
        }

        /// <summary>
        /// Unlike the other readers, defaultValue is required and section defaults to General, so
        /// positional callers pass the default third. DateTime.TryParse follows the current
        /// culture, so the same text can parse to a different date, or fail, on a machine with
        /// another date format.
        /// </summary>
        public DateTime ReadAsDateTime(string path, string key, DateTime defaultValue, string section = "General")
        {
            string iniValueAsString = Read(path, key, section);

            // Check that a non empty string was returned
            if (string.IsNullOrWhiteSpace(iniValueAsString))
            {
                _log.Write("No value was found in ini. Default value used instead: " + defaultValue.ToString());
                return defaultValue;
            }

            // Ini value is a non empty string, try to convert to a DateTime
            DateTime parsedValue;
            bool parseSuccessful = DateTime.TryParse(iniValueAsString, out parsedValue);

            // Check that parse was successful
            if (parseSuccessful)
            {
                return parsedValue;
            }

            _log.Write("Value from ini could not be converted to DateTime. Ini value: " + iniValueAsString + ". Default value will be used instead: " + defaultValue.ToString(), LogLevel.ERROR);
            return defaultValue;
        }

        /// <summary>
        /// A null value deletes the key and a null key deletes the section; DeleteKey and
        /// DeleteSection rely on this. With a null value the log line shows nothing after the
        /// colon.
        /// </summary>
        public void Write(string path, string key, string value, string section = "General")
        {
            _log.Write("Ini Write (" + path + "): " + section + "->" + key + ": " + value);
            WritePrivateProfileString(section, key, value, path);
        }

        public void DeleteKey(string path, string key, string section = "General")
        {
            _log.Write("Ini Delete Key (" + path + "): " + section + "->" + key);
            // Passing null rather than an empty string makes the API remove the key line instead
            // of leaving the key with an empty value.
            Write(path, key, null, section);
        }

        public void DeleteSection(string path, string section)
        {
            _log.Write("Ini Delete Section (" + path + "): " + section);
            // A null key makes the API remove the section header along with all of its keys.
            Write(path, null, null, section);
        }

        public bool KeyExists(string path, string key, string section)
        {
            // Read returns an empty string both for an absent key and for one whose value is empty
            // or whitespace, so such a key also reports false.
            return Read(path, key, section).Length > 0;
        }
        #endregion
    }
}
