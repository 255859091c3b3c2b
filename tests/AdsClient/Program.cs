using System;
using System.Threading;
using Advantage.Data.Provider;

namespace AdsClient
{
    /// <summary>
    /// Opens the connection string in args[0] and reads the table in args[1], prints "ready", then
    /// keeps the connection until it is ended, printing "ended", or for 60 seconds at most.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            using (var connection = new AdsConnection(args[0]))
            {
                connection.Open();
                new AdsCommand("SELECT * FROM [" + args[1] + "]", connection).ExecuteNonQuery();
                Console.WriteLine("ready");

                for (var i = 0; i < 600; i++)
                {
                    try
                    {
                        new AdsCommand("SELECT 1", connection).ExecuteScalar();
                    }
                    catch (AdsException)
                    {
                        Console.WriteLine("ended");
                        return 0;
                    }
                    Thread.Sleep(100);
                }
            }
            return 1;
        }
    }
}
