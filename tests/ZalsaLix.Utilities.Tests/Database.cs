/*
 * Builds a throwaway data folder laid out as v23\data with a layouts subfolder, creates a
 * password-protected data dictionary in it over a bare-folder connection, and points the
 * process-wide settings and credentials at it. The constructor then wires the services in
 * dependency order: events and progress, IO and system info, LawInfoService (which validates the
 * data folder name), the connection wrapper over it, and the table, dictionary, info and
 * comparison services over that connection. Tests set up tables through Create and Sql, call
 * InstallPrograms when a programs path must validate, and rely on Dispose to disconnect, clear the
 * settings and delete the folder. Because Settings.Default is shared, two instances alive at once
 * overwrite each other's paths.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using Advantage.Data.Provider;
using IWshRuntimeLibrary;
using Prism.Events;
using ZalsaLix.Utilities.Common.BLL.Services;
using ZalsaLix.Utilities.Common.Properties;
using ZalsaLix.Utilities.Common.Services;
using ZalsaLix.Utilities.Legacy.BLL.BusinessObjects;
using ZalsaLix.Utilities.Legacy.BLL.DataAccess;
using ZalsaLix.Utilities.Legacy.BLL.Repositories;
using ZalsaLix.Utilities.Legacy.BLL.Services;
using ZalsaLix.Utilities.Legacy.BLL.SharedUtilities;

namespace ZalsaLix.Utilities.Tests
{
    /// <summary>
    /// A data folder with a data dictionary made through the ADS stand-in, and the services over it
    /// joined as the program joins them.
    /// </summary>
    public class Database : IDisposable
    {
        public Database()
        {
            Folder = new TempFolder();
            // Forward slashes become backslashes so every path built from this one uses Windows
            // separators, as the dictionary SQL below does. The folder is named v23 because
            // ValidateVersionPath rejects a path that does not end with v23 (LawInfoTests checks
            // that message).
            VersionPath = Folder.Path.Replace('/', '\\') + "\\v23";
            DataPath = VersionPath + "\\data";
            // CreateDirectory makes the whole chain, v23, data and layouts, in one call, before
            // the dictionary file is created inside data.
            Directory.CreateDirectory(DataPath + "\\layouts");
            // No dictionary exists yet, so this connection is to the bare folder. It is disposed
            // before any service opens its own connection.
            using (var free = new AdsConnection("Data Source=" + DataPath + ";"))
            {
                free.Open();
                new AdsCommand("CREATE DATABASE [" + DataPath + "\\abacus.add] PASSWORD 'secret'", free).ExecuteNonQuery();
            }

            // These credentials match the administrative user and the password the dictionary was
            // just created with, which the services' connections use.
            DBConfig.Username = "AdsSys";
            DBConfig.Password = "secret";
            // Settings.Default is shared by the whole process, so Dispose sets these back to null
            // for the next test.
            Settings.Default.VersionPath = VersionPath;
            Settings.Default.DataFolderName = "data";

            Events = new EventAggregator();
            Progress = new ProgressService(Events);
            IO = new IOExtensionService(Log, FileSystem);
            var sysInfo = new SysInfoService(Log, IO, new RegistryService(Log));
            LawInfo = new LawInfoService(FileSystem, Events, Log, IO, sysInfo, new IniService(Log),
                new AbacusShortcuts(Log, FileSystem, IO, sysInfo, new WshShell()), new ProcessExtensionService(Log));
            // After this call LawInfo holds the dictionary path, ending in abacus.add as
            // LawInfoTests shows, which the connection wrapper built next depends on.
            LawInfo.ValidateDataFolderName("data");
            Connection = new AdsConnectionWrapper(Log, FileSystem, Events, LawInfo);
            Tables = new DataTables(Log, Connection, Events);
            Dictionary = new DataDictionaryRepository(FileSystem, Events, Log, IO, LawInfo, Connection);
            TableInfo = new TableInfoService(Log, Progress, IO, LawInfo, Connection, Dictionary);
            TableComparison = new TableComparisonService(Log, TableInfo);
        }

        /// <summary>
        /// Installs a stand-in lawwin.exe of a supported version and validates the programs path,
        /// which turns data access on.
        /// </summary>
        public string InstallPrograms(string version = "23.22a")
        {
            var programs = Folder.Path.Replace('/', '\\') + "\\programs";
            // The compiled lawwin.exe carries the given version as its informational version,
            // which ValidateProgramsPath reads. The default 23.22a turns data access on, while
            // LawInfoTests shows a 23.3 build is refused with DataAccessUnsupportedException.
            FakeProgram.Build(Folder.File("programs/lawwin.exe"), version);
            // The validated path is stored in the shared settings, where later code reads it and
            // Dispose clears it.
            Settings.Default.ProgramsPath = LawInfo.ValidateProgramsPath(programs);
            return programs;
        }

        /// <summary>
        /// Each call builds a new repair service over the shared connection, dictionary and info
        /// services. NewMergeTables gets a TableRepair of its own from this method.
        /// </summary>
        public TableRepair NewTableRepair() =>
            new TableRepair(FileSystem, Events, Log, Progress, LawInfo, Connection, Dictionary, TableInfo, TableComparison);

        public MergeTables NewMergeTables() =>
            new MergeTables(Events, Log, Progress, IO, LawInfo, Connection, Dictionary, TableInfo, TableComparison, NewTableRepair());

        public TempFolder Folder { get; }
        public string VersionPath { get; }
        public string DataPath { get; }
        public LoggingService Log => Folder.Log;
        public FileSystem FileSystem { get; } = new FileSystem();
        public EventAggregator Events { get; }
        public ProgressService Progress { get; }
        public IOExtensionService IO { get; }
        public LawInfoService LawInfo { get; }
        public AdsConnectionWrapper Connection { get; }
        public DataTables Tables { get; }
        public DataDictionaryRepository Dictionary { get; }
        public TableInfoService TableInfo { get; }
        public TableComparisonService TableComparison { get; }

        /// <summary>
        /// Tables are .adt files directly in the data folder, so "law1" gives
        /// ...\v23\data\law1.adt.
        /// </summary>
        public string TablePath(string table) => DataPath + "\\" + table + ".adt";

        /// <summary>
        /// Creates a table in the dictionary with the given rows, each the text of a VALUES list.
        /// </summary>
        public void Create(string table, string columns, params string[] rows)
        {
            Sql($"CREATE TABLE [{table}] ({columns})");
            foreach (var row in rows)
            {
                Sql($"INSERT INTO [{table}] VALUES ({row})");
            }
        }

        public int Sql(string sql)
        {
            // Connect with no arguments opens the dictionary connection. DictionaryTests switch
            // the same wrapper to a free-table folder with Connect(true, folder), so reconnecting
            // here puts each statement back on the dictionary.
            Connection.Connect();
            return Connection.ExecuteNonQuery(sql);
        }

        public void Dispose()
        {
            // The connection into the folder is closed before Folder.Dispose removes the folder.
            Connection.Disconnect(true);
            Settings.Default.VersionPath = null;
            Settings.Default.DataFolderName = null;
            Settings.Default.ProgramsPath = null;
            Folder.Dispose();
        }
    }
}
