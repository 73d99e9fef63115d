/*
 * Declares the COM-visible interface, under a fixed GUID, for the remote operations that KNmPro23
 * implements by forwarding them to a WCF channel; Set_Appserver must be called first, since it
 * builds that channel.
 */
using System;

namespace KNmPro23BD
{
    // The wrapper class interface
    [System.Runtime.InteropServices.GuidAttribute("FC3CA5C3-3B0F-4BFE-BDA5-31118D2EEB98")]
    [System.Runtime.InteropServices.ComVisible(true)]
    public interface IKNmPro23
    {
        void Set_Appserver(string valueA, string valueB);
        /// <summary>
        /// On a lost connection or timeout, the implementation returns 0 with the message in
        /// p_txtError instead of throwing.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
        int Procesar(object pDataIn, out object pDataOut, out string pStError);
        int Progreso(object pDataIn, out object pDataOut, out string pStError);
    }
}
