// Actualizador.cs -- el conector se actualiza solo (.NET 4.8).
//
// El manifiesto que llega en la respuesta del portal viene firmado por la clave
// privada de WeldeMex; el conector sólo sabe verificarlo, y la clave pública va
// acá incrustada. El paquete trae los ejecutables ya compilados, así que el
// cliente nunca compila nada.
//
// El servicio no se puede actualizar a sí mismo con el programa corriendo: un
// aplicador liviano (una copia de lo que ya está instalado) hace el recambio.
//
// Antes de cambiar nada se verifica la versión nueva completa: un paquete cortado
// o adulterado no puede dejar al cliente sin el conector. Si la versión nueva no
// arranca, se vuelve a la anterior sola.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace CalriNex
{
    /// <summary>
    /// Updates run in two processes. Preparar runs inside the service and only verifies and stages
    /// files. Aplicar runs from the "aplicador" copy, swaps the installed files, and goes back to
    /// the previous version if the new one never writes a heartbeat.
    /// </summary>
    public static class Actualizador
    {
        const string CLAVE_PUBLICA_MODULO =
            "yqfV8LuvO6l35+vfgJAXNjn7Rh4SdkauoSszdypQGLbThj3KKF+lP6INHJhXu191YxmMUd8cf1qHywQMNjyJ5wsFnTFXWUOsupxYJpc3T7mBRRBVeAevW37+9gptI7aUcO/WG1DwU9Qh6MEI1AEih626wLFIhKhXu3KhHGWZu2X6I9W6vS9txfCUhn2QhnmWe8Ks8BQ9cMLiJWEIyfUiJWF3ld3YJcx9qig+hLUUgheLDLnJieKDfBk2nPtkEL441d46bMMewZRqdLH6603DO9IkPb3oYe+KRU9GJ6+kJMeOL25EzQ3okpld3oEZygmhQqhPKMSUzdNU7tEG2UbG+p9l4nfOqpSd1HhvQmlBU1HUZrBlngFVMv1Yw2ESr5Gd6qMKKPTgb+ayVhkXZsBPJ0J5nT5g6hmL+Qiyxrxat5/2zYnEqMLyaAI+T/wbnpAllfkyZu5KsbWeguBIf4M3gSXw0nd7lGckgyZ6tQkhgCSJx2RKBOHpHl6Mbr/pHnpd";
        const string CLAVE_PUBLICA_EXPONENTE = "AQAB";

        const string Destino = "velronor-conector";
        /// <summary>
        /// Only these two names can be staged, backed up or restored. The first entry is the
        /// executable, whose file version is taken as the version of a release.
        /// </summary>
        static readonly string[] Permitidos = { "CalriNex.exe", "CalriNex.exe.config" };

        public static string ArchivoPendiente  { get { return Path.Combine(Rutas.Base, "actualizacion-pendiente.json"); } }
        public static string ArchivoResultado  { get { return Path.Combine(Rutas.Base, "actualizacion-resultado.json"); } }
        // El "latido": lo escribe el programa al arrancar. Quien cambia los
        // archivos lee esto para saber si el programa nuevo de verdad arrancó --
        // el proceso está vivo ANTES de que el programa arranque, así que mirar
        // el proceso no alcanza.
        public static string ArchivoEnMarcha   { get { return Path.Combine(Rutas.Base, "en-marcha.json"); } }

        /// <summary>
        /// In Aplicar this points into the "aplicador" folder, not into the service folder.
        /// </summary>
        static string ExeActual { get { return Process.GetCurrentProcess().MainModule.FileName; } }

        // ------------------------------------------------- el latido de la app

        // El programa anota esto al arrancar: su versión y la hora (UTC, "o").
        public static void AnotarEnMarcha()
        {
            // A failed write is ignored. Without a heartbeat, the applier treats the start as
            // failed and rolls back.
            try { Json.Escribir(ArchivoEnMarcha, new EnMarcha { Version = Rutas.Version, Inicio = DateTime.UtcNow.ToString("o") }); }
            catch { }
        }

        // ------------------------------------------------- actualización pendiente

        // Se anota la actualización recibida para procesarla después.
        public static void GuardarPendiente(ActualizacionPedida a, int conexion)
        {
            // Only one pending request is kept. A newer one overwrites the file.
            try { Json.Escribir(ArchivoPendiente, new Pendiente { Conexion = conexion, Pedido = a }); }
            catch (Exception ex) { Registro.Error("No se pudo guardar la actualización recibida: " + ex.Message); }
        }

        // Toma la actualización anotada (una sola vez: el archivo se borra antes
        // de prepararla) y la prepara.
        public static void ProcesarPendiente()
        {
            var p = Json.Leer<Pendiente>(ArchivoPendiente);
            if (p == null) return;
            // Deleting before Preparar keeps a request that breaks the preparation from running
            // again on every start. If the delete itself fails, the same request can be processed
            // again.
            try { File.Delete(ArchivoPendiente); } catch { }
            if (p.Pedido == null) return;
            var r = Preparar(p.Pedido, p.Conexion);
            // A null result means the applier was launched and will write the result itself.
            if (r != null) GuardarResultado(r);
        }

        // Recibe la actualización y hace TODO hasta el punto de cambiar lo instalado:
        // verifica la firma y el sha256 de cada archivo, los deja en una carpeta y
        // lanza el aplicador desde una copia de lo INSTALADO (un proceso cuyo
        // ejecutable se está reemplazando no se puede abrir). Devuelve el resultado
        // si NO se va a aplicar -- se rechazó o falló antes de tocar nada. Y null si
        // lo entregó al aplicador: el resultado lo anota el aplicador, más tarde.
        public static ResultadoActualizacion Preparar(ActualizacionPedida a, int conexion)
        {
            // Every early exit goes through here, so each rejection is logged. The reported
            // version is the installed one, not the requested one.
            Func<string, string, ResultadoActualizacion> fin = delegate (string estado, string detalle)
            {
                Registro.Info("Actualización a " + a.Version + ": " + estado + " · " + detalle);
                return new ResultadoActualizacion { Id = a.Id, Estado = estado, Detalle = detalle, Version = Rutas.Version, Conexion = conexion };
            };
            try
            {
                Registro.Info("Actualización a " + a.Version + " recibida (pedido " + a.Id + ").");

                // The signature covers the manifest text exactly as received, so it is checked
                // before parsing. Any change to that text, even whitespace, rejects the package.
                if (!FirmaValida(a.Manifiesto, a.Firma)) return fin("RECHAZADA", "Firma inválida: el paquete no fue publicado por WeldeMex.");

                var m = Json.Deserializar<ManifiestoActualizacion>(a.Manifiesto);
                // The unsigned Version field must equal the signed one, so the two cannot
                // disagree.
                if (m == null || m.Destino != Destino || m.Version != a.Version || m.Archivos == null || m.Archivos.Count == 0)
                    return fin("RECHAZADA", "El manifiesto no corresponde a este programa o a esta versión.");

                Version nueva;
                // Only a strictly newer version passes. For example, with 1.4.0 installed, 1.4.0
                // and 1.3.9 are both rejected. An unparsable manifest version is rejected too.
                if (!Version.TryParse(m.Version, out nueva) || nueva <= new Version(Rutas.Version))
                    return fin("RECHAZADA", "La versión " + m.Version + " no es más nueva que la instalada (" + Rutas.Version + ").");
                // The executable must be in the package. The config file alone is not accepted.
                if (!m.Archivos.Any(x => x.Nombre == Permitidos[0]))
                    return fin("RECHAZADA", "El paquete no trae el programa.");

                // Lo decodificado se verifica contra el sha256 del manifiesto firmado.
                var cuerpos = new Dictionary<string, byte[]>();
                foreach (var f in m.Archivos)
                {
                    // Names are checked against the fixed list before they become paths, so an
                    // entry cannot write outside the staging folder.
                    if (!Permitidos.Contains(f.Nombre)) return fin("RECHAZADA", "Archivo no permitido: " + f.Nombre + ".");
                    // Files are looked up by manifest name. Sent files that are not in the
                    // manifest are ignored.
                    var enviado = a.Archivos?.FirstOrDefault(x => x.Nombre == f.Nombre);
                    if (enviado == null) return fin("RECHAZADA", "Falta el archivo " + f.Nombre + ".");
                    // Invalid base64 throws, and the request ends as ERROR rather than RECHAZADA.
                    var b = Convert.FromBase64String(enviado.Contenido);
                    // Sha returns lowercase hex. The comparison ignores case, so an uppercase hash
                    // in the manifest also matches.
                    if (!string.Equals(Sha(b), f.Sha256, StringComparison.OrdinalIgnoreCase))
                        return fin("RECHAZADA", "El contenido de " + f.Nombre + " no coincide con el manifiesto firmado.");
                    cuerpos[f.Nombre] = b;
                }

                var carpetaActualizacion = Path.Combine(Path.GetDirectoryName(ExeActual), "actualizacion");
                var dir = Path.Combine(carpetaActualizacion, m.Version);
                // A leftover folder for the same version is wiped so that no stale file from an
                // earlier attempt gets applied.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
                foreach (var kv in cuerpos) File.WriteAllBytes(Path.Combine(dir, kv.Key), kv.Value);

                // Sólo queda la carpeta recién verificada (y la del aplicador):
                // las de antes se borran.
                foreach (var old in Directory.GetDirectories(carpetaActualizacion)
                    .Where(d => !string.Equals(d, dir, StringComparison.OrdinalIgnoreCase)
                             && !d.EndsWith("aplicador", StringComparison.OrdinalIgnoreCase)))
                    try { Directory.Delete(old, true); } catch { }

                // El aplicador: una copia liviana de lo que ya está instalado.
                var aplicador = Path.Combine(carpetaActualizacion, "aplicador");
                // If files here are still in use, the delete throws and the request ends as ERROR
                // before anything installed is touched.
                if (Directory.Exists(aplicador)) Directory.Delete(aplicador, true);
                Directory.CreateDirectory(aplicador);
                var carpetaActual = Path.GetDirectoryName(ExeActual);
                // The copy is of the version installed now, so the applying logic that runs is the
                // old version's Aplicar.
                foreach (var n in Permitidos)
                    if (File.Exists(Path.Combine(carpetaActual, n))) File.Copy(Path.Combine(carpetaActual, n), Path.Combine(aplicador, n), true);

                // The arguments are the staging folder (quoted, since it may contain spaces), the
                // request id and the connection, in that order.
                Process.Start(new ProcessStartInfo(Path.Combine(aplicador, Permitidos[0]),
                    string.Format("--aplicar \"{0}\" {1} {2}", dir, a.Id, conexion))
                    { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = aplicador });
                Registro.Info("Actualización a " + m.Version + ": verificada y lanzada. El servicio se reinicia en unos segundos.");
                // Null tells ProcesarPendiente not to write a result.
                return null;
            }
            catch (Exception ex)
            {
                return fin("ERROR", "No se pudo preparar: " + ex.Message);
            }
        }

        // El aplicador: corre desde la copia en "aplicador" y reemplaza el conector
        // de la carpeta del servicio. Devuelve 0 sólo si la versión nueva confirmó
        // que arrancó; si no, vuelve a la anterior.
        public static int Aplicar(string dirNueva, int id, int conexion)
        {
            // La versión se lee de la CARPETA NUEVA (su .exe), no del aplicador.
            string version;
            try
            {
                // Only the part before '+' is kept, e.g. "2.1.0+abc" becomes "2.1.0". This is the
                // string the heartbeat must match.
                version = Corta(FileVersionInfo.GetVersionInfo(Path.Combine(dirNueva, Permitidos[0])).ProductVersion);
            }
            catch { version = "?"; }
            // This starts with the new version. On rollback or error, the previous version
            // replaces it.
            var res = new ResultadoActualizacion { Id = id, Conexion = conexion, Version = version };

            var carpeta = CarpetaDelServicio();
            string anteriorVer = null;
            try
            {
                if (carpeta == null) throw new Exception("No se encontró el servicio CalriNex.");
                // This refuses to copy a folder onto itself. The comparison ignores case and a
                // trailing backslash.
                if (string.Equals(Path.GetFullPath(carpeta).TrimEnd('\\'), Path.GetFullPath(dirNueva).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    throw new Exception("La copia nueva está en la carpeta del programa.");

                var destinoExe = Path.Combine(carpeta, Permitidos[0]);
                // This is read before stopping. It stays null if the executable is missing or
                // unreadable.
                try { anteriorVer = Corta(FileVersionInfo.GetVersionInfo(destinoExe).ProductVersion); } catch { }
                Registro.Info("Aplicando la versión " + version + " en " + carpeta + " (antes " + (anteriorVer ?? "?") + ").");
                // The service must be stopped and its processes ended before the files can be
                // overwritten.
                Detener(destinoExe);

                var anterior = Path.Combine(carpeta, "anterior");
                Directory.CreateDirectory(anterior);
                // The backup is overwritten each time, so only the version that was running just
                // before is kept.
                foreach (var n in Permitidos) if (File.Exists(Path.Combine(carpeta, n))) File.Copy(Path.Combine(carpeta, n), Path.Combine(anterior, n), true);

                try
                {
                    // Files missing from the new folder stay as installed.
                    foreach (var n in Permitidos) if (File.Exists(Path.Combine(dirNueva, n))) CopiarConReintentos(Path.Combine(dirNueva, n), Path.Combine(carpeta, n));
                }
                catch (Exception ex)
                {
                    // A partial copy, such as the executable replaced but not the config, is
                    // undone before restarting.
                    Restaurar(carpeta, anterior);
                    Arrancar();
                    throw new Exception("No se pudo copiar la versión nueva (" + ex.Message + "): quedó la anterior.");
                }

                // This is taken after the copy, so a heartbeat the old version wrote earlier
                // cannot count.
                var desde = DateTime.UtcNow;
                string falla = null;
                // EsperarArranque also starts the service. A start that throws is treated like a
                // missing heartbeat.
                try { if (!EsperarArranque(version, desde)) falla = "no informó que arrancó en 3 minutos"; }
                catch (Exception ex) { falla = "no arrancó (" + ex.Message + ")"; }

                if (falla != null)
                {
                    // The steps run in the same order as the install: stop, restore the backup,
                    // start.
                    Detener(destinoExe);
                    Restaurar(carpeta, anterior);
                    Arrancar();
                    // A heartbeat written up to 5 seconds before this call also counts for the
                    // previous version.
                    bool anteriorSano = EsperarVersion(anteriorVer, DateTime.UtcNow.AddSeconds(-5), TimeSpan.FromMinutes(2));
                    res.Estado = "REVERTIDA"; res.Version = anteriorVer;
                    res.Detalle = "La versión " + version + " " + falla + ": se volvió a la " + anteriorVer + (anteriorSano ? "." : ", pero no se confirmó que esté corriendo.");
                }
                else
                {
                    // The version shown in Control Panel changes only after a confirmed start.
                    VersionEnPanelDeControl(version);

                    res.Estado = "INSTALADA";
                    res.Detalle = "Versión " + version + " instalada en " + Environment.MachineName + " (antes " + anteriorVer + "). Sin reiniciar la PC.";
                }
            }
            catch (Exception ex)
            {
                res.Estado = "ERROR"; res.Version = anteriorVer; res.Detalle = ex.Message;
                // The service is started again so it is not left stopped. A failure here is
                // ignored because the result still has to be saved.
                try { Arrancar(); } catch { }
            }

            Registro.Info("Actualización a " + version + ": " + res.Estado + " · " + res.Detalle);
            GuardarResultado(res);
            // This is the applier's exit code: 0 only for INSTALADA.
            return res.Estado == "INSTALADA" ? 0 : 1;
        }

        // Informa al servidor el resultado anotado. Se prueba primero con la
        // conexión que pidió la actualización y después con las demás; si el
        // servidor responde con otro error que no sea 401, se reintenta más tarde.
        public static void InformarResultado(Configuracion cfg)
        {
            var r = Json.Leer<ResultadoActualizacion>(ArchivoResultado);
            if (r == null) return;
            // The connection that asked for the update goes first. OrderBy is stable, so the rest
            // keep their order.
            var conexiones = cfg.Completas.OrderBy(c => c.Id == r.Conexion ? 0 : 1).ToList();
            // With no connections, the file stays for a later call.
            if (conexiones.Count == 0) return;
            try
            {
                foreach (var c in conexiones)
                {
                    using (var http = Motor.Cliente(cfg.Servidor, c.Codigo))
                    {
                        var cuerpo = new ByteArrayContent(Json.Serializar(r));
                        cuerpo.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                        var resp = http.PostAsync("api/conector/actualizacion", cuerpo).GetAwaiter().GetResult();
                        if (resp.IsSuccessStatusCode) { File.Delete(ArchivoResultado); return; }
                        // A 401 moves on to the next connection. Any other failure stops here and
                        // keeps the file for a later retry.
                        if (resp.StatusCode != HttpStatusCode.Unauthorized) return;
                    }
                }
                // Every connection answered 401, so the result is dropped instead of being retried
                // forever.
                File.Delete(ArchivoResultado);
            }
            catch (Exception ex)
            {
                Registro.Error("No se pudo informar el resultado de la actualización (se reintenta): " + ex.Message);
            }
        }

        static void GuardarResultado(ResultadoActualizacion r)
        {
            try { Json.Escribir(ArchivoResultado, r); } catch { }
        }

        // ------------------------------------------------- verificación

        public static bool FirmaValida(string manifiesto, string firmaB64)
        {
            try
            {
                using (var rsa = new RSACng())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(CLAVE_PUBLICA_MODULO),
                        Exponent = Convert.FromBase64String(CLAVE_PUBLICA_EXPONENTE)
                    });
                    // The check is RSA PKCS#1 v1.5 over SHA-256 of the manifest's UTF-8 bytes.
                    // Null inputs become empty strings. Bad base64 or a failed import is caught
                    // and returns false.
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(manifiesto ?? ""), Convert.FromBase64String(firmaB64 ?? ""),
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch { return false; }
        }

        static string Sha(byte[] b)
        {
            // The hash comes out as 64 lowercase hex characters with no dashes.
            using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        // ------------------------------------------------- el servicio

        static string CarpetaDelServicio()
        {
            using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + Rutas.Servicio))
            {
                var ruta = k?.GetValue("ImagePath") as string;
                if (string.IsNullOrEmpty(ruta)) return null;
                // A quoted ImagePath is cut at its closing quote and an unquoted one at its first
                // space, so arguments are dropped. For example, "\"C:\Program
                // Files\X\CalriNex.exe\" -s" gives C:\Program Files\X.
                return Path.GetDirectoryName(ruta.StartsWith("\"") ? ruta.Substring(1, ruta.IndexOf('"', 1) - 1) : ruta.Split(' ')[0]);
            }
        }

        // Detiene el servicio (con tope) y mata lo que quede corriendo de ese
        // ejecutable, salvo este mismo proceso.
        static void Detener(string exeDestino)
        {
            // Stop errors and the 60-second timeout are ignored. Leftover processes are ended
            // below.
            using (var sc = new ServiceController(Rutas.Servicio))
            {
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    try { sc.Stop(); } catch { }
                    try { sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60)); } catch { }
                }
            }
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeDestino)))
            {
                try
                {
                    // Processes are matched by full path, so the same executable running from
                    // another folder, like the applier, is left running.
                    if (p.Id != Process.GetCurrentProcess().Id && string.Equals(p.MainModule.FileName, exeDestino, StringComparison.OrdinalIgnoreCase))
                    {
                        p.Kill();
                        p.WaitForExit(10000);
                    }
                }
                catch { }
            }
        }

        static void Arrancar()
        {
            using (var sc = new ServiceController(Rutas.Servicio))
            {
                if (sc.Status == ServiceControllerStatus.Running) return;
                sc.Start();
                // This throws if the service is not Running within 60 seconds.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
            }
        }

        static void Restaurar(string destino, string anterior)
        {
            foreach (var n in Permitidos)
                if (File.Exists(Path.Combine(anterior, n))) CopiarConReintentos(Path.Combine(anterior, n), Path.Combine(destino, n));
        }

        // Un archivo recién liberado puede seguir bloqueado unos segundos:
        // hasta 15 intentos, cada 2 segundos.
        static void CopiarConReintentos(string de, string a)
        {
            for (int intento = 1; ; intento++)
            {
                // Only these two exceptions are retried. On the 15th attempt the filter is false
                // and the exception propagates. The worst case is 14 sleeps of 2 s, about 28
                // seconds.
                try { File.Copy(de, a, true); return; }
                catch (IOException) when (intento < 15) { Thread.Sleep(2000); }
                catch (UnauthorizedAccessException) when (intento < 15) { Thread.Sleep(2000); }
            }
        }

        static bool EsperarArranque(string version, DateTime desde)
        {
            Arrancar();
            return EsperarVersion(version, desde, TimeSpan.FromMinutes(3));
        }

        static string Corta(string v)
        {
            // Null stays null. "1.2.3+x" becomes "1.2.3".
            return v != null ? v.Split('+')[0] : null;
        }

        // Espera el latido de esa versión escrito después de `desde`, y que el
        // servicio siga corriendo unos segundos más tarde.
        static bool EsperarVersion(string version, DateTime desde, TimeSpan tope)
        {
            var limite = DateTime.UtcNow + tope;
            while (DateTime.UtcNow < limite)
            {
                // The first check happens 3 seconds in.
                Thread.Sleep(3000);
                var latido = Json.Leer<EnMarcha>(ArchivoEnMarcha);
                DateTime inicio;
                // The version must match exactly, and the start time may be at most 2 seconds
                // before `desde`.
                if (latido != null && latido.Version == version
                    && DateTime.TryParse(latido.Inicio, null, DateTimeStyles.RoundtripKind, out inicio)
                    && inicio.ToUniversalTime() >= desde.AddSeconds(-2))
                {
                    // The service must still be Running 10 seconds after a matching heartbeat, so
                    // a version that starts and then stops right away counts as failed.
                    Thread.Sleep(10000);
                    using (var sc = new ServiceController(Rutas.Servicio))
                        return sc.Status == ServiceControllerStatus.Running;
                }
            }
            return false;
        }

        // La versión que muestra el Panel de control: se intenta en las dos
        // vistas del registro; si la entrada no existe, se sigue.
        static void VersionEnPanelDeControl(string version)
        {
            foreach (var raiz in new[] { @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" })
            {
                try
                {
                    using (var k = Registry.LocalMachine.OpenSubKey(raiz + "{6B1D6E2A-3C77-4C1E-9E1B-7A3D0B9F3601}_is1", true))
                    {
                        if (k == null) continue;
                        k.SetValue("DisplayVersion", version);
                        var nombre = k.GetValue("DisplayName") as string;
                        if (nombre != null) k.SetValue("DisplayName", nombre);
                    }
                }
                catch { }
            }
        }

        [DataContract]
        public class EnMarcha
        {
            [DataMember(Name = "version")] public string Version { get; set; }
            [DataMember(Name = "inicio")] public string Inicio { get; set; }
        }

        [DataContract]
        public class Pendiente
        {
            [DataMember(Name = "conexion")] public int Conexion { get; set; }
            [DataMember(Name = "pedido")] public ActualizacionPedida Pedido { get; set; }
        }
    }
}
