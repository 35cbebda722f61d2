/*
 * Picks the program's mode from its arguments, testing the flags in a fixed order so the first one
 * found wins: running as a Windows service, saving a connection from the command line, finishing
 * an update, merging old copies, or one forced sync round on the console. With none of these flags
 * it opens the configuration window, first relaunching itself elevated when not run as
 * administrator. ServicioBridge runs rounds on a background thread, sleeps for the interval the
 * round returned, checks once a minute for a pending update, and ends when the stop event is set.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace CalriNex
{
    static class Program
    {
        [DllImport("kernel32.dll", EntryPoint = "AttachConsole")]
        static extern bool AttachConsole(int pid);

        [STAThread]
        static int Main(string[] args)
        {
            // --servicio: lo arranca el Service Control Manager como servicio de Windows.
            if (args.Any(a => a.Equals("--servicio", StringComparison.OrdinalIgnoreCase)))
            {
                // Run blocks until the service stops, so 0 is returned only at that point.
                ServiceBase.Run(new ServicioBridge());
                return 0;
            }

            // --configurar: deja la configuración hecha desde la línea de comandos,
            // sin ventanas.
            if (args.Any(a => a.Equals("--configurar", StringComparison.OrdinalIgnoreCase)))
            {
                // The pid -1 attaches to the parent process's console, so Console output reaches
                // the terminal that launched this window program.
                AttachConsole(-1);

                var cfg = Configuracion.Cargar();
                // The --servidor argument takes precedence, then the saved server, then the
                // built-in default.
                cfg.Servidor = Arg("--servidor") ?? cfg.Servidor ?? Rutas.ServidorPorDefecto;

                var codigoA = Arg("--codigo");
                // The folder is the explicit --carpeta, else the first detected Lince folder not
                // already used by a connection (compared ignoring case and a trailing backslash),
                // else the first connection's folder.
                var carpetaA = Arg("--carpeta") ?? Detector.CarpetasLince().FirstOrDefault(d =>
                    !cfg.Conexiones.Any(c => string.Equals(c.Carpeta?.TrimEnd('\\'), d.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
                    ?? cfg.Conexiones.FirstOrDefault()?.Carpeta;

                // Una conexión por carpeta: en el mismo equipo puede haber más de una
                // base de Lince, y el conector tiene que conocerlas todas.
                var con = cfg.Para(codigoA, carpetaA);
                // Without --codigo, the code already stored for the chosen connection is used.
                var codigo = codigoA ?? con.Codigo;

                // Comprobar la conexión antes de guardar: si no es buena, no se deja nada a medias.
                var info = Motor.Probar(cfg.Servidor, codigo, out var error);
                // Exit codes: 2 for a failed server check and 3 for a folder without fac.dbf; in
                // both cases nothing is saved to disk.
                if (info == null) { Console.WriteLine("ERROR " + error); return 2; }
                if (string.IsNullOrEmpty(carpetaA) || !System.IO.File.Exists(System.IO.Path.Combine(carpetaA, "fac.dbf")))
                { Console.WriteLine("ERROR no está fac.dbf en «" + carpetaA + "»."); return 3; }

                con.Codigo = codigo;
                con.Carpeta = carpetaA;
                cfg.Guardar();
                Registro.Info("Configuración guardada por línea de comandos: " + info.Empresa + " · sucursal " + info.Sucursal + " · carpeta " + carpetaA + ".");
                Console.WriteLine($"OK {info.Empresa} · sucursal {info.Sucursal} · cada {info.IntervaloMinutos} min{(info.SoloEnsayo ? " · ENSAYO" : "")} · {carpetaA}");
                return 0;
            }

            // --aplicar: paso final de una actualización.
            var ia = Array.FindIndex(args, a => a.Equals("--aplicar", StringComparison.OrdinalIgnoreCase));
            // The flag needs three values after it; with fewer, parsing falls through to the later
            // modes, and a non-numeric second or third value makes int.Parse throw.
            if (ia >= 0 && ia + 3 < args.Length)
                return Actualizador.Aplicar(args[ia + 1],
                    int.Parse(args[ia + 2]), int.Parse(args[ia + 3]));

            // --unificar: pasa a conexiones de este conector las copias sueltas de antes
            // y retira los servicios que instalaron. Se puede lanzar a mano.
            if (args.Any(a => a.Equals("--unificar", StringComparison.OrdinalIgnoreCase)))
            {
                AttachConsole(-1);
                foreach (var l in Unificador.Ejecutar()) Console.WriteLine(l);
                return 0;
            }

            if (args.Any(a => a.Equals("--una-vez", StringComparison.OrdinalIgnoreCase)))
            {
                AttachConsole(-1);
                // Setting Eco makes log lines also print on the console during this run.
                Registro.Eco = Console.WriteLine;
                // A forced round waits up to a minute for another round to finish and ignores the
                // unchanged-signature skip; the exit code is 0 on success and 1 otherwise.
                var r = Motor.Ejecutar(forzar: true);
                Console.WriteLine(r.Ok ? "OK: " + r.Mensaje : "ERROR: " + r.Mensaje);
                return r.Ok ? 0 : 1;
            }
            string Arg(string a)
            {
                // Returns the value that follows the flag, or null when the flag is absent or is
                // the last argument.
                var i = Array.FindIndex(args, x => x.Equals(a, StringComparison.OrdinalIgnoreCase));
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
            }

            // The "runas" verb asks Windows to relaunch the program elevated; this process exits
            // with 0 whether or not the relaunch happens, for example when the prompt is declined.
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        Application.ExecutablePath) { Verb = "runas", UseShellExecute = true });
                }
                catch { }
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormConfiguracion());
            return 0;
        }
    }

    public class ServicioBridge : ServiceBase
    {
        Thread _hilo;
        /// <summary>
        /// Shared between Detener and the loop thread; once set, every pending or later wait
        /// returns true.
        /// </summary>
        readonly ManualResetEvent _parar = new ManualResetEvent(false);

        public ServicioBridge()
        {
            ServiceName = Rutas.Servicio;
            CanStop = true;
            CanShutdown = true;
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            Registro.Info("Servicio iniciado (versión " + Rutas.Version + ").");
            Actualizador.AnotarEnMarcha();
            // A background thread does not keep the process alive if the service ends before the
            // join completes.
            _hilo = new Thread(Bucle) { IsBackground = true, Name = "CalriNex" };
            _hilo.Start();
        }

        protected override void OnStop() => Detener();
        protected override void OnShutdown() => Detener();
        void Detener()
        {
            _parar.Set();
            // Waits at most 20 seconds; a round still running after that is left running while the
            // stop is logged.
            _hilo?.Join(TimeSpan.FromSeconds(20));
            Registro.Info("Servicio detenido.");
        }

        void Bucle()
        {
            // The first round starts one minute after startup, and a stop request during that
            // minute ends the loop at once.
            if (_parar.WaitOne(TimeSpan.FromMinutes(1))) return;          // un minuto de margen al arrancar
            // Logs the "waiting for configuration" message once per unconfigured period instead of
            // once every minute.
            bool sinConfigurar = false;
            while (true)
            {
                // If the round throws, the next attempt comes after this default of 30 minutes.
                var espera = TimeSpan.FromMinutes(30);
                try
                {
                    // Resultado de una actualización, fuera del ciclo de datos.
                    Actualizador.InformarResultado(Configuracion.Cargar());
                }
                catch (Exception ex) { Registro.Error("Resultado de actualización: " + ex.Message); }
                try
                {
                    var r = Motor.Ejecutar(forzar: false);
                    if (r.Configurado)
                    {
                        // The 5-minute floor is applied again here, because a combined Vuelta
                        // takes the minimum over its connections.
                        espera = TimeSpan.FromMinutes(Math.Max(5, r.IntervaloMinutos));
                        sinConfigurar = false;
                    }
                    else
                    {
                        // When no connection is configured, the loop checks again every minute.
                        espera = TimeSpan.FromMinutes(1);
                        if (!sinConfigurar) { Registro.Info(r.Mensaje); sinConfigurar = true; }
                    }
                }
                catch (Exception ex) { Registro.Error("Vuelta fallida: " + ex.Message); }

                if (Esperar(espera)) break;
            }
        }

        /// <summary>
        /// Espera hasta el siguiente ciclo, mirando cada minuto si hay una
        /// actualización pendiente. Devuelve true si se pidió parar.
        /// </summary>
        bool Esperar(TimeSpan espera)
        {
            // The deadline uses UTC so that a change of local clock time does not shorten or
            // stretch the wait.
            var hasta = DateTime.UtcNow + espera;
            while (true)
            {
                if (System.IO.File.Exists(Actualizador.ArchivoPendiente))
                {
                    try
                    {
                        Actualizador.ProcesarPendiente();
                        Actualizador.InformarResultado(Configuracion.Cargar());
                    }
                    catch (Exception ex) { Registro.Error("Actualización: " + ex.Message); }
                }
                var resta = hasta - DateTime.UtcNow;
                if (resta <= TimeSpan.Zero) return false;
                // Waits in slices of at most one minute so the pending-update file is checked each
                // minute: 12.5 minutes gives twelve one-minute waits and then 30 seconds.
                if (_parar.WaitOne(resta < TimeSpan.FromMinutes(1) ? resta : TimeSpan.FromMinutes(1))) return true;
            }
        }
    }
}
