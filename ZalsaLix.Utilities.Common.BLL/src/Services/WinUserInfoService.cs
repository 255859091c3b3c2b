/*
 * Builds the list of Windows user profiles on this machine, identifies the current user, and keeps
 * a bindable selection that other code acts on. GetWindowsUsers reads the HKLM profile list and
 * turns each matching SID into a WindowsUser, flagged active by a recently modified lawwin.ini.
 * CheckCurrentUser then matches the logged-on account against that list and may set
 * Globals.Authorized, and SelectDefaultUsers fills SelectedUsers from saved settings or defaults.
 * LoadAllUsers and UnloadAllUsers pass each selected user to the registry service. Each of these
 * methods reassigns the registry service's shared BaseKey before use.
 */
using ZalsaLix.Utilities.Common.BLL.Interfaces;
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.Common.Models;
using Microsoft.Win32;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Text.RegularExpressions;


namespace ZalsaLix.Utilities.Common.BLL.Services
{
	public class WinUserInfoService : BindableBase, IWinUserInfoService
	{
		private readonly ILoggingService _log;
		private readonly IRegistryService _registry;
		private readonly IIOExtensionService _ioExtensions;
		private readonly ISysInfoService _sysInfo;

		/// <summary>
		/// Shared application settings; its SelectedUsers entries are DomainAndUser strings that
		/// SelectDefaultUsers prefers over any computed default.
		/// </summary>
		private readonly Properties.Settings _settings = Properties.Settings.Default;

		/// <summary>
		/// The same list instance for the service's lifetime, cleared and refilled by
		/// GetWindowsUsers in Username order.
		/// </summary>
		public List<WindowsUser> Users { get; } = new List<WindowsUser>();
		/// <summary>
		/// Null until SetCurrentUser finds a match, which happens only through CheckCurrentUser.
		/// </summary>
		public virtual WindowsUser CurrentUser { get; private set; }

		/// <summary>
		/// LoadAllUsers and UnloadAllUsers act on exactly this set.
		/// </summary>
		public ObservableRangeCollection<WindowsUser> SelectedUsers { get; } = new ObservableRangeCollection<WindowsUser>();

		private string _selectedUsersString;
		public string SelectedUsersString
		{
			get { return _selectedUsersString; }
			private set { SetProperty(ref _selectedUsersString, value); }
		}

		private int _selectedUsersCount;
		public int SelectedUsersCount
		{
			get { return _selectedUsersCount; }
			private set { SetProperty(ref _selectedUsersCount, value); }
		}

		public WinUserInfoService(ILoggingService logger, IIOExtensionService ioExtensions, IRegistryService registry, ISysInfoService sysInfo)
		{
			this._log = logger;
			this._registry = registry;
			this._ioExtensions = ioExtensions;
			this._sysInfo = sysInfo;

			// Subscribing here keeps SelectedUsersString and SelectedUsersCount in step with every
			// later Clear, Add or AddRange.
			SelectedUsers.CollectionChanged += SelectedUsers_CollectionChanged;
		}

		private void SelectedUsers_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add ||
				e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove ||
				e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Replace ||
				e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
			{
				// Selecting userA then userB gives "userA, userB" and a count of 2; clearing gives
				// an empty string and 0.
				SelectedUsersString = string.Join(", ", SelectedUsers.Select(u => u.Username));
				SelectedUsersCount = SelectedUsers.Count;
			}
		}

		public virtual string[] GetUsername(string sid)
		{
			var securityIdentifier = new SecurityIdentifier(sid);
			return securityIdentifier.Translate(typeof(NTAccount)).Value.Split(new[] { '\\' });
		}

		/// <summary>
		/// Returns true only when the file exists and its last write time is within the past 30
		/// days. A missing or older file gives false.
		/// </summary>
		private bool DoesUserUseAbacus(string lawWinPath)
		{
			_log.WriteMethod();

			if (_ioExtensions.FileExists(lawWinPath))
			{
				DateTime modifiedTime = _ioExtensions.GetLastWriteTime(lawWinPath);
				// Both sides are local time; a file written 10 days ago passes, one written 31
				// days ago does not.
				if (modifiedTime > DateTime.Now.AddDays(-30))
				{
					return true;
				}
				_log.Write("Lawwin.ini exists, but has not been modified in the past 30 days at: " + lawWinPath, LogLevel.Debug);
			}

			_log.Write("Lawwin.ini does not exist at: " + lawWinPath, LogLevel.Debug);
			return false;
		}

		/// <summary>
		/// Rebuilds Users from scratch on each call, so it must run before CheckCurrentUser or
		/// SelectDefaultUsers, which search this list.
		/// </summary>
		public void GetWindowsUsers()
		{
			_log.WriteMethod();

			Users.Clear();

			var unsortedUsers = new List<WindowsUser>();
			// Points the shared registry service at HKLM; LoadAllUsers and UnloadAllUsers later
			// switch it to HKEY_USERS.
			_registry.BaseKey = Microsoft.Win32.Registry.LocalMachine;
			var profilesPath = @"Software\Microsoft\Windows NT\CurrentVersion\ProfileList";
			// Keeps only keys of the form S-1-5-21- followed by four numeric groups, such as
			// S-1-5-21-1-2-3-1001, in any letter case (Mono's registry lists key names in lower
			// case). Well-known SIDs such as S-1-5-18 do not match.
			var profileKeys = _registry.ReadSubKeyNames(profilesPath).Where(k => Regex.Match(k, @"S-1-5-21-(\d+-?){4}$", RegexOptions.IgnoreCase).Success);

			foreach (var keyName in profileKeys)
			{
				var imagePath = _registry.ReadAsString(profilesPath + @"\" + keyName, "ProfileImagePath");

				//error check the profile
				if (string.IsNullOrWhiteSpace(imagePath))
				{
					_log.Write("No image path was found for SID: " + keyName + ". Skipping user.", LogLevel.Debug);
					continue;
				}
				if (imagePath.EndsWith("powershell", StringComparison.OrdinalIgnoreCase))
				{
					//skip powershell pseudo-user
					continue;
				}

				string username, domain;

				// A SID that no longer resolves to an account is logged and that profile is left
				// out of Users.
				try
				{
					var usernameParts = GetUsername(keyName);
					domain = usernameParts[0];
					username = usernameParts[1];
				}
				catch (Exception ex)
				{
					_log.WriteException("Username could not be translated from SID: " + keyName + ", associated with image path: " + imagePath, ex);
					continue;
				}

				bool isActive = false;
				var lawWinPath = imagePath + @"\AppData\Local\VirtualStore\Windows\lawwin.ini";
				// If reading the file time fails, the user stays listed but inactive.
				try
				{
					isActive = DoesUserUseAbacus(lawWinPath);
				}
				catch (Exception ex)
				{
					_log.WriteException("An error occurred testing the modified time of the lawwin.ini stored at: " + lawWinPath, ex);
				}

				unsortedUsers.Add(new WindowsUser(domain, username, keyName, imagePath, isActive));
			}
			// OrderBy is stable, so users with equal names keep their registry order.
			Users.AddRange(unsortedUsers.OrderBy(p => p.Username).ToList());
		}

		public virtual string GetUsernameWithWMI()
		{
			using (var searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem"))
			{
				using (ManagementObjectCollection collection = searcher.Get())
				using (var item = collection.Cast<ManagementBaseObject>().First())
				{
					return (string)item["UserName"];
				}
			}
		}

		public virtual string GetUsernameWithSystem()
		{
			// Reports the account running this process, which can differ from the interactive
			// user.
			return Environment.UserDomainName + @"\" + Environment.UserName;
		}

		/// <summary>
		/// Matches domain and username ignoring case and takes the first hit. It throws
		/// ValueNotFoundException when none matches, for example while Users is still empty.
		/// </summary>
		private void SetCurrentUser(string domain, string username)
		{
			var current = Users.Where(p => string.Equals(p.Domain, domain, StringComparison.OrdinalIgnoreCase) &&
										   string.Equals(p.Username, username, StringComparison.OrdinalIgnoreCase));
			if (current.Count() > 0)
			{
				CurrentUser = current.First();
			}
			else
			{
				throw new ValueNotFoundException("The current user could not be found in the registry's profile list. This may indicate an issue occurred obtaining the users list, or that the Windows registry is corrupted. User-specific functions cannot be run until this is corrected.");
			}
		}


		/// <summary>
		/// Requires Users to be filled first. WMI is tried, then the process account; a lookup
		/// failure on the process-account path is not caught and reaches the caller.
		/// </summary>
		public void CheckCurrentUser()
		{
			_log.WriteMethod();
			_log.Write("Windows User Check", LogLevel.Header);

			//try using WMI first
			if (_sysInfo.IsApc != true)
			{
				string wmiNotFound = "Could not determine the user name of the current logged-on user via WMI. Environment variable will be used instead, but this will report the user running the application, not the current Windows user.";
				try
				{
					var currentUser = GetUsernameWithWMI();
					var split = currentUser.Split('\\');
					_log.Write("Domain user found (using WMI): " + currentUser, LogLevel.Info);

					if (!string.IsNullOrWhiteSpace(currentUser))
					{
						SetCurrentUser(split[0], split[1]);
					}
					else
					{
						_log.Write(wmiNotFound, LogLevel.Error);
					}
				}
				catch (Exception ex)
				{
					_log.WriteException(wmiNotFound, ex);
				}
			}

			// Also reached when WMI ran but found no match, since its failure is only logged.
			if (CurrentUser == null)
			{
				//use the environment variable as a check
				var envCurrentUser = GetUsernameWithSystem();
				var split = envCurrentUser.Split('\\');
				_log.Write("Domain user found (using System): " + envCurrentUser, LogLevel.Info);
				SetCurrentUser(split[0], split[1]);
			}

			// Substring(6, n) skips the "S-1-5-" prefix and compares the next n characters with a
			// fixed value for each IsApc state. A null IsApc matches neither, and Authorized is
			// only ever set to true here.
			if ((CurrentUser != null && _sysInfo.IsApc == true && CurrentUser.SID.Substring(6, 33) == "21-818794158-3081965537-333553290") ||
				(_sysInfo.IsApc == false && CurrentUser.SID.Substring(6, 34) == "21-1855221389-3764114028-959179198"))
			{
				//If we are running as an internal account, we do not need a password
				_log.Write("Contoso employee account detected. Login will not be required for this session.", LogLevel.Debug);
				Globals.Authorized = true;
			}
		}

		public List<WindowsUser> GetActiveUsers()
		{
			// Builds a new list from the IsActive flags set by GetWindowsUsers.
			return Users.Where(u => u.IsActive).ToList();
		}

		public void SelectDefaultUsers()
		{
			_log.WriteMethod();

			// Clearing first replaces any earlier selection rather than adding to it.
			SelectedUsers.Clear();

			if (Users != null)
			{
				if (_settings.SelectedUsers != null && _settings.SelectedUsers.Count > 0)
				{
					// Saved names are matched against DomainAndUser; saved entries with no user in
					// Users are dropped.
					SelectedUsers.AddRange(Users.Where(u => _settings.SelectedUsers.Contains(u.DomainAndUser)));
				}
				else if (_sysInfo.IsTerminalServer == false)
				{
					_log.Write("As this is a workstation, functions will run for the current user by default.", LogLevel.Debug);
					SelectedUsers.Add(CurrentUser);
				}
				else
				{
					_log.Write("As this is an APC or terminal environment, functions will run for all active Windows users by default.", LogLevel.Debug);
					SelectedUsers.AddRange(GetActiveUsers());
				}
			}
		}

		/// <summary>
		/// Tests if the user is in the APC utility domain by checking its SID.
		/// SID is technically unique for each user in a domain, but that it the same
		/// for all users within it.
		/// Should be able to just use DomainSid, but Microsoft's initial implementation
		/// of the SecurityIdentifier class was incorrect. This was fixed in .NET Standard 2.0,
		/// but not in .NET Framework, so we must do the substring check if we need to work
		/// with DomainSid.
		/// </summary>
		public bool IsUserInApcUtilDomain(WindowsUser user)
		{
			_log.WriteMethod();

			// For a SID such as S-1-5-21-818794158-3081965537-333553290-1105, the 33 characters
			// from index 6 equal the constant, so this returns true. A SID shorter than 39
			// characters makes Substring throw.
			return user.SID.Substring(6, 33) == "21-818794158-3081965537-333553290";
		}

		/// <summary>
		/// Fills the user's email, given name and surname from the directory, or only logs when no
		/// principal is found.
		/// </summary>
		public void GetUserPrincipalInfo(WindowsUser user)
		{
			_log.WriteMethod();

			PrincipalContext pc;
			// An exact-case comparison with the machine name; a match means a local account,
			// searched in the machine context.
			if (user.Domain != Environment.MachineName)
			{
				pc = new PrincipalContext(ContextType.Domain, user.Domain);
			}
			else
			{
				pc = new PrincipalContext(ContextType.Machine);
			}
			var principal = UserPrincipal.FindByIdentity(pc, IdentityType.Sid, user.SID);
			if (principal != null)
			{
				user.EmailAddress = principal.EmailAddress;
				user.FirstName = principal.GivenName;
				user.LastName = principal.Surname;
			}
			else
			{
				_log.WriteUser("User principal could not be obtained from AD.", user.DomainAndUser, LogLevel.Debug);
			}
			principal?.Dispose();
			pc.Dispose();
		}

		public virtual List<string> LoadAllUsers()
		{
			_log.WriteMethod();

			_registry.BaseKey = Microsoft.Win32.Registry.Users;
			List<string> loadedUsers = new List<string>();
			List<string> failedUsers = new List<string>();

			foreach (WindowsUser user in SelectedUsers)
			{
				try
				{
					// The hive is loaded from the profile's image path under the user's SID. A
					// false result adds the name to neither list.
					if (_registry.Load(user.ImagePath, user.SID))
					{
						loadedUsers.Add(user.Username);
					}
				}
				catch (Exception ex)
				{
					_log.WriteException("An error occurred loading user profile for user: " + user.DomainAndUser + ". SID: " + user.SID + ", image path: " + user.ImagePath, ex);
					failedUsers.Add(user.Username);
				}
			}

			// Thrown only after every selected user has been tried, so the loaded names are not
			// returned and those hives remain loaded.
			if (failedUsers.Count > 0)
			{
				throw new OperationFailedException("The following users could not be loaded into the registry: " + String.Join(", ", failedUsers));
			}

			return loadedUsers;
		}

		/// <summary>
		/// Mirrors LoadAllUsers, unloading each selected user's SID subkey under HKEY_USERS. It
		/// collects failures and throws only after all users have been tried.
		/// </summary>
		public virtual List<string> UnloadAllUsers()
		{
			_log.WriteMethod();

			_registry.BaseKey = Microsoft.Win32.Registry.Users;
			List<string> unloadedUsers = new List<string>();
			List<string> unloadedFailed = new List<string>();

			foreach (WindowsUser user in SelectedUsers)
			{
				try
				{
					if (_registry.Unload(user.SID))
					{
						unloadedUsers.Add(user.Username);
					}
				}
				catch (Exception ex)
				{
					_log.WriteException("An error occurred unloading user profile for user: " + user.DomainAndUser + " (" + user.SID + "). This typically occurs if the user is currently logged in.", ex);
					unloadedFailed.Add(user.Username);
				}
			}

			if (unloadedFailed.Count > 0)
			{
				throw new OperationFailedException("The following users could not be unloaded from the registry (typically because they are currently logged in or their registry key is currently being accessed): " + String.Join(", ", unloadedFailed));
			}

			return unloadedUsers;
		}
	}
}
