/*
 * Declares checking for, and ending, a process given by name.
 */
namespace ZalsaLix.Utilities.Common.BLL.Interfaces
{
	public interface IProcessExtensionService
	{
		bool Exists(string processName);
		void End(string processName);
	}
}
