/*
 * Declares the Windows user list, the current user, and an observable selection with its joined
 * string and count. It also declares methods that fill these and load or unload the selected
 * users.
 */
using ZalsaLix.Utilities.Common.Models;
using System.Collections.Generic;


namespace ZalsaLix.Utilities.Common.BLL.Interfaces
{
	public interface IWinUserInfoService
	{
		List<WindowsUser> Users { get; }

		WindowsUser CurrentUser { get; }

		ObservableRangeCollection<WindowsUser> SelectedUsers { get; }

		string SelectedUsersString { get; }

		int SelectedUsersCount { get; }

		List<WindowsUser> GetActiveUsers();

		void GetWindowsUsers();

		void CheckCurrentUser();

		void SelectDefaultUsers();

		bool IsUserInApcUtilDomain(WindowsUser user);

		void GetUserPrincipalInfo(WindowsUser user);

		List<string> LoadAllUsers();

		List<string> UnloadAllUsers();
	}
}
