/*
 * Checks the text of the dictionary and free-table connection strings built by
 * AdsConnectionStringGenerator, how the local-server setting picks the server type, and how
 * AdsConnectionHandler masks secrets when it reports its string.
 */
using System.IO.Abstractions;
using Xunit;
using ZalsaLix.Utilities.Common.Properties;
using ZalsaLix.Utilities.DataAccess;

namespace ZalsaLix.Utilities.Tests
{
    public class ConnectionStringTests
    {
        [Fact]
        public void Generator_BuildsDictionaryAndFreeConnectionStrings()
        {
            // Compared with the handler test below, which passes false as the last flag, setting
            // that flag to true adds CommType=TCP_IP.
            var dictionary = new AdsConnectionStringGenerator(@"\data", "user", "secret", true, false, true).Build();
            Assert.Equal(@"Data Source=\data\abacus.add; TableType=ADT; ServerType=REMOTE|LOCAL; User ID=user; Password=secret; TrimTrailingSpaces=TRUE;" +
                         " EncryptionType=AES256; DDPassword=<DD_PASSWORD>; CommType=TCP_IP;", dictionary);

            var free = new AdsConnectionStringGenerator(@"\data", true, true, false).Build();
            Assert.Equal(@"Data Source=\data; ServerType=REMOTE; TableType=ADT; TrimTrailingSpaces=True; EncryptionType=AES256;", free);
        }

        [Fact]
        public void Generator_LocalServerSettingAppliesUnlessRemoteIsForced()
        {
            try
            {
                Settings.Default.UseAdvantageLocalServer = true;
                Assert.Equal("LOCAL", new AdsConnectionStringGenerator(@"\data", "u", "p", false, false, false).ServerTypeToUse);
                // Settings.Default is shared state. Setting the fifth flag to true forces REMOTE
                // even when the local-server setting is on.
                Assert.Equal("REMOTE", new AdsConnectionStringGenerator(@"\data", "u", "p", false, true, false).ServerTypeToUse);
            }
            finally
            {
                Settings.Default.UseAdvantageLocalServer = false;
            }
        }

        [Fact]
        public void Handler_MasksCredentialsAndDictionaryPassword()
        {
            using (var folder = new TempFolder())
            {
                var handler = new AdsConnectionHandler(folder.Log, new FileSystem());

                handler.ConnectionString = new AdsConnectionStringGenerator(@"\data", "admin", "pw1", true, false, false).Build();
                // The User ID, Password and DDPassword values are replaced by ***, and the rest of
                // the string is kept.
                Assert.Equal(@"Data Source=\data\abacus.add; TableType=ADT; ServerType=REMOTE|LOCAL; User ID=***; Password=***; TrimTrailingSpaces=TRUE; EncryptionType=AES256; DDPassword=***;",
                             handler.GetConnectionString());

                var free = new AdsConnectionStringGenerator(@"\data", true, false, false).Build();
                handler.ConnectionString = free;
                // A free-table string carries no credentials, so it comes back unchanged.
                Assert.Equal(free, handler.GetConnectionString());
            }
        }
    }
}
