/*
 * Exposes a COM object that passes each call from a COM client to a WCF service channel and turns
 * WCF and other exceptions into COMException, so the caller only ever sees COM errors from inside
 * the try blocks. Set_Appserver must run first, because it builds the channel in com and saves the
 * host and port. ProgramLogin then saves its input in g_data_in. That lets InicializaServer
 * rebuild the channel and replay the login after a broken connection. Some methods, mainly
 * AS_ApplyUpdates, AS_GetRecords and EjecutarSQL, call InicializaServer after a
 * CommunicationException or TimeoutException and then repeat the same request once. The others
 * only report the failure. Dispose closes the current channel, or aborts it if it has faulted.
 */
using System;
using System.ServiceModel;
using System.Runtime.InteropServices;

namespace KNmTligpBD
{
    /// <summary>
    /// COM contract for the methods that are not MIDAS calls. The fixed GUID keeps the interface
    /// identity stable for clients that registered it.
    /// </summary>
    [Guid("9E84C478-520A-4757-91E5-284D37CFDD66")]
    [ComVisible(true)]
    public interface IComBridge
    {
        /// <summary>
        /// Must be called before any other member, since it is the only place com is assigned.
        /// Until then every forwarded call fails on a null channel.
        /// </summary>
        void Set_Appserver(string host, string port);
        /// <summary>
        /// The values returned by the service are passed back as the result. InicializaServer
        /// treats a result of 1 as a failed login.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
    /// <summary>
    /// AutoDual generates a class interface that supports both late-bound dispatch and early-bound
    /// vtable calls. The ProgId is the name COM clients use to create the object.
    /// </summary>
    [Guid("EB33CE8E-37E9-45A4-A070-49F2B60D3285")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [ProgId("KNmTligpBD.KNmTligp")]
    public class KNmTligp : IComBridge, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// WCF channel that every method calls. Set_Appserver replaces it, either directly or
        /// through InicializaServer.
        /// </summary>
        ServiceReference.IKNmTligpWCF com;
        /// <summary>
        /// Last login payload passed to ProgramLogin. InicializaServer sends it again when
        /// reconnecting.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Receive the outputs of the replayed login in InicializaServer. Only g_Txterror is read
        /// afterwards, as the exception text.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Saved by Set_Appserver so InicializaServer can connect to the same endpoint again.
        /// </summary>
        private string g_host;
        private string g_port;
        /// <summary>
        /// Fixed user-facing text appended to the exception type name when a connection or timeout
        /// failure is reported rather than retried.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        #region "MIDAS"

        /// <summary>
        /// Forwards to the service. After a communication failure or timeout it reconnects and
        /// sends the same delta again. The repeat call sits outside any try, so a second failure
        /// reaches the caller as the raw exception rather than a COMException.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try 
            {
                object _objResult = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, so the COM caller gets a Null variant
                // instead of an empty one.
                if (_objResult == null)
                    return DBNull.Value;
                return _objResult;
            }
            catch (FaultException ex)
            {
                // This catch must stay ahead of the CommunicationException catch, because
                // FaultException derives from it. A server fault would otherwise trigger a
                // reconnect and a repeated apply.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Reconnects and logs in again before the retry. If the replayed login returns 1,
                // a COMException is thrown here and the update is not sent again.
                InicializaServer();//volvemos a establecer la conexión, pues existe un error de que la instancia del canal a cerrado.
                //y mandamos la misma info.
                object _objResult = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (_objResult == null)
                    return DBNull.Value;
                return _objResult;
            }
            catch (TimeoutException)
            {
                InicializaServer();//volvemos a establecer la conexión, pues existe un error de que la instancia del canal a cerrado.
                //y mandamos la misma info.
                object _objResult = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (_objResult == null)
                    return DBNull.Value;
                return _objResult;
            }
            catch (Exception ex)
            {
                // The type name and the message are joined with no separator.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Normalizes COM inputs before the call. A null CommandText becomes "". A DBNull Params
        /// becomes "". Any value that is not an array is wrapped, so Params = 5 is sent as {5},
        /// while an object[] is sent as-is.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
            {
                CommandText = "";
            }
            if (Params is DBNull)
            {
                Params = "";
            }
            object[] xOParams;
            if (Params is object[])
            {
                xOParams = (object[])Params;
            }
            else
            {
                xOParams = new object[1];
                xOParams[0] = Params;
            }
            try
            {
                // xOParams is passed by ref. Any changes the service makes to it stay in xOParams
                // and are not copied back to Params.
                object _objResult = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref xOParams, ref OwnerData);
                // After a successful call the caller's Params is replaced with an empty string.
                Params = "";
                return _objResult;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();//volvemos a establecer la conexión, pues existe un error de que la instancia del canal a cerrado.
                //y mandamos la misma info.
                object _objResult = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref xOParams, ref OwnerData);
                Params = "";
                return _objResult;
            }
            catch (TimeoutException)
            {
                InicializaServer();//volvemos a establecer la conexión, pues existe un error de que la instancia del canal a cerrado.
                //y mandamos la misma info.
                object _objResult = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref xOParams, ref OwnerData);
                Params = "";
                return _objResult;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Data must be DBNull or an object[]. The cast happens before the try, so any other type
        /// raises InvalidCastException directly instead of a COMException. DBNull is sent as {""}.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] xOParams;
            if (!(Data is DBNull))
            { xOParams = (object[])Data; }
            else
            {
                xOParams = new object[1];
                xOParams[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, xOParams);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Only a communication failure is retried here. A timeout is reported with the
                // inactivity message and is not sent again.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, xOParams);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Same pattern: one reconnect and retry on CommunicationException, and COMException for
        /// every other failure.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Same pattern as AS_GetProviderNames. OwnerData is passed through by ref.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Same pattern as AS_GetProviderNames, forwarding the row and request type unchanged.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Unlike the other MIDAS calls, a communication failure is not retried. It becomes a
        /// COMException carrying the WCF message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Stores the payload before calling, so later reconnects replay this login. A payload that
        /// is not an object[] fails the cast and is reported through the general catch.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] xP_data_out;
                // A result of 1 makes InicializaServer throw with the returned error text.
                int x_result = com.ProgramLogin((object[])p_data_in, out xP_data_out, out p_txtError);
                p_data_out = xP_data_out;

                return x_result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Connection failures and timeouts do not throw. They return 0 with the exception
                // message in p_txtError and 0 in p_data_out. Because InicializaServer only throws
                // on 1, a reconnect whose login fails this way still goes on to the retry.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        /// <summary>
        /// DBNull input is sent as {""}. Any other value must be an object[]; the cast sits outside
        /// the try, so a wrong type raises InvalidCastException directly. No failure is retried.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] pData;
            if (pDataIN is DBNull)
            {
                pData = new object[1];
                pData[0] = "";
            }
            else
            {
                pData = (object[])pDataIN;
            }

            try
            {
                object[] xpDataOUT;
                int x_result = com.Generic(pData, out xpDataOUT);
                pDataOUT = xpDataOUT;
                return x_result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the server's date and time. Failures are not retried. Connection and timeout
        /// errors report the inactivity message after the type name.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        /// <summary>
        /// Passes the code straight to the service. Errors are mapped as in BuscarFechaServidor.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// pArrPrograma must be an object[]. A wrong type surfaces as a COMException naming
        /// InvalidCastException.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] xpDataOUT;
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out xpDataOUT);
                pDataOUT = xpDataOUT;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Casts the input to object[] and returns the service's integer result. Failures are not
        /// retried.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Casts the input to object[] and forwards it. Failures are not retried.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Retries once after a reconnect on either a communication failure or a timeout, like
        /// AS_ApplyUpdates. The repeat call sits outside any try, so its own errors are not
        /// converted.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] pDataOut;
                int x_result = com.EjecutarSQL((object[])pDataIN, out pDataOut, out pStError);
                pDataOUT = pDataOut;
                return x_result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // A COMException thrown by InicializaServer on a rejected login ends the call
                // before the SQL is sent again.
                InicializaServer();
                object[] pDataOut;
                int x_result = com.EjecutarSQL((object[])pDataIN, out pDataOut, out pStError);
                pDataOUT = pDataOut;
                return x_result;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] pDataOut;
                int x_result = com.EjecutarSQL((object[])pDataIN, out pDataOut, out pStError);
                pDataOUT = pDataOut;
                return x_result;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// The order matters. The channel is rebuilt first so the replayed ProgramLogin goes over
        /// the new channel, and com stays pointing at that channel for the caller's retry.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            // If ProgramLogin itself hits a communication error or timeout, it returns 0 instead
            // of 1, so no exception is raised here.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Each call creates a new wrapper and takes its Channel, replacing any channel com held
        /// before.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;
            com = new KactusDiscovery.ServiceWrapper<ServiceReference.IKNmTligpWCF>(host, port).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Only the current channel is handled. A faulted WCF channel has to be aborted, because
        /// calling Close on it throws. A healthy one is closed normally.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                IClientChannel channel = (IClientChannel)com;
                if (channel.State == CommunicationState.Faulted)
                    channel.Abort();
                else
                    channel.Close();
            }
        }
    }
}
