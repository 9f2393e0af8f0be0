// Stand-in for SQL Server, not SQL Server itself: a small TDS 7.4 server that accepts what
// System.Data.SqlClient sends (SQL batches, stored-procedure RPCs, sp_executesql) and hands the
// work to MariaDB through MySqlConnector. Entry point: arguments and the accept loop.
using System.Net;
using System.Net.Sockets;
using MySqlConnector;

namespace SqlServerStandIn;

public static class Program
{
    public static bool Verbose;

    public static async Task<int> Main(string[] args)
    {
        var host = "127.0.0.1";
        var port = 1433;
        var mariadb = "Server=127.0.0.1;Port=3307;User ID=root;Database=lims;AllowUserVariables=true";
        for (int i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
            switch (args[i])
            {
                case "--port": port = int.Parse(Next()); break;
                case "--host": host = Next(); break;
                case "--mariadb": mariadb = Next(); break;
                case "--verbose": Verbose = true; break;
                default:
                    Console.Error.WriteLine("usage: SqlServer [--port N] [--host ADDR] [--mariadb \"connection string\"] [--verbose]");
                    return 2;
            }
        }

        // Settings the translation relies on: user variables carry the procedure arguments,
        // TINYINT(1) stays an integer, CHAR(36) stays text, zero dates do not throw.
        var csb = new MySqlConnectionStringBuilder(mariadb)
        {
            AllowUserVariables = true,
            TreatTinyAsBoolean = false,
            GuidFormat = MySqlGuidFormat.None,
            ConvertZeroDateTime = true,
        };
        var connectionString = csb.ConnectionString;

        var listener = new TcpListener(IPAddress.Parse(host), port);
        listener.Start(512);
        Console.WriteLine($"SQL Server stand-in (TDS 7.4 -> MariaDB {csb.Server}:{csb.Port}/{csb.Database}) listening on {host}:{port}");
        int nextSpid = 51;
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (SocketException e) { Console.Error.WriteLine($"accept: {e.Message}"); continue; }
            client.NoDelay = true;
            var spid = (ushort)(nextSpid++ % 30000 + 51);
            _ = Task.Run(() => new TdsSession(client, connectionString, spid).RunAsync());
        }
    }

    public static void Log(string message)
    {
        if (Verbose) Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");
    }
}
