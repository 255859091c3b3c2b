using ZalsaLix.Utilities.Legacy.Models;
using System.Collections.ObjectModel;

namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    /// <summary>
    /// Reads and changes which tables the data dictionary holds.
    /// </summary>
    public interface IDataDictionaryRepository
    {
        ObservableCollection<LegacyTable> Tables { get; }
        /// <summary>
        /// Tables that are not bound to the data dictionary.
        /// </summary>
        string[] FreeTables { get; }

        /// <summary>
        /// Gets all table names from a data dictionary.
        /// </summary>
        void GetTableNames();

        /// <summary>
        /// Determines whether a table is in the database.
        /// </summary>
        /// <param name="table">The table with extension to be loaded from the data dictionary</param>
        /// <param name="skipDDCheck">True skips checking if the table is in the data dictionary - used for free table loading into dd and data path</param>
        bool TableInDatabase(string table, bool skipDDCheck = false, bool filePathRequired = false);

        /// <summary>
        /// Removes a table from the data dictionary and data path, also removing any indexes associated with said removed table.
        /// </summary>
        /// <param name="tableName">The table with extension to be removed from the data dictionary which exists within Tables</param>
        /// <param name="keepTable">True does not remove the table file from the data path, leaving it for further use</param>
        void RemoveTable(string tableName, bool keepTable = false);

        /// <summary>
        /// Adds the table at the given path to the data dictionary.
        /// </summary>
        void AddTable(string tablePath);
    }
}
