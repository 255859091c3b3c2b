/*
 * Declares reading, writing and deleting keys and sections in an INI file named on every call.
 * Typed reads take fallbacks that default to empty, false or zero, and ReadAsDateTime takes its
 * fallback before the section.
 */
using System;


namespace ZalsaLix.Utilities.Common.BLL.Interfaces
{
	public interface IIniService
	{
		string Read(string path, string key, string section, string defaultValue = "");

		bool ReadAsBool(string path, string key, string section, bool defaultValue = false);

		int ReadAsInt(string path, string key, string section, int defaultValue = 0);

		DateTime ReadAsDateTime(string path, string key, DateTime defaultValue, string section);

		void Write(string path, string key, string value, string section);

		void DeleteKey(string path, string key, string section);

		void DeleteSection(string path, string section);

		bool KeyExists(string path, string key, string section);
	}
}
