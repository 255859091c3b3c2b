using ZalsaLix.Utilities.Legacy.Models;
using System.Collections.Generic;

namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    /// <summary>
    /// Loads, checks and de-duplicates entries in the Codes table.
    /// </summary>
    public interface ILawCodesRepository
    {
        /// <summary>
        /// Filled by GetCodes for the matching CodeType; they stay empty until that call.
        /// </summary>
        SortedDictionary<string, string> WhoCodes { get; }
        SortedDictionary<string, string> Classes { get; }
        SortedDictionary<string, string> CaseCodes { get; }

        /// <summary>
        /// Gets the codes of the given type from the Codes table.
        /// </summary>
        /// <param name="codeType">The type of codes to retrieve - whether who, class, or casecode codes from the Codes table.</param>
        void GetCodes(CodeType codeType);

        /// <summary>
        /// Returns a list containing codes that occur more than once in the Codes table.
        /// </summary>
        /// <returns>Returns a list containing duplicated codes.</returns>
        List<LawCode> GetDuplicates();

        /// <summary>
        /// Deletes the duplicate codes.
        /// </summary>
        void DeleteDuplicates();

        /// <summary>
        /// Inserts deliberately bad codes so the checks can be tested.
        /// </summary>
        void CreateBadEntries();
    }
}
