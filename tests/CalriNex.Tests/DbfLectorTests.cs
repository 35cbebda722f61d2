/*
 * Runs DbfLector against a dBase file that Entorno.Dbf writes into a new temporary folder for each
 * test instance. Leer is expected to skip rows marked deleted and to drop rows whose date is
 * before the yyyyMMdd bound. It returns values in the order the columns were requested. Huella is
 * expected to report a missing or out-of-folder file as "no" and to change when the file's write
 * time changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CalriNex.Tests
{
    public class DbfLectorTests
    {
        readonly string _carpeta = Entorno.Temporal();

        static TablaPedida Pedida(string columnaFecha, params string[] columnas) =>
            new TablaPedida { Archivo = "fac.dbf", Columnas = new List<string>(columnas), ColumnaFecha = columnaFecha };

        /// <summary>
        /// There are four invoices dated 20241231, 20250105 (deleted), 20250106 and 20250201. Two
        /// of them hold a memo pointer.
        /// </summary>
        void Facturas() => Entorno.Dbf(Path.Combine(_carpeta, "fac.dbf"),
            new[] { "NUMERO N 6", "FECHA D 8", "CLIENTE C 20", "NOTA M 10" },
            "1|20241231|Ana|0000000001", "*2|20250105|Borrado|", "3|20250106|José Peña|0000000002", "4|20250201|Luis|");

        [Fact]
        public void Leer_DejaAfueraLoBorradoYLoAnteriorADesde()
        {
            Facturas();
            // With the bound 20250101, invoice 1 is too early and invoice 2 is deleted, which
            // leaves 3 and 4. Column names match without case ("cliente"). Accented text comes
            // back decoded, and the memo column comes back empty even where the field holds a
            // pointer.
            var t = DbfLector.Leer(_carpeta, Pedida("FECHA", "NUMERO", "cliente", "NOTA", "FECHA"), "20250101");

            Assert.Equal(3, t.RegistrosEnArchivo);                 // el borrado no cuenta
            Assert.Equal(new[] { "3", "4" }, t.Filas.ConvertAll(f => f[0]));
            Assert.Equal(new List<string> { "3", "José Peña", "", "20250106" }, t.Filas[0]);   // CP850, memo vacío
            // Without a bound nothing is filtered by date, so all three live rows return.
            Assert.Equal(3, DbfLector.Leer(_carpeta, Pedida("FECHA", "NUMERO", "FECHA"), null).Filas.Count);
        }

        [Fact]
        public void Leer_RechazaColumnasYArchivosQueNoCorresponden()
        {
            Facturas();
            var falta = Assert.Throws<InvalidDataException>(() => DbfLector.Leer(_carpeta, Pedida(null, "NUMERO", "TOTAL"), null));
            Assert.Contains("TOTAL", falta.Message);
            // When filtering, the date column must be one of the requested columns.
            var fecha = Assert.Throws<InvalidDataException>(() => DbfLector.Leer(_carpeta, Pedida("FECHA", "NUMERO"), "20250101"));
            Assert.Contains("no está entre las pedidas", fecha.Message);
            // Una columna de fecha que el archivo no tiene no filtra ni falla.
            Assert.Equal(3, DbfLector.Leer(_carpeta, Pedida("FEC", "NUMERO"), "20250101").Filas.Count);

            // A path that climbs out of the folder is refused. A file that does not exist throws
            // FileNotFoundException instead.
            var afuera = new TablaPedida { Archivo = "../fac.dbf", Columnas = new List<string> { "NUMERO" } };
            Assert.Throws<InvalidDataException>(() => DbfLector.Leer(_carpeta, afuera, null));
            Assert.Equal("../fac.dbf:no", DbfLector.Huella(_carpeta, "../fac.dbf"));
            Assert.Throws<FileNotFoundException>(() => DbfLector.Leer(_carpeta, new TablaPedida { Archivo = "cli.dbf", Columnas = new List<string>() }, null));
        }

        [Fact]
        public void Huella_CambiaCuandoCambiaElArchivo()
        {
            // Two calls on an unchanged file agree. A one-day change in the write time must give a
            // different fingerprint.
            Assert.Equal("fac.dbf:no", DbfLector.Huella(_carpeta, "fac.dbf"));
            Facturas();
            var ruta = Path.Combine(_carpeta, "fac.dbf");
            File.SetLastWriteTimeUtc(ruta, new DateTime(2025, 1, 1));
            var antes = DbfLector.Huella(_carpeta, "fac.dbf");
            Assert.Equal(antes, DbfLector.Huella(_carpeta, "fac.dbf"));
            File.SetLastWriteTimeUtc(ruta, new DateTime(2025, 1, 2));
            Assert.NotEqual(antes, DbfLector.Huella(_carpeta, "fac.dbf"));
        }
    }
}
