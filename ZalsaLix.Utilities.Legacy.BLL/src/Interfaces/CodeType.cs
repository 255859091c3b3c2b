/*
 * Lists the three code categories that ILawCodesRepository.GetCodes can request, each with a fixed
 * numeric value.
 */
namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    public enum CodeType
    {
        Who = 0,
        Class = 1,
        CaseCode = 2
    }
}
