using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// Rutas.Base se lee una vez por proceso: las pruebas comparten CALRINEX_HOME y no corren en paralelo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalriNex.Tests
{
    // Lo común a las pruebas: la carpeta de datos de este proceso, CalriNex.exe tal como
    // lo arranca el README, el portal de prueba de stubs/ y archivos DBF hechos a mano.
    static class Entorno
    {
        /// <summary>
        /// Created during static initialization, before any test can reach Rutas.
        /// </summary>
        public static readonly string Home = Temporal();
        public static readonly string Raiz, Exe, PortalExe, Muestra;

        static Entorno()
        {
            // Must be set before anything reads Rutas.Base, which is read only once per process.
            Environment.SetEnvironmentVariable("CALRINEX_HOME", Home);
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            Raiz = bin;
            while (!File.Exists(Path.Combine(Raiz, "src", "CalriNex.csproj"))) Raiz = Path.GetDirectoryName(Raiz.TrimEnd('/'));
            // For example, ".../CalriNex.Tests/bin/Debug/net48/" gives "bin/Debug/net48/", so the
            // programs are taken from the same configuration and framework.
            var tramo = bin.Substring(bin.LastIndexOf("/bin/") + 1);   // bin/Debug/net48/
            Exe = Path.Combine(Raiz, "src", tramo, "CalriNex.exe");
            PortalExe = Path.Combine(Raiz, "stubs", "Portal", tramo, "Portal.exe");
            Muestra = Path.Combine(Raiz, "stubs", "LinceV3", "DEMO", "DBF");
        }

        // Deja vacía la carpeta de datos del proceso.
        public static void Limpiar()
        {
            foreach (var d in Directory.GetDirectories(Home)) Directory.Delete(d, true);
            foreach (var f in Directory.GetFiles(Home)) File.Delete(f);
        }

        public static string Temporal()
        {
            var d = Path.Combine(Path.GetTempPath(), "calrinex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // Una copia de la carpeta de Lince de muestra.
        public static string CopiaMuestra()
        {
            var d = Temporal();
            foreach (var f in Directory.GetFiles(Muestra)) File.Copy(f, Path.Combine(d, Path.GetFileName(f)));
            return d;
        }

        public static Process Iniciar(string programa, string argumentos, string home)
        {
            var si = new ProcessStartInfo(programa, argumentos) { UseShellExecute = false, RedirectStandardOutput = true };
            // With null, the child inherits this process's CALRINEX_HOME, which is Entorno.Home.
            if (home != null) si.EnvironmentVariables["CALRINEX_HOME"] = home;
            return Process.Start(si);
        }

        // mono CalriNex.exe ARGS, con su propia carpeta de datos.
        public static (int Codigo, string Salida) Correr(string home, string argumentos)
        {
            using (var p = Iniciar("mono", "\"" + Exe + "\" " + argumentos, home))
            {
                // Read all of the output before waiting; otherwise a full pipe could block the
                // child and both would wait forever.
                var salida = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, salida);
            }
        }

        public static string Leer(string ruta) => File.Exists(ruta) ? File.ReadAllText(ruta) : "";

        // Espera a que algo se cumpla, con tope.
        public static void Esperar(Func<bool> listo, int segundos, Action mientras = null)
        {
            var hasta = DateTime.UtcNow.AddSeconds(segundos);
            while (!listo())
            {
                // The condition is always checked at least once before the deadline can fail the
                // test. «mientras» lets the caller pump window messages.
                if (DateTime.UtcNow > hasta) throw new TimeoutException("No llegó a tiempo.");
                mientras?.Invoke();
                System.Threading.Thread.Sleep(50);
            }
        }

        // dBase III: campos "NOMBRE T LARGO"; una fila es "v1|v2|…", y si empieza con * está borrada.
        public static void Dbf(string ruta, string[] campos, params string[] filas)
        {
            var cp850 = Encoding.GetEncoding(850);
            var defs = campos.Select(c => c.Split(' ')).ToArray();
            // One deletion-flag byte plus the field widths; for the invoices that is 1 + 6 + 8 +
            // 20 + 10 = 45.
            int largoRegistro = 1 + defs.Sum(d => int.Parse(d[2]));
            using (var w = new BinaryWriter(File.Create(ruta)))
            {
                w.Write((byte)3); w.Write(new byte[] { 124, 1, 1 });
                // Header length is a 32-byte header, plus 32 bytes per field, plus the 0x0D
                // terminator; with 4 fields that is 161.
                w.Write(filas.Length); w.Write((short)(33 + 32 * defs.Length)); w.Write((short)largoRegistro);
                w.Write(new byte[20]);
                foreach (var d in defs)
                {
                    var nombre = new byte[11];
                    Encoding.ASCII.GetBytes(d[0]).CopyTo(nombre, 0);
                    // The name is padded with zeros to 11 bytes, followed by the type letter and 4
                    // reserved bytes.
                    w.Write(nombre); w.Write((byte)d[1][0]); w.Write(new byte[4]);
                    w.Write((byte)int.Parse(d[2])); w.Write(new byte[15]);
                }
                // Ends the field descriptors.
                w.Write((byte)0x0D);
                foreach (var f in filas)
                {
                    var valores = f.TrimStart('*').Split('|');
                    w.Write((byte)(f.StartsWith("*") ? '*' : ' '));
                    // Each row needs one value per field. Values are padded with spaces to the
                    // field width.
                    for (int i = 0; i < defs.Length; i++) w.Write(cp850.GetBytes(valores[i].PadRight(int.Parse(defs[i][2]))));
                }
                // End-of-file marker after the last record.
                w.Write((byte)0x1A);
            }
        }
    }

    // El portal de prueba (stubs/Portal) en un puerto libre de 127.0.0.1, con los ajustes
    // de muestra y su propia carpeta de datos.
    sealed class Portal : IDisposable
    {
        public readonly string Url, Datos = Entorno.Temporal();
        readonly Process _proceso;

        public Portal()
        {
            // Port 0 lets the system choose a free port. It is released so the portal can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Url = "http://127.0.0.1:" + puerto;
            _proceso = Entorno.Iniciar("mono", $"\"{Entorno.PortalExe}\" {puerto} \"{Path.Combine(Entorno.Raiz, "stubs", "portal.json")}\" \"{Datos}\"", null);
            // Wait for the first line so the portal is listening before any test uses Url.
            Assert.StartsWith("Portal de prueba", _proceso.StandardOutput.ReadLine());
        }

        // Lo que guardó el portal de un conector (demo-centro, demo-norte).
        public string Guardado(string conector, string archivo) => Entorno.Leer(Path.Combine(Datos, conector, archivo));

        /// <summary>
        /// Kill throws if the process already exited; that case is ignored.
        /// </summary>
        public void Dispose() { try { _proceso.Kill(); } catch { } }
    }
}
