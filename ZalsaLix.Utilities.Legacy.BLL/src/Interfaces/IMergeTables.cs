using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;

namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    /// <summary>
    /// Merges one table into another, with validation that is bound to the UI. HasErrors should be
    /// false before Execute runs.
    /// </summary>
    public interface IMergeTables
    {
        event PropertyChangedEventHandler PropertyChanged;
        event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// Gets a value indicating whether any errors exist in the validation of this object's properties in the UI.
        /// </summary>
        bool HasErrors { get; }
        /// <summary>
        /// Table to merge into.
        /// </summary>
        string CurrentTable { get; set; }
        /// <summary>
        /// Table to merge from.
        /// </summary>
        string MergeTable { get; set; }
        /// <summary>
        /// Controls whether merge rows that differ are written over matching current rows.
        /// </summary>
        bool MergeModified { get; set; }
        /// <summary>
        /// Controls whether fields found only in the merge table are added to the current table
        /// first.
        /// </summary>
        bool AddMissingFields { get; set; }
        /// <summary>
        /// A collection of keys that can be used for merging.
        /// </summary>
        ObservableCollection<string> Keys { get; }
        /// <summary>
        /// Key used to match records when merging modified rows.
        /// </summary>
        string ModifiedKey { get; }
        /// <summary>
        /// A record count of the records merged upon completion of the task, which is displayed on the UI with a message.
        /// </summary>
        int RecordsAffected { get; }

        /// <summary>
        /// Validates the merge table and the modified key.
        /// </summary>
        void ValidateMergeAndModifiedKey();

        /// <summary>
        /// Checks the merge table's field structure against the current table's field structure for fields that don't match.
        /// </summary>
        void CheckIfMismatchedFields();

        /// <summary>
        /// This method populates a DataTable with records where the MergeTable records are different from the CurrentTable records, so that it can be
        /// viewed by the user prior to merge.
        /// </summary>
        DataTable GetDifferencesTable();

        /// <summary>
        /// Returns a table of the unique identifier values that are duplicated.
        /// </summary>
        DataTable GetTableOfUniqueIdentifierValuesThatAreDuplicated(bool checkMergeTable);

        /// <summary>
        /// Checks fields with the same name for different types in the two tables.
        /// </summary>
        void CheckIfMismatchedFieldTypes();

        /// <summary>
        /// Merges the merge table into the current table.
        /// </summary>
        void Execute();
    }
}
