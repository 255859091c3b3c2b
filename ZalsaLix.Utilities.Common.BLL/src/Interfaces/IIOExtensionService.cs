using System;
using System.Collections.Generic;
using System.Net;


namespace ZalsaLix.Utilities.Common.BLL.Interfaces
{
	/// <summary>
	/// File, drive, network and process helpers, kept behind an interface so callers can be tested
	/// without touching disk.
	/// </summary>
	public interface IIOExtensionService
	{
		string GetBitness(string path);

		string GetMsiVersion(string path);

		string GetProductVersion(string filePath);

		/// <summary>
		/// Gets the Major.Mimor.Build.Revision version number of the specified file.
		/// </summary>
		string GetFileVersion(string filePath);

		DateTime GetLastWriteTime(string filePath);

		DateTime GetDirectoryLastWriteTime(string folderPath);

		bool IsWindows64Bit();

		string GetMachineName();

		bool DirectoryExists(string directory);

		bool FileExists(string path);

		/// <summary>
		/// Returns the path unchanged when it is not on a network-mapped drive.
		/// </summary>
		string GetUNCPath(string originalPath);

		bool IsLocalDrive(string path);

		/// <summary>
		/// Converts a file path, from mapped drive to UNC path if the drive is network-mapped.
		/// </summary>
		/// <param name="originalPath">The fully qualified path to convert.</param>
		/// <param name="pathMustExist">If true, the file/directory path must exist - otherwise, throw an exception. If false, the converted path will be returned regardless; it is possible the drive is mapped but the folder no longer exists, which is not necessarily an error condition (i.e. the drive is mapped but the folder does not exist).</param>
		/// <returns>The UNC path, if the drive is a mapped network drive; otherwise, returns the original path.</returns>
		string GetUNCPathLocal(string originalPath, bool pathMustExist = false);

		/// <summary>
		/// Tests if the path is a network path (IP address), to uniquely identify
		/// situations where an IP address is mapped to a local drive but actually
		/// being accessed over the network.
		/// </summary>
		bool IsPathMappedViaIPAddress(string path);

		string GetHostNameFromIP(string ipAddress);

		IPAddress[] GetDnsHostAddresses(string hostName);

		List<string> GetFilesParallel(string path, string searchPattern);

		/// <summary>
		/// searchPattern defaults to every file. When delete is true, the source may be removed
		/// after copying.
		/// </summary>
		bool CopyAll(string sourcePath, string destinationPath, string searchPattern = "*.*", bool delete = false);

		/// <summary>
		/// The value is in bytes.
		/// </summary>
		ulong GetDriveFreeSpace(string path);

		void DeleteFile(string path);

		/// <summary>
		/// Unregisters the specified DLL.
		/// </summary>
		void UnregisterDLL(string dllPath);

		/// <summary>
		/// Runs a Windows Installer package silently with the specified arguments,
		/// and waits the give timeout for its completion. After timeout milliseconds,
		/// the process is terminated and an exception is thrown.
		/// </summary>
		void RunInstaller(string filePath, string args, int timeout);

		/// <summary>
		/// The timeout is in milliseconds, the same unit as RunInstaller. Returns whether the
		/// process finished in time.
		/// </summary>
		bool WaitForNamedProcess(string processName, int timeout);
	}
}
