// Plays the COM client's part: creates KNmPro23, logs in, stores two records, reads them back
// and asks the server's date.
using System;
using KNmPro23BD;

namespace Example
{
    public static class Example
    {
        public static void Main(string[] args)
        {
            // The defaults match the AppServer's own: port 8090 on localhost and the application
            // name KNmPro23. That server accepts any non-empty user with any non-empty password.
            string server = args.Length > 0 ? args[0] : "localhost:8090";
            string user = args.Length > 1 ? args[1] : "demo";
            string password = args.Length > 2 ? args[2] : "demo";

            using (var client = new KNmPro23())
            {
                client.Set_Appserver("KNmPro23", server);
                object loginOut;
                string loginError;
                int login = client.ProgramLogin(new object[] { user, password }, out loginOut, out loginError);
                Console.WriteLine("ProgramLogin: " + login);
                // Any result but 0 means the login was refused, and every later call would fault
                // for lack of a session user.
                if (login != 0)
                {
                    Console.WriteLine("Login refused: " + loginError);
                    return;
                }

                int errorCount;
                object ownerData = null;
                // Each line of the delta is one record. Lines already stored are refused and sent
                // back as text, and DBNull means none were refused.
                object refused = client.AS_ApplyUpdates("Clientes", "1;Ana\n2;Luis", -1, out errorCount, ref ownerData);
                Console.WriteLine("AS_ApplyUpdates: " + errorCount + " refused" + (refused is DBNull ? "" : ": " + refused));

                int recsOut;
                object parameters = DBNull.Value;
                // Count -1 and an empty CommandText ask for every record, which come back joined
                // by newlines.
                object records = client.AS_GetRecords("Clientes", -1, out recsOut, 0, "", ref parameters, ref ownerData);
                Console.WriteLine("AS_GetRecords: " + recsOut + " records");
                Console.WriteLine(records);

                Console.WriteLine("BuscarFechaServidor: " + client.BuscarFechaServidor());
            }
        }
    }
}
