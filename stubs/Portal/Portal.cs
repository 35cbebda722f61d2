// Sustituto del portal Velronor, para probar CalriNex sin el servidor real.
// Atiende en 127.0.0.1 sólo lo que piden Motor.cs y Actualizador.cs:
//   GET  api/conector/config         la ConfigConector del código (401 si no está en los ajustes)
//   POST api/conector/lote           lote en JSON con gzip: filas recibidas y nuevas por tabla
//   POST api/conector/estado         el error que informa el conector
//   POST api/conector/actualizacion  el resultado de una actualización: deja de ofrecerse
// Lo que guarda queda en JSON en la carpeta de datos, una subcarpeta por conector.
// Uso: mono Portal.exe PUERTO AJUSTES.json CARPETA_DE_DATOS
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;

namespace CalriNex.Portal
{
    [DataContract]
    class Ajustes
    {
        [DataMember(Name = "conectores")] public List<ConectorPortal> Conectores { get; set; }
    }

    // Un conector dado de alta en el portal: su código, lo que se le contesta y la
    // actualización que se le ofrece mientras no informe el resultado.
    [DataContract]
    class ConectorPortal
    {
        [DataMember(Name = "codigo")] public string Codigo { get; set; }
        [DataMember(Name = "config")] public ConfigConector Config { get; set; }
        [DataMember(Name = "actualizacion")] public ActualizacionPedida Actualizacion { get; set; }
    }

    // Lo recibido de un conector: cuántos lotes y las filas de cada tabla.
    [DataContract]
    class Recibido
    {
        [DataMember(Name = "lotes")] public int Lotes { get; set; }
        [DataMember(Name = "tablas")] public List<TablaLeida> Tablas { get; set; } = new List<TablaLeida>();
    }

    static class Programa
    {
        static string _datos;

        static int Main(string[] args)
        {
            if (args.Length < 3) { Console.WriteLine("Uso: mono Portal.exe PUERTO AJUSTES.json CARPETA_DE_DATOS"); return 1; }
            var ajustes = Json.Leer<Ajustes>(args[1]);
            if (ajustes?.Conectores == null) { Console.WriteLine("ERROR no se pudieron leer los ajustes " + args[1] + "."); return 1; }
            _datos = args[2];
            var escucha = new HttpListener();
            escucha.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            escucha.Start();
            Console.WriteLine("Portal de prueba en http://127.0.0.1:" + args[0] + "/ · datos en " + _datos);
            while (true)
            {
                var ctx = escucha.GetContext();
                try { Atender(ctx, ajustes); }
                catch (Exception ex) { Console.WriteLine("ERROR " + ex.Message); ctx.Response.StatusCode = 500; }
                Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " → " + ctx.Response.StatusCode);
                ctx.Response.Close();
            }
        }

        static void Atender(HttpListenerContext ctx, Ajustes ajustes)
        {
            var auth = ctx.Request.Headers["Authorization"] ?? "";
            var con = ajustes.Conectores.FirstOrDefault(c => auth.StartsWith("Bearer ")
                && string.Equals(c.Codigo, auth.Substring(7).Trim(), StringComparison.OrdinalIgnoreCase));
            if (con == null) { ctx.Response.StatusCode = 401; return; }
            var carpeta = Path.Combine(_datos, con.Config.Nombre ?? con.Codigo);
            var ruta = ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath.TrimEnd('/');

            if (ruta == "GET /api/conector/config")
            {
                var hechas = Json.Leer<List<ResultadoActualizacion>>(Path.Combine(carpeta, "actualizaciones.json"));
                con.Config.Actualizacion = con.Actualizacion != null && !(hechas ?? new List<ResultadoActualizacion>()).Any(r => r.Id == con.Actualizacion.Id)
                    ? con.Actualizacion : null;
                Contestar(ctx, con.Config);
            }
            else if (ruta == "POST /api/conector/lote")
                Contestar(ctx, Lote(Leer<LoteConector>(ctx), con.Config.SoloEnsayo, Path.Combine(carpeta, "recibido.json")));
            else if (ruta == "POST /api/conector/estado")
                Anotar(Path.Combine(carpeta, "estados.json"), Leer<EstadoConector>(ctx), ctx);
            else if (ruta == "POST /api/conector/actualizacion")
                Anotar(Path.Combine(carpeta, "actualizaciones.json"), Leer<ResultadoActualizacion>(ctx), ctx);
            else ctx.Response.StatusCode = 404;
        }

        // Cuenta por tabla las filas recibidas y las que este conector no había mandado nunca.
        static ResultadoLote Lote(LoteConector lote, bool ensayo, string archivo)
        {
            var recibido = Json.Leer<Recibido>(archivo) ?? new Recibido();
            var partes = new List<string>();
            foreach (var t in lote.Tablas)
            {
                var guardada = recibido.Tablas.FirstOrDefault(x => string.Equals(x.Archivo, t.Archivo, StringComparison.OrdinalIgnoreCase));
                if (guardada == null) recibido.Tablas.Add(guardada = new TablaLeida { Archivo = t.Archivo, Columnas = t.Columnas, Filas = new List<List<string>>() });
                var conocidas = new HashSet<string>(guardada.Filas.Select(f => string.Join("\u001f", f)));
                var nuevas = t.Filas.Where(f => conocidas.Add(string.Join("\u001f", f))).ToList();
                guardada.Filas.AddRange(nuevas);
                guardada.RegistrosEnArchivo = t.RegistrosEnArchivo;
                guardada.Modificado = t.Modificado;
                partes.Add(t.Archivo + ": " + t.Filas.Count + " filas, " + nuevas.Count + " nuevas");
            }
            if (!ensayo)
            {
                recibido.Lotes++;
                Json.Escribir(archivo, recibido);
            }
            return new ResultadoLote { Ok = true, Ensayo = ensayo, Mensaje = (ensayo ? "ENSAYO, no se guardó nada. " : "") + string.Join("; ", partes) + "." };
        }

        static void Anotar<T>(string archivo, T dato, HttpListenerContext ctx) where T : class
        {
            var lista = Json.Leer<List<T>>(archivo) ?? new List<T>();
            lista.Add(dato);
            Json.Escribir(archivo, lista);
            Contestar(ctx, new ResultadoLote { Ok = true });
        }

        static T Leer<T>(HttpListenerContext ctx) where T : class
        {
            Stream cuerpo = ctx.Request.InputStream;
            if (string.Equals(ctx.Request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
                cuerpo = new GZipStream(cuerpo, CompressionMode.Decompress);
            using (var lector = new StreamReader(cuerpo, Encoding.UTF8))
                return Json.Deserializar<T>(lector.ReadToEnd()) ?? throw new InvalidDataException("Cuerpo que no se entiende.");
        }

        static void Contestar<T>(HttpListenerContext ctx, T obj)
        {
            var b = Json.Serializar(obj);
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.OutputStream.Write(b, 0, b.Length);
        }
    }
}
