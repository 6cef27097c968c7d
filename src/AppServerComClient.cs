namespace AppServerBridge
{
    using AppServerBridge.ServiceReference;
    using Midas;
    using KactusDiscovery;
    using System;
    using System.Runtime.InteropServices;
    using System.ServiceModel;

    /// <summary>
    /// AutoDual exposes this class's own public members to COM clients for both early and late
    /// binding. Registered clients find the class by the Guid and ProgId, so changing either breaks
    /// existing registrations.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual), ProgId("KNmRpnnoBD.KNmRpnno"), ComVisible(true), Guid("992D0935-E87C-4358-B76E-B0AD2A3419B3")]
    public class AppServerComClient: IAppServerComClient, IAppServer, IDisposable
    {
        private IAppServerWcfContract channel;
        private object g_data_in;
        private object g_data_out;
        private string g_txtError;
        private string g_endpointConfigurationName;
        private string g_remoteAddress;
        /// <summary>
        /// User-facing Spanish text telling the user the idle time was exceeded and to sign in
        /// again. It is reported after timeouts and, in some methods, after communication failures.
        /// </summary>
        private string InactivityMessage = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// On a communication failure or a timeout, this reconnects, logs in again and repeats the
        /// call once. If the second call throws, that exception is not caught here and reaches the
        /// caller unchanged. A null result becomes DBNull.Value so COM clients receive a null
        /// variant.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object obj2 = this.channel.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (obj2 == null)
                {
                    return DBNull.Value;
                }
                return obj2;
            }
            catch (FaultException exception)
            {
                // Fault text comes from the server and is passed on without a type name prefix.
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                object obj3 = this.channel.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (obj3 == null)
                {
                    return DBNull.Value;
                }
                return obj3;
            }
            catch (TimeoutException)
            {
                this.InicializaServer();
                object obj4 = this.channel.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (obj4 == null)
                {
                    return DBNull.Value;
                }
                return obj4;
            }
            catch (Exception exception3)
            {
                // Unexpected errors carry the exception type name directly followed by its
                // message, with no separator.
                throw new COMException(exception3.GetType().FullName + exception3.Message);
            }
        }

        /// <summary>
        /// The contract takes object[], so a DBNull from the COM side is replaced by a one-element
        /// array holding an empty string. Any other value must already be an object array. That
        /// cast runs outside the try, so an InvalidCastException reaches the caller unwrapped.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] objArray;
            if (!(Data is DBNull))
            {
                objArray = (object[]) Data;
            }
            else
            {
                objArray = new object[] { "" };
            }
            try
            {
                return this.channel.AS_DataRequest(ProviderName, objArray);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                return this.channel.AS_DataRequest(ProviderName, objArray);
            }
            catch (TimeoutException exception2)
            {
                // Timeouts are not retried here. The caller gets the exception type name followed
                // by the inactivity message.
                throw new COMException(exception2.GetType().FullName + this.InactivityMessage);
            }
            catch (Exception exception3)
            {
                throw new COMException(exception3.GetType().FullName + exception3.Message);
            }
        }

        /// <summary>
        /// Neither communication failures nor timeouts are retried for this call; both are reported
        /// as COMExceptions.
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
            catch (CommunicationException exception2)
            {
                throw new COMException(exception2.Message);
            }
            catch (TimeoutException exception3)
            {
                throw new COMException(exception3.GetType().FullName + this.InactivityMessage);
            }
            catch (Exception exception4)
            {
                throw new COMException(exception4.GetType().FullName + exception4.Message);
            }
        }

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
            catch (TimeoutException exception2)
            {
                throw new COMException(exception2.GetType().FullName + this.InactivityMessage);
            }
            catch (Exception exception3)
            {
                throw new COMException(exception3.GetType().FullName + exception3.Message);
            }
        }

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
            catch (TimeoutException exception2)
            {
                throw new COMException(exception2.GetType().FullName + this.InactivityMessage);
            }
            catch (Exception exception3)
            {
                throw new COMException(exception3.GetType().FullName + exception3.Message);
            }
        }

        /// <summary>
        /// Null command text becomes empty. A DBNull Params becomes an empty string, and any
        /// non-array Params is wrapped in a one-element array, so 5 becomes { 5 }.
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
            object[] objArray = null;
            if ((Params is object[]) && !(Params is DBNull))
            {
                objArray = (object[]) Params;
            }
            else
            {
                objArray = new object[] { Params };
            }
            try
            {
                object obj2 = this.channel.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objArray, ref OwnerData);
                // After the call, Params is reset to an empty string, so values the server returns
                // through objArray are not handed back to the caller.
                Params = "";
                return obj2;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                object obj3 = this.channel.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objArray, ref OwnerData);
                Params = "";
                return obj3;
            }
            catch (TimeoutException)
            {
                // Unlike most calls here, a timeout is retried once after reconnecting and logging
                // in again.
                this.InicializaServer();
                object obj4 = this.channel.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objArray, ref OwnerData);
                Params = "";
                return obj4;
            }
            catch (Exception exception3)
            {
                throw new COMException(exception3.GetType().FullName + exception3.Message);
            }
        }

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
            catch (TimeoutException exception2)
            {
                throw new COMException(exception2.GetType().FullName + this.InactivityMessage);
            }
            catch (Exception exception3)
            {
                throw new COMException(exception3.GetType().FullName + exception3.Message);
            }
        }

        /// <summary>
        /// Not retried: communication failures and timeouts both report the inactivity message,
        /// separated from the type name by two spaces.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] objArray = (object[]) pDataIN;
                this.channel.AsignaEmpresa(objArray);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception2)
            {
                throw new COMException(exception2.GetType().FullName + "  " + this.InactivityMessage);
            }
            catch (TimeoutException exception3)
            {
                throw new COMException(exception3.GetType().FullName + "  " + this.InactivityMessage);
            }
            catch (Exception exception4)
            {
                throw new COMException(exception4.GetType().FullName + "  " + exception4.Message);
            }
        }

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
            catch (CommunicationException exception2)
            {
                throw new COMException(exception2.GetType().FullName + "  " + this.InactivityMessage);
            }
            catch (TimeoutException exception3)
            {
                throw new COMException(exception3.GetType().FullName + "  " + this.InactivityMessage);
            }
            catch (Exception exception4)
            {
                throw new COMException(exception4.GetType().FullName + "  " + exception4.Message);
            }
        }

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
            catch (CommunicationException exception2)
            {
                throw new COMException(exception2.GetType().FullName + "  " + this.InactivityMessage);
            }
            catch (TimeoutException exception3)
            {
                throw new COMException(exception3.GetType().FullName + "  " + this.InactivityMessage);
            }
            catch (Exception exception4)
            {
                throw new COMException(exception4.GetType().FullName + "  " + exception4.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] objArray = (object[]) pArrPrograma;
                object[] objArray2 = null;
                this.channel.BuscarPathProgramaArreglo(objArray, pStParams, pStTipUsua, pStCodUsua, out objArray2);
                pDataOUT = objArray2;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception2)
            {
                throw new COMException(exception2.GetType().FullName + "  " + this.InactivityMessage);
            }
            catch (TimeoutException exception3)
            {
                throw new COMException(exception3.GetType().FullName + "  " + this.InactivityMessage);
            }
            catch (Exception exception4)
            {
                throw new COMException(exception4.GetType().FullName + "  " + exception4.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                // This cast is inside the try, so a non-array input surfaces as a COMException
                // naming InvalidCastException.
                object[] objArray = (object[]) pDataIN;
                object[] objArray2 = null;
                int num = this.channel.EjecutarSQL(objArray, out objArray2, out pStError);
                pDataOUT = objArray2;
                return num;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                // The input is cast again after reconnecting. The retry's pStError replaces the
                // first attempt's.
                this.InicializaServer();
                object[] objArray3 = (object[]) pDataIN;
                object[] objArray4 = null;
                int num2 = this.channel.EjecutarSQL(objArray3, out objArray4, out pStError);
                pDataOUT = objArray4;
                return num2;
            }
            catch (TimeoutException)
            {
                this.InicializaServer();
                object[] objArray5 = (object[]) pDataIN;
                object[] objArray6 = null;
                int num3 = this.channel.EjecutarSQL(objArray5, out objArray6, out pStError);
                pDataOUT = objArray6;
                return num3;
            }
            catch (Exception exception3)
            {
                throw new COMException(exception3.GetType().FullName + "  " + exception3.Message);
            }
        }

        /// <summary>
        /// DBNull input becomes { "" }. The cast of any other value runs before the try, so a
        /// non-array input throws InvalidCastException unwrapped.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] objArray;
            if (pDataIN is DBNull)
            {
                objArray = new object[] { "" };
            }
            else
            {
                objArray = (object[]) pDataIN;
            }
            try
            {
                object[] objArray2 = null;
                int num = this.channel.Generic(objArray, out objArray2);
                pDataOUT = objArray2;
                return num;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception2)
            {
                throw new COMException(exception2.GetType().FullName + this.InactivityMessage);
            }
            catch (TimeoutException exception3)
            {
                throw new COMException(exception3.GetType().FullName + this.InactivityMessage);
            }
            catch (Exception exception4)
            {
                throw new COMException(exception4.GetType().FullName + exception4.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] objArray = (object[]) pDataIN;
                return this.channel.GenerarRMT(objArray);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception2)
            {
                throw new COMException(exception2.GetType().FullName + "  " + this.InactivityMessage);
            }
            catch (TimeoutException exception3)
            {
                throw new COMException(exception3.GetType().FullName + "  " + this.InactivityMessage);
            }
            catch (Exception exception4)
            {
                throw new COMException(exception4.GetType().FullName + "  " + exception4.Message);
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
            this.Set_Appserver(this.g_endpointConfigurationName, this.g_remoteAddress);
            // Every reconnect overwrites the stored login output and error text.
            if (this.ProgramLogin(this.g_data_in, out this.g_data_out, out this.g_txtError) == 1)
            {
                throw new COMException(this.g_txtError);
            }
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the remote call so a later reconnect can replay this login even if
                // this attempt fails.
                this.g_data_in = p_data_in;
                object[] objArray = (object[]) p_data_in;
                object[] objArray2 = null;
                int num = this.channel.ProgramLogin(objArray, out objArray2, out p_txtError);
                p_data_out = objArray2;
                return num;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception2)
            {
                // On a communication failure or a timeout, login reports 1 with the exception text
                // instead of throwing, as for a refused login, so InicializaServer stops a retry whose
                // replayed login fails this way.
                p_data_out = 0;
                p_txtError = exception2.Message;
                return 1;
            }
            catch (TimeoutException exception3)
            {
                p_data_out = 0;
                p_txtError = exception3.Message;
                return 1;
            }
            catch (Exception exception4)
            {
                throw new COMException(exception4.Message);
            }
        }

        /// <summary>
        /// Both values are kept so InicializaServer can rebuild the channel with the same
        /// arguments. Each call aborts and replaces the current channel.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            if (this.channel != null)
            {
                ((IClientChannel) this.channel).Abort();
            }
            this.g_endpointConfigurationName = valueA;
            this.g_remoteAddress = valueB;
            this.channel = new ServiceWrapper<IAppServerWcfContract>(valueA, valueB).Channel;
        }

        /// <summary>
        /// A faulted channel can only be aborted, because Close on it throws. Only the channel
        /// currently held is released.
        /// </summary>
        public void Dispose()
        {
            if (this.channel != null)
            {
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
