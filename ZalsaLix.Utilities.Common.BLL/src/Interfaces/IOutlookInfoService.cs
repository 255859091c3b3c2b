using System;
using System.Collections.Generic;


namespace ZalsaLix.Utilities.Common.BLL.Interfaces
{
	/// <summary>
	/// Cached facts about the installed Outlook and its addin. Nullable flags stay null until
	/// computed, which FetchAll does for all of them.
	/// </summary>
	public interface IOutlookInfoService
	{
		string Path { get; }

		Version Version { get; }

		bool? VersionSupported { get; }

		bool? VstoInstalled { get; }

		string VersionUnsupportedReason { get; }

		/// <summary>
		/// Gets the full version of the installed Achilles addin.
		/// </summary>
		/// <returns>The Version, in Major.Minor.Build.Revision format, of the installed addin. Includes the build code, not just the release version.</returns>
		Version AddinVersion { get; }

		/// <summary>
		/// Gets the version number as shown in the Additional Information of the addin's properties.
		/// </summary>
		/// <returns>The Version, in Major.Minor.Build.Revision format, of the installed addin. Includes the build code, rather than just the external release number.</returns>
		Version AddinDisplayVersion { get; }

		/// <summary>
		/// Gets the version of the addin installer package.
		/// </summary>
		/// <returns>The Version, in Major.Minor.Build.Revision format, of the packaged addin installer. Includes the build code, rather than just the external release number.</returns>
		Version AddinInstallerVersion { get; }

		/// <summary>
		/// Whether the installed Achilles addin matches the version in the installer package included with this utility.
		/// </summary>
		bool? AddinVersionCurrent { get; }

		/// <summary>
		/// True when the installed addin is identified by its DLL version rather than some other
		/// version source.
		/// </summary>
		bool? IsAddinDllVersion { get; }

		string AddinInternalName { get; }

		/// <summary>
		/// Registry path of the addin registration under HKLM. The HKU form below is for per-user
		/// registration.
		/// </summary>
		string AddinsPathHKLM { get; }

		string AddinsPathHKU { get; }

		bool AddinExists { get; }

		/// <summary>
		/// Whether or not the installed version of Outlook is 64-bit.
		/// </summary>
		bool? Is64BitOutlook { get; }

		/// <summary>
		/// Gets the version of Outlook.
		/// </summary>
		/// <returns>If Outlook is installed, the full build version number; otherwise, null.</returns>
		Version GetVersion();

		/// <summary>
		/// Determines if Visual Studio Tools for Office is installed.
		/// </summary>
		bool IsVisualStudioToolsInstalled();

		/// <summary>
		/// Checks the currently installed version of Outlook against the utility's internal list of supported versions.
		/// </summary>
		bool TestVersion();

		/// <summary>
		/// Get the version number of the installed Achilles addin.
		/// </summary>
		/// <returns>The version number, or null if the assembly file could not be found.</returns>
		Version GetAddinVersion();

		/// <summary>
		/// Get the version number of the Achilles addin installer package included with this utility.
		/// </summary>
		Version GetAddinInstallerVersion();

		/// <summary>
		/// Compares the installed addin version with the version of the packaged installer.
		/// </summary>
		bool DoesAddinVersionMatchInstaller();

		/// <summary>
		/// Lists the places where the addin is found to be registered.
		/// </summary>
		List<string> GetAddinInstalls();

		void FetchAll();
	}
}
