// Stand-in for the application server, a whole business back end that no registry serves. It
// hosts IAppServerWcfContract on the bridge's binding and answers each call from its inputs and the
// session's state, so a caller sees that its request arrived; it runs no SQL and holds no data.
namespace AppServerBridge.Stubs
{
    using AppServerBridge.ServiceReference;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Threading;

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppServerStub: IAppServerWcfContract
    {
        private static readonly string[] Providers = { "dsEmpleados", "dsNomina" };
        // Statements that have already been run once on this server, across sessions.
        private static readonly HashSet<string> Warm = new HashSet<string>();
        private string user;
        private string company;
        private string program;

        public static void Main(string[] args)
        {
            Open(args[0]);
            Console.WriteLine("Stand-in application server listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static ServiceHost Open(string address)
        {
            ServiceHost host = new ServiceHost(typeof(AppServerStub));
            host.AddServiceEndpoint(typeof(IAppServerWcfContract), new CustomBinding(new TextMessageEncodingBindingElement(), new TcpTransportBindingElement()), address);
            host.Open();
            return host;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            if (pDataIN == null || pDataIN.Length == 0 || string.IsNullOrEmpty(pDataIN[0] as string))
            {
                pDataOUT = new object[0];
                pStError = "Usuario no valido";
                return 1;
            }
            this.user = (string) pDataIN[0];
            pDataOUT = new object[] { this.user };
            pStError = "";
            return 0;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            this.LoggedIn();
            this.program = pStCodProg;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            this.LoggedIn();
            this.company = Convert.ToString(pDataIN[0]);
        }

        public DateTime BuscarFechaServidor()
        {
            this.LoggedIn();
            return DateTime.Now;
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            this.LoggedIn();
            pDataOUT = pArrPrograma.Select(p => (object) (pStTipUsua + "/" + pStCodUsua + "/" + p + ".exe " + pStParams)).ToArray();
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            this.LoggedIn();
            string statement = pDataIN[0] as string;
            this.Run(statement);
            pDataOUT = new object[] { this.company, statement };
            pStError = string.IsNullOrEmpty(statement) ? "Sentencia vacia" : "";
            return pStError.Length == 0 ? 0 : 1;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            this.LoggedIn();
            pDataOUT = new object[] { this.user, this.company, this.program }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public int GenerarRMT(object[] pDataIN)
        {
            this.LoggedIn();
            return pDataIN.Length;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            this.Provider(ProviderName);
            this.Run(Delta as string);
            ErrorCount = 0;
            OwnerData = ProviderName + " " + (Delta is byte[] ? ((byte[]) Delta).Length : 0);
            return null;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            this.Provider(ProviderName);
            return ProviderName + ":" + string.Join(",", Data);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            this.Provider(ProviderName);
            this.Run(CommandText);
            OwnerData = ProviderName + ":" + CommandText;
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            this.Provider(ProviderName);
            OwnerData = this.company;
            return ProviderName + ":params";
        }

        public object AS_GetProviderNames()
        {
            this.LoggedIn();
            return string.Join(",", Providers);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            this.Provider(ProviderName);
            this.Run(CommandText);
            RecsOut = Math.Min(Count, Params.Length);
            return ProviderName + "|" + CommandText + "|" + string.Join(",", Params);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            this.Provider(ProviderName);
            return ProviderName + ":" + RequestType + ":" + Row;
        }

        private void LoggedIn()
        {
            if (this.user == null)
            {
                throw new FaultException("Sesion sin ingreso");
            }
        }

        private void Provider(string name)
        {
            this.LoggedIn();
            if (!Providers.Contains(name))
            {
                throw new FaultException("Proveedor desconocido: " + name);
            }
        }

        /// <summary>
        /// A WAITFOR DELAY 'hh:mm:ss' statement waits that long the first time this server runs it, as
        /// a cold server would, and answers at once when it is repeated.
        /// </summary>
        private void Run(string statement)
        {
            if (statement != null && statement.StartsWith("WAITFOR", StringComparison.OrdinalIgnoreCase))
            {
                bool first;
                lock (Warm)
                {
                    first = Warm.Add(statement);
                }
                if (first)
                {
                    Thread.Sleep(TimeSpan.Parse(statement.Split('\'')[1]));
                }
            }
        }
    }
}
