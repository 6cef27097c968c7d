namespace AppServerBridge.ServiceReference
{
    using System;
    using System.CodeDom.Compiler;
    using System.ServiceModel;

    [GeneratedCode("System.ServiceModel", "4.0.0.0"), ServiceContract(ConfigurationName="ServiceReference.IKNmRpnnoWCF", Namespace="http://kactus", SessionMode=SessionMode.Required)]
    public interface IAppServerWcfContract
    {
        [OperationContract(Action="http://kactus/IKNmRpnnoWCF/ActualizarSalidas", ReplyAction="http://kactus/IKNmRpnnoWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);
        [OperationContract(Action="http://kactus/IKNmRpnnoWCF/AsignaEmpresa", ReplyAction="http://kactus/IKNmRpnnoWCF/AsignaEmpresaResponse"), ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);
        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmRpnnoWCF/AS_ApplyUpdates", ReplyAction="http://kactus/IKNmRpnnoWCF/AS_ApplyUpdatesResponse")]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
        [OperationContract(Action="http://kactus/IKNmRpnnoWCF/AS_DataRequest", ReplyAction="http://kactus/IKNmRpnnoWCF/AS_DataRequestResponse"), ServiceKnownType(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);
        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmRpnnoWCF/AS_Execute", ReplyAction="http://kactus/IKNmRpnnoWCF/AS_ExecuteResponse")]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        [OperationContract(Action="http://kactus/IKNmRpnnoWCF/AS_GetParams", ReplyAction="http://kactus/IKNmRpnnoWCF/AS_GetParamsResponse"), ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);
        [OperationContract(Action="http://kactus/IKNmRpnnoWCF/AS_GetProviderNames", ReplyAction="http://kactus/IKNmRpnnoWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();
        [OperationContract(Action="http://kactus/IKNmRpnnoWCF/AS_GetRecords", ReplyAction="http://kactus/IKNmRpnnoWCF/AS_GetRecordsResponse"), ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);
        [OperationContract(Action="http://kactus/IKNmRpnnoWCF/AS_RowRequest", ReplyAction="http://kactus/IKNmRpnnoWCF/AS_RowRequestResponse"), ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        [OperationContract(Action="http://kactus/IKNmRpnnoWCF/BuscarFechaServidor", ReplyAction="http://kactus/IKNmRpnnoWCF/BuscarFechaServidorResponse")]
        DateTime BuscarFechaServidor();
        [OperationContract(Action="http://kactus/IKNmRpnnoWCF/BuscarPathProgramaArreglo", ReplyAction="http://kactus/IKNmRpnnoWCF/BuscarPathProgramaArregloResponse"), ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
        [OperationContract(Action="http://kactus/IKNmRpnnoWCF/EjecutarSQL", ReplyAction="http://kactus/IKNmRpnnoWCF/EjecutarSQLResponse"), ServiceKnownType(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
        [OperationContract(Action="http://kactus/IKNmRpnnoWCF/Generic", ReplyAction="http://kactus/IKNmRpnnoWCF/GenericResponse"), ServiceKnownType(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);
        [OperationContract(Action="http://kactus/IKNmRpnnoWCF/GenerarRMT", ReplyAction="http://kactus/IKNmRpnnoWCF/GenerarRMTResponse"), ServiceKnownType(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);
        [OperationContract(Action="http://kactus/IKNmRpnnoWCF/ProgramLogin", ReplyAction="http://kactus/IKNmRpnnoWCF/ProgramLoginResponse"), ServiceKnownType(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
