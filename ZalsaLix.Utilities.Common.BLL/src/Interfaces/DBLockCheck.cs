/*
 * Three-value enum with no explicit numbers, so its members are 0, 1 and 2.
 */
namespace ZalsaLix.Utilities.Common.BLL.Interfaces
{
	public enum DBLockCheck
	{
		Blocking,
		CanProceed,
		General
	}
}
