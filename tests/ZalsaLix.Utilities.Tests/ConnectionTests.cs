/*
 * Integration tests against a real Advantage data folder built by the Database helper. Several
 * tests start AdsClient under mono as a second connected program. They check that the
 * connected-users service and the connection wrapper see that program, refuse to connect past it
 * and can end it. Other tests cover credential prompts, backup warnings, invalid document links,
 * and the connection handler's transactions, triggers, table copies and connection bookkeeping.
 * Globals.AllowEndingConnections and the local-server setting are static, so the tests that change
 * them reset them in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using ZalsaLix.Utilities.Common;
using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Common.BLL.Services;
using ZalsaLix.Utilities.Common.Properties;
using ZalsaLix.Utilities.DataAccess;
using ZalsaLix.Utilities.Legacy.BLL.Base;
using ZalsaLix.Utilities.Legacy.BLL.BusinessObjects;
using ZalsaLix.Utilities.Legacy.BLL.Services;
using ZalsaLix.Utilities.Legacy.Models;

namespace ZalsaLix.Utilities.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// Launches the client from the test's base directory with its output redirected, then
        /// waits for its "ready" line. The client prints that line only after it opens the given
        /// table, so the caller can rely on both the connection and the open table.
        /// </summary>
        private static Process StartClient(Database db, string table)
        {
            var client = Process.Start(new ProcessStartInfo("mono", "AdsClient.exe \"Data Source=" + db.DataPath + "\\abacus.add; User ID=AdsSys; Password=secret\" " + table)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            Assert.Equal("ready", client.StandardOutput.ReadLine());
            return client;
        }

        /// <summary>
        /// Builds the service from the fixture's shared file system, log, IO, law info, connection
        /// and dictionary, with a SysInfoService over a RegistryService.
        /// </summary>
        private static ConnectedUsersService NewConnectedUsers(Database db) =>
            new ConnectedUsersService(db.FileSystem, db.Log, db.IO, new SysInfoService(db.Log, db.IO, new RegistryService(db.Log)), db.LawInfo, db.Connection, db.Dictionary);

        [Fact]
        public void ConnectedUsers_SeesAnotherProgramAndItsTablesAndEndsIt()
        {
            using (var db = new Database())
            {
                db.Create("law1", "[ID] char(10)");
                db.Create("law3", "[ID] char(10)");
                var client = StartClient(db, "law1");
                try
                {
                    var users = NewConnectedUsers(db);

                    // The check throws while the client is connected and names the client program
                    // in its message. Users then holds a single entry for the client, with this
                    // account and machine because the client runs locally.
                    var locked = Assert.Throws<DatabaseLockedException>(() => users.IsDBLocked());
                    Assert.Contains("AdsClient.exe", locked.Message);
                    var user = Assert.Single(users.Users);
                    Assert.Equal(Environment.UserName, user.Username);
                    Assert.Equal(Environment.MachineName, user.MachineName);

                    users.CheckTablesOpen();
                    // The client opened only law1, so law3 must not appear.
                    Assert.Equal(new List<string> { "law1" }, user.TablesOpen);

                    // The per-table check lists the client for law1 but nobody for law3, which the
                    // client never opened.
                    users.CheckDBLockedManagementAPI("law1");
                    Assert.Single(users.TableUsers);
                    users.CheckDBLockedManagementAPI("law3");
                    Assert.Empty(users.TableUsers);

                    // Only the program's own setting allows ending connections.
                    Assert.Throws<InvalidOperationException>(() => users.KillUserConnection(user));

                    var killed = new List<DBUser>();
                    // The stub publishes on the caller's thread, so killed is filled by the time
                    // Execute returns.
                    db.Events.GetEvent<NotifyUserKilled>().Subscribe(killed.Add);
                    Globals.AllowEndingConnections = true;
                    new DBUserBO(user, db.Events, db.Log, users).KillUser.Execute(null);

                    Assert.Equal(new[] { user }, killed);
                    // After the kill, the client's next "SELECT 1" poll fails with AdsException,
                    // so the client prints "ended" and exits.
                    Assert.Equal("ended", client.StandardOutput.ReadLine());
                    // The check is run again to refresh Users, and this time it must not throw.
                    users.IsDBLocked();
                    Assert.Empty(users.Users);

                    var failed = new List<DBUser>();
                    db.Events.GetEvent<NotifyKillingFailed>().Subscribe(failed.Add);
                    // The same user's connection is already gone, so a second kill publishes
                    // NotifyKillingFailed instead.
                    new DBUserBO(user, db.Events, db.Log, users).KillUser.Execute(null);
                    Assert.Equal(new[] { user }, failed);
                }
                finally
                {
                    Globals.AllowEndingConnections = false;
                    // The client may already have exited on its own, after "ended" or at its
                    // 60-second limit, so it is killed only if it is still running.
                    if (!client.HasExited) client.Kill();
                }
            }
        }

        [Fact]
        public void ConnectedUsers_LocalServerChecksForLockedTableFiles()
        {
            using (var db = new Database())
            {
                db.Create("law1", "[ID] char(10)");
                var users = NewConnectedUsers(db);
                // This setting switches IsDBLocked to checking the table files. The check passes
                // while the files are free and throws while an exclusive FileShare.None handle
                // holds the law1 table.
                Settings.Default.UseAdvantageLocalServer = true;
                try
                {
                    users.IsDBLocked();
                    using (File.Open(db.TablePath("law1"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        Assert.Throws<DatabaseLockedException>(() => users.IsDBLocked());
                    }
                }
                finally
                {
                    Settings.Default.UseAdvantageLocalServer = false;
                }
            }
        }

        [Fact]
        public void Wrapper_RefusesAConnectionWhileAnotherProgramIsConnected()
        {
            using (var db = new Database())
            {
                db.Create("law1", "[ID] char(10)");
                // The fixture's own connection is closed first, so that Connect runs the users
                // check against the client.
                db.Connection.Disconnect();
                var client = StartClient(db, "law1");
                try
                {
                    Assert.Throws<DatabaseLockedException>(() => db.Connection.Connect());
                    Assert.False(db.Connection.IsConnected);
                    // SkipUsersCheck bypasses the check, so the same Connect now succeeds with the
                    // client still connected.
                    db.Connection.SkipUsersCheck = true;
                    db.Connection.Connect();
                    Assert.True(db.Connection.IsConnected);
                }
                finally
                {
                    client.Kill();
                }
            }
        }

        [Fact]
        public void Wrapper_AsksForCredentialsWhenTheLoginIsRefused()
        {
            using (var db = new Database())
            {
                db.Connection.SetCredentials("AdsSys", "wrong");
                var asked = 0;
                // The handler counts the prompts and supplies the right password, so Connect
                // retries and succeeds after exactly one prompt.
                db.Events.GetEvent<ZalsaLix.Utilities.Legacy.BLL.DataAccess.AskForCredentials>().Subscribe(c => { asked++; c.SetCredentials("AdsSys", "secret"); });

                db.Connection.Connect();
                Assert.Equal(1, asked);
                Assert.True(db.Connection.IsConnected);

                db.Connection.Disconnect();
                db.Connection.SetCredentials("AdsSys", "wrong");
                var events = new Prism.Events.EventAggregator();
                // This wrapper uses a fresh aggregator with no AskForCredentials subscriber, so
                // the refused login surfaces as DataAccessException 7078 instead of a retry.
                var unanswered = new ZalsaLix.Utilities.Legacy.BLL.DataAccess.AdsConnectionWrapper(db.Log, db.FileSystem, events, db.LawInfo);
                var ex = Assert.Throws<DataAccessException>(() => unanswered.Connect(false, db.DataPath));
                Assert.Equal(7078, ex.Number);

                // A backup that cannot connect warns once, then fails with the login's number.
                var warnings = new List<string>();
                events.GetEvent<ZalsaLix.Utilities.Common.Events.ShowMsgBox>().Subscribe(e => warnings.Add(e.Title));
                // BackupWarned is static, so it is cleared here to make the single warning appear
                // whatever earlier tests did.
                ZalsaLix.Utilities.Legacy.BLL.DataAccess.DBConfig.BackupWarned = false;
                Assert.Equal(7078, Assert.Throws<DataAccessException>(() => unanswered.SaveBackup("law1")).Number);
                Assert.Equal(new[] { "Backup Failed" }, warnings);
            }
        }

        /// <summary>
        /// Exposes TestLinkPath and supplies a delete statement that matches the two rows under the
        /// missing folder.
        /// </summary>
        private class DocumentLinks : LinkedFilesBase
        {
            public DocumentLinks(Database db) : base(db.Progress, db.Log, db.IO, db.LawInfo, db.Connection)
            {
            }

            /// <summary>
            /// Passed by ref to TestLinkPath, which adds the parent folder of each invalid path to
            /// it.
            /// </summary>
            public List<string> InvalidParentPaths = new List<string>();

            public bool IsInvalid(string path) => TestLinkPath(path, ref InvalidParentPaths);

            public override string GenerateDeleteInvalidLinksSQL() => "DELETE FROM [lawdocs] WHERE [PATH] LIKE '%missing%'";
        }

        [Fact]
        public void LinkedFiles_FindCountAndDeleteInvalidLinks()
        {
            using (var db = new Database())
            {
                var docs = db.Folder.File("docs");
                Directory.CreateDirectory(docs);
                File.WriteAllText(docs + "/here.doc", "");
                // After this call, the {Abacus}\docs\here.doc path below is expected to resolve to
                // the real file.
                db.LawInfo.ValidateVersionPath(db.VersionPath);
                db.Create("lawdocs", "[PATH] char(200)", $"'{docs}/here.doc'", $"'{docs}/missing/a.doc'", $"'{docs}/missing/b.doc'");
                var links = new DocumentLinks(db);

                Assert.False(links.IsInvalid("{Abacus}\\docs\\here.doc"));
                Assert.True(links.IsInvalid(docs + "/missing/a.doc"));
                Assert.True(links.IsInvalid(docs + "/missing/b.doc"));
                Assert.True(links.IsInvalid(""));
                // Both missing files share one parent, which is recorded once, and the empty path
                // adds no parent.
                Assert.Equal(new[] { docs + "/missing" }, links.InvalidParentPaths);

                var invalid = new List<string> { docs + "/missing/a.doc", docs + "/missing/b.doc" };
                links.PopulateInvalidParentsAndCount(links.InvalidParentPaths, invalid);
                // Both invalid paths fall under the one parent, which gives it a count of 2.
                Assert.Equal(2, Assert.Single(links.InvalidParents).Count);

                links.BuildStatistics(3, invalid);
                // The first three numbers are expected to be the total passed in (3), the one
                // invalid parent folder and the two invalid links.
                Assert.Equal(new[] { "3", "1", "2" }, links.Statistics.Take(3).Select(s => s.Number));

                // The override's statement removes the two rows under the missing folder, and the
                // count comes back through the out argument.
                links.DeleteInvalidLinks(out var deleted);
                Assert.Equal(2, deleted);
            }
        }

        [Fact]
        public void Handler_ConnectsDisconnectsAndRunsTransactionsTriggersAndCopies()
        {
            using (var db = new Database())
            {
                db.Create("law1", "[ID] char(10)", "'A'");
                // The fixture's connection is dropped so that the two handlers below open their
                // own connections.
                db.Connection.Disconnect(true);
                // One handler opens the data dictionary with credentials and the other opens the
                // folder as free tables. Both read the same law1 table.
                var dictionary = new AdsConnectionHandler(db.Log, db.FileSystem) { ConnectionString = new AdsConnectionStringGenerator(db.DataPath, "AdsSys", "secret", false, false, false).Build() };
                var free = new AdsConnectionHandler(db.Log, db.FileSystem) { ConnectionString = new AdsConnectionStringGenerator(db.DataPath, true, false, false).Build() };

                dictionary.Connect();
                free.Connect();
                Assert.Equal("Data dictionary", dictionary.GetConnectionTypeString());
                Assert.Equal("Free", free.GetConnectionTypeString());
                Assert.Equal(db.DataPath, dictionary.GetCurrentDataPath());
                Assert.Equal("REMOTE", dictionary.GetServerType());

                dictionary.BeginTransaction();
                dictionary.CreateCommand("INSERT INTO [law1] VALUES ('B')");
                Assert.Equal(1, dictionary.ExecuteNonQuery());
                dictionary.RollbackTransaction();
                dictionary.CreateCommand("SELECT COUNT(*) FROM [law1]");
                // Only the row 'A' remains after the rollback, and COUNT(*) comes back boxed as a
                // long.
                Assert.Equal(1L, dictionary.ExecuteScalar());
                dictionary.BeginTransaction();
                dictionary.CreateCommand("INSERT INTO [law1] VALUES ('C')");
                dictionary.ExecuteNonQuery();
                // The committed insert stays, which brings the count to 2.
                dictionary.CommitTransaction();
                dictionary.CreateCommand("SELECT COUNT(*) FROM [law1]");
                Assert.Equal(2L, dictionary.ExecuteScalar());

                dictionary.DisableTriggers();
                dictionary.EnableTriggers();
                free.DisableTriggers();
                // Blank SQL fails with ArgumentException, while a statement that names an unknown
                // column fails in the provider with AdsException.
                Assert.Throws<ArgumentException>(() => dictionary.VerifySQL(" "));
                dictionary.VerifySQL("SELECT [ID] FROM [law1]");
                Assert.Throws<Advantage.Data.Provider.AdsException>(() => dictionary.VerifySQL("SELECT [NOPE] FROM [law1]"));

                Directory.CreateDirectory(db.DataPath + "\\copy");
                dictionary.CopyTable("law1", db.DataPath + "\\copy");
                // The free connection reads the copied table by its full file path, so a count of
                // 2 shows that CopyTable carried both rows.
                free.CreateCommand("SELECT COUNT(*) FROM [" + db.DataPath + "\\copy\\law1.adt]");
                Assert.Equal(2L, free.ExecuteScalar());

                dictionary.Disconnect();
                Assert.False(dictionary.IsConnected);
                Assert.True(free.IsConnected);
                dictionary.Connect();
                // The plain Disconnect above closed only its own handler, while DisconnectType.All
                // also closes the other handler's connection and empties the static Connections
                // list.
                dictionary.Disconnect(DisconnectType.All);
                Assert.False(free.IsConnected);
                Assert.Empty(AdsConnectionHandler.Connections);
                // A number freed by a disconnect and reused does not clash with one still held.
                var third = new AdsConnectionHandler(db.Log, db.FileSystem) { ConnectionString = new AdsConnectionStringGenerator(db.DataPath, true, false, false).Build() };
                dictionary.Connect();
                free.Connect();
                third.Connect();
                dictionary.Disconnect();
                dictionary.Connect();
                free.Disconnect();
                free.Connect();
                // After the interleaved disconnects and reconnects, each of the three handlers
                // still holds its own entry.
                Assert.Equal(3, AdsConnectionHandler.Connections.Count);
                free.Disconnect(DisconnectType.Flush);
                // The Flush kind of disconnect also closes the connection.
                Assert.False(free.IsConnected);

                dictionary.ConnectionString = new AdsConnectionStringGenerator(db.DataPath + "\\nowhere", "AdsSys", "secret", false, false, false).Build();
                // The data path does not exist, so Connect throws AdsException 6420 and the
                // handler keeps that number as LastErrorNumber.
                Assert.Equal(6420, Assert.Throws<Advantage.Data.Provider.AdsException>(() => dictionary.Connect()).Number);
                Assert.Equal(6420, dictionary.LastErrorNumber);
            }
        }
    }
}
