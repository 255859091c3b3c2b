using ZalsaLix.Utilities.Scan.Models;
using System.Collections.Generic;

namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    /// <summary>
    /// Reads, lists and merges entries from the lawdict file.
    /// </summary>
    public interface ILawDictRepository
    {
        /// <summary>
        /// Filled by GetLawDictAliases.
        /// </summary>
        SortedDictionary<string, string> DictAliases { get; }

        void GetLawDictAliases();

        /// <summary>
        /// Gets a list of field definitions from the lawdict file.
        /// </summary>
        List<TableField> GetFieldsFromLawDict();

        /// <summary>
        /// Reads in the lawdict from this computer at C:\Program Files [x86]\ZalsaLix, and merges it with the local lawdict
        /// in the current working folder. Only the missing items in the local lawdict are added to it.
        /// </summary>
        int MergeFromMaster();

        /// <summary>
        /// Creates several bad entries for testing
        /// </summary>
        void CreateBadEntries();
    }
}
