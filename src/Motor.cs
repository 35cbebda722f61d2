/*
 * Runs the connector's sync round under a named mutex. Each complete connection fetches its
 * configuration with its own bearer code, reads the listed tables from its own local folder, and
 * posts them as one gzip-compressed batch. A signature built from the table files plus the trial
 * and full-load flags lets an unchanged connection skip the upload, unless the round is forced or
 * ForzarCada has passed since the last successful upload. Every outcome goes to the connection's
 * local state and to the log through Terminar. When a round throws, the server is also told
 * through a status post. Probar performs only the configuration request, for the setup flow.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace CalriNex
{
    /// <summary>
    /// El ciclo del conector: lee los Lince configurados, trae del servidor la
    /// lista de tablas, las lee y las sube. Un Lince que falla no impide al resto.
    /// </summary>
    public static class Motor
    {
        /// <summary>
        /// An unchanged signature can suppress uploads for at most this long after UltimaSubida;
        /// after six hours a round uploads even if nothing changed.
        /// </summary>
        public static readonly TimeSpan ForzarCada = TimeSpan.FromHours(6);
        /// <summary>
        /// The Global\ prefix makes the mutex one machine-wide object, so the service and a console
        /// or window run of the program contend for the same lock.
        /// </summary>
        const string NombreMutex = @"Global\CalriNexMotor";

        static Motor()
        {
            // OR-ing adds TLS 1.2 to the protocols already enabled instead of replacing them; the
            // static constructor runs once before Motor is first used.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// The caller owns and disposes the returned client; every request it sends carries the
        /// connection code as a bearer token plus the machine name and version headers.
        /// </summary>
        public static HttpClient Cliente(string servidor, string codigo)
        {
            var c = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip })
            {
                BaseAddress = new Uri(servidor.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromMinutes(10),
            };
            c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", codigo);
            c.DefaultRequestHeaders.Add("X-Equipo", Environment.MachineName);
            c.DefaultRequestHeaders.Add("X-Version", Rutas.Version);
            c.DefaultRequestHeaders.UserAgent.ParseAdd("CalriNex/" + Rutas.Version);
            return c;
        }

        // ---- Configurador: probar la conexión ----------------------------------

        /// <summary>Pregunta al servidor cómo se llama la empresa y qué tablas pide.</summary>
        public static ConfigConector Probar(string servidor, string codigo, out string error)
        {
            error = null;
            try
            {
                using (var c = Cliente(servidor, codigo))
                {
                    var resp = c.GetAsync("api/conector/config").GetAwaiter().GetResult();
                    // The body is read before the status is checked, so it is available for
                    // deserialisation only when the status turns out to be a success.
                    var texto = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        error = "El código de conexión no es válido o el conector está desactivado.";
                        return null;
                    }
                    if (!resp.IsSuccessStatusCode) { error = "El servidor contestó " + (int)resp.StatusCode + "."; return null; }
                    var cfg = Json.Deserializar<ConfigConector>(texto);
                    // A pending update is stored with id 0 rather than a connection's Id, because
                    // no connection exists yet during a test; the null check lets a response that
                    // cannot be parsed fall through to the error below.
                    if (cfg?.Actualizacion != null) Actualizador.GuardarPendiente(cfg.Actualizacion, 0);
                    if (cfg == null) { error = "El servidor contestó algo que no se entiende."; }
                    return cfg;
                }
            }
            catch (Exception ex) { error = "No se pudo conectar con el servidor: " + Interno(ex).Message; return null; }
        }

        // ---- Una vuelta sobre todas las conexiones ------------------------------

        /// <summary>
        /// Una vuelta por cada conexión completa. Cada una se intenta por separado:
        /// lee su propia carpeta local y sube con su propio código.
        /// </summary>
        /// <param name="soloConexion">Si se da, la vuelta es solo de esa conexión.</param>
        public static Vuelta Ejecutar(bool forzar, int? soloConexion = null)
        {
            // Mutex con nombre: una sola vuelta a la vez. Si hay otra en curso, una vuelta
            // forzada espera un minuto como mucho; la normal no espera.
            using (var m = new Mutex(false, NombreMutex, out _))
            {
                // A forced round waits up to one minute for the mutex; a normal round returns
                // immediately with the busy message.
                bool tengo;
                try { tengo = m.WaitOne(forzar ? TimeSpan.FromMinutes(1) : TimeSpan.Zero); }
                catch (AbandonedMutexException) { tengo = true; }
                if (!tengo) return new Vuelta { Mensaje = "Hay otra sincronización en curso." };
                // ReleaseMutex is reached only after ownership was acquired, because the busy case
                // returns before this try.
                try { return EjecutarTodas(forzar, soloConexion); }
                finally { m.ReleaseMutex(); }
            }
        }

        static Vuelta EjecutarTodas(bool forzar, int? soloConexion)
        {
            var cfg = Configuracion.Cargar();
            // Only connections in Completas are considered; an Id given by soloConexion that
            // matches none gives the same "waiting for configuration" result.
            var conexiones = cfg.Completas.Where(c => !soloConexion.HasValue || c.Id == soloConexion.Value).ToList();
            if (conexiones.Count == 0)
                return new Vuelta { Configurado = false, Mensaje = "Esperando configuración: falta el código de conexión o la carpeta de Lince." };

            // Connections run one after another; EjecutarUna catches its own exceptions, so one
            // failing connection still lets the rest run.
            var res = conexiones.Select(c => (Conexion: c, V: EjecutarUna(cfg.Servidor, c, forzar))).ToList();
            // A single connection returns its own Vuelta unchanged, including Config, which the
            // combined result below leaves null.
            if (res.Count == 1)
                return res[0].V;

            // Con varias conexiones, el intervalo lo marca la más rápida.
            return new Vuelta
            {
                Ok = res.All(x => x.V.Ok),
                IntervaloMinutos = res.Min(x => x.V.IntervaloMinutos),
                Mensaje = string.Join(Environment.NewLine, res.Select(x => "[" + Nombre(x.Conexion) + "] " + x.V.Mensaje)),
            };
        }

        /// <summary>El nombre que se le enseña al cliente: el que da el servidor, o Lince N si no se ha conectado nunca.</summary>
        static string Nombre(Conexion c) => c.Estado().Sucursal is string s && s.Length > 0 ? s : "Lince " + c.Id;

        /// <summary>
        /// Every exit path goes through Terminar, so the state file records this round's time,
        /// message and error flag whether the round uploads, skips or fails.
        /// </summary>
        static Vuelta EjecutarUna(string servidor, Conexion con, bool forzar)
        {
            var estado = con.Estado();
            // Before any successful configuration fetch the stored interval is 0, so the round
            // starts from 30 minutes.
            var v = new Vuelta { IntervaloMinutos = estado.Intervalo > 0 ? estado.Intervalo : 30 };
            estado.UltimaVuelta = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            var prefijo = "[" + Nombre(con) + "] ";
            var codigo = con.Codigo; var carpeta = con.Carpeta;
            var reloj = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using (var c = Cliente(servidor, codigo))
                {
                    // 1. Configuración: cuándo se actualiza, qué archivos, desde cuándo.
                    var resp = c.GetAsync("api/conector/config").GetAwaiter().GetResult();
                    var texto = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        v.Mensaje = "El código de conexión no es válido o el conector está desactivado en Velronor.";
                        Terminar(estado, v, error: true, prefijo: prefijo);
                        return v;
                    }
                    if (!resp.IsSuccessStatusCode)
                        throw new Exception("El servidor contestó " + (int)resp.StatusCode + " al pedir la configuración.");
                    var config = Json.Deserializar<ConfigConector>(texto)
                              ?? throw new Exception("La configuración del servidor no se entiende.");
                    v.Config = config;
                    if (config.Actualizacion != null)
                        Actualizador.GuardarPendiente(config.Actualizacion, con.Id);

                    // The server's interval has a floor of 5 minutes: a value of 2 becomes 5, and
                    // that value is also stored in the state.
                    v.IntervaloMinutos = Math.Max(5, config.IntervaloMinutos);
                    estado.Empresa = config.Empresa;
                    estado.Sucursal = config.Sucursal;
                    estado.Intervalo = v.IntervaloMinutos;

                    // 2. Lectura local, en la carpeta de la conexión.
                    if (!Directory.Exists(carpeta))
                        throw new DirectoryNotFoundException("No existe la carpeta de datos " + carpeta + ".");

                    // Firma: si no han cambiado ficheros ni tablas ni procedencia, y no ha
                    // pasado ForzarCada desde la última subida, no se vuelve a subir.
                    var firma = string.Join("|", config.Tablas.Select(t => DbfLector.Huella(carpeta, t.Archivo)))
                              + $"|E{config.SoloEnsayo}|C{config.CargaCompleta}";
                    // A missing or unparseable UltimaSubida counts as expired, so the first round
                    // after setup always uploads.
                    var vencida = !DateTime.TryParse(estado.UltimaSubida, out var ultima)
                                     || DateTime.Now - ultima > ForzarCada;
                    // All three conditions must hold to skip: not forced, not expired, and the
                    // same signature as the last successful upload.
                    if (!forzar && !vencida && firma == estado.FirmaSubida)
                    {
                        v.Ok = true;
                        v.Mensaje = "Sin cambios en el sistema desde la última subida.";
                        // registrar: false keeps the frequent "no changes" outcome out of the info
                        // log, while the state file still records it.
                        Terminar(estado, v, error: false, registrar: false);
                        return v;
                    }

                    // From here on, log lines use the branch name the server just returned,
                    // including lines written by the catch block.
                    prefijo = "[" + config.Sucursal + "] ";
                    var lote = new LoteConector
                    {
                        Equipo = Environment.MachineName,
                        Version = Rutas.Version,
                        Carpeta = carpeta,
                        CargaCompleta = config.CargaCompleta,
                        Desde = config.CargaCompleta ? null : config.Desde
                    };
                    foreach (var t in config.Tablas)
                        lote.Tablas.Add(DbfLector.Leer(carpeta, t, lote.Desde));

                    // Each entry reads as file name, rows read and records in the file, for
                    // example "fac.dbf 120/4,500".
                    var leidas = string.Join(", ", lote.Tablas.Select(t => $"{t.Archivo} {t.Filas.Count:N0}/{t.RegistrosEnArchivo:N0}"));

                    // 3. Subida comprimida.
                    byte[] cuerpo;
                    using (var ms = new MemoryStream())
                    {
                        // leaveOpen keeps ms usable after the gzip stream is disposed; disposing
                        // it first writes the gzip trailer, so ToArray must come after the inner
                        // using.
                        using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
                        {
                            var json = Json.Serializar(lote);
                            gz.Write(json, 0, json.Length);
                        }
                        cuerpo = ms.ToArray();
                    }
                    var cont = new ByteArrayContent(cuerpo);
                    cont.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    // The gzip Content-Encoding header tells the server to decompress the body
                    // before reading the JSON.
                    cont.Headers.ContentEncoding.Add("gzip");

                    resp = c.PostAsync("api/conector/lote", cont).GetAwaiter().GetResult();
                    var resTexto = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // The reply is parsed whatever the status code; a non-2xx reply with a
                    // readable body is judged only by res.Ok.
                    var res = Json.Deserializar<ResultadoLote>(resTexto);
                    if (res == null)
                        throw new Exception("El servidor contestó " + (int)resp.StatusCode + " y una respuesta que no se entiende.");

                    v.Ok = res.Ok;
                    // Size uses integer division: 1,536 bytes is shown as 1 KB.
                    v.Mensaje = $"{res.Mensaje} (leído: {leidas}; {cuerpo.Length / 1024:N0} KB; {reloj.Elapsed.TotalSeconds:N0} s)";
                    // Signature and time are saved only on success, so a rejected batch is sent
                    // again on the next round.
                    if (res.Ok)
                    {
                        estado.FirmaSubida = firma;
                        estado.UltimaSubida = DateTime.Now.ToString("o");
                    }
                    Terminar(estado, v, error: !res.Ok, prefijo: prefijo);
                    return v;
                }
            }
            catch (Exception ex)
            {
                v.Ok = false;
                v.Mensaje = Interno(ex).Message;
                Terminar(estado, v, error: true, prefijo: prefijo);
                // Reporting happens after the state is saved, and AvisarError uses the
                // connection's own code and folder.
                AvisarError(servidor, codigo, carpeta, v.Mensaje);
                return v;
            }
        }

        static void Terminar(EstadoLocal estado, Vuelta v, bool error, bool registrar = true, string prefijo = "")
        {
            estado.UltimoResultado = v.Mensaje;
            estado.UltimoError = error;
            // A failure to save the state is ignored so that the log entry below is still written.
            try { estado.Guardar(); } catch { }
            if (error) Registro.Error(prefijo + v.Mensaje);
            else if (registrar) Registro.Info(prefijo + v.Mensaje);
        }

        /// <summary>
        /// Best effort: it is skipped when there is no code, its exceptions are swallowed, and the
        /// server's reply is not examined.
        /// </summary>
        static void AvisarError(string servidor, string codigo, string carpeta, string error)
        {
            // Que el servidor sepa que este conector no responde, para enseñarlo en
            // el portal y poder avisar al cliente.
            try
            {
                if (string.IsNullOrEmpty(codigo)) return;
                using (var c = Cliente(servidor, codigo))
                {
                    var cont = new ByteArrayContent(Json.Serializar(new EstadoConector
                    {
                        Equipo = Environment.MachineName, Version = Rutas.Version, Carpeta = carpeta, Error = error
                    }));
                    cont.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    c.PostAsync("api/conector/estado", cont).GetAwaiter().GetResult();
                }
            }
            catch { }
        }

        static Exception Interno(Exception ex)
        {
            // Unwraps any AggregateException and any HttpRequestException that has an inner
            // exception: Aggregate → HttpRequest → WebException yields the WebException's message.
            while (ex is AggregateException || ex is HttpRequestException && ex.InnerException != null)
                ex = ex.InnerException;
            return ex;
        }

        /// <summary>
        /// Outcome of one round, shown to the user or used by the service loop for its next wait.
        /// </summary>
        public sealed class Vuelta
        {
            public bool Ok;
            public string Mensaje;
            public ConfigConector Config;
            public int IntervaloMinutos = 30;
            public bool Configurado = true;   // hay código y carpeta
        }
    }
}
