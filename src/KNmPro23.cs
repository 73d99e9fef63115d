/*
 * Exposes a remote WCF service to COM clients by turning COM-style arguments (DBNull, variant
 * arrays) into the typed arrays the channel contract expects, forwarding the call on the channel
 * held in com, and mapping failures to COMException. Set_Appserver must run first to build the
 * channel, and then ProgramLogin, whose input is kept so that InicializaServer can rebuild the
 * channel and log in again. Some methods use that to retry once after a CommunicationException or
 * TimeoutException. Others report those errors as COMExceptions, or, for ProgramLogin and
 * Procesar, as a 0 result with error text. Dispose shuts the channel down.
 */
using System;

namespace KNmPro23BD
{
    /// <summary>
    /// COM clients use the ProgId and class GUID to create this object, and AutoDual also exposes
    /// the public methods through a dual class interface, so callers can bind early or late.
    /// </summary>
    [System.Runtime.InteropServices.ProgId("KNmPro23BD.KNmPro23")]
    [System.Runtime.InteropServices.Guid("E753570A-CF34-4C04-AFA2-5DFD4C9ED00C")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class KNmPro23 : IKNmPro23, Midas.IAppServer, IDisposable
    {
        // The WCF Proxy Client that wrapped by KNmPro23BD component
        private ServiceReference.IKNmPro23WCF com;

        // To hold the input data when client call ProgramLogin
        // we need this when communication exceptions occur then 
        // we need to log in again 
        private object g_data_in;
        /// <summary>
        /// These receive the outputs of the replayed login in InicializaServer, and g_Txterror
        /// becomes the COMException text when that login returns 1.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// These hold the names passed to the last Set_Appserver, which InicializaServer reuses to
        /// build a fresh channel to the same server.
        /// </summary>
        private string g_valueA;
        private string g_valueB;

        /// <summary>
        /// Fixed user-facing text that is appended to the exception type name when a timeout or
        /// communication failure is reported to the caller instead of being retried.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// COM creation through the ProgId needs a public parameterless constructor. The object
        /// stays unusable until Set_Appserver builds the channel, because every remote call
        /// dereferences com.
        /// </summary>
        public KNmPro23()
        {
        }


        // Initializes com again with the saved users app server application
        // name and played Appserver discovery service
        private void InicializaServer()
        {
            // Order matters here: the new channel is built first, and then the saved login input
            // is sent on it. The contract requires sessions and a new channel opens its own
            // session, so the login is repeated before any retried call.
            Set_Appserver(this.g_valueA, this.g_valueB);
            // Only a result of 1 is treated as a failed login, and the service's error text
            // becomes the exception message.
            if (this.ProgramLogin(this.g_data_in, out this.g_data_out, out this.g_Txterror) == 1)
            {
                throw new System.Runtime.InteropServices.COMException(this.g_Txterror);
            }
        }

        public void Set_Appserver(string valueA, string valueB)
        {
            // The names are saved before the channel is built, so if construction throws, they
            // already hold the new values while com still refers to the old channel.
            this.g_valueA = valueA;
            this.g_valueB = valueB;

            // set connection and get channel, then release the channel it replaces. Abort, not
            // Close: after a failure that channel may be faulted, and Close throws on it.
            ServiceReference.IKNmPro23WCF previous = this.com;
            // The old channel is aborted only after its replacement has been assigned to com.
            this.com = new KactusDiscovery.ServiceWrapper<ServiceReference.IKNmPro23WCF>(valueA, valueB).Channel;
            if (previous != null)
            {
                ((System.ServiceModel.IClientChannel)previous).Abort();
            }
        }

        /// <summary>
        /// Forwards a batch of updates, and on a lost connection or timeout it reconnects through
        /// InicializaServer and sends the same arguments once more. The retry runs inside the catch
        /// block, so an exception from InicializaServer or from the second call reaches the caller
        /// without being wrapped by the catch clauses below.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object returnData;
            try
            {
                returnData = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, which COM callers receive as a null
                // variant rather than an empty one.
                if (returnData == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return returnData;
                }

            }
            catch (System.ServiceModel.FaultException x)
            {
                // FaultException derives from CommunicationException, so this clause must stay
                // before that one. Otherwise a service-side fault would trigger a reconnect and a
                // resend instead of reaching the caller.
                throw new System.Runtime.InteropServices.COMException(x.Message);
            }
            catch (System.ServiceModel.CommunicationException x)
            {
                // re-establish connection and try again
                InicializaServer();
                // The retried call assigns output parameters such as ErrorCount again, so the
                // caller sees only the second attempt's values.
                returnData = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (returnData == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return returnData;
                }
            }
            catch (System.TimeoutException x)
            {
                // TimeoutException is not a CommunicationException, so it needs its own clause to
                // get the same reconnect-and-retry.
                InicializaServer();
                returnData = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (returnData == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return returnData;
                }
            }
            catch (Exception x)
            {
                // Any other error, such as a NullReferenceException when Set_Appserver was never
                // called, is reported with its type name joined directly to its message, with no
                // separator.
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + x.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options,
                                        string CommandText, ref object Params, ref object OwnerData)
        {

            // COM inputs are normalised before the call because the contract takes a string and a
            // typed object array, so a null CommandText is sent as an empty string.
            if (CommandText == null)
            {
                CommandText = "";
            }

            if (Params is System.DBNull)
            {
                Params = "";
            }
            // Params is shaped as follows: DBNull becomes "" and then the one-element array {""},
            // an object[] is passed through as it is, and any other scalar such as 5 is wrapped as
            // {5}.
            object[] localParams;
            if (Params is object[] && !(Params is System.DBNull))
            {
                localParams = (object[])Params;
            }
            else
            {
                localParams = new object[] { Params };

            }

            object returnData;
            try
            {
                returnData = this.com.AS_GetRecords(ProviderName, Count, out RecsOut,
                                               Options, CommandText, ref localParams, ref OwnerData);
                // The caller's Params is replaced by an empty string after each successful call,
                // and values the service returns in localParams are not copied back into it.
                Params = "";
                return returnData;
            }
            catch (System.ServiceModel.FaultException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.Message);
            }
            catch (System.ServiceModel.CommunicationException x)
            {
                // Same reconnect-and-resend as AS_ApplyUpdates, reusing the already normalised
                // localParams.
                InicializaServer();
                returnData = this.com.AS_GetRecords(ProviderName, Count, out RecsOut,
                                              Options, CommandText, ref localParams, ref OwnerData);
                Params = "";
                return returnData;
            }
            catch (System.TimeoutException x)
            {
                InicializaServer();
                returnData = this.com.AS_GetRecords(ProviderName, Count, out RecsOut,
                                              Options, CommandText, ref localParams, ref OwnerData);
                Params = "";
                return returnData;
            }
            catch (Exception x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + x.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] localData;
            // DBNull is sent as the one-element array {""}, and any other value must be an
            // object[]. Because this cast runs before the try block, an InvalidCastException
            // reaches the caller unwrapped.
            if (Data is System.DBNull)
            {
                localData = new object[] { "" };
            }
            else
            {
                localData = (object[])Data;
            }
            try
            {
                return this.com.AS_DataRequest(ProviderName, localData);
            }
            catch (System.ServiceModel.FaultException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.Message);
            }
            catch (System.ServiceModel.CommunicationException x)
            {
                // Only communication failures are retried here, while a timeout is reported with
                // the fixed Message text.
                InicializaServer();
                return this.com.AS_DataRequest(ProviderName, localData);
            }
            catch (System.TimeoutException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + Message);
            }
            catch (Exception x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + x.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                // This call takes no arguments, so nothing needs converting; a communication
                // failure reconnects and asks once more, and a timeout is reported.
                return this.com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.Message);
            }
            catch (System.ServiceModel.CommunicationException x)
            {
                InicializaServer();
                return this.com.AS_GetProviderNames();
            }
            catch (System.TimeoutException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + Message);
            }
            catch (Exception x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + x.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                // OwnerData is passed by ref straight through to the channel, so the caller's
                // variable receives whatever the service writes back.
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.Message);
            }
            catch (System.ServiceModel.CommunicationException x)
            {
                InicializaServer();
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.TimeoutException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + Message);
            }
            catch (Exception x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + x.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {

            try
            {
                // Row is forwarded as an untyped object, and the contract lists object[] as a
                // known type so that a COM array can travel in it.
                return this.com.AS_RowRequest(ProviderName, Row,
                                                  RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.Message);
            }
            catch (System.ServiceModel.CommunicationException x)
            {
                InicializaServer();
                return this.com.AS_RowRequest(ProviderName, Row,
                                                  RequestType, ref OwnerData);
            }
            catch (System.TimeoutException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + Message);
            }
            catch (Exception x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + x.Message);
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                this.com.AS_Execute(ProviderName, CommandText,
                                           ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.Message);
            }
            catch (System.ServiceModel.CommunicationException x)
            {
                // Unlike the other AS_ methods that reconnect, this one never retries a
                // communication failure; it only reports the failure with the exception's own
                // message, so the command is not sent a second time.
                throw new System.Runtime.InteropServices.COMException(x.Message);
            }
            catch (System.TimeoutException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + Message);
            }
            catch (Exception x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + x.Message);
            }
        }

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // The raw input is saved before the cast so that InicializaServer can replay
                // exactly this login later, and it is kept even if the cast or the call then
                // fails.
                g_data_in = p_data_in;
                // The cast runs inside the try, so a non-array input becomes a COMException
                // carrying only the cast's message.
                object[] localp_data_in = (object[])p_data_in;
                object[] localp_data_out;
                int result = this.com.ProgramLogin(localp_data_in, out localp_data_out, out p_txtError);
                p_data_out = localp_data_out;
                return result;
            }
            catch (System.ServiceModel.FaultException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.Message);
            }
            catch (System.ServiceModel.CommunicationException x)
            {
                // A communication failure or timeout is not thrown. Instead the caller gets a
                // result of 0, a boxed integer 0 as output data, and the exception message in
                // p_txtError.
                p_data_out = 0;
                p_txtError = x.Message;
                return 0;
            }
            catch (System.TimeoutException x)
            {
                p_data_out = 0;
                p_txtError = x.Message;
                return 0;
            }
            catch (Exception x)
            {
                throw new System.Runtime.InteropServices.COMException(x.Message);
            }
        }
        // Generic remote function, one function that can be used to
        // call remote procedures without unclear conditions
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] localpDataIN;
            // DBNull becomes {""}, and any other input must be an object[]. The cast sits outside
            // the try, so a wrong type surfaces as an InvalidCastException rather than a
            // COMException.
            if (pDataIN is System.DBNull)
            {
                localpDataIN = new object[] { "" };
            }
            else
            {
                localpDataIN = (object[])pDataIN;
            }

            try
            {
                object[] localpDataOUT;
                int result = this.com.Generic(localpDataIN, out localpDataOUT);
                pDataOUT = localpDataOUT;
                return result;
            }
            catch (System.ServiceModel.FaultException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.Message);
            }
            catch (System.ServiceModel.CommunicationException x)
            {
                // There is no retry here: a lost connection or timeout is reported as the
                // exception type name followed directly by the fixed Message text.
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + Message);
            }
            catch (System.TimeoutException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + Message);
            }
            catch (Exception x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + x.Message);
            }
        }


        // Busca Fecha del Servidor
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return this.com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.Message);
            }
            catch (System.ServiceModel.CommunicationException x)
            {
                // In this method and those after it, the type name and the text are separated by
                // two spaces. Up to AsignaEmpresa, communication failures and timeouts are
                // reported, not retried.
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + "  " + Message);
            }
            catch (Exception x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + "  " + x.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                this.com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.Message);
            }
            catch (System.ServiceModel.CommunicationException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + "  " + Message);
            }
            catch (Exception x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + "  " + x.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // pArrPrograma must be an object[], and because the cast is inside the try, any
                // other type becomes a COMException naming InvalidCastException.
                object[] localpArrPrograma = (object[])pArrPrograma;
                object[] localpDataOUT;
                this.com.BuscarPathProgramaArreglo(localpArrPrograma, pStParams, pStTipUsua, pStCodUsua, out localpDataOUT);
                pDataOUT = localpDataOUT;
            }
            catch (System.ServiceModel.FaultException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.Message);
            }
            catch (System.ServiceModel.CommunicationException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + "  " + Message);
            }
            catch (Exception x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + "  " + x.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // Uses the same in-try cast as BuscarPathProgramaArreglo, and the integer result
                // is returned unchanged.
                object[] localpDataIN = (object[])pDataIN;
                return this.com.GenerarRMT(localpDataIN);
            }
            catch (System.ServiceModel.FaultException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.Message);
            }
            catch (System.ServiceModel.CommunicationException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + "  " + Message);
            }
            catch (Exception x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + "  " + x.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] localpDataIN = (object[])pDataIN;
                // Nothing is returned, so a caller learns of a failure only through a
                // COMException.
                this.com.AsignaEmpresa(localpDataIN);
            }
            catch (System.ServiceModel.FaultException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.Message);
            }
            catch (System.ServiceModel.CommunicationException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + "  " + Message);
            }
            catch (Exception x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + "  " + x.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            // The locals are declared outside the try so the catch blocks can reuse them for the
            // retried call.
            object[] localpDataOUT;
            object[] localpDataIN;
            int result;
            try
            {
                 localpDataIN = (object[])pDataIN;
                result = this.com.EjecutarSQL(localpDataIN, out localpDataOUT, out pStError);
                pDataOUT = localpDataOUT;
                return result;
            }
            catch (System.ServiceModel.FaultException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Reconnects and sends the same input once more, and a second failure, or a failed
                // relogin inside InicializaServer, propagates unwrapped from this catch block.
                InicializaServer();
                localpDataIN = (object[])pDataIN;
                result = this.com.EjecutarSQL(localpDataIN, out localpDataOUT, out pStError);
                pDataOUT = localpDataOUT;
                return result;
            }
            catch (System.TimeoutException)
            {
                InicializaServer();
                localpDataIN = (object[])pDataIN;
                result = this.com.EjecutarSQL(localpDataIN, out localpDataOUT, out pStError);
                pDataOUT = localpDataOUT;
                return result;
            }
            catch (Exception x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + "  " + x.Message);
            }
        }

        public int Procesar(object pDataIn, out object pDataOut, out string pStError)
        {

            try
            {
                object[] localpDataIn = (object[])pDataIn;
                object[] localpDataOut;
                int result = this.com.Procesar(localpDataIn, out localpDataOut, out pStError);
                pDataOut = localpDataOut;
                return result;
            }
            catch (System.ServiceModel.FaultException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.Message);
            }
            catch (System.ServiceModel.CommunicationException x)
            {
                // As in ProgramLogin, a lost connection or timeout becomes a 0 result with a boxed
                // 0 as output and the exception text in pStError, instead of an exception or a
                // retry.
                pDataOut = 0;
                pStError = x.Message;
                return 0;
            }
            catch (System.TimeoutException x)
            {
                pDataOut = 0;
                pStError = x.Message;
                return 0;
            }
            catch (Exception x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + "  " + x.Message);
            }
        }

        public int Progreso(object pDataIn, out object pDataOut, out string pStError)
        {
            object[] localpDataOut;
            object[] localpDataIn;
            int result;
            try
            {

                 localpDataIn = (object[])pDataIn;

                result = this.com.Progreso(localpDataIn, out localpDataOut, out pStError);
                pDataOut = localpDataOut;
                return result;
            }
            catch (System.ServiceModel.FaultException x)
            {
                throw new System.Runtime.InteropServices.COMException(x.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Same retry shape as EjecutarSQL: reconnect, recast the unchanged input and call
                // once more.
                InicializaServer();
                 localpDataIn = (object[])pDataIn;
                result = this.com.Progreso(localpDataIn, out localpDataOut, out pStError);
                pDataOut = localpDataOut;
                return result;
            }
            catch (System.TimeoutException )
            {
                InicializaServer();
                localpDataIn = (object[])pDataIn;

                result = this.com.Progreso(localpDataIn, out localpDataOut, out pStError);
                pDataOut = localpDataOut;
                return result;
            }
            catch (Exception x)
            {
                throw new System.Runtime.InteropServices.COMException(x.GetType().FullName + "  " + x.Message);
            }
        }


        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }
        public void Dispose()
        {
            // Does nothing when no channel was ever built.
            if (com != null)
            {
                // The state is checked first, so a faulted channel is aborted and any other is
                // closed gracefully, letting pending work finish.
                if (((System.ServiceModel.IClientChannel)com).State == System.ServiceModel.CommunicationState.Faulted)
                {
                    ((System.ServiceModel.IClientChannel)com).Abort();
                }
                else
                {
                    ((System.ServiceModel.IClientChannel)com).Close();
                }
            }
        }

    }
}
