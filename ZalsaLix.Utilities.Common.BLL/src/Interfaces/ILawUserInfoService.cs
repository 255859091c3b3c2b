/*
 * Maps a profile image path to a data path, and a WindowsUser to an ID.
 */
using ZalsaLix.Utilities.Common.Models;


namespace ZalsaLix.Utilities.Common.BLL.Interfaces
{
	public interface ILawUserInfoService
	{
		string GetUserDataPath(string imagePath);

		string GetAbacusUserID(WindowsUser user);
	}
}
