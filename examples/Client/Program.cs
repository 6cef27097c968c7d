// Plays the part of the COM client that loads the bridge: connect, log in, a few calls, Dispose.
// Usage: Client.exe ADDRESS USER STATEMENT
namespace AppServerBridge.Examples
{
    using System;

    public static class Program
    {
        public static void Main(string[] args)
        {
            AppServerComClient client = new AppServerComClient();
            client.Set_Appserver("AppServerTcp", args[0]);
            object dataOut;
            string error;
            Console.WriteLine("ProgramLogin: " + client.ProgramLogin(new object[] { args[1] }, out dataOut, out error) + " " + error);
            Console.WriteLine("BuscarFechaServidor: " + client.BuscarFechaServidor());
            Console.WriteLine("AS_GetProviderNames: " + client.AS_GetProviderNames());
            int result = client.EjecutarSQL(new object[] { args[2] }, out dataOut, out error);
            Console.WriteLine("EjecutarSQL: " + result + " " + string.Join(" | ", (object[]) dataOut) + " " + error);
            client.Dispose();
        }
    }
}
