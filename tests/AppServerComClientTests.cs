/*
 * Runs AppServerComClient against an AppServerStub hosted in this process over net.tcp, with one
 * host per test that is created in the constructor and aborted in Dispose. Each test gets a client
 * through Connect, optionally logged in, and checks how the client converts arguments and results:
 * DBNull, null and non-array values, server faults turned into COMException text, and retries. The
 * stub's WAITFOR delay is slow only the first time a statement is seen, and that memory is a
 * static set shared by every host in the process, so each slow call here uses a delay string no
 * other call uses. Drop replaces the client's private channel by reflection so that later calls
 * fail.
 */
namespace AppServerBridge.Tests
{
    using AppServerBridge.ServiceReference;
    using AppServerBridge.Stubs;
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Messaging;
    using System.Runtime.Remoting.Proxies;
    using System.ServiceModel;
    using Xunit;

    /// <summary>
    /// Each test runs against its own stand-in application server, hosted in this process on a free
    /// loopback port: Mono's service host accepts at most ten open sessions by default, so sessions a
    /// test leaves open end with that test.
    /// </summary>
    public class AppServerComClientTests: IDisposable
    {
        /// <summary>
        /// Expected message suffix when a timeout or communication failure is not recovered; the
        /// timeout and drop tests check it after the exception type's full name.
        /// </summary>
        private const string Inactivity = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Both Drop and DisposeClosesTheChannel depend on the client keeping its channel in a
        /// private instance field named "channel"; if the field is renamed, GetField returns null
        /// and those tests throw NullReferenceException.
        /// </summary>
        private static readonly FieldInfo Channel = typeof(AppServerComClient).GetField("channel", BindingFlags.NonPublic | BindingFlags.Instance);
        private readonly ServiceHost host;
        private readonly string address;

        public AppServerComClientTests()
        {
            // Port 0 makes the OS pick a free loopback port; the listener is stopped again so that
            // the service host can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            this.address = "net.tcp://localhost:" + ((IPEndPoint) listener.LocalEndpoint).Port + "/AppServer";
            listener.Stop();
            this.host = AppServerStub.Open(this.address);
        }

        public void Dispose()
        {
            // Abort ends the host at once and drops any sessions the test left open, instead of
            // waiting for them as Close would.
            this.host.Abort();
        }

        [Fact]
        public void SetAppserverAndProgramLoginConnectAndLogIn()
        {
            AppServerComClient client = this.Connect(null);
            object dataOut;
            string error;
            Assert.Equal(0, client.ProgramLogin(new object[] { "ana" }, out dataOut, out error));
            // The stub echoes the user name back as the only output value.
            Assert.Equal(new object[] { "ana" }, dataOut);
            Assert.Equal("", error);
        }

        [Fact]
        public void ProgramLoginRefusedAnswersOneWithTheErrorText()
        {
            AppServerComClient client = this.Connect(null);
            object dataOut;
            string error;
            // An empty name fails the stub's IsNullOrEmpty check, so it answers 1 and leaves the
            // session without a user.
            Assert.Equal(1, client.ProgramLogin(new object[] { "" }, out dataOut, out error));
            Assert.Equal("Usuario no valido", error);
        }

        [Fact]
        public void BuscarFechaServidorGivesTheServerClock()
        {
            // The stub and the test read the same process clock, so a one-minute window only has
            // to absorb call latency.
            Assert.InRange(this.Connect("ana").BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void AsignaEmpresaAndActualizarSalidasShowInGenericWhichSendsDBNullAsEmptyString()
        {
            AppServerComClient client = this.Connect("ana");
            client.AsignaEmpresa(new object[] { "E01" });
            client.ActualizarSalidas("NOM001");
            object dataOut;
            // The stub returns the input's length and appends the input after user, company and
            // program. A result of 1 and a trailing "" therefore show that DBNull went out as a
            // one-element array holding an empty string.
            Assert.Equal(1, client.Generic(DBNull.Value, out dataOut));
            Assert.Equal(new object[] { "ana", "E01", "NOM001", "" }, dataOut);
        }

        [Fact]
        public void BuscarPathProgramaArregloAnswersAPathPerProgram()
        {
            object dataOut;
            this.Connect("ana").BuscarPathProgramaArreglo(new object[] { "NOM001", "NOM002" }, "-p", "A", "ana", out dataOut);
            Assert.Equal(new object[] { "A/ana/NOM001.exe -p", "A/ana/NOM002.exe -p" }, dataOut);
        }

        [Fact]
        public void GenerarRMTCountsItsInput()
        {
            Assert.Equal(2, this.Connect("ana").GenerarRMT(new object[] { "2026", "12" }));
        }

        [Fact]
        public void EjecutarSQLReturnsTheServerAnswer()
        {
            object dataOut;
            string error;
            Assert.Equal(0, this.Connect("ana").EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
            // Element 0 is the session's company, which is null here because AsignaEmpresa was
            // never called.
            Assert.Equal("SELECT 1", ((object[]) dataOut)[1]);
            Assert.Equal("", error);
        }

        [Fact]
        public void AS_ApplyUpdatesTurnsANullResultIntoDBNull()
        {
            object ownerData = null;
            int errorCount;
            // The stub returns null, and the test expects DBNull.Value from the client. OwnerData
            // "dsNomina 3" is the provider name plus the byte count of the three-byte Delta.
            Assert.Equal(DBNull.Value, this.Connect("ana").AS_ApplyUpdates("dsNomina", new byte[] { 1, 2, 3 }, 0, out errorCount, ref ownerData));
            Assert.Equal(0, errorCount);
            Assert.Equal("dsNomina 3", ownerData);
        }

        [Fact]
        public void AS_DataRequestSendsDBNullAsEmptyString()
        {
            // The stub joins Data with commas, so nothing follows the colon when the array holds
            // only "".
            Assert.Equal("dsNomina:", this.Connect("ana").AS_DataRequest("dsNomina", DBNull.Value));
        }

        [Fact]
        public void AS_ExecuteHandsBackOwnerData()
        {
            object parameters = null;
            object ownerData = null;
            this.Connect("ana").AS_Execute("dsNomina", "DELETE FROM T", ref parameters, ref ownerData);
            // The stub only runs WAITFOR statements, so the DELETE just comes back inside
            // OwnerData.
            Assert.Equal("dsNomina:DELETE FROM T", ownerData);
        }

        [Fact]
        public void AS_GetParamsHandsBackOwnerData()
        {
            AppServerComClient client = this.Connect("ana");
            client.AsignaEmpresa(new object[] { "E02" });
            object ownerData = null;
            Assert.Equal("dsNomina:params", client.AS_GetParams("dsNomina", ref ownerData));
            // PerSession gives this client its own stub instance, so the company set by
            // AsignaEmpresa is still there for AS_GetParams.
            Assert.Equal("E02", ownerData);
        }

        [Fact]
        public void AS_GetProviderNamesListsTheProviders()
        {
            Assert.Equal("dsEmpleados,dsNomina", this.Connect("ana").AS_GetProviderNames());
        }

        [Fact]
        public void AS_GetRecordsWrapsParamsSendsNullCommandAsEmptyAndResetsParams()
        {
            object parameters = 5;
            object ownerData = null;
            int recsOut;
            // The test expects the client to send the bare 5 as {5} and the null command as "".
            // The stub then builds "dsNomina" + "|" + "" + "|" + "5", and RecsOut is Math.Min(10,
            // 1) = 1. Afterwards the client is expected to have set parameters to "".
            Assert.Equal("dsNomina||5", this.Connect("ana").AS_GetRecords("dsNomina", 10, out recsOut, 0, null, ref parameters, ref ownerData));
            Assert.Equal(1, recsOut);
            Assert.Equal("", parameters);
        }

        [Fact]
        public void AS_RowRequestAnswersTheRow()
        {
            object ownerData = null;
            Assert.Equal("dsNomina:2:fila", this.Connect("ana").AS_RowRequest("dsNomina", "fila", 2, ref ownerData));
        }

        [Fact]
        public void DisposeClosesTheChannel()
        {
            AppServerComClient client = this.Connect("ana");
            client.Dispose();
            Assert.Equal(CommunicationState.Closed, ((IClientChannel) Channel.GetValue(client)).State);
        }

        [Fact]
        public void ServerFaultReachesTheCallerWithItsTextAlone()
        {
            object ownerData = null;
            // "dsOtro" is not among the stub's providers, so the stub throws a FaultException. The
            // caller is expected to get only the fault's text in a COMException.
            COMException exception = Assert.Throws<COMException>(() => this.Connect("ana").AS_GetParams("dsOtro", ref ownerData));
            Assert.Equal("Proveedor desconocido: dsOtro", exception.Message);
        }

        [Fact]
        public void TimeoutIsRetriedAfterLoggingInAgainOrReportedWithTheInactivityMessage()
        {
            AppServerComClient client = this.Connect("ana");
            object parameters = DBNull.Value;
            object ownerData = null;
            int count;
            // Each delay string differs, so each call is slow on its first run. The first three
            // calls are expected to succeed because the client logs in again and retries, and the
            // repeated statement then returns at once. The DBNull parameters show up as nothing
            // after the last "|".
            Assert.Equal("dsNomina|WAITFOR DELAY '00:00:04'|", client.AS_GetRecords("dsNomina", 1, out count, 0, "WAITFOR DELAY '00:00:04'", ref parameters, ref ownerData));
            Assert.Equal(DBNull.Value, client.AS_ApplyUpdates("dsNomina", "WAITFOR DELAY '00:00:04.1'", 0, out count, ref ownerData));
            object dataOut;
            string error;
            Assert.Equal(0, client.EjecutarSQL(new object[] { "WAITFOR DELAY '00:00:04.2'" }, out dataOut, out error));
            // AS_Execute is expected to give up instead of retrying, and to report the exception
            // type's full name followed directly by Inactivity.
            COMException exception = Assert.Throws<COMException>(() => client.AS_Execute("dsNomina", "WAITFOR DELAY '00:00:04.3'", ref parameters, ref ownerData));
            Assert.Equal(typeof(TimeoutException).FullName + Inactivity, exception.Message);
        }

        [Fact]
        public void CommunicationFailureIsRetriedOrReportedAndLoginReportsItAsOne()
        {
            AppServerComClient client = this.Connect("ana");
            Drop(client);
            object parameters = null;
            object ownerData = null;
            // After Drop, AS_Execute is expected to pass on the CommunicationException's own text
            // alone.
            Assert.Equal("Conexion perdida", Assert.Throws<COMException>(() => client.AS_Execute("dsNomina", "X", ref parameters, ref ownerData)).Message);
            // The test expects different formats here: AsignaEmpresa puts two spaces between the
            // type name and Inactivity, while Generic puts none.
            Assert.Equal(typeof(CommunicationException).FullName + "  " + Inactivity, Assert.Throws<COMException>(() => client.AsignaEmpresa(new object[] { "E01" })).Message);
            object dataOut;
            Assert.Equal(typeof(CommunicationException).FullName + Inactivity, Assert.Throws<COMException>(() => client.Generic(new object[0], out dataOut)).Message);
            string error;
            // A failed login is expected as a return value of 1 with the exception text in error,
            // not as a thrown exception.
            Assert.Equal(1, client.ProgramLogin(new object[] { "ana" }, out dataOut, out error));
            Assert.Equal("Conexion perdida", error);
            // The test expects the client to reach the server again by this point, so the provider
            // list comes back.
            Assert.Equal("dsEmpleados,dsNomina", client.AS_GetProviderNames());
        }

        [Fact]
        public void ReplayedLoginThatAnswersOneMakesTheRetryThrowTheServerText()
        {
            // The empty user makes the stub refuse the login with 1 and "Usuario no valido";
            // Connect ignores that result.
            AppServerComClient client = this.Connect("");
            Drop(client);
            // The test expects the retry after the drop to replay the stored login. Because that
            // replay answers 1, the COMException carries the server's error text.
            Assert.Equal("Usuario no valido", Assert.Throws<COMException>(() => client.AS_GetProviderNames()).Message);
        }

        [Fact]
        public void NonArrayInputIsUnwrappedForGenericAndAS_DataRequestButWrappedByEjecutarSQL()
        {
            AppServerComClient client = this.Connect("ana");
            object dataOut;
            string error;
            // Generic and AS_DataRequest are expected to let the cast failure of a non-array input
            // escape as it is. EjecutarSQL is expected to wrap it in a COMException that starts
            // with the type name and two spaces.
            Assert.Throws<InvalidCastException>(() => client.Generic("x", out dataOut));
            Assert.Throws<InvalidCastException>(() => client.AS_DataRequest("dsNomina", "x"));
            Assert.StartsWith(typeof(InvalidCastException).FullName + "  ", Assert.Throws<COMException>(() => client.EjecutarSQL("x", out dataOut, out error)).Message);
        }

        /// <summary>
        /// Mono reports a dropped connection as IOException or SocketException, so the drop is
        /// simulated: the client's channel is swapped for one whose calls throw CommunicationException
        /// and that, like a real channel, can be aborted.
        /// </summary>
        private static void Drop(AppServerComClient client)
        {
            ((IClientChannel) Channel.GetValue(client)).Abort();
            // The transparent proxy is typed as IAppServerWcfContract. Casts to IClientChannel on
            // it succeed only because DroppedChannel.CanCastTo allows them.
            Channel.SetValue(client, new DroppedChannel().GetTransparentProxy());
        }

        /// <summary>
        /// Connects a new client to the stand-in server and, given a user, logs in with it.
        /// </summary>
        private AppServerComClient Connect(string user)
        {
            AppServerComClient client = new AppServerComClient();
            client.Set_Appserver("AppServerTcp", this.address);
            // With null, no login is attempted, so the session stays without a user.
            if (user != null)
            {
                object dataOut;
                string error;
                client.ProgramLogin(new object[] { user }, out dataOut, out error);
            }
            return client;
        }

        /// <summary>
        /// The RealProxy receives every call made through the transparent proxy. IRemotingTypeInfo
        /// lets the proxy also be cast to IClientChannel, which the client and the tests use on the
        /// channel field.
        /// </summary>
        private class DroppedChannel: RealProxy, IRemotingTypeInfo
        {
            public DroppedChannel() : base(typeof(IAppServerWcfContract))
            {
            }

            public string TypeName { get; set; }

            public bool CanCastTo(Type fromType, object o)
            {
                // Any other cast of the proxy fails with InvalidCastException.
                return fromType == typeof(IAppServerWcfContract) || fromType == typeof(IClientChannel);
            }

            public override IMessage Invoke(IMessage msg)
            {
                // Abort returns normally, as on a real channel, so aborting the dropped channel
                // does not throw. Every other call, Close included, fails with
                // CommunicationException("Conexion perdida").
                if (((IMethodCallMessage) msg).MethodName == "Abort")
                {
                    // A void return: no return value, no out arguments, no call context.
                    return new ReturnMessage(null, null, 0, null, (IMethodCallMessage) msg);
                }
                return new ReturnMessage(new CommunicationException("Conexion perdida"), (IMethodCallMessage) msg);
            }
        }
    }
}
