using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalriNex
{
    /// <summary>
    /// Lo que hay que hacer al pasar a la versión con conexiones múltiples:
    ///
    ///   * Las carpetas sueltas CalriNex2, CalriNex3… junto a la de datos, que
    ///     instaló el conector de antes, pasan a ser CONEXIONES de este mismo
    ///     conector.
    ///   * Los servicios que hubieran instalado esas copias se retiran, y las
    ///     copias se aparcan con otro nombre.
    ///
    /// A la segunda pasada no encuentra nada y no toca nada.
    /// </summary>
    public static class Unificador
    {
        /// <summary>
        /// Returns the lines describing what was done. A second run finds nothing and returns an
        /// empty list.
        /// </summary>
        public static List<string> Ejecutar()
        {
            var hechas = new List<string>();
            var cfg = Configuracion.Cargar();

            // ---- 1. Las carpetas viejas entran como conexiones -------------
            var guardar = false;
            // The trailing backslash is trimmed so that the parent folder is returned:
            // "C:\A\CalriNex\" would otherwise give "C:\A\CalriNex" instead of "C:\A".
            var padre = Path.GetDirectoryName(Rutas.Base.TrimEnd('\\'));
            if (padre != null && Directory.Exists(padre))
            {
                // The pattern also matches our own folder and the parked ones, which the next two
                // checks skip.
                foreach (var d in Directory.GetDirectories(padre, "CalriNex*"))
                {
                    if (string.Equals(d.TrimEnd('\\'), Rutas.Base.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) continue;
                    if (d.IndexOf(".unificada", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    var viejo = Configuracion.CargarDe(Path.Combine(d, "config.json"));
                    if (viejo == null) continue;

                    foreach (var c in viejo.Completas)
                    {
                        // Connections are matched by code, ignoring case, so a code already
                        // present, or repeated across old copies, is added only once.
                        if (cfg.Conexiones.Any(x => string.Equals(x.Codigo, c.Codigo, StringComparison.OrdinalIgnoreCase))) continue;
                        var nueva = cfg.Nueva();
                        nueva.Codigo = c.Codigo;
                        nueva.Carpeta = c.Carpeta;
                        // Y su estado, para no empezar de cero.
                        var est = Path.Combine(d, "estado.json");
                        // A failed state copy is ignored, and the connection is still added.
                        try { if (File.Exists(est)) File.Copy(est, nueva.RutaEstado, true); } catch { }
                        hechas.Add("Lince agregado desde " + d + ": " + c.Carpeta);
                        guardar = true;
                    }
                }
            }
            // Step 3 runs after the services are removed, because a folder whose executable is
            // still running can't be moved.
            if (guardar) cfg.Guardar();

            // ---- 2. Lo que instalaron aquellas copias, fuera --------------
            foreach (var s in ServiciosExtra())
            {
                Sc("stop " + s);
                Sc("delete " + s);
                hechas.Add("Servicio " + s + " reemplazado por CalriNex.");
            }

            // ---- 3. Y las copias se aparcan ---------------------------------
            if (padre != null && Directory.Exists(padre))
            {
                foreach (var d in Directory.GetDirectories(padre, "CalriNex*"))
                {
                    if (string.Equals(d.TrimEnd('\\'), Rutas.Base.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) continue;
                    if (d.IndexOf(".unificada", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (!File.Exists(Path.Combine(d, "config.json"))) continue;
                    // The new name contains ".unificada", so later runs skip it. If that name
                    // already exists (two runs on the same day), the move fails silently. Folders
                    // without config.json are left in place.
                    try { Directory.Move(d, d + UNIFICADA + DateTime.Now.ToString("yyyyMMdd")); } catch { }
                }
            }

            foreach (var l in hechas) Registro.Info("Unificación 1.0.4: " + l);
            return hechas;
        }

        const string UNIFICADA = ".unificada-";

        /// <summary>
        /// Servicios que no son el nuestro y arrancan este conector. Se reconocen por
        /// lo que arrancan (el conector con «--servicio»), no por el nombre.
        /// </summary>
        static IEnumerable<string> ServiciosExtra()
        {
            using (var raiz = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
            {
                if (raiz == null) yield break;
                foreach (var nombre in raiz.GetSubKeyNames())
                {
                    if (string.Equals(nombre, Rutas.Servicio, StringComparison.OrdinalIgnoreCase)) continue;
                    string r;
                    // A service counts only if its ImagePath names CalriNex.exe and carries
                    // --servicio. Our own service is excluded by name first.
                    using (var k = raiz.OpenSubKey(nombre)) r = k?.GetValue("ImagePath") as string;
                    if (r == null || r.IndexOf("CalriNex.exe", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (r.IndexOf("--servicio", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    yield return nombre;
                }
            }
        }

        /// <summary>
        /// Runs sc.exe hidden and waits up to 30 seconds. Failures are ignored.
        /// </summary>
        static void Sc(string args)
        {
            try
            {
                var si = new System.Diagnostics.ProcessStartInfo(
                    Path.Combine(Environment.SystemDirectory, "sc.exe"), args) { CreateNoWindow = true, UseShellExecute = false };
                using (var p = System.Diagnostics.Process.Start(si)) p?.WaitForExit(30000);
            }
            catch { }
        }
    }
}
