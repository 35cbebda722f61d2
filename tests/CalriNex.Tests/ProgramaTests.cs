/*
 * Runs CalriNex.exe under mono as a child process for each command-line mode, each run with its
 * own data folder _home, against a fresh Portal. It checks exit codes, printed output, and the
 * files that the program and the portal leave behind. Tests that call Motor or Actualizador in
 * this process use Entorno.Home instead, because CALRINEX_HOME already points there.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CalriNex.Tests
{
    // Los modos de línea de comandos, con CalriNex.exe corriendo contra el portal de prueba.
    public class ProgramaTests : IDisposable
    {
        readonly Portal _portal = new Portal();
        readonly string _home = Entorno.Temporal();

        public ProgramaTests() { Entorno.Limpiar(); }
        public void Dispose() { _portal.Dispose(); }

        (int Codigo, string Salida) Configurar(string codigo, string carpeta, string home = null) =>
            Entorno.Correr(home ?? _home, $"--configurar --servidor {_portal.Url} --codigo {codigo} --carpeta \"{carpeta}\"");

        [Fact]
        public void Configurar_GuardaSoloUnaConexionQueFunciona()
        {
            var carpeta = Entorno.CopiaMuestra();
            // The exit codes seen here are 2 when the portal rejects the code, 3 for a folder that
            // is not Lince data (an empty temporary folder), and 0 on success. Neither failure
            // writes config.json.
            var malo = Configurar("NO-EXISTE", carpeta);
            Assert.Equal(2, malo.Codigo);
            Assert.StartsWith("ERROR El código de conexión no es válido", malo.Salida);
            Assert.Equal(3, Configurar("DEMO-CENTRO", Entorno.Temporal()).Codigo);
            Assert.False(File.Exists(Path.Combine(_home, "config.json")));

            var ok = Configurar("DEMO-CENTRO", carpeta);
            Assert.Equal(0, ok.Codigo);
            Assert.Equal("OK Demo SA · sucursal Centro · cada 5 min · " + carpeta, ok.Salida.Trim());
            var config = File.ReadAllText(Path.Combine(_home, "config.json"));
            // The saved file holds only the encrypted code, never the plain one.
            Assert.Contains("codigoCifrado", config);
            Assert.DoesNotContain("DEMO-CENTRO", config);
        }

        [Fact]
        public void UnaVez_SubeCadaLinceYElQueFallaFallaSolo()
        {
            // With no configuration at all, --una-vez only reports that it is waiting for one.
            Assert.StartsWith("ERROR: Esperando configuración", Entorno.Correr(_home, "--una-vez").Salida);
            var norte = Entorno.CopiaMuestra();
            Configurar("DEMO-CENTRO", Entorno.Muestra);
            Configurar("DEMO-NORTE", norte);

            // Centro uploads normally. Norte is in trial mode, so its rows are counted and
            // reported but not stored.
            var r = Entorno.Correr(_home, "--una-vez");
            Assert.Equal(0, r.Codigo);
            Assert.Contains("OK: [Centro] fac.dbf: 3 filas, 3 nuevas; cli.dbf: 3 filas, 3 nuevas.", r.Salida);
            Assert.Contains("[Norte] ENSAYO, no se guardó nada. fac.dbf: 4 filas, 4 nuevas", r.Salida);
            Assert.Contains("José Peña", _portal.Guardado("demo-centro", "recibido.json"));

            // Once Norte's folder is gone, the run exits 1. Centro still uploads, with 0 new rows
            // because it sends the same data again. Norte's error goes to the day's log file and
            // to the portal's estados.json.
            Directory.Delete(norte, true);
            r = Entorno.Correr(_home, "--una-vez");
            Assert.Equal(1, r.Codigo);
            Assert.Contains("[Centro] fac.dbf: 3 filas, 0 nuevas", r.Salida);
            Assert.Contains("[Norte] No existe la carpeta de datos " + norte, r.Salida);
            Assert.Contains("ERROR [Norte] No existe la carpeta", File.ReadAllText(Directory.GetFiles(Path.Combine(_home, "registro"))[0]));
            Assert.Contains("No existe la carpeta", _portal.Guardado("demo-norte", "estados.json"));
        }

        [Fact]
        public void Ejecutar_SinCambiosNoVuelveASubir()
        {
            // Motor runs inside this process and reads CALRINEX_HOME, so the child process must
            // configure Entorno.Home. After the forced run, the unforced one is expected to skip
            // the upload, which leaves lotes at 1.
            Configurar("DEMO-CENTRO", Entorno.CopiaMuestra(), Entorno.Home);
            Assert.True(Motor.Ejecutar(forzar: true).Ok);
            var v = Motor.Ejecutar(forzar: false);
            Assert.True(v.Ok);
            Assert.Equal("Sin cambios en el sistema desde la última subida.", v.Mensaje);
            Assert.Contains("\"lotes\":1,", _portal.Guardado("demo-centro", "recibido.json"));
        }

        [Fact]
        public void Servicio_ArrancaSubeSoloYSeDetiene()
        {
            Configurar("DEMO-CENTRO", Entorno.Muestra);
            var candado = Path.Combine(_home, "servicio.pid");
            // mono-service writes the service's pid to the -l lock file and runs in the -d folder.
            // The finally kills that pid even if a wait timed out. The test then waits for the
            // service to log its stop.
            Entorno.Iniciar("mono-service", $"-l:\"{candado}\" -d:\"{_home}\" \"{Entorno.Exe}\" --servicio", _home).WaitForExit();
            // The log file is named after the local date, in the form yyyyMMdd.txt.
            var registro = Path.Combine(_home, "registro", DateTime.Now.ToString("yyyyMMdd") + ".txt");
            try
            {
                Entorno.Esperar(() => Entorno.Leer(registro).Contains("Servicio iniciado") && File.Exists(Path.Combine(_home, "en-marcha.json")), 20);
                Entorno.Esperar(() => _portal.Guardado("demo-centro", "recibido.json").Contains("\"lotes\":1,"), 100);
            }
            finally { Process.Start("kill", File.ReadAllText(candado).Trim()).WaitForExit(); }
            Entorno.Esperar(() => Entorno.Leer(registro).Contains("Servicio detenido"), 30);
        }

        [Fact]
        public void Actualizacion_SinFirmaDeWeldeMexSeRechazaYSeInforma()
        {
            Configurar("DEMO-CENTRO", Entorno.Muestra, Entorno.Home);
            // Configuring runs Probar, which stores the update the portal offers as pending.
            // Processing it is expected to reject it and write RECHAZADA. InformarResultado then
            // sends that result and deletes the file. The portal stops offering an update whose id
            // appears in its actualizaciones.json.
            Assert.True(File.Exists(Actualizador.ArchivoPendiente));       // la guardó Probar

            Actualizador.ProcesarPendiente();
            Assert.False(File.Exists(Actualizador.ArchivoPendiente));
            Assert.Contains("RECHAZADA", File.ReadAllText(Actualizador.ArchivoResultado));
            Actualizador.InformarResultado(Configuracion.Cargar());

            Assert.False(File.Exists(Actualizador.ArchivoResultado));
            var informado = _portal.Guardado("demo-centro", "actualizaciones.json");
            Assert.Contains("\"estado\":\"RECHAZADA\"", informado);
            Assert.Contains("Firma inválida", informado);
            Assert.Null(Motor.Probar(_portal.Url, "DEMO-CENTRO", out _).Actualizacion);   // ya no se ofrece
        }

        [Fact]
        public void Unificar_PasaLaCopiaViejaAConexionUnaSolaVez()
        {
            // The old copy CalriNex2 sits next to the home CalriNex. --unificar is expected to add
            // its connection and estado.json to the home copy and rename the old folder with a
            // dated .unificada- suffix. Later runs print nothing, even after the user empties the
            // configuration.
            var x = Entorno.Temporal();
            var vieja = Path.Combine(x, "CalriNex2");
            var cfg = new Configuracion();
            var con = cfg.Nueva();
            con.Codigo = "VIEJO-1";
            con.Carpeta = Entorno.Muestra;
            Json.Escribir(Path.Combine(vieja, "config.json"), cfg);
            File.WriteAllText(Path.Combine(vieja, "estado.json"), "{\"sucursal\":\"Vieja\"}");
            var home = Path.Combine(x, "CalriNex");
            Directory.CreateDirectory(home);

            var r = Entorno.Correr(home, "--unificar");
            Assert.Equal("Lince agregado desde " + vieja + ": " + Entorno.Muestra, r.Salida.Trim());
            Assert.Contains("Vieja", File.ReadAllText(Path.Combine(home, "estado.json")));
            Assert.True(Directory.Exists(vieja + ".unificada-" + DateTime.Now.ToString("yyyyMMdd")));
            Assert.False(Directory.Exists(vieja));
            Assert.Equal("", Entorno.Correr(home, "--unificar").Salida);
            Assert.Equal("VIEJO-1", Configuracion.CargarDe(Path.Combine(home, "config.json")).Conexiones[0].Codigo);
            Json.Escribir(Path.Combine(home, "config.json"), new Configuracion());   // el usuario la quita
            Assert.Equal("", Entorno.Correr(home, "--unificar").Salida);   // la copia aparcada no vuelve
            Assert.Empty(Configuracion.CargarDe(Path.Combine(home, "config.json")).Conexiones);
        }

        [Fact]
        public void Aplicar_SinServicioTerminaEnErrorYGuardaElResultado()
        {
            // The arguments give a folder, update id 7 and connection 1. Without an installed
            // service the run exits 1 and still writes the result file with that id and
            // connection.
            Assert.Equal(1, Entorno.Correr(_home, $"--aplicar \"{Entorno.Temporal()}\" 7 1").Codigo);
            var r = Json.Leer<ResultadoActualizacion>(Path.Combine(_home, "actualizacion-resultado.json"));
            Assert.Equal((7, 1, "ERROR", "No se encontró el servicio CalriNex."), (r.Id, r.Conexion, r.Estado, r.Detalle));
        }
    }
}
