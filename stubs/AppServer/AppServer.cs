// Plain stand-in for the application server that KNmPro23 calls through IKNmPro23WCF.
// It is no real server: it keeps providers, reports and processes in memory and runs SQL on one
// in-memory SQLite database, all for the life of the process, and prints one line per call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using KNmPro23BD.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppServer : IKNmPro23WCF
    {
        // Shared by all sessions of the process.
        private static readonly object sync = new object();
        private static readonly SortedDictionary<string, List<string>> providers = new SortedDictionary<string, List<string>>();
        private static readonly Dictionary<string, int> salidas = new Dictionary<string, int>();
        private static readonly List<object[]> reports = new List<object[]>();
        private static readonly Dictionary<int, int[]> processes = new Dictionary<int, int[]>();
        private static SqliteConnection db;

        // Per session.
        private string user;
        private string company;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            string appName = args.Length > 1 ? args[1] : "KNmPro23";
            Open(port, appName);
            Console.WriteLine("AppServer listening on net.tcp://localhost:{0}/{1}", port, appName);
            Thread.Sleep(Timeout.Infinite);
        }

        public static ServiceHost Open(int port, string appName)
        {
            var host = new ServiceHost(typeof(AppServer));
            host.AddServiceEndpoint(typeof(IKNmPro23WCF), new NetTcpBinding(SecurityMode.None),
                                    "net.tcp://localhost:" + port + "/" + appName);
            host.Open();
            return host;
        }

        private static void Log(string operation, params object[] args)
        {
            Console.WriteLine(operation + "(" + string.Join(", ", args.Select(Show)) + ")");
        }

        private static string Show(object value)
        {
            var array = value as object[];
            return array != null ? "{" + string.Join(", ", array.Select(Show)) + "}" : Text(value).Replace("\n", "\\n");
        }

        private static string Item(object[] data, int index)
        {
            return data != null && data.Length > index ? Convert.ToString(data[index]) : "";
        }

        // A record or a list of records travels as text, one record a line.
        private static string Text(object value)
        {
            var bytes = value as byte[];
            return bytes != null ? Encoding.UTF8.GetString(bytes) : Convert.ToString(value);
        }

        private static string[] Lines(string text)
        {
            return text.Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line != "").ToArray();
        }

        private static List<string> Provider(string name)
        {
            List<string> records;
            if (!providers.TryGetValue(name, out records))
            {
                providers[name] = records = new List<string>();
            }
            return records;
        }

        private void Check()
        {
            if (this.user == null)
            {
                throw new FaultException("Sesion no iniciada");
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Log("ProgramLogin", pDataIN);
            string name = Item(pDataIN, 0);
            if (name != "" && Item(pDataIN, 1) != "")
            {
                this.user = name;
                pDataOUT = new object[] { name };
                pStError = "";
                return 0;
            }
            pDataOUT = new object[0];
            pStError = "Usuario o clave invalida";
            return 1;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Log("AS_ApplyUpdates", ProviderName, Delta, MaxErrors);
            Check();
            var refused = new List<string>();
            lock (sync)
            {
                var records = Provider(ProviderName);
                foreach (string line in Lines(Text(Delta)))
                {
                    if (records.Contains(line))
                    {
                        refused.Add(line);
                    }
                    else
                    {
                        records.Add(line);
                    }
                }
            }
            ErrorCount = refused.Count;
            return refused.Count == 0 ? null : string.Join("\n", refused);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut,
                                    int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Log("AS_GetRecords", ProviderName, Count, Options, CommandText, Params);
            Check();
            string[] found;
            lock (sync)
            {
                found = Provider(ProviderName).Where(r => string.IsNullOrEmpty(CommandText) || r.Contains(CommandText))
                                              .Take(Count >= 0 ? Count : int.MaxValue).ToArray();
            }
            RecsOut = found.Length;
            return string.Join("\n", found);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Log("AS_DataRequest", ProviderName, Data);
            Check();
            lock (sync)
            {
                var records = Provider(ProviderName);
                return Data.Count(item => records.Contains(Text(item)));
            }
        }

        public object AS_GetProviderNames()
        {
            Log("AS_GetProviderNames");
            Check();
            lock (sync)
            {
                return string.Join("\n", providers.Keys);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Log("AS_GetParams", ProviderName);
            Check();
            lock (sync)
            {
                return Provider(ProviderName).Count;
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Log("AS_RowRequest", ProviderName, Row, RequestType);
            Check();
            string row = Text(Row);
            lock (sync)
            {
                return Provider(ProviderName).Contains(row) ? row : null;
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Log("AS_Execute", ProviderName, CommandText, Params);
            Check();
            lock (sync)
            {
                Params = Provider(ProviderName).RemoveAll(r => r.Contains(CommandText));
            }
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Log("Generic", pDataIN);
            Check();
            pDataOUT = new object[] { this.user, this.company }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            Log("BuscarFechaServidor");
            Check();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Check();
            int count;
            lock (sync)
            {
                salidas.TryGetValue(pStCodProg, out count);
                salidas[pStCodProg] = ++count;
            }
            Log("ActualizarSalidas", pStCodProg, count);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua,
                                              string pStCodUsua, out object[] pDataOUT)
        {
            Log("BuscarPathProgramaArreglo", pArrPrograma, pStParams, pStTipUsua, pStCodUsua);
            Check();
            string suffix = string.IsNullOrEmpty(pStParams) ? "" : " " + pStParams;
            pDataOUT = pArrPrograma.Select(p => (object)(this.company + "/" + pStTipUsua + "/" + p + suffix)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Log("GenerarRMT", pDataIN);
            Check();
            lock (sync)
            {
                reports.Add(pDataIN);
                return reports.Count;
            }
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Log("AsignaEmpresa", pDataIN);
            Check();
            this.company = Item(pDataIN, 0);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Log("EjecutarSQL", pDataIN);
            Check();
            lock (sync)
            {
                if (db == null)
                {
                    db = new SqliteConnection("Data Source=:memory:");
                    db.Open();
                }
                using (var command = db.CreateCommand())
                {
                    command.CommandText = Item(pDataIN, 0);
                    for (int i = 1; i < pDataIN.Length; i++)
                    {
                        command.Parameters.AddWithValue("@p" + i, pDataIN[i]);
                    }
                    try
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            var rows = new List<object>();
                            while (reader.Read())
                            {
                                rows.Add(reader.IsDBNull(0) ? null : reader.GetValue(0));
                            }
                            pDataOUT = reader.FieldCount > 0 ? rows.ToArray() : new object[] { reader.RecordsAffected };
                        }
                        pStError = "";
                        return 0;
                    }
                    catch (SqliteException x)
                    {
                        pDataOUT = new object[0];
                        pStError = x.Message;
                        return 1;
                    }
                }
            }
        }

        public int Procesar(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            Log("Procesar", pDataIn);
            Check();
            lock (sync)
            {
                int id = processes.Count + 1;
                processes[id] = new int[] { 0, Convert.ToInt32(pDataIn[1]) };
                pDataOut = new object[] { id };
            }
            pStError = "";
            return 0;
        }

        public int Progreso(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            Log("Progreso", pDataIn);
            Check();
            int id = Convert.ToInt32(pDataIn[0]);
            int[] process;
            lock (sync)
            {
                if (processes.TryGetValue(id, out process))
                {
                    process[0] = Math.Min(process[0] + 1, process[1]);
                    pDataOut = new object[] { id, process[0], process[1] };
                    pStError = "";
                    return 0;
                }
            }
            pDataOut = new object[0];
            pStError = "Proceso " + id + " no existe";
            return 1;
        }
    }
}
