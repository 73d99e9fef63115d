using System;
using System.ServiceModel;
namespace KNmPro23BD.ServiceReference
{
    // Contract for Service 
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace = "http://kactus", ConfigurationName = "ServiceReference.IKNmPro23WCF",
    SessionMode = SessionMode.Required)]

    public interface IKNmPro23WCF
    {

        [OperationContract]
        [ServiceKnownType(typeof(Object[]))]
        Object AS_ApplyUpdates(string ProviderName, Object Delta, int MaxErrors, out int ErrorCount, ref Object OwnerData);


        [OperationContract]
        [ServiceKnownType(typeof(Object[]))]
        Object AS_GetRecords(string ProviderName, int Count, out int RecsOut,
                               int Options, string CommandText, ref Object[] Params, ref Object OwnerData);

        [OperationContract]
        [ServiceKnownType(typeof(Object[]))]
        Object AS_DataRequest(string ProviderName, Object[] Data);

        [OperationContract]
        Object AS_GetProviderNames();

        [OperationContract]
        [ServiceKnownType(typeof(Object[]))]
        Object AS_GetParams(string ProviderName, ref Object OwnerData);

        [OperationContract]
        [ServiceKnownType(typeof(Object[]))]
        Object AS_RowRequest(string ProviderName, Object Row, int RequestType, ref Object OwnerData);

        [OperationContract]
        [ServiceKnownType(typeof(Object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref Object Params, ref Object OwnerData);

        //; Main ProgramLogin to get Appserver through WCF to logical layer
        [OperationContract]
        [ServiceKnownType(typeof(Object[]))]
        int ProgramLogin(Object[] pDataIN, out Object[] pDataOUT, out string pStError);

        // Generic remote function, one function that can be used to
        // call remote procedures without unclear conditions
        [OperationContract]
        [ServiceKnownType(typeof(Object[]))]
        int Generic(Object[] pDataIN, out Object[] pDataOUT);
        [OperationContract]
        DateTime BuscarFechaServidor();
        [OperationContract]
        void ActualizarSalidas(string pStCodProg);

        [OperationContract]
        [ServiceKnownType(typeof(Object[]))]
        void BuscarPathProgramaArreglo(Object[] pArrPrograma, string pStParams, string pStTipUsua,
                                                 string pStCodUsua, out Object[] pDataOUT);
        [OperationContract]
        [ServiceKnownType(typeof(Object[]))]
        int GenerarRMT(Object[] pDataIN);
        [OperationContract]
        [ServiceKnownType(typeof(Object[]))]
        void AsignaEmpresa(Object[] pDataIN);

        [OperationContract]
        [ServiceKnownType(typeof(Object[]))]
        int EjecutarSQL(Object[] pDataIN, out Object[] pDataOUT, out string pStError);

        [OperationContract]
        [ServiceKnownType(typeof(Object[]))]
        int Procesar(Object[] pDataIn, out Object[] pDataOut, out string pStError);

        [OperationContract]
        [ServiceKnownType(typeof(Object[]))]
        int Progreso(Object[] pDataIn, out Object[] pDataOut, out string pStError);

    }
}
