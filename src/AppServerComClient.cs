/*
 * Exposes a session-based WCF channel to COM clients. Methods convert COM-style arguments such as
 * DBNull and untyped objects into the object arrays that IAppServerWcfContract expects, forward
 * the call on one shared channel, and wrap the failures they catch in COMException. Set_Appserver
 * must run first to build the channel, and ProgramLogin next, because the reconnect path reuses
 * the endpoint values and login data they store. On a CommunicationException, and in some methods
 * a TimeoutException, a method rebuilds the channel through InicializaServer, replays the login
 * and repeats its call once. The other methods report the failure, several of them with a fixed
 * inactivity message.
 */
namespace AppServerBridge
{
    using AppServerBridge.ServiceReference;
    using Midas;
    using KactusDiscovery;
    using System;
    using System.Runtime.InteropServices;
    using System.ServiceModel;

    /// <summary>
    /// AutoDual makes COM build a dual interface from this class's public members. Registered COM
    /// clients bind to the ProgId and Guid, so changing either one breaks existing callers until
    /// they are registered again.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual), ProgId("KNmRpnnoBD.KNmRpnno"), ComVisible(true), Guid("992D0935-E87C-4358-B76E-B0AD2A3419B3")]
    public class AppServerComClient: IAppServerComClient, IAppServer, IDisposable
    {
        /// <summary>
        /// The one channel that every call shares stays null until Set_Appserver runs. In most
        /// methods a call made before that throws a NullReferenceException inside the try, which
        /// reaches COM as a COMException whose text starts with System.NullReferenceException.
        /// </summary>
        private IAppServerWcfContract channel;
        /// <summary>
        /// Holds the login input last passed to ProgramLogin, which InicializaServer replays when
        /// it reconnects.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Receive the output and error text of the replayed login; g_txtError becomes the
        /// COMException message when that login returns 1.
        /// </summary>
        private object g_data_out;
        private string g_txtError;
        /// <summary>
        /// Hold the endpoint arguments from the last Set_Appserver call, which are reused to
        /// rebuild the channel.
        /// </summary>
        private string g_endpointConfigurationName;
        private string g_remoteAddress;
        /// <summary>
        /// Fixed user-facing text that replaces the exception message for timeouts, and in several
        /// methods for communication failures too.
        /// </summary>
        private string InactivityMessage = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // FaultException derives from CommunicationException, so its catch must stay ahead of
            // the CommunicationException catch. Server faults are therefore reported as
            // COMException and never retried.
            try
            {
                object result = this.channel.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                {
                    // A null result becomes DBNull.Value, which COM interop hands to the caller as
                    // a null variant rather than an empty one.
                    return DBNull.Value;
                }
                return result;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                // The reconnect can throw a COMException itself when the replayed login returns 1.
                // An exception from the repeated call below is not caught by the sibling catch
                // clauses, so it leaves the method unwrapped.
                this.InicializaServer();
                object result = this.channel.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                {
                    return DBNull.Value;
                }
                return result;
            }
            catch (TimeoutException)
            {
                this.InicializaServer();
                object result = this.channel.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                {
                    return DBNull.Value;
                }
                return result;
            }
            catch (Exception exception)
            {
                // Other exceptions keep their type name, joined to the message with no separator,
                // e.g. System.InvalidCastException directly followed by its message text.
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Unlike AS_ApplyUpdates, this method does not retry a timeout; it reports it with the
        /// inactivity message.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] dataIn;
            // DBNull from COM becomes a one-element array holding an empty string. Any other value
            // must already be an object[], and because this cast runs before the try, a non-array
            // surfaces as a plain InvalidCastException rather than a COMException.
            if (!(Data is DBNull))
            {
                dataIn = (object[]) Data;
            }
            else
            {
                dataIn = new object[] { "" };
            }
            try
            {
                return this.channel.AS_DataRequest(ProviderName, dataIn);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                return this.channel.AS_DataRequest(ProviderName, dataIn);
            }
            catch (TimeoutException exception)
            {
                // The type name is prefixed directly to the fixed text, e.g.
                // System.TimeoutException followed by the inactivity message.
                throw new COMException(exception.GetType().FullName + this.InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// This method makes no retry, so Params and OwnerData come back only from a successful
        /// call.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                this.channel.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                // Only the message is passed on here, without the type name used in other
                // branches.
                throw new COMException(exception.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Retries once on a communication failure; a timeout is reported with the inactivity
        /// message.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return this.channel.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                return this.channel.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Same handling as AS_GetParams, for a call with no arguments.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return this.channel.AS_GetProviderNames();
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                return this.channel.AS_GetProviderNames();
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Retries once after reconnecting on both communication failures and timeouts, reusing
        /// paramArray as built below.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null CommandText is sent as an empty string.
            if (CommandText == null)
            {
                CommandText = "";
            }
            // A DBNull Params becomes an empty string, which the wrapping below turns into {""},
            // so the server always receives an array.
            if (Params is DBNull)
            {
                Params = "";
            }
            object[] paramArray;
            // An array is forwarded as it is, and any single value is wrapped, e.g. Params = 5 is
            // sent as {5}.
            if (Params is object[])
            {
                paramArray = (object[]) Params;
            }
            else
            {
                paramArray = new object[] { Params };
            }
            try
            {
                object result = this.channel.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramArray, ref OwnerData);
                // After the call, Params is reset to an empty string, so values the server returns
                // through paramArray are not handed back to the caller.
                Params = "";
                return result;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                object result = this.channel.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramArray, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException)
            {
                this.InicializaServer();
                object result = this.channel.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramArray, ref OwnerData);
                Params = "";
                return result;
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Row is forwarded untouched, and only communication failures are retried.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return this.channel.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                return this.channel.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// This method makes no retry. Communication failures and timeouts both become the type
        /// name, two spaces and the inactivity message.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // The cast sits inside the try, so a non-array argument reaches COM as a
                // COMException whose text starts with System.InvalidCastException.
                object[] dataIn = (object[]) pDataIN;
                this.channel.AsignaEmpresa(dataIn);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.InactivityMessage);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        /// <summary>
        /// Reports failures the same way as AsignaEmpresa, and forwards the program code unchanged.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                this.channel.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.InactivityMessage);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        /// <summary>
        /// Returns the server's DateTime, with no local fallback when the call fails.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return this.channel.BuscarFechaServidor();
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.InactivityMessage);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        /// <summary>
        /// The contract's out parameter is object[], and C# requires an out argument of exactly
        /// that type, so the result goes into a local first and is then assigned to pDataOUT.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] dataIn = (object[]) pArrPrograma;
                object[] dataOut = null;
                this.channel.BuscarPathProgramaArreglo(dataIn, pStParams, pStTipUsua, pStCodUsua, out dataOut);
                pDataOUT = dataOut;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.InactivityMessage);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        /// <summary>
        /// Retries once after reconnecting on both communication failures and timeouts. Each retry
        /// repeats the cast because the try block's locals are out of scope in its catch blocks.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] dataIn = (object[]) pDataIN;
                object[] dataOut = null;
                int result = this.channel.EjecutarSQL(dataIn, out dataOut, out pStError);
                pDataOUT = dataOut;
                return result;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                object[] dataIn = (object[]) pDataIN;
                object[] dataOut = null;
                int result = this.channel.EjecutarSQL(dataIn, out dataOut, out pStError);
                pDataOUT = dataOut;
                return result;
            }
            catch (TimeoutException)
            {
                this.InicializaServer();
                object[] dataIn = (object[]) pDataIN;
                object[] dataOut = null;
                int result = this.channel.EjecutarSQL(dataIn, out dataOut, out pStError);
                pDataOUT = dataOut;
                return result;
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        /// <summary>
        /// A DBNull input becomes {""} as in AS_DataRequest, with the same cast placed before the
        /// try, and no retry is made.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] dataIn;
            if (pDataIN is DBNull)
            {
                dataIn = new object[] { "" };
            }
            else
            {
                dataIn = (object[]) pDataIN;
            }
            try
            {
                object[] dataOut = null;
                int result = this.channel.Generic(dataIn, out dataOut);
                pDataOUT = dataOut;
                return result;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + this.InactivityMessage);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Returns the server's int result unchanged and makes no retry.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] dataIn = (object[]) pDataIN;
                return this.channel.GenerarRMT(dataIn);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.InactivityMessage);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.InactivityMessage);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        /// <summary>
        /// Rebuilds the channel from the endpoint values last passed to Set_Appserver, then replays
        /// the login with the data last passed to ProgramLogin. Both must have been called once
        /// before any retry path runs. Only a login result of 1 becomes a COMException carrying the
        /// login's error text; any other result lets the caller repeat its request on the new
        /// channel.
        /// </summary>
        private void InicializaServer()
        {
            // Aborts the old channel and builds a new one, which opens a new session on which the
            // login below is replayed.
            this.Set_Appserver(this.g_endpointConfigurationName, this.g_remoteAddress);
            // The login writes its output and error text straight into the fields and stores
            // g_data_in again, and a replayed login that fails on the network returns 1 here.
            if (this.ProgramLogin(this.g_data_in, out this.g_data_out, out this.g_txtError) == 1)
            {
                throw new COMException(this.g_txtError);
            }
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Both COM callers and InicializaServer use this method, and the int result is passed back
        /// unchanged; the reconnect path treats 1 as failure.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the cast and the call, so even input that fails here becomes what
                // a later reconnect replays.
                this.g_data_in = p_data_in;
                object[] dataIn = (object[]) p_data_in;
                object[] dataOut = null;
                int result = this.channel.ProgramLogin(dataIn, out dataOut, out p_txtError);
                p_data_out = dataOut;
                return result;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                // On a communication failure or a timeout, login reports 1 with the exception text
                // instead of throwing, as for a refused login, so InicializaServer stops a retry whose
                // replayed login fails this way.
                p_data_out = 0;
                p_txtError = exception.Message;
                return 1;
            }
            catch (TimeoutException exception)
            {
                p_data_out = 0;
                p_txtError = exception.Message;
                return 1;
            }
            catch (Exception exception)
            {
                // Unlike other methods, an unexpected error here carries only its message, without
                // the type name.
                throw new COMException(exception.Message);
            }
        }

        /// <summary>
        /// Both values are kept so InicializaServer can rebuild the channel with the same
        /// arguments. Each call aborts and replaces the current channel.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            // The cast assumes the channel object also implements IClientChannel. Abort drops the
            // channel at once without a close handshake, so it also works on a faulted channel.
            if (this.channel != null)
            {
                ((IClientChannel) this.channel).Abort();
            }
            this.g_endpointConfigurationName = valueA;
            this.g_remoteAddress = valueB;
            this.channel = new ServiceWrapper<IAppServerWcfContract>(valueA, valueB).Channel;
        }

        public void Dispose()
        {
            if (this.channel != null)
            {
                // Close throws on a faulted channel, so a faulted channel is aborted instead;
                // otherwise Close ends the session gracefully.
                if (((IClientChannel) this.channel).State == CommunicationState.Faulted)
                {
                    ((IClientChannel) this.channel).Abort();
                    return;
                }
                ((IClientChannel) this.channel).Close();
            }
        }
    }
}
