// Stand-in for the Kactus application server: hosts IKNmTligpWCF at net.tcp://localhost:PORT/IKNmTligpWCF
// under Mono, with its data in one SQLite in-memory database. Usage: KNmTligpServer.exe PORT USER PASSWORD
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using Mono.Data.Sqlite;
using KNmTligpBD.ServiceReference;

namespace KNmTligpServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class Server : IKNmTligpWCF
    {
        static SqliteConnection db;
        static string user, password;
        string login;

        static void Main(string[] args)
        {
            user = args[1];
            password = args[2];
            db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            Run("CREATE TABLE programas(codigo, ruta); CREATE TABLE salidas(programa, usuario, fecha);" +
                " CREATE TABLE rmt(id INTEGER PRIMARY KEY, datos); CREATE TABLE sesiones(usuario PRIMARY KEY, empresa)");
            ServiceHost host = new ServiceHost(typeof(Server));
            string address = "net.tcp://localhost:" + args[0] + "/IKNmTligpWCF";
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IKNmTligpWCF), new NetTcpBinding(SecurityMode.None), address);
            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new KnownTypes(operation));
            }
            host.Description.Behaviors.Add(new Faults());
            host.Open();
            Console.WriteLine("KNmTligpServer listening at " + address);
            Thread.Sleep(Timeout.Infinite);
        }

        // Runs sql with args bound to its ? in order; returns the rows, SQLite NULL as null.
        static object[] Run(string sql, params object[] args)
        {
            int changed;
            return Run(sql, args, out changed);
        }

        static object[] Run(string sql, object[] args, out int changed)
        {
            List<object> rows = new List<object>();
            lock (db)
            {
                using (SqliteCommand command = new SqliteCommand(sql, db))
                {
                    foreach (object arg in args ?? new object[0])
                        command.Parameters.Add(new SqliteParameter { Value = arg });
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                        }
                        changed = reader.RecordsAffected;
                    }
                }
            }
            return rows.ToArray();
        }

        static object[] Columns(string provider)
        {
            return Run("PRAGMA table_info(" + provider + ")").Select(r => ((object[])r)[1]).ToArray();
        }

        void CheckLogin()
        {
            if (login == null)
                throw new Exception("La sesión no ha iniciado: ingrese con ProgramLogin");
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = null;
            if (pDataIN.Length != 2 || !user.Equals(pDataIN[0]) || !password.Equals(pDataIN[1]))
            {
                pStError = "Usuario o contraseña incorrectos";
                return 1;
            }
            login = user;
            pDataOUT = new object[] { user };
            return 0;
        }

        public object AS_GetProviderNames()
        {
            CheckLogin();
            return Run("SELECT name FROM sqlite_master WHERE type = 'table'").Select(r => ((object[])r)[0]).ToArray();
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            CheckLogin();
            return Columns(ProviderName);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            CheckLogin();
            object[] rows = Run(CommandText == "" ? "SELECT * FROM " + ProviderName : CommandText, Params);
            if (Count != -1)
                rows = rows.Take(Count).ToArray();
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            CheckLogin();
            ErrorCount = 0;
            List<object> errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    Run("INSERT INTO " + ProviderName + " VALUES (" + string.Join(",", row.Select(v => "?")) + ")", row);
                }
                catch (Exception ex)
                {
                    errors.Add(ex.Message);
                    if (++ErrorCount > MaxErrors && MaxErrors != -1)
                        break;
                }
            }
            return ErrorCount == 0 ? null : errors.ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            CheckLogin();
            return Run("SELECT * FROM " + ProviderName + " WHERE " + Columns(ProviderName)[0] + " = ?", Row).FirstOrDefault();
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            CheckLogin();
            return Run("SELECT * FROM " + ProviderName + " WHERE " + Columns(ProviderName)[0] +
                " IN (" + string.Join(",", Data.Select(v => "?")) + ")", Data);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            CheckLogin();
            int changed;
            Run(CommandText, Params as object[], out changed);
            Params = changed;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            CheckLogin();
            pDataOUT = null;
            pStError = null;
            try
            {
                pDataOUT = Run((string)pDataIN[0], pDataIN.Skip(1).ToArray());
                return 0;
            }
            catch (SqliteException ex)
            {
                pStError = ex.Message;
                return 1;
            }
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = Run((string)pDataIN[0], pDataIN.Skip(1).ToArray());
            return pDataOUT.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            CheckLogin();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            CheckLogin();
            Run("INSERT INTO salidas VALUES (?, ?, datetime('now', 'localtime'))", pStCodProg, login);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = pArrPrograma.Select(programa =>
            {
                object[] rows = Run("SELECT ruta FROM programas WHERE codigo = ?", programa);
                if (rows.Length == 0)
                    return "";
                return (string)((object[])rows[0])[0] + (string.IsNullOrEmpty(pStParams) ? "" : " " + pStParams);
            }).ToArray<object>();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            CheckLogin();
            return Convert.ToInt32(((object[])Run("INSERT INTO rmt(datos) VALUES (?); SELECT last_insert_rowid()", string.Join(";", pDataIN))[0])[0]);
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            CheckLogin();
            Run("INSERT OR REPLACE INTO sesiones VALUES (?, ?)", login, pDataIN[0]);
        }
    }

    // Mono ignores ServiceKnownType on synchronous operations: object[] is added here.
    class KnownTypes : DataContractSerializerOperationBehavior
    {
        public KnownTypes(OperationDescription operation) : base(operation) { }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return base.CreateSerializer(type, name, ns, new List<Type>(knownTypes) { typeof(object[]) });
        }
    }

    // Builds each fault so that the .NET client receives it: a named FaultCode, the message as reason, RelatesTo the request.
    class Faults : IErrorHandler, IServiceBehavior
    {
        public bool HandleError(Exception error)
        {
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            fault = Message.CreateMessage(version, MessageFault.CreateFault(new FaultCode("Server"), error.Message), "http://kactus/fault");
            fault.Headers.RelatesTo = OperationContext.Current.IncomingMessageHeaders.MessageId;
        }

        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
        {
            foreach (ChannelDispatcher dispatcher in host.ChannelDispatchers)
                dispatcher.ErrorHandlers.Add(this);
        }

        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters) { }

        public void Validate(ServiceDescription description, ServiceHostBase host) { }
    }
}
