/*
 * Declares the COM-visible interface of AppServerComClient, whose methods other than Set_Appserver
 * mirror contract operations, taking object where the contract uses object[].
 */
namespace AppServerBridge
{
    using System;
    using System.Runtime.InteropServices;

    [Guid("F06DEF0B-A2CB-4CE6-9906-39CDB0BF18DE"), ComVisible(true)]
    public interface IAppServerComClient
    {
        /// <summary>
        /// Must be called first, because it builds the channel every other call uses.
        /// </summary>
        void Set_Appserver(string valueA, string valueB);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
