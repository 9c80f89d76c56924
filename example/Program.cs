// Does what the COM/MIDAS client does with KNmTligpBD.KNmTligp. Usage: HOST PORT USER PASSWORD
using System;
using KNmTligpBD;

class Program
{
    /// <summary>
    /// Needs four arguments; with fewer, indexing args throws IndexOutOfRangeException before any
    /// server call.
    /// </summary>
    static int Main(string[] args)
    {
        KNmTligp server = new KNmTligp();
        server.Set_Appserver(args[0], args[1]);
        object data;
        string error;
        if (server.ProgramLogin(new object[] { args[2], args[3] }, out data, out error) != 0)
        {
            Console.WriteLine("ProgramLogin: " + error);
            return 1;
        }
        Console.WriteLine("ProgramLogin: " + Show(data));
        // A null error means the statement ran, so the ?? shows the server's message only when it
        // failed.
        server.EjecutarSQL(new object[] { "CREATE TABLE IF NOT EXISTS clientes(id, nombre)" }, out data, out error);
        Console.WriteLine("EjecutarSQL: " + (error ?? "tabla clientes creada"));
        int errorCount;
        object owner = null;
        // MaxErrors -1 means no limit; each inner array is one row in column order, and a run with
        // no failed row returns DBNull.
        object result = server.AS_ApplyUpdates("clientes", new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, -1, out errorCount, ref owner);
        Console.WriteLine("AS_ApplyUpdates: ErrorCount " + errorCount + ", " + (result is DBNull ? "DBNull" : Show(result)));
        Console.WriteLine("AS_GetProviderNames: " + Show(server.AS_GetProviderNames()));
        int recsOut;
        object parameters = DBNull.Value;
        // An empty CommandText reads the whole provider and Count -1 asks for every row.
        result = server.AS_GetRecords("clientes", -1, out recsOut, 0, "", ref parameters, ref owner);
        Console.WriteLine("AS_GetRecords: " + recsOut + " filas " + Show(result));
        Console.WriteLine("BuscarFechaServidor: " + server.BuscarFechaServidor());
        server.Dispose();
        return 0;
    }

    /// <summary>
    /// Prints nested object arrays recursively, so {{1, "Ana"}} becomes [[1, Ana]]; other values go
    /// through Convert.ToString.
    /// </summary>
    static string Show(object value)
    {
        object[] items = value as object[];
        return items == null ? Convert.ToString(value) : "[" + string.Join(", ", Array.ConvertAll(items, Show)) + "]";
    }
}
