using System.Diagnostics;
using System.IO;

namespace ZalsaLix.Utilities.Tests
{
    /// <summary>
    /// Builds small stand-in programs with mcs: a product version, a platform, and a Main that
    /// writes "started.txt" into its working directory.
    /// </summary>
    public static class FakeProgram
    {
        public static void Build(string path, string version, string platform = "anycpu")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var source = path + ".cs";
            File.WriteAllText(source,
                "[assembly: System.Reflection.AssemblyInformationalVersion(\"" + version + "\")]\n" +
                "class Program { static void Main() { System.IO.File.WriteAllText(\"started.txt\", \"started\"); } }\n");
            using (var mcs = Process.Start(new ProcessStartInfo("mcs", $"-platform:{platform} -out:\"{path}\" \"{source}\"") { UseShellExecute = false }))
            {
                mcs.WaitForExit();
            }
            File.Delete(source);
        }
    }
}
