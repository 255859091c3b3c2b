/*
 * Declares facts about the Windows version and edition, administrator rights, .NET Framework
 * version, terminal-server and server status. They are offered as properties and as Get/Is
 * methods. Most status properties are nullable bools, so callers test them with == true or ==
 * false, as WinUserInfoService does with IsApc and IsTerminalServer.
 */
using System;
using System.Collections.Generic;


namespace ZalsaLix.Utilities.Common.BLL.Interfaces
{
	public interface ISysInfoService
	{
		Version WindowsVersion { get; }

		bool? RunningAsAdministrator { get; }

		string WindowsEdition { get; }

		bool? WindowsSupported { get; }

		bool? ShowWindowsEOLWarning { get; }

		string EnvironmentType { get; }

		bool? EnvironmentTypeSupported { get; }

		Version NetFrameworkVersion { get; }

		bool? NetFrameworkSupported { get; }

		bool? IsApc { get; }

		bool? IsTerminalServer { get; }

		string AbacusServerName { get; }

		List<string> ServerIPAddresses { get; }

		bool? LVDataCenter { get; }

		bool? IsLocal { get; }

		bool IsRunningAsAdministrator();

		bool IsTerminalServicesEnabled();

		string GetEnvironment();

		Version GetWindowsVersion();

		string GetWindowsEdition();

		bool IsWindowsSupported();

		Version GetNetFrameworkVersion();

		void FetchAll();

		string GetServerName();

		List<string> GetServerIPAddresses();

		void TestIfLVDataCenter();

		string ConvertPathToServerNameUNC(string path);
	}
}
