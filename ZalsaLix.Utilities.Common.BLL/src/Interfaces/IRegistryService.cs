/*
 * Declares registry access against a settable root key. It covers key tests, timestamps, subkey
 * listing, reads with defaults, writes that default to string values, deletes, and loading or
 * unloading by image path and subkey.
 */
using System;
using Microsoft.Win32;


namespace ZalsaLix.Utilities.Common.BLL.Interfaces
{
	public interface IRegistryService
	{
		/// <summary>
		/// Shared state across calls: WinUserInfoService assigns it before each group of reads or
		/// loads.
		/// </summary>
		RegistryKey BaseKey { get; set; }

		/// <summary>
		/// If true, automatically closes the open subkey when attempting to open a new subkey.
		/// </summary>
		bool AutoClose { get; set; }

		void CloseSubKey();

		bool KeyExists(string path);

		DateTime GetLastModified(string path);

		string[] ReadSubKeyNames(string path);

		string ReadAsString(string path, string valueName, bool suppressLogging = false);

		int ReadAsInt(string path, string valueName, int defaultValue = 0);

		void Write(string path, string valueName, object newValue, RegistryValueKind regType = RegistryValueKind.String);

		bool DeleteValue(string path, string valueName);

		bool DeleteSubkey(string path, bool recursive = false);

		bool Load(string imagePath, string subkey);

		bool Unload(string subkey);
	}
}
