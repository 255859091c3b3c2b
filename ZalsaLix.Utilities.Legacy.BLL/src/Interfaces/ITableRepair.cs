using System;
using System.ComponentModel;

namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    /// <summary>
    /// Repairs a damaged table, optionally with help from an undamaged replacement table.
    /// Validation errors are reported to the UI.
    /// </summary>
    public interface ITableRepair
    {
        event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// Gets a value indicating whether any errors exist in the validation of this object's properties in the UI.
        /// </summary>
        bool HasErrors { get; }

        /// <summary>
        /// Damaged table to be fixed.
        /// </summary>
        string TableToRepair { get; set; }

        /// <summary>
        /// When true, ReplacementTable is used in the repair.
        /// </summary>
        bool ReplaceTable { get; set; }

        /// <summary>
        /// A non damaged table to be used to help fix the damaged one, only for specific fixes.
        /// </summary>
        string ReplacementTable { get; set; }

        /// <summary>
        /// Table path minus the path and extension.
        /// </summary>
        string TableName { get; }

        /// <summary>
        /// Table path minus the extension.
        /// </summary>
        string TableFullPath { get; }

        /// <summary>
        /// The memo file path for TableFullPath.
        /// </summary>
        string TableMemoPath { get; }

        /// <summary>
        /// Indicates whether the table exists in the data dictionary.
        /// </summary>
        bool TableInDataDictionary { get; }

        /// <summary>
        /// Checks that the replacement table's structure matches the table being repaired.
        /// </summary>
        void CheckIfTablesMismatched();

        /// <summary>
        /// Runs validation, then if all is valid, repairs the table.
        /// </summary>
        void Execute();

        /// <summary>
        /// Performs the repair, then releases the exclusive connection by passing DisconnectAll true to AdsConnectionWrapper.Disconnect.
        /// </summary>
        void ExecuteAndDisconnect();
    }
}
