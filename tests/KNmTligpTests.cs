/*
 * Exercises KNmTligp end to end against the KNmTligpServer program, run under mono as an xUnit
 * class fixture. StandIn picks a free loopback port, starts the process for user admin and waits
 * for its first output line before any test connects; Start can restart it, killing the previous
 * process first. Most tests log in through Connect and create their own tables through Generic,
 * all in the one server process the fixture shares, so table names must differ between tests.
 * LostSession builds its own StandIn so it can restart a server under a client that stays
 * connected.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using KNmTligpBD;
using Xunit;

// The stand-in server, started with mono on a free loopback port for user admin.
public sealed class StandIn : IDisposable
{
    /// <summary>
    /// Chosen once per fixture, so every restart through Start listens on the same port and a
    /// client set up before the restart still points at it.
    /// </summary>
    public readonly string Port = FreePort();
    Process process;

    public StandIn()
    {
        Start("clave");
    }

    public static string FreePort()
    {
        // Port 0 lets the OS pick an unused port; the listener is stopped at once so the server
        // process can bind that port.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        listener.Stop();
        return port;
    }

    public void Start(string password)
    {
        // Kills any running server first, so the new one starts with an empty in-memory database
        // and none of the old sessions.
        Dispose();
        // Relative to the test output folder, four levels up to the repository root; the server
        // must already be built for net48 there.
        string exe = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/KNmTligpServer/bin/Debug/net48/KNmTligpServer.exe");
        process = Process.Start(new ProcessStartInfo("mono", exe + " " + Port + " admin " + password) { RedirectStandardOutput = true });
        // Blocks until the server prints its listening line, which it writes only after host.Open,
        // so no test connects before the port accepts.
        process.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        if (process != null)
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}

/// <summary>
/// xUnit makes a new instance for each test, so owner starts null every time, while the StandIn
/// fixture is built once for the whole class.
/// </summary>
public class KNmTligpTests : IClassFixture<StandIn>
{
    readonly StandIn server;
    object owner = null;

    public KNmTligpTests(StandIn server)
    {
        this.server = server;
    }

    /// <summary>
    /// Logs in as admin with the fixture's password and fails the test unless ProgramLogin returns
    /// 0; the client keeps that session for later calls.
    /// </summary>
    static KNmTligp Connect(string port)
    {
        KNmTligp client = new KNmTligp();
        client.Set_Appserver("localhost", port);
        object data;
        string error;
        Assert.Equal(0, client.ProgramLogin(new object[] { "admin", "clave" }, out data, out error));
        return client;
    }

    /// <summary>
    /// Sends sql[0] with the remaining values as bound parameters and returns the rows; Generic's
    /// row count is dropped.
    /// </summary>
    static object[] Query(KNmTligp client, params object[] sql)
    {
        object rows;
        client.Generic(sql, out rows);
        return (object[])rows;
    }

    [Fact]
    public void ProgramLogin_AcceptsRefusesAndReportsNoServer()
    {
        KNmTligp client = new KNmTligp();
        client.Set_Appserver("localhost", server.Port);
        object data;
        string error;
        // A wrong password gives 1 and the server's message, and the same client can still log in
        // on the next call.
        Assert.Equal(1, client.ProgramLogin(new object[] { "admin", "mala" }, out data, out error));
        Assert.Equal("Usuario o contraseña incorrectos", error);
        Assert.Equal(0, client.ProgramLogin(new object[] { "admin", "clave" }, out data, out error));
        Assert.Equal(new object[] { "admin" }, data);

        // With nothing listening on a fresh free port, ProgramLogin is expected to return 0 with
        // data 0, so only the non-empty error tells that no server answered.
        client.Set_Appserver("localhost", StandIn.FreePort());
        Assert.Equal(0, client.ProgramLogin(new object[] { "admin", "clave" }, out data, out error));
        Assert.Equal(0, data);
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public void CallBeforeLogin_ThrowsServerMessage()
    {
        KNmTligp client = new KNmTligp();
        client.Set_Appserver("localhost", server.Port);
        object data;
        // Each client has its own server session, so a call before ProgramLogin hits the server's
        // login check; its message, which names ProgramLogin, is expected back as a COMException.
        COMException ex = Assert.Throws<COMException>(() => client.Generic(new object[] { "SELECT 1" }, out data));
        Assert.Contains("ProgramLogin", ex.Message);
    }

    [Fact]
    public void Providers_NamesParamsAndRowRequests()
    {
        KNmTligp client = Connect(server.Port);
        Query(client, "CREATE TABLE articulos(codigo, nombre)");
        Assert.Contains("articulos", (object[])client.AS_GetProviderNames());
        Assert.Equal(new object[] { "codigo", "nombre" }, client.AS_GetParams("articulos", ref owner));
        int errors;
        object delta = new object[] { new object[] { "A1", "mesa" }, new object[] { "A2", "silla" } };
        // With no failed row the server returns null, which reaches the caller as DBNull.Value.
        Assert.Equal(DBNull.Value, client.AS_ApplyUpdates("articulos", delta, -1, out errors, ref owner));
        // Rows are matched on the table's first column, so "A2" finds one row and the unknown "A9"
        // gives null.
        Assert.Equal(new object[] { "A2", "silla" }, client.AS_RowRequest("articulos", "A2", 0, ref owner));
        Assert.Null(client.AS_RowRequest("articulos", "A9", 0, ref owner));
        Assert.Equal(new object[] { new object[] { "A1", "mesa" } }, client.AS_DataRequest("articulos", new object[] { "A1", "A9" }));
        // DBNull instead of a key array is expected to give an empty result, not an error.
        Assert.Empty((object[])client.AS_DataRequest("articulos", DBNull.Value));
        object parameters = new object[] { "A1" };
        client.AS_Execute("articulos", "UPDATE articulos SET nombre = 'banco' WHERE codigo = ?", ref parameters, ref owner);
        // AS_Execute replaces the parameters with the count of changed rows, here 1 for the single
        // A1 row.
        Assert.Equal(1, parameters);
        Assert.Equal(new object[] { "A1", "banco" }, client.AS_RowRequest("articulos", "A1", 0, ref owner));
    }

    [Fact]
    public void AS_GetRecords_LimitsCountAndBindsParams()
    {
        KNmTligp client = Connect(server.Port);
        Query(client, "CREATE TABLE numeros(n)");
        Query(client, "INSERT INTO numeros VALUES (1), (2), (3)");
        int recsOut;
        object parameters = DBNull.Value;
        // Count 2 keeps the first two of three rows; a null CommandText is expected to read the
        // whole table like an empty one, and the DBNull parameters to come back as an empty
        // string.
        object rows = client.AS_GetRecords("numeros", 2, out recsOut, 0, null, ref parameters, ref owner);
        Assert.Equal(2, recsOut);
        // SQLite integers arrive as long, hence 1L and 2L.
        Assert.Equal(new object[] { new object[] { 1L }, new object[] { 2L } }, rows);
        Assert.Equal("", parameters);
        // A single value is expected to bind as the only parameter, the same as a one-element
        // array.
        parameters = 2;
        rows = client.AS_GetRecords("numeros", -1, out recsOut, 0, "SELECT n FROM numeros WHERE n > ?", ref parameters, ref owner);
        Assert.Equal(new object[] { new object[] { 3L } }, rows);
        parameters = new object[] { 1, 3 };
        client.AS_GetRecords("numeros", -1, out recsOut, 0, "SELECT n FROM numeros WHERE n > ? AND n < ?", ref parameters, ref owner);
        Assert.Equal(1, recsOut);
    }

    [Fact]
    public void AS_ApplyUpdates_CountsFailedRows()
    {
        KNmTligp client = Connect(server.Port);
        Query(client, "CREATE TABLE claves(id PRIMARY KEY)");
        int errors;
        // The second row repeats key 1, so only it fails: errors is 1, the one message mentions
        // UNIQUE, and the other two rows stay inserted because each row is its own INSERT and
        // MaxErrors -1 never stops the loop.
        object delta = new object[] { new object[] { 1 }, new object[] { 1 }, new object[] { 2 } };
        object[] messages = (object[])client.AS_ApplyUpdates("claves", delta, -1, out errors, ref owner);
        Assert.Equal(1, errors);
        Assert.Contains("UNIQUE", (string)Assert.Single(messages), StringComparison.OrdinalIgnoreCase);
        Assert.Equal(2, Query(client, "SELECT * FROM claves").Length);
    }

    [Fact]
    public void EjecutarSQL_ReturnsRowsOrError()
    {
        KNmTligp client = Connect(server.Port);
        object rows;
        string error;
        Assert.Equal(0, client.EjecutarSQL(new object[] { "SELECT ? || 'b'", "a" }, out rows, out error));
        Assert.Equal(new object[] { new object[] { "ab" } }, rows);
        // A SQL error comes back through the return code and message, not as an exception.
        Assert.Equal(1, client.EjecutarSQL(new object[] { "SELEC 1" }, out rows, out error));
        Assert.Contains("syntax error", error);
    }

    [Fact]
    public void Generic_ReturnsRowCount()
    {
        KNmTligp client = Connect(server.Port);
        object rows;
        // The return value is the row count, 2 here, with rows 1 and 2 as longs.
        Assert.Equal(2, client.Generic(new object[] { "SELECT 1 UNION SELECT ?", 2 }, out rows));
        Assert.Equal(new object[] { new object[] { 1L }, new object[] { 2L } }, rows);
        // DBNull instead of an array is expected to fail with exactly this message.
        COMException empty = Assert.Throws<COMException>(() => client.Generic(DBNull.Value, out rows));
        Assert.Equal("Empty SQL statement", empty.Message);
    }

    [Fact]
    public void SessionCalls_TakeEffectOnServer()
    {
        KNmTligp client = Connect(server.Port);
        // Server and test run on the same host clock, so a one-minute window on each side is
        // enough.
        Assert.InRange(client.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

        client.ActualizarSalidas("NOM01");
        // The server stores the logged-in user, admin, with the program code.
        Assert.Equal(new object[] { new object[] { "admin" } }, Query(client, "SELECT usuario FROM salidas WHERE programa = 'NOM01'"));

        Query(client, "INSERT INTO programas VALUES ('NOM02', '/kactus/nom02')");
        object paths;
        // An unknown code gives an empty string, and pStParams is appended after one space only to
        // paths that were found.
        client.BuscarPathProgramaArreglo(new object[] { "NOM02", "NOM99" }, "-e 1", "A", "admin", out paths);
        Assert.Equal(new object[] { "/kactus/nom02 -e 1", "" }, paths);

        int id = client.GenerarRMT(new object[] { "x", "y" });
        // GenerarRMT joins its values with ; and returns the new row id, so that id finds "x;y".
        Assert.Equal(new object[] { new object[] { "x;y" } }, Query(client, "SELECT datos FROM rmt WHERE id = ?", id));

        client.AsignaEmpresa(new object[] { "EMP1" });
        // One company is kept per user, keyed on the login name, so a repeat call replaces it.
        Assert.Equal(new object[] { new object[] { "EMP1" } }, Query(client, "SELECT empresa FROM sesiones WHERE usuario = 'admin'"));
    }

    [Fact]
    public void LostSession_LogsInAgainOrReports()
    {
        // A separate server so its restarts don't wipe the tables the shared fixture holds.
        using (StandIn restarted = new StandIn())
        {
            KNmTligp client = Connect(restarted.Port);
            int recsOut;
            object parameters = DBNull.Value;
            // After a restart with the same password the old session is gone; the client is
            // expected to log in again by itself so the call succeeds.
            restarted.Start("clave");
            Assert.NotNull(client.AS_GetRecords("programas", -1, out recsOut, 0, "", ref parameters, ref owner));

            // A second restart is expected to surface as a COMException carrying the inactivity
            // message instead of another silent login.
            restarted.Start("clave");
            object rows;
            COMException lost = Assert.Throws<COMException>(() => client.Generic(new object[] { "SELECT 1" }, out rows));
            Assert.Contains("El tiempo de inactividad ha sido superado", lost.Message);

            // With a different password on the restarted server, the client's new login is refused
            // and the login error is thrown.
            restarted.Start("otra");
            COMException refused = Assert.Throws<COMException>(() => client.AS_GetRecords("programas", -1, out recsOut, 0, "", ref parameters, ref owner));
            Assert.Equal("Usuario o contraseña incorrectos", refused.Message);
        }
    }

    [Fact]
    public void Dispose_ClosesChannel()
    {
        KNmTligp client = Connect(server.Port);
        client.Dispose();
        // Once disposed, calls are expected to fail with COMException instead of reaching the
        // server.
        Assert.Throws<COMException>(() => client.AS_GetProviderNames());
    }
}
