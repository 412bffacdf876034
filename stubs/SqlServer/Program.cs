// Stand-in for Microsoft SQL Server: see TdsServer.cs.
using System;
using System.Configuration;
using System.Linq;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>
        /// With no arguments it serves; "create NAME SCRIPT..." makes the database NAME afresh from
        /// the T-SQL scripts and exits.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = Convert.ToInt32(ConfigurationManager.AppSettings["Port"]);
            var server = new TdsServer(port, ConfigurationManager.AppSettings["DataFolder"]);
            if (args.Length >= 2 && args[0] == "create")
            {
                server.CreateDatabase(args[1], args.Skip(2).ToArray());
                Console.WriteLine("Database {0} created in {1}.", args[1], server.DatabaseFile(args[1]));
                return;
            }
            server.Start();
            Console.WriteLine("Listening on 127.0.0.1,{0}.", port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
