// Starts the stand-ins for the servers the service talks to: the token server, the on-line
// service and SQL Server. See TokenServer.cs, OnLineServer.cs and TdsServer.cs.
using System;
using System.Linq;
using System.Threading;
using UPData;

namespace Stubs
{
    #region Program
    public static class Program
    {
        /// <summary>
        /// Stubs.exe settings.json companies.json data-folder sql-port [script.sql ...]: the token
        /// server and the on-line service listen on the K2_Server and UP_OnLine urls of
        /// settings.json, SQL Server on 127.0.0.1,sql-port with its databases in data-folder.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("Stubs.exe settings.json companies.json data-folder sql-port [script.sql ...]");
                return 2;
            }

            UPSettingsAPI Settings = UPSettingsAPI.Load(args[0], null, false, null, null);
            TokenServer Token = new TokenServer(Settings.K2_Server.url);
            new OnLineServer(Settings.UP_OnLine.url, Token, args[1]);
            TdsServer Sql = new TdsServer(int.Parse(args[3]), new SqlEngine(args[2], args.Skip(4)));

            Console.WriteLine("Token server on " + Settings.K2_Server.url + ", on-line service on " + Settings.UP_OnLine.url + ", SQL Server on 127.0.0.1," + Sql.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
    #endregion Program
}
