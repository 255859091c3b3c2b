// Part of the ADS stand-in: makes a data folder (args[0]) with a data dictionary whose user is
// AdsSys with the password "sample", then runs the SQL text in args[1] on it. Lines starting with
// "--" are comments.
using System;
using System.IO;
using System.Linq;
using Advantage.Data.Provider;

namespace AdsSample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var folder = args[0].TrimEnd('/');
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(Path.Combine(folder, "layouts"));

            using (var free = new AdsConnection("Data Source=" + folder))
            {
                free.Open();
                new AdsCommand("CREATE DATABASE [" + folder + "/abacus.add] PASSWORD 'sample'", free).ExecuteNonQuery();
            }

            var script = string.Join("\n", File.ReadAllLines(args[1]).Where(line => !line.TrimStart().StartsWith("--")));
            using (var dictionary = new AdsConnection("Data Source=" + folder + "/abacus.add; User ID=AdsSys; Password=sample"))
            {
                dictionary.Open();
                new AdsCommand(script, dictionary).ExecuteNonQuery();
            }

            Console.WriteLine("Sample data folder made at: " + folder);
            return 0;
        }
    }
}
