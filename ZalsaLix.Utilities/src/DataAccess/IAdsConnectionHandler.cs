/*
 * Adds the Advantage-specific members to the general handler contract: the active connection and
 * command, plus client-engine table calls. In AdsConnectionHandler, Connect sets ConnectionNum,
 * and the other members then act on that connection.
 */
using System.Data.Common;
using ZalsaLix.Utilities.Common.Interfaces;
using Advantage.Data.Provider;

namespace ZalsaLix.Utilities.DataAccess
{
    public interface IAdsConnectionHandler : IDataConnectionHandler
    {
        AdsConnection Connection { get; }
        /// <summary>
        /// Key into the shared static connection and command dictionaries; Connect sets it to one
        /// past the largest key in use, or 0 when none are open.
        /// </summary>
        int ConnectionNum { get; set; }
        AdsCommand Command { get; }
        int LastErrorNumber { get; }

        string GetConnectionTypeString();
        string GetServerType();
        string GetCurrentDataPath();

        void Disconnect(DisconnectType disconnectType);

        void DisableAutoIncEnforcement();
        void EnableAutoIncEnforcement();
        AdsExtendedReader ExecuteAdsExtendedReader(bool schemaOnly = false);

        void VerifySQL(string sqlStatement);

        void CopyTable(string tableName, string destinationPath);
        void ACEFreeTable(string tablePath);
        int ACEGetDecimals(string table, string fieldName);
    }
}
