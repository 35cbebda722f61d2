using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace CalriNex
{
    // Rutas únicas: evita tener la misma cadena copiada en varias clases.
    public static class Rutas
    {
        // Compartida por todo el sistema. Se puede cambiar con la variable de
        // entorno CALRINEX_HOME; si no, va en ProgramData.
        public static readonly string Base;

        public const string Servicio = "CalriNex";
        public const string ServidorPorDefecto = "https://conector-portal.example";

        public static string Config  { get { return Path.Combine(Base, "config.json"); } }
        public static string Estado  { get { return Path.Combine(Base, "estado.json"); } }
        public static string Registro { get { return Path.Combine(Base, "registro"); } }
        /// <summary>
        /// ToString(3) keeps major.minor.build, e.g. 1.4.2 from 1.4.2.0. This text goes into the
        /// HTTP headers, the lot and the window footer.
        /// </summary>
        public static string Version { get { return typeof(Rutas).Assembly.GetName().Version.ToString(3); } }


        /// <summary>
        /// Base is computed once per process, so changing CALRINEX_HOME after Rutas is first
        /// touched has no effect. An empty variable counts as unset.
        /// </summary>
        static Rutas()
        {
            var home = Environment.GetEnvironmentVariable("CALRINEX_HOME");
            Base = !string.IsNullOrEmpty(home)
                ? home
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WeldeMex", Servicio);
        }
    }

    // Un PC puede tener varias sucursales, cada una con su código y su carpeta.
    [DataContract]
    public class Configuracion
    {
        [DataMember(Name = "servidor")] public string Servidor { get; set; } = Rutas.ServidorPorDefecto;
        [DataMember(Name = "conexiones")] public List<Conexion> Conexiones { get; set; } = new List<Conexion>();

        // Las que tienen código y carpeta.
        public List<Conexion> Completas { get { return Conexiones.Where(c => c.Completa).ToList(); } }
        // Formato viejo, de una sola conexión: sólo se lee, Normalizar lo pasa a
        // `conexiones` y lo borra.
        [DataMember(Name = "codigoCifrado", EmitDefaultValue = false)] public string CodigoCifrado { get; set; }
        [DataMember(Name = "carpeta", EmitDefaultValue = false)] public string Carpeta { get; set; }

        /// <summary>
        /// Never returns null: a missing or unreadable file gives a default configuration. CargarDe
        /// instead returns null, so its caller can tell that case apart.
        /// </summary>
        public static Configuracion Cargar() { return Normalizar(Json.Leer<Configuracion>(Rutas.Config) ?? new Configuracion()); }
        public static Configuracion CargarDe(string ruta)
        {
            var cfg = Json.Leer<Configuracion>(ruta);
            return cfg == null ? null : Normalizar(cfg);
        }

        static Configuracion Normalizar(Configuracion c)
        {
            // DataContractJsonSerializer does not run property initializers when reading, so a
            // file without these keys leaves them null. That is why the defaults are set again
            // here.
            if (c.Conexiones == null) c.Conexiones = new List<Conexion>();
            if (string.IsNullOrWhiteSpace(c.Servidor)) c.Servidor = Rutas.ServidorPorDefecto;
            // Una configuración vieja, de una sola conexión, pasa a ser la conexión 1.
            if (c.Conexiones.Count == 0 && (!string.IsNullOrEmpty(c.CodigoCifrado) || !string.IsNullOrEmpty(c.Carpeta)))
                c.Conexiones.Add(new Conexion { Id = 1, CodigoCifrado = c.CodigoCifrado, Carpeta = c.Carpeta });
            // The old single-connection fields are cleared even when the list already had entries.
            // With EmitDefaultValue = false, the next Guardar leaves them out of the file.
            c.CodigoCifrado = null;
            c.Carpeta = null;
            return c;
        }

        public void Guardar() { Json.Escribir(Rutas.Config, this); }

        public Conexion Nueva()
        {
            // Max + 1 rather than Count + 1, so ids stay unique after removals and each one keeps
            // its own state file. For example, ids 1 and 3 give a new id of 4.
            var c = new Conexion { Id = Conexiones.Count == 0 ? 1 : Conexiones.Max(x => x.Id) + 1 };
            Conexiones.Add(c);
            return c;
        }

        // Con qué guardar esto: por carpeta primero, por código después, luego la
        // primera conexión incompleta, y recién si no hay ninguna una conexión nueva.
        public Conexion Para(string codigo, string carpeta)
        {
            // Folders compare ignoring case and trailing backslashes: "C:\Data\" matches
            // "c:\data". Codigo decrypts every entry on each comparison. A connection from Nueva
            // is only added in memory; nothing is saved here.
            return
                Conexiones.FirstOrDefault(c => !string.IsNullOrEmpty(carpeta)
                    && string.Equals(c.Carpeta?.TrimEnd('\\'), carpeta.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                ?? Conexiones.FirstOrDefault(c => !string.IsNullOrEmpty(codigo)
                    && string.Equals(c.Codigo, codigo.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? Conexiones.FirstOrDefault(c => !c.Completa)
                ?? Nueva();
        }
    }

    // Una sucursal: su código propio, cifrado en esta máquina, y la carpeta a la que va.
    [DataContract]
    public class Conexion
    {
        [DataMember(Name = "id")] public int Id { get; set; }

        // El código se cifra con DPAPI en el ámbito LocalMachine: cualquier
        // usuario de esta PC o el servicio como SYSTEM lo pueden abrir, otra PC no.
        [DataMember(Name = "codigoCifrado")] public string CodigoCifrado { get; set; }
        [DataMember(Name = "carpeta")] public string Carpeta { get; set; }

        /// <summary>
        /// This is passed as DPAPI entropy. Changing it makes every stored code unreadable, so
        /// Codigo returns null and every connection stops being Completa.
        /// </summary>
        static readonly byte[] Sal = Encoding.UTF8.GetBytes("CalriNex");

        public string Codigo
        {
            get
            {
                if (string.IsNullOrEmpty(CodigoCifrado)) return null;
                // Any failure (bad base64, a different machine, different entropy) yields null
                // instead of throwing.
                try { var b = ProtectedData.Unprotect(Convert.FromBase64String(CodigoCifrado), Sal, DataProtectionScope.LocalMachine); return Encoding.UTF8.GetString(b); }
                catch { return null; }
            }
            // The value is trimmed before encrypting. An empty or whitespace-only value clears the
            // stored code.
            set { CodigoCifrado = string.IsNullOrWhiteSpace(value) ? null : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value.Trim()), Sal, DataProtectionScope.LocalMachine)); }
        }
        /// <summary>
        /// Decrypts on every call.
        /// </summary>
        public bool Completa { get { return !string.IsNullOrEmpty(Codigo) && !string.IsNullOrWhiteSpace(Carpeta); } }

        // La primera conexión usa estado.json; las demás tienen el suyo.
        public string RutaEstado { get { return Id <= 1 ? Rutas.Estado : Path.Combine(Rutas.Base, string.Format("estado-{0}.json", Id)); } }
        public EstadoLocal Estado() { return EstadoLocal.Cargar(RutaEstado); }

        public string Texto()
        {
            var e = Estado();
            var nombre = !string.IsNullOrEmpty(e.Sucursal) ? e.Sucursal : string.Format("Sucursal {0}", Id);
            return Completa ? nombre + " · " + Carpeta : nombre + " · sin configurar";
        }
    }
    // Lo que el servicio anota en cada pasada.
    [DataContract]
    public class EstadoLocal
    {
        [DataMember(Name = "firmaSubida")] public string FirmaSubida { get; set; }
        [DataMember(Name = "ultimaVuelta")] public string UltimaVuelta { get; set; }
        [DataMember(Name = "ultimoResultado")] public string UltimoResultado { get; set; }
        [DataMember(Name = "ultimaSubida")] public string UltimaSubida { get; set; }
        [DataMember(Name = "ultimoError")] public bool UltimoError { get; set; }
        [DataMember(Name = "empresa")] public string Empresa { get; set; }
        [DataMember(Name = "sucursal")] public string Sucursal { get; set; }
        [DataMember(Name = "intervalo")] public int Intervalo { get; set; }

        /// <summary>
        /// Deserialization skips field initializers, so _ruta must be set here. A missing or
        /// damaged file still gets a state bound to the same path, and Guardar recreates it.
        /// </summary>
        public static EstadoLocal Cargar(string ruta) { var e = Json.Leer<EstadoLocal>(ruta) ?? new EstadoLocal(); e._ruta = ruta; return e; }
        public void Guardar() { Json.Escribir(_ruta, this); }

        /// <summary>
        /// Not a DataMember, so it is never written. This default only applies to instances built
        /// with new.
        /// </summary>
        string _ruta = Rutas.Estado; // no se guarda
    }

    public static class Json
    {
        /// <summary>
        /// A missing file and unreadable content both return null, so callers cannot tell them
        /// apart.
        /// </summary>
        public static T Leer<T>(string ruta) where T : class
        {
            // Un archivo dañado no debe tumbar a quien lo lee.
            try { if (!File.Exists(ruta)) return default(T); using (var f = File.OpenRead(ruta)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(f); }
            catch { return default(T); }
        }
        public static void Escribir<T>(string ruta, T obj)
        {
            // Writes to .tmp and then swaps it in, so a crash mid-write leaves the previous file
            // whole. File.Replace needs the destination to exist, hence the Move branch.
            Directory.CreateDirectory(Path.GetDirectoryName(ruta));
            var temp = ruta + ".tmp";
            using (var f = File.Create(temp)) new DataContractJsonSerializer(typeof(T)).WriteObject(f, obj);
            if (File.Exists(ruta)) File.Replace(temp, ruta, null); else File.Move(temp, ruta);
        }

        // Serializar / deserializar en memoria. Lo usa la actualización
        // automática: el manifiesto firmado llega como texto, y el resultado se
        // envía como bytes.
        public static byte[] Serializar<T>(T obj)
        {
            using (var m = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(m, obj);
                return m.ToArray();
            }
        }

        /// <summary>
        /// Null text is read as empty, which fails to parse and returns null.
        /// </summary>
        public static T Deserializar<T>(string texto) where T : class
        {
            try
            {
                using (var m = new MemoryStream(Encoding.UTF8.GetBytes(texto ?? "")))
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(m);
            }
            catch { return null; }
        }
    }
}
