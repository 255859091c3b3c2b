using System;
using System.IO;
using Microsoft.Win32;
using Xunit;
using ZalsaLix.Utilities.Common.BLL.Services;

namespace ZalsaLix.Utilities.Tests
{
    public class WindowsServiceTests
    {
        [Fact]
        public void Ini_TypedReadsFallBackAndWritesAndDeletes()
        {
            using (var folder = new TempFolder())
            {
                var path = folder.Path.Replace('/', '\\') + "\\lawwin.ini";
                File.WriteAllText(path, "[Main]\r\nDataPath = \\\\server\\data \r\nFlag=TRUE\r\nCount=12\r\nBad=yes\r\n\r\n[Msgs]\r\nLastUser=AB\r\n");
                var ini = new IniService(folder.Log);

                Assert.Equal("\\\\server\\data", ini.Read(path, "datapath", "main"));
                Assert.Equal("fallback", ini.Read(path, "Missing", "Main", "fallback"));
                Assert.True(ini.ReadAsBool(path, "Flag", "Main"));
                Assert.True(ini.ReadAsBool(path, "Bad", "Main", true));
                Assert.Equal(12, ini.ReadAsInt(path, "Count", "Main"));
                Assert.Equal(7, ini.ReadAsInt(path, "Bad", "Main", 7));
                Assert.Equal(new DateTime(2020, 1, 2), ini.ReadAsDateTime(path, "Missing", new DateTime(2020, 1, 2), "Main"));

                ini.Write(path, "Stamp", "2021-03-04", "Main");
                ini.Write(path, "AutoLogOn", "CD", "New");
                Assert.Equal(new DateTime(2021, 3, 4), ini.ReadAsDateTime(path, "Stamp", DateTime.MinValue, "Main"));
                Assert.True(ini.KeyExists(path, "AutoLogOn", "New"));

                ini.DeleteKey(path, "Count", "Main");
                Assert.False(ini.KeyExists(path, "Count", "Main"));
                Assert.True(ini.KeyExists(path, "Flag", "Main"));

                ini.DeleteSection(path, "Msgs");
                Assert.False(ini.KeyExists(path, "LastUser", "Msgs"));
                Assert.Equal("CD", ini.Read(path, "AutoLogOn", "New"));
            }
        }
    }
}
