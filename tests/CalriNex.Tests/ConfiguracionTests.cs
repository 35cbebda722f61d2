/*
 * Checks Configuracion and Conexion against the process data folder, which the constructor empties
 * so each test starts without a config.json. The tests cover three things: loading the older
 * single-connection file format, choosing a connection with Para, and keeping each connection's
 * code only in encrypted form.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CalriNex.Tests
{
    public class ConfiguracionTests
    {
        public ConfiguracionTests() { Entorno.Limpiar(); }

        static Conexion Con(int id, string codigo, string carpeta) => new Conexion { Id = id, Codigo = codigo, Carpeta = carpeta };

        [Fact]
        public void Cargar_PasaElFormatoViejoALaConexion1()
        {
            // A throwaway Conexion supplies an encrypted code that Cargar can read back. Its id of
            // 9 plays no part, since the migrated entry is expected to get id 1.
            var cifrado = Con(9, "viejo-1", null).CodigoCifrado;
            // The doubled backslashes are JSON escapes, so the folder parses as C:\Lince\DBF. The
            // empty servidor is expected to fall back to Rutas.ServidorPorDefecto.
            File.WriteAllText(Rutas.Config, "{\"servidor\":\"\",\"codigoCifrado\":\"" + cifrado + "\",\"carpeta\":\"C:\\\\Lince\\\\DBF\"}");

            var cfg = Configuracion.Cargar();
            var c = Assert.Single(cfg.Conexiones);
            Assert.Equal((1, "viejo-1", @"C:\Lince\DBF"), (c.Id, c.Codigo, c.Carpeta));
            Assert.Equal(Rutas.ServidorPorDefecto, cfg.Servidor);
            cfg.Guardar();
            // Json.Leer shows the raw saved file: the old top-level codigoCifrado and carpeta must
            // be gone, yet a fresh Cargar still finds the code inside Conexiones.
            var guardada = Json.Leer<Configuracion>(Rutas.Config);          // tal cual, sin normalizar
            Assert.Null(guardada.CodigoCifrado);
            Assert.Null(guardada.Carpeta);
            Assert.Equal("viejo-1", Configuracion.Cargar().Conexiones[0].Codigo);
        }

        [Fact]
        public void Para_CarpetaLuegoCodigoLuegoIncompletaLuegoNueva()
        {
            var cfg = new Configuracion();
            // Nueva on an empty configuration gives id 1 and adds the entry to the list, which is
            // why the list is cleared next.
            Assert.Equal(1, cfg.Nueva().Id);
            cfg.Conexiones.Clear();
            cfg.Conexiones.AddRange(new[] { Con(1, "A", @"C:\a\"), Con(5, "B", @"C:\b"), Con(3, null, null) });

            // Para is traced in order. A matching folder wins even when the code differs, ignoring
            // case and a trailing backslash: c:\A gives 1. Next comes the code, trimmed and
            // compared without case: " b " gives 5. Then the incomplete entry is used: 3. Once
            // that entry is removed, a new one gets the highest id plus one, 6.
            Assert.Equal(1, cfg.Para("B", @"c:\A").Id);
            Assert.Equal(5, cfg.Para(" b ", @"C:\otra").Id);
            Assert.Equal(3, cfg.Para("C", @"C:\otra").Id);
            cfg.Conexiones.RemoveAt(2);
            Assert.Equal(6, cfg.Para("C", null).Id);
            Assert.Equal(new[] { 1, 5, 6 }, cfg.Conexiones.Select(c => c.Id));
        }

        [Fact]
        public void Conexion_CifraElCodigoYSabeSiEstaCompleta()
        {
            // The code is trimmed when it is set, and its encrypted form must not contain the
            // plain text. Completa needs both a code and a folder.
            var c = Con(1, "  vlx-123 ", null);
            Assert.DoesNotContain("vlx", c.CodigoCifrado);
            Assert.Equal("vlx-123", c.Codigo);
            Assert.False(c.Completa);
            c.Carpeta = "D";
            Assert.True(c.Completa);
            // Setting CodigoCifrado directly to this value is expected to make Codigo read as
            // null, and the connection incomplete. A blank code clears the encrypted value.
            c.CodigoCifrado = "bm8gZXMgY2lmcmFkbw==";
            Assert.Null(c.Codigo);
            Assert.False(c.Completa);
            c.Codigo = " ";
            Assert.Null(c.CodigoCifrado);
        }
    }
}
