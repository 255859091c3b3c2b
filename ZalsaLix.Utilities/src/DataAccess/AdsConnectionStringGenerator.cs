using System;
using System.IO;
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.Common.Properties;

namespace ZalsaLix.Utilities.DataAccess
{
    /// <summary>
    /// Builds ADS connection strings for either an abacus.add dictionary or a free-table folder.
    /// </summary>
    public class AdsConnectionStringGenerator
    {
        /// <summary>
        ///     Gets or sets the data path for the ADS Connection.
        /// </summary>
        public string DataPath { get; set; }

        /// <summary>
        ///     Gets or sets the user ID for the ADS Connection.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        ///     Gets or sets the password for the ADS Connection
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        ///     Gets or sets whether the connection is a free connection or not.
        /// </summary>
        public bool IsFreeConnection { get; set; }

        /// <summary>
        ///     Gets or sets whether we are connecting to an encrypted database or not.
        /// </summary>
        public bool IsDatabaseEncrypted { get; set; }

        /// <summary>
        /// Gets or sets the ADS server type to use in the generated connection string (REMOTE, LOCAL, etc.).
        /// Supports connecting to multiple ADS server types at one time, so this can contain more than one type (REMOTE|LOCAL).
        /// </summary>
        public string ServerTypeToUse { get; set; } = "REMOTE|LOCAL";

        /// <summary>
        /// Application settings used to decide whether the local ADS server is preferred.
        /// </summary>
        private readonly Settings _settings = Settings.Default;

        /// <summary>
        /// Gets or sets whether we use TCP for the connection type.
        /// </summary>
        public bool UseTcp { get; set; }

        /// <summary>
        ///     Creates a new instance of the ADS Connection String Generator for dictionary "abacus.add" connections.
        /// </summary>
        /// <param name="dataPath">The directory containing the abacus.add.</param>
        /// <param name="username">Username to connect with.</param>
        /// <param name="password">Password to connect with.</param>
        /// <param name="isDatabaseEncrypted">Whether the database is encrypted or not.</param>
        /// <param name="forceRemoteServer">Whether to use only the remote ADS server.</param>
        /// <param name="useTcp">Whether to use TCP for the connection type.</param>
        public AdsConnectionStringGenerator(string dataPath, string username, string password, bool isDatabaseEncrypted, bool forceRemoteServer, bool useTcp)
        {
            // The server type defaults to REMOTE|LOCAL. forceRemoteServer takes priority over the
            // local-server setting.
            DataPath = dataPath;
            Username = username;
            Password = password;

            IsDatabaseEncrypted = isDatabaseEncrypted;
            if (forceRemoteServer)
            {
                this.ServerTypeToUse = "REMOTE";
            }
            else if(_settings.UseAdvantageLocalServer)
            {
                this.ServerTypeToUse = "LOCAL";
            }

            UseTcp = useTcp;
        }

        /// <summary>
        /// Creates a new instance of the ADS Connection String Generator for free table connections.
        /// </summary>
        /// <param name="dataPath">Path to the folder containing the free tables.</param>
        /// <param name="isFreeConnection">Whether the connection is a free table connection.</param>
        /// <param name="forceRemoteServer">Whether to use only the remote ADS server.</param>
        /// <param name="useTcp">Whether to use TCP for the connection type.</param>
        public AdsConnectionStringGenerator(string dataPath, bool isFreeConnection, bool forceRemoteServer, bool useTcp)
        {
            // This constructor never sets Username, Password or IsDatabaseEncrypted, so a
            // dictionary build from it gives empty credentials.
            DataPath = dataPath;
            IsFreeConnection = isFreeConnection;

            if (forceRemoteServer)
            {
                this.ServerTypeToUse = "REMOTE";
            }
            else if (_settings.UseAdvantageLocalServer)
            {
                this.ServerTypeToUse = "LOCAL";
            }

            UseTcp = useTcp;
        }

        /// <summary>
        ///     Builds a connection string based on the provided data path and other various attributes.
        /// </summary>
        /// <returns>Specific connection string generated from the provided parameters.</returns>
        public string Build()
        {
            // Defaults to data dictionary connection.
            string connectionString = "Data Source=" + DataPath + "\\abacus.add" +
                "; TableType=ADT" +
                "; ServerType=" + ServerTypeToUse +
                "; User ID=" + Username +
                "; Password=" + Password +
                "; TrimTrailingSpaces=TRUE;";

            // A free connection replaces the dictionary string completely and is always marked
            // AES256, whatever IsDatabaseEncrypted says.
            if (IsFreeConnection)
            {
                // Free connection, remove username, password, data dictionary.
                connectionString = "Data Source=" + DataPath +
                    "; ServerType=" + ServerTypeToUse +
                    "; TableType=ADT" +
                    "; TrimTrailingSpaces=True" +
                    "; EncryptionType=AES256;";
            }
            else
            {
                // Valid dictionary connection, check if we are connecting to an encrypted data set and add encryption to the end of the connection string.
                if (IsDatabaseEncrypted)
                {
                    // Each segment ends with ';', so appended options begin with a space. The
                    // masking in the handler depends on that ';'.
                    connectionString += " EncryptionType=AES256; DDPassword=<DD_PASSWORD>;";
                }
            }
            if (UseTcp)
            {
                // Applies to both the dictionary and free connection forms.
                connectionString += " CommType=TCP_IP;";
            }
            return connectionString;
        }
    }
}
