// SQL Server stand-in for development and tests — NOT SQL Server.
// It listens for TDS (the protocol Microsoft.Data.SqlClient speaks) on 127.0.0.1:1433, speaks just enough of it
// for this project's SqlClient / EF Core calls (login, SQL batches, RPC: stored procedures and sp_executesql,
// transactions, attention), translates the T-SQL it receives as far as needed, and forwards everything to a
// local MariaDB through MySqlConnector (one MariaDB connection per TDS connection).
// MariaDB is named by the environment variable MARIADB_CONNECTION, e.g.
//   Server=127.0.0.1;Port=3307;User ID=standin;Password=standin
// Statements MariaDB rejects are logged to stdout with MariaDB's error.
using System.Net;
using System.Net.Sockets;
using MySqlConnector;

var cs = Environment.GetEnvironmentVariable("MARIADB_CONNECTION");
if (string.IsNullOrWhiteSpace(cs))
{
    Console.Error.WriteLine("MARIADB_CONNECTION is not set");
    return 1;
}
Session.BaseConnectionString = cs;

// Helper used by the translation of CAST(x AS bit): a function returning TINYINT(1), which comes back as a bit column.
using (var setup = new MySqlConnection(cs))
{
    setup.Open();
    foreach (var sql in new[]
    {
        "CREATE DATABASE IF NOT EXISTS standin",
        "CREATE FUNCTION IF NOT EXISTS standin.tobit(x DOUBLE) RETURNS TINYINT(1) DETERMINISTIC RETURN x <> 0",
    })
        new MySqlCommand(sql, setup).ExecuteNonQuery();
}

var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:1433, forwarding to MariaDB");
int spid = 50;
while (true)
{
    var client = listener.AcceptTcpClient();
    client.NoDelay = true;
    var session = new Session(client, Interlocked.Increment(ref spid));
    new Thread(session.Run) { IsBackground = true }.Start();
}
