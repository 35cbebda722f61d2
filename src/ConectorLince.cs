using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace CalriNex
{
    // Registro escribe un archivo por día (AAAAMMDD.txt) en Rutas.Registro. Puede
    // escribirse desde varios hilos a la vez, de ahí el candado.
    public static class Registro
    {
        /// <summary>
        /// Eco is an optional extra output. Its exceptions are ignored so that logging never fails
        /// the caller.
        /// </summary>
        public static Action<string> Eco;

        public static void Info(string msg) { Escribir("INFO ", msg); }
        public static void Error(string msg) { Escribir("ERROR", msg); }

        static void Escribir(string nivel, string msg)
        {
            // Local time is used, both in the line and in the daily file name.
            string linea = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}", DateTime.Now, nivel, msg);
            try { Eco?.Invoke(linea); } catch { }
            // The append and the cleanup of old files share one lock. Any failure is swallowed.
            lock (Candado)
                try
                {
                    Directory.CreateDirectory(Rutas.Registro);
                    File.AppendAllText(Path.Combine(Rutas.Registro, string.Format("{0:yyyyMMdd}.txt", DateTime.Now)), linea + Environment.NewLine, Encoding.UTF8);
                    // Se borran los registros de más de 30 días.
                    foreach (FileInfo vencido in new DirectoryInfo(Rutas.Registro).GetFiles("*.txt").Where(f => f.LastWriteTime < DateTime.Now.AddDays(-30)))
                        vencido.Delete();
                }
                catch { }
        }

        static readonly object Candado = new object();
    }

    // Busca las carpetas DBF de Lince solo, así la instalación no pregunta nada. En una PC
    // pueden convivir varias empresas: todas se encuentran y se devuelven por separado.
    public static class Detector
    {
        /// <summary>
        /// Only &lt;fixed drive&gt;\LinceV3\&lt;empresa&gt;\DBF and &lt;empresa&gt;\&lt;sub&gt;\DBF
        /// are searched. An error while listing skips the rest of that drive.
        /// </summary>
        public static List<string> CarpetasLince()
        {
            var res = new List<string>();
            foreach (DriveInfo d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            {
                string raiz = Path.Combine(d.RootDirectory.FullName, "LinceV3");
                if (!Directory.Exists(raiz)) continue;
                try
                {
                    foreach (string empresa in Directory.GetDirectories(raiz))
                    {
                        Agregar(res, Path.Combine(empresa, "DBF"));
                        foreach (string sub in Directory.GetDirectories(empresa))
                            Agregar(res, Path.Combine(sub, "DBF"));
                    }
                }
                catch { }
            }
            return res;
        }

        static void Agregar(List<string> res, string dbf)
        {
            // A folder counts only if it has fac.dbf. Duplicates are compared ignoring case.
            if (Directory.Exists(dbf) && File.Exists(Path.Combine(dbf, "fac.dbf")) && !res.Contains(dbf, StringComparer.OrdinalIgnoreCase))
                res.Add(dbf);
        }
    }

    // Qué pide el conector: lo que llega del servidor, con las tablas a leer.
    [DataContract]
    public class ConfigConector
    {
        [DataMember(Name = "empresa")]          public string Empresa { get; set; }
        [DataMember(Name = "nombre")]           public string Nombre { get; set; }
        [DataMember(Name = "sucursal")]         public string Sucursal { get; set; }
        [DataMember(Name = "fuente")]           public string Fuente { get; set; }
        [DataMember(Name = "intervaloMinutos")] public int IntervaloMinutos { get; set; }
        [DataMember(Name = "cargaCompleta")]    public bool CargaCompleta { get; set; }
        [DataMember(Name = "desde")]            public string Desde { get; set; }
        [DataMember(Name = "soloEnsayo")]       public bool SoloEnsayo { get; set; }
        [DataMember(Name = "tablas")]           public List<TablaPedida> Tablas { get; set; }
        [DataMember(Name = "actualizacion")]    public ActualizacionPedida Actualizacion { get; set; }
    }

    [DataContract]
    public class ActualizacionPedida
    {
        [DataMember(Name = "id")]           public int Id { get; set; }
        [DataMember(Name = "version")]      public string Version { get; set; }
        [DataMember(Name = "manifiesto")]   public string Manifiesto { get; set; }
        [DataMember(Name = "firma")]        public string Firma { get; set; }
        [DataMember(Name = "archivos")]     public List<ArchivoActualizacion> Archivos { get; set; }
    }

    [DataContract]
    public class ArchivoActualizacion
    {
        [DataMember(Name = "nombre")]       public string Nombre { get; set; }
        [DataMember(Name = "contenido")]    public string Contenido { get; set; }
    }

    [DataContract]
    public class ManifiestoActualizacion
    {
        [DataMember(Name = "destino")]  public string Destino { get; set; }
        [DataMember(Name = "version")]  public string Version { get; set; }
        [DataMember(Name = "archivos")] public List<ArchivoManifiesto> Archivos { get; set; }
    }

    [DataContract]
    public class ArchivoManifiesto
    {
        [DataMember(Name = "nombre")]  public string Nombre { get; set; }
        [DataMember(Name = "sha256")]  public string Sha256 { get; set; }
    }

    [DataContract]
    public class ResultadoActualizacion
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "estado")]
        public string Estado { get; set; }

        [DataMember(Name = "detalle")]
        public string Detalle { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "conexion")]
        public int Conexion { get; set; }
    }

    // Una tabla pedida, con las columnas a leer. La columna de fecha, si está, permite
    // dejar afuera lo anterior a "desde".
    [DataContract]
    public class TablaPedida
    {
        [DataMember(Name = "archivo")]      public string Archivo { get; set; }
        [DataMember(Name = "columnas")]     public List<string> Columnas { get; set; }
        [DataMember(Name = "columnaFecha")] public string ColumnaFecha { get; set; }
    }

    [DataContract]
    public class LoteConector
    {
        [DataMember(Name = "equipo")]
        public string Equipo { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "carpeta")]
        public string Carpeta { get; set; }

        [DataMember(Name = "cargaCompleta")]
        public bool CargaCompleta { get; set; }

        [DataMember(Name = "desde")]
        public string Desde { get; set; }

        [DataMember(Name = "tablas")]
        public List<TablaLeida> Tablas { get; set; } = new List<TablaLeida>();
    }

    // Una tabla del DBF, recortada a las columnas pedidas. Las filas van en el orden de
    // las columnas, todo como texto.
    [DataContract]
    public class TablaLeida
    {
        [DataMember(Name = "archivo")]
        public string Archivo { get; set; }

        [DataMember(Name = "columnas")]
        public List<string> Columnas { get; set; }

        [DataMember(Name = "filas")]
        public List<List<string>> Filas { get; set; }

        [DataMember(Name = "registrosEnArchivo")]
        public int RegistrosEnArchivo { get; set; }

        [DataMember(Name = "modificado")]
        public string Modificado { get; set; }
    }

    // Lo que contesta el servidor después de cada lote.
    [DataContract]
    public class ResultadoLote
    {
        [DataMember(Name = "ok")]
        public bool Ok { get; set; }

        [DataMember(Name = "mensaje")]
        public string Mensaje { get; set; }

        [DataMember(Name = "ensayo")]
        public bool Ensayo { get; set; }

        [DataMember(Name = "importacionId")]
        public int? ImportacionId { get; set; }

        [DataMember(Name = "comprobantes")]
        public int Comprobantes { get; set; }

        [DataMember(Name = "comprobantesNuevos")]
        public int ComprobantesNuevos { get; set; }

        [DataMember(Name = "comprobantesDuplicados")]
        public int ComprobantesDuplicados { get; set; }

        [DataMember(Name = "renglonesNuevos")]
        public int RenglonesNuevos { get; set; }

        [DataMember(Name = "clientesNuevos")]
        public int ClientesNuevos { get; set; }

        [DataMember(Name = "comprobantesQueNoCierran")]
        public int ComprobantesQueNoCierran { get; set; }

        [DataMember(Name = "importeNuevo")]
        public decimal ImporteNuevo { get; set; }
    }

    [DataContract]
    public class EstadoConector
    {
        [DataMember(Name = "equipo")]   public string Equipo { get; set; }
        [DataMember(Name = "version")]  public string Version { get; set; }
        [DataMember(Name = "carpeta")]  public string Carpeta { get; set; }
        [DataMember(Name = "error")]    public string Error { get; set; }
    }

    public static class DbfLector
    {
        // DBF de dBase, el común. La cabecera de 32 bytes trae cuántos registros hay y
        // cuántos bytes mide cada uno; cada campo tiene nombre, tipo y largo, y en qué
        // posición de la fila cae. Lo que alguna vez borraron no cuenta (marca *).
        // El texto de dBase es DOS (CP850).
        static readonly Encoding Cp850 = Encoding.GetEncoding(850);

        // Abre el archivo para leer compartido con escribir y borrar, así se lee aunque
        // el programa esté escribiéndole.
        // Recorta la tabla a las columnas pedidas y, si hay columna de fecha y "desde",
        // deja afuera lo anterior a ese día mientras lee.
        public static TablaLeida Leer(string carpeta, TablaPedida pedida, string desde)
        {
            string ruta = Path.Combine(carpeta, pedida.Archivo);
            // The file name comes from the request, so a name that resolves outside the folder is
            // rejected before the file is opened.
            if (!DentroDe(carpeta, ruta)) throw new InvalidDataException(pedida.Archivo + " no está dentro de " + carpeta + ".");
            if (!File.Exists(ruta)) throw new FileNotFoundException("No está " + pedida.Archivo + " en " + carpeta + ".", ruta);
            FileInfo fi = new FileInfo(ruta);

            using (FileStream fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024))
            using (BinaryReader br = new BinaryReader(fs))
            {
                byte[] cab = br.ReadBytes(32);
                // The header fields are little-endian: the record count is at offset 4, the header
                // length at 8 and the record length at 10.
                int cantidadRegistros = BitConverter.ToInt32(cab, 4);
                short largoCabecera = BitConverter.ToInt16(cab, 8);
                short largoRegistro = BitConverter.ToInt16(cab, 10);

                Dictionary<string, (int offset, int largo, char tipo)> campos = new Dictionary<string, (int, int, char)>(StringComparer.OrdinalIgnoreCase);
                // Offsets add up in descriptor order. For example, fields of 8 and 30 bytes start
                // at 1 and 9.
                int pos = 1; // byte 0 del registro es el estado (* si está borrado)
                while (fs.Position < largoCabecera)
                {
                    byte[] d = br.ReadBytes(32);
                    // 0x0D ends the field list. An empty read means end of file.
                    if (d.Length == 0 || d[0] == 0x0D) break;
                    string nombre = Encoding.ASCII.GetString(d, 0, 11).TrimEnd('\0', ' ');
                    // The length is a single byte, so a field is at most 255 bytes.
                    byte largo = d[16];
                    // If a name repeats, the last descriptor wins.
                    campos[nombre] = (pos, largo, (char)d[11]);
                    pos += largo;
                }

                // Una columna que falta corta acá en vez de mandar filas con huecos.
                List<string> faltan = pedida.Columnas.Where(c => !campos.ContainsKey(c)).ToList();
                if (faltan.Count > 0) throw new InvalidDataException(pedida.Archivo + " no tiene las columnas " + string.Join(", ", faltan) + ".");

                // These arrays follow the order of pedida.Columnas, which is also the order of
                // values in each row.
                var offs = pedida.Columnas.Select(c => campos[c].offset).ToArray();
                var largs = pedida.Columnas.Select(c => campos[c].largo).ToArray();
                var tipos = pedida.Columnas.Select(c => campos[c].tipo).ToArray();

                // Índice de la columna de fecha, si hay "desde" y la columna se pidió:
                // con eso se descarta fila por fila lo anterior.
                int posicionFecha = string.IsNullOrEmpty(pedida.ColumnaFecha) || string.IsNullOrEmpty(desde) ? -1 : pedida.Columnas.FindIndex(c => c.Equals(pedida.ColumnaFecha, StringComparison.OrdinalIgnoreCase));
                // If the date column exists in the file but was not requested, the read fails
                // instead of silently skipping the filter.
                if (posicionFecha < 0 && !string.IsNullOrEmpty(pedida.ColumnaFecha) && !string.IsNullOrEmpty(desde) && campos.ContainsKey(pedida.ColumnaFecha)) throw new InvalidDataException("La columna de fecha " + pedida.ColumnaFecha + " no está entre las pedidas.");

                var filas = new List<List<string>>();
                int vivas = 0;
                // Jumping to the header length skips any bytes between the field list and the
                // first record.
                fs.Position = largoCabecera;
                for (int i = 0; i < cantidadRegistros; i++)
                {
                    byte[] reg = br.ReadBytes(largoRegistro);
                    // A cut-off last record, as in a file still being written, ends the read.
                    if (reg.Length < largoRegistro) break;
                    if (reg[0] == 0x2A) continue; // borrado
                    // This counts every live record, including those the date filter later drops,
                    // so RegistrosEnArchivo can exceed Filas.Count.
                    vivas++;
                    var fila = new List<string>(offs.Length);
                    for (int j = 0; j < offs.Length; j++)
                        fila.Add(tipos[j] == 'M' ? "" : Cp850.GetString(reg, offs[j], largs[j]).Trim().TrimEnd('\0'));
                    // Comparación de texto sobre fechas AAAAMMDD: ordena igual.
                    if (posicionFecha < 0 || string.CompareOrdinal(fila[posicionFecha], desde) >= 0) filas.Add(fila);
                }

                // The modification time is written in UTC with a literal Z.
                return new TablaLeida { Archivo = pedida.Archivo, Columnas = pedida.Columnas.ToList(), Filas = filas, RegistrosEnArchivo = vivas, Modificado = fi.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ") };
            }
        }

        // Huella de un archivo: nombre, longitud y última escritura, o ":no" si no está.
        public static string Huella(string carpeta, string archivo)
        {
            string ruta = Path.Combine(carpeta, archivo);
            if (!DentroDe(carpeta, ruta)) return archivo + ":no";
            FileInfo f = new FileInfo(ruta);
            // Any change in length or write time changes the result. A name that resolves outside
            // the folder looks the same as a missing file.
            return f.Exists ? string.Format("{0}:{1}:{2}", archivo, f.Length, f.LastWriteTimeUtc.Ticks) : archivo + ":no";
        }

        // Una ruta armada con un nombre de archivo tiene que quedar dentro de la carpeta.
        static bool DentroDe(string carpeta, string ruta)
        {
            // The trailing separator keeps "C:\dbf" from matching "C:\dbf2\x". An empty folder
            // means the current directory.
            string baseCompleta = Path.GetFullPath(string.IsNullOrEmpty(carpeta) ? "." : carpeta).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(ruta).StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase);
        }
    }
}
