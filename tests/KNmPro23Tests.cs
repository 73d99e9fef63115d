/*
 * Exercises KNmPro23 end to end against the in-memory AppServer: each test finds a free loopback
 * port, opens a server host there and points the client at it. Nearly every test logs in first,
 * since every server call but ProgramLogin faults without a session user. The server's providers,
 * reports, output counts and processes are static and outlive both a test and a Restart, so tests
 * use fresh names from NewName or compare relative counts. Restart aborts and reopens the host on
 * the same port, ending the client's session so tests can see which calls reconnect and log in
 * again.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmPro23BD;
using Xunit;

namespace KNmPro23BD.Tests
{
    // Each test runs the stand-in server in-process on a loopback port of its own, and reaches it
    // through KNmPro23, ServiceWrapper and WCF as the library joins them.
    public sealed class KNmPro23Tests : IDisposable
    {
        /// <summary>
        /// This is the text the tests expect in the error raised when a call finds its connection
        /// dropped and does not retry.
        /// </summary>
        private const string Inactivity = "El tiempo de inactividad ha sido superado";
        private readonly int port;
        private ServiceHost host;
        private readonly KNmPro23 client = new KNmPro23();

        public KNmPro23Tests()
        {
            // Binding port 0 lets the system pick a free loopback port; the listener is stopped at
            // once so the server host can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            this.port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            this.host = AppServer.AppServer.Open(this.port, "KNmPro23");
            this.client.Set_Appserver("KNmPro23", "localhost:" + this.port);
        }

        public void Dispose()
        {
            this.client.Dispose();
            this.host.Abort();
        }

        private object[] Login(string user, string password, out int result, out string error)
        {
            object dataOut;
            // The stub server fills the output with { user } on success and an empty array on
            // refusal, so the cast to object[] holds for both.
            result = this.client.ProgramLogin(new object[] { user, password }, out dataOut, out error);
            return (object[])dataOut;
        }

        private void Login()
        {
            int result;
            string error;
            Login("ana", "clave", out result, out error);
            Assert.Equal(0, result);
        }

        private void Restart()
        {
            // The reopened host starts new per-session instances with no user or company, while
            // the static stores keep their contents.
            this.host.Abort();
            this.host = AppServer.AppServer.Open(this.port, "KNmPro23");
        }

        // A name of this test alone, since providers and counts are shared by the server's process.
        private static string NewName()
        {
            // The N format gives 32 hex digits without dashes, so the name has no newline and
            // comes back whole when the provider list is split by lines.
            return "P" + Guid.NewGuid().ToString("N");
        }

        [Fact]
        public void ProgramLoginAcceptsAUserAndRefusesAnEmptyPassword()
        {
            int result;
            string error;
            Assert.Equal(new object[] { "ana" }, Login("ana", "clave", out result, out error));
            Assert.Equal(0, result);

            // An empty second item fails the password check, giving an empty output, result 1 and
            // the refusal text.
            Assert.Empty(Login("ana", "", out result, out error));
            Assert.Equal(1, result);
            Assert.Equal("Usuario o clave invalida", error);
        }

        [Fact]
        public void ApplyUpdatesStoresRecordsThatGetRecordsReturns()
        {
            Login();
            string provider = NewName();
            int errors;
            object owner = null;
            // Nothing is refused, so the server returns null, and the test expects the client to
            // hand that back as DBNull.Value.
            Assert.Equal(DBNull.Value, this.client.AS_ApplyUpdates(provider, "a1\nb2", 0, out errors, ref owner));
            Assert.Equal(0, errors);
            // a1 is already stored, so it is refused as a duplicate with an error count of 1, and
            // nothing is added.
            Assert.Equal("a1", this.client.AS_ApplyUpdates(provider, "a1", 0, out errors, ref owner));
            Assert.Equal(1, errors);

            int count;
            object parameters = DBNull.Value;
            // Count -1 takes every record and a null CommandText applies no filter, so both lines
            // come back in insertion order; Params is expected back as an empty string.
            Assert.Equal("a1\nb2", this.client.AS_GetRecords(provider, -1, out count, 0, null, ref parameters, ref owner));
            Assert.Equal(2, count);
            Assert.Equal("", parameters);

            parameters = 5;
            // With Count 1 and the filter b, only b2 matches; Params again comes back as an empty
            // string although it held 5.
            Assert.Equal("b2", this.client.AS_GetRecords(provider, 1, out count, 0, "b", ref parameters, ref owner));
            Assert.Equal(1, count);
            Assert.Equal("", parameters);
        }

        [Fact]
        public void ProviderCallsReachTheStoredRecords()
        {
            Login();
            string provider = NewName();
            int errors;
            object owner = null;
            this.client.AS_ApplyUpdates(provider, "a1\nb2", 0, out errors, ref owner);

            // Other tests' providers share the same dictionary, so the names are checked with
            // Contains rather than Equal.
            Assert.Contains(provider, ((string)this.client.AS_GetProviderNames()).Split('\n'));
            Assert.Equal(2, this.client.AS_GetParams(provider, ref owner));
            Assert.Equal("b2", this.client.AS_RowRequest(provider, "b2", 0, ref owner));
            // Each item is matched against the stored records: a1 counts and c3 does not, giving
            // 1.
            Assert.Equal(1, this.client.AS_DataRequest(provider, new object[] { "a1", "c3" }));
            // The test expects DBNull.Value as Data to count as no items.
            Assert.Equal(0, this.client.AS_DataRequest(provider, DBNull.Value));

            object parameters = null;
            // AS_Execute removes every record containing the command text, here a1, and sends the
            // removed count back through Params, leaving only b2.
            this.client.AS_Execute(provider, "a", ref parameters, ref owner);
            Assert.Equal(1, parameters);
            Assert.Equal(1, this.client.AS_GetParams(provider, ref owner));
        }

        [Fact]
        public void OtherCallsReachTheServer()
        {
            Login();
            this.client.AsignaEmpresa(new object[] { "E01" });
            object dataOut;
            // Generic returns the input's length and puts the session user and company ahead of
            // the input in the output.
            Assert.Equal(1, this.client.Generic(new object[] { "x" }, out dataOut));
            Assert.Equal(new object[] { "ana", "E01", "x" }, dataOut);

            Assert.InRange(this.client.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

            this.client.BuscarPathProgramaArreglo(new object[] { "NM01" }, "-v", "A", "ana", out dataOut);
            // The path is company/user type/program, with the parameters appended after a space.
            Assert.Equal(new object[] { "E01/A/NM01 -v" }, dataOut);

            // The report list is shared by the whole process, so only the step between two calls
            // is fixed: each call adds one report and returns the new total.
            int report = this.client.GenerarRMT(new object[] { "r" });
            Assert.Equal(report + 1, this.client.GenerarRMT(new object[] { "r" }));

            // ActualizarSalidas returns nothing, so its effect is read from the server's console
            // line, which shows the count after the increment. Console.Out is restored in finally
            // even if a call throws.
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            string program = NewName();
            try
            {
                this.client.ActualizarSalidas(program);
                this.client.ActualizarSalidas(program);
            }
            finally
            {
                Console.SetOut(console);
            }
            // A fresh program name starts at zero, so the second call logs 2.
            Assert.Contains("ActualizarSalidas(" + program + ", 2)", log.ToString());
        }

        [Fact]
        public void EjecutarSQLBindsParametersAndReportsSqlErrors()
        {
            Login();
            object dataOut;
            string error;
            // Items after the first are bound as @p1, @p2 and so on, so a becomes @p1 and the
            // query yields ab.
            Assert.Equal(0, this.client.EjecutarSQL(new object[] { "SELECT @p1 || 'b'", "a" }, out dataOut, out error));
            Assert.Equal(new object[] { "ab" }, dataOut);

            // The misspelled keyword makes SQLite fail, and the error comes back as result 1 with
            // the SQLite message rather than as an exception.
            Assert.Equal(1, this.client.EjecutarSQL(new object[] { "SELEC 1" }, out dataOut, out error));
            Assert.Contains("syntax error", error);
        }

        [Fact]
        public void ProgresoAdvancesAProcessThatProcesarStarted()
        {
            Login();
            object dataOut;
            string error;
            // Procesar registers a process at step 0 of the total given as the second item, here
            // 2, and returns its id.
            Assert.Equal(0, this.client.Procesar(new object[] { "cierre", 2 }, out dataOut, out error));
            object id = ((object[])dataOut)[0];

            // Each Progreso call advances the step by one, capped at the total, so the first call
            // gives 1 of 2; an unknown id gives result 1.
            Assert.Equal(0, this.client.Progreso(new object[] { id }, out dataOut, out error));
            Assert.Equal(new object[] { id, 1, 2 }, dataOut);
            Assert.Equal(1, this.client.Progreso(new object[] { -1 }, out dataOut, out error));
        }

        [Fact]
        public void ErrorsReachTheCallerAsComExceptionsUnlessTheCastPrecedesTheTry()
        {
            // Before any login the server faults with Sesion no iniciada, and the test expects
            // that text inside a COMException.
            Assert.Contains("Sesion no iniciada", Assert.Throws<COMException>(() => this.client.BuscarFechaServidor()).Message);
            Login();
            // A non-array argument is expected to surface as a COMException from GenerarRMT but as
            // the bare InvalidCastException from Generic.
            Assert.Throws<COMException>(() => this.client.GenerarRMT("x"));
            object dataOut;
            Assert.Throws<InvalidCastException>(() => this.client.Generic("x", out dataOut));
        }

        [Fact]
        public void RetryingCallsReconnectAndReplayTheLogin()
        {
            Login();
            string provider = NewName();
            int errors;
            object owner = null;
            object dataOut;
            string error;
            // Processes are stored statically on the server, so this one survives the restarts
            // below.
            this.client.Procesar(new object[] { "cierre", 3 }, out dataOut, out error);
            object id = ((object[])dataOut)[0];

            // After each Restart the new session has no user, so these calls succeed only if the
            // client reconnects and logs in again before retrying.
            Restart();
            Assert.Equal(DBNull.Value, this.client.AS_ApplyUpdates(provider, "a1", 0, out errors, ref owner));
            Restart();
            int count;
            object parameters = DBNull.Value;
            Assert.Equal("a1", this.client.AS_GetRecords(provider, -1, out count, 0, "", ref parameters, ref owner));
            Restart();
            Assert.Equal(0, this.client.EjecutarSQL(new object[] { "SELECT 7" }, out dataOut, out error));
            // SQLite returns integer results as 64-bit values, hence 7L.
            Assert.Equal(new object[] { 7L }, dataOut);
            Restart();
            Assert.Equal(0, this.client.Progreso(new object[] { id }, out dataOut, out error));
            Assert.Equal(new object[] { id, 1, 3 }, dataOut);
        }

        [Fact]
        public void CallsThatDoNotRetryReportTheDroppedConnection()
        {
            Login();
            Restart();
            // Unlike the calls above, AS_GetProviderNames is expected to fail with the inactivity
            // message instead of reconnecting.
            Assert.Contains(Inactivity, Assert.Throws<COMException>(() => this.client.AS_GetProviderNames()).Message);

            // The caller connects again itself, as the message asks.
            this.client.Set_Appserver("KNmPro23", "localhost:" + this.port);
            Login();
            Restart();
            object dataOut;
            string error;
            // Procesar is expected to report the dropped connection through its outputs: result 0,
            // a 0 in place of the array and a non-empty error text.
            Assert.Equal(0, this.client.Procesar(new object[] { "cierre", 1 }, out dataOut, out error));
            Assert.Equal(0, dataOut);
            Assert.NotEmpty(error);
        }

        [Fact]
        public void DisposeReleasesTheChannel()
        {
            Login();
            // After Dispose, any call is expected to fail with a COMException instead of opening a
            // new channel.
            this.client.Dispose();
            Assert.Throws<COMException>(() => this.client.BuscarFechaServidor());
        }
    }
}
