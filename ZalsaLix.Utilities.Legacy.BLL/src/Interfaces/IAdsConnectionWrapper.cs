using ZalsaLix.Utilities.Common.BLL.Interfaces;
using Advantage.Data.Provider;
using System;

namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    /// <summary>
    /// Connection to the database through the Advantage provider. The Was and Is methods classify
    /// provider error numbers so callers can branch on the kind of failure.
    /// </summary>
    public interface IAdsConnectionWrapper : IDataConnectionWrapper, IDisposable
    {
        /// <summary>
        /// Determines whether the ADS connection created skips checking for an empty users table. Setting
        /// this to true can increase performance for issues of large data that can be done without
        /// exclusive rights to the table, but should never be set to true otherwise since operations
        /// requiring exclusive rights will not be able to use the connection.
        /// </summary>
        bool SkipUsersCheck { get; set; }
        /// <summary>
        /// Controls whether pending writes are flushed when the connection is closed.
        /// </summary>
        bool FlushOnDisconnect { get; set; }
        bool ForceRemoteServer { get; }
        bool UseTcp { get; }
        bool MakeFreeConnection { get; }
        IntPtr GetConnectionHandle();
        void SetCredentials(string username, string password);
        void Connect(bool isFreeConnection = false, string dataPath = null, bool forceRemoteServer = false, bool useTcp = false);
        /// <summary>
        /// Passing true for disconnectAll releases every connection, including exclusive ones.
        /// </summary>
        void Disconnect(bool disconnectAll);
        void FlushConnections();
        void DisableAutoIncEnforcement();
        void EnableAutoIncEnforcement();
        /// <summary>
        /// hideQuery keeps the statement text out of logs and messages.
        /// </summary>
        int ExecuteNonQuery(string sqlStatement, bool hideQuery, bool autoCorrectError);
        AdsExtendedReader ExecuteExtendedReader(string sqlStatement, bool hideQuery = false, bool schemaOnly = false);
        void VerifySQL(string sqlStatement, bool hideQuery = false);
        void SaveBackup(string tablePath, bool promptFailure = true, bool alwaysOverwrite = false);
        int GetFieldDecimals(string table, string fieldName);
        void FreeTable(string tablePath);
        bool AdsConnectionErrorOccurred(int number);
        bool IsTableNotInDataDictionary(int number);
        bool IsTableDataDictionaryBound(int number);
        bool CouldTableNotBeOpened(int number);
        /// <summary>
        /// These take the number from an AdsException; for example, DeleteInvalidLinks uses
        /// WasSQLCancelled to turn a cancelled query into OperationCanceledException.
        /// </summary>
        bool WasRecordNotUnique(int number);
        bool WasSQLCancelled(int number);
        bool IsTableNotInDictionaryOrNotEncrypted(int number);
        /// <summary>
        /// Checks an exception number to see if an error occurred in an index during execution of something
        /// </summary>
        /// <param name="number">The exception number from the error thrown</param>
        bool WasErrorInIndex(int number);
    }
}
