/*
 * Wires up the services by hand, each built from those made before it, then runs one reporting
 * pass over a data folder. The argument is split into a parent folder, validated as the version
 * path, and a last part, validated as the data folder name, and both are stored in
 * Settings.Default. The data dictionary's tables are then printed with their record counts,
 * followed by the invalid name and matter links from the xref repository. The event aggregator
 * carries the database's request for credentials to a handler that answers from the optional user
 * and password arguments. Exit codes are 0 on success, 1 for a caught data or validation error and
 * 2 when no argument is given.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using Advantage.Data.Provider;
using IWshRuntimeLibrary;
using Prism.Events;
using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Common.BLL.Services;
using ZalsaLix.Utilities.Common.Properties;
using ZalsaLix.Utilities.Common.Services;
using ZalsaLix.Utilities.Legacy.BLL.BusinessObjects;
using ZalsaLix.Utilities.Legacy.BLL.DataAccess;
using ZalsaLix.Utilities.Legacy.BLL.Repositories;
using ZalsaLix.Utilities.Legacy.BLL.Services;

namespace ZalsaLix.Utilities.Example
{
    /// <summary>
    /// Usage: ZalsaLix.Utilities.Example.exe &lt;version path&gt;\&lt;data folder&gt; [user password]
    /// Validates the data folder, lists the data dictionary's tables with their record counts and
    /// reports invalid name and matter links. The user and password answer the database's request
    /// for credentials.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments nothing is built and the program exits with 2; a single argument
            // is enough, and the credentials are optional.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: ZalsaLix.Utilities.Example.exe <version path>\\<data folder> [user password]");
                return 2;
            }

            var settings = Settings.Default;
            var log = new LoggingService(Path.Combine(Path.GetTempPath(), "ZalsaLixUtilities.log"));
            var events = new EventAggregator();
            var fileSystem = new FileSystem();
            var registry = new RegistryService(log);
            var ini = new IniService(log);
            var ioExtensions = new IOExtensionService(log, fileSystem);
            var sysInfo = new SysInfoService(log, ioExtensions, registry);
            var shortcuts = new AbacusShortcuts(log, fileSystem, ioExtensions, sysInfo, new WshShell());
            var processes = new ProcessExtensionService(log);
            var lawInfo = new LawInfoService(fileSystem, events, log, ioExtensions, sysInfo, ini, shortcuts, processes);
            var connection = new AdsConnectionWrapper(log, fileSystem, events, lawInfo);
            var tables = new DataTables(log, connection, events);
            var dictionary = new DataDictionaryRepository(fileSystem, events, log, ioExtensions, lawInfo, connection);
            var tableInfo = new TableInfoService(log, new ProgressService(events), ioExtensions, lawInfo, connection, dictionary);
            var xref = new XrefRepository(log, connection, tables);

            // The handler runs only when the database raises the request; with fewer than three
            // arguments it sets nothing.
            events.GetEvent<AskForCredentials>().Subscribe(database =>
            {
                if (args.Length >= 3)
                {
                    database.SetCredentials(args[1], args[2]);
                }
            });

            try
            {
                // Trailing separators are trimmed so the split below falls at the last real
                // folder: C:\Law\Data\ gives C:\Law as the version path candidate and Data as the
                // folder name, while untrimmed, GetDirectoryName would give C:\Law\Data and
                // GetFileName no name at all.
                var dataPath = args[0].TrimEnd('\\', '/');
                // The value ValidateVersionPath returns is what gets stored, not the raw parent
                // folder.
                settings.VersionPath = lawInfo.ValidateVersionPath(Path.GetDirectoryName(dataPath));
                settings.DataFolderName = Path.GetFileName(dataPath);
                lawInfo.ValidateDataFolderName(settings.DataFolderName);
                Console.WriteLine("Data path: " + lawInfo.DataPath);

                // Its return value is not used; the loop reads dictionary.Tables after this call.
                dictionary.GetTableNames();
                Console.WriteLine("Tables in the data dictionary:");
                foreach (var table in dictionary.Tables)
                {
                    Console.WriteLine($"  {table.Name}: {tableInfo.GetRecordCount(table.Name)} records");
                }

                var names = xref.GetInvalidNameLinks();
                Console.WriteLine($"Invalid name links: {names.Count}");
                foreach (var link in names)
                {
                    Console.WriteLine($"  {link.U_ID}: ID {link.ID} should be {link.IDLaw1} ({link.LastAndFirstLaw1})");
                }

                var matters = xref.GetInvalidMatterLinks();
                Console.WriteLine($"Invalid matter links: {matters.Count}");
                foreach (var link in matters)
                {
                    Console.WriteLine($"  {link.U_ID}: case {link.CaseNum} should be {link.CaseNumLaw3} ({link.MatterNameLaw3})");
                }

                // Disconnect is reached only on the success path; a caught error returns 1 without
                // it.
                connection.Disconnect(true);
                return 0;
            }
            catch (Exception e) when (e is ValidationException || e is DataAccessUnsupportedException || e is DataAccessException || e is DatabaseLockedException || e is AdsException)
            {
                // Only the five exception types in the filter reach here, and only their message
                // is printed; any other exception leaves Main after the finally block.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                // Runs on both the return 0 and the return 1 paths, so the log location is shown
                // whether or not the run succeeded.
                Console.WriteLine("Log file: " + log.LogFilePath);
            }
        }
    }
}
