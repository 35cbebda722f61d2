/*
 * Drives FormConfiguracion through its private controls, read by reflection, against its own
 * Portal process. The test data folder is emptied first, and Dispose closes the form before
 * killing the portal. Clicks run on the test thread. The tests pump messages with
 * Application.DoEvents so that work the form hands back to its message loop can update _resultado.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Xunit;

namespace CalriNex.Tests
{
    // La ventana de configuración, manejada con sus propios controles (bajo Xvfb).
    public class FormConfiguracionTests : IDisposable
    {
        /// <summary>
        /// The portal starts in a field initializer, before the constructor empties the data
        /// folder. Each test instance gets its own port and portal data folder.
        /// </summary>
        readonly Portal _portal = new Portal();
        FormConfiguracion _form;

        public FormConfiguracionTests() { Entorno.Limpiar(); }

        public void Dispose()
        {
            _form?.Close();
            _form?.Dispose();
            _portal.Dispose();
        }

        /// <summary>
        /// Type.GetField returns null for a field name the form does not have, so a renamed control
        /// fails here with a NullReferenceException.
        /// </summary>
        T Control<T>(string campo) =>
            (T)typeof(FormConfiguracion).GetField(campo, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
        string Resultado => Control<TextBox>("_resultado").Text;
        string[] Lista => Control<ComboBox>("_lista").Items.Cast<string>().ToArray();

        void Abrir()
        {
            _form = new FormConfiguracion();
            _form.Show();
            // One pass of the message queue after Show, so the form has handled its first events
            // before its controls are read.
            Application.DoEvents();
        }

        // Escribe en los campos y toca el botón; con «esperar», hasta que el resultado lo diga.
        void Clic(string boton, string codigo = null, string carpeta = null, string esperar = null)
        {
            if (codigo != null) Control<TextBox>("_codigo").Text = codigo;
            if (carpeta != null) Control<ComboBox>("_carpeta").Text = carpeta;
            Control<Button>(boton).PerformClick();
            // Polls every 50 ms for up to 60 s, running DoEvents between checks. Without that
            // pumping, the form's updates to _resultado would never run while the test thread
            // waits.
            if (esperar != null) Entorno.Esperar(() => Resultado.Contains(esperar), 60, Application.DoEvents);
        }

        void ConfigurarCentro()
        {
            // Writes config.json directly, with one connection of id 1. Before the form has asked
            // the portal, the list is expected to show it as "Sucursal 1".
            var cfg = new Configuracion { Servidor = _portal.Url };
            var c = cfg.Nueva();
            c.Codigo = "DEMO-CENTRO";
            c.Carpeta = Entorno.Muestra;
            cfg.Guardar();
        }

        [Fact]
        public void ProbarGuardarYSincronizar()
        {
            Abrir();
            Control<TextBox>("_servidor").Text = _portal.Url;
            var carpeta = Entorno.CopiaMuestra();
            // The portal answers 401 for an unknown code, and the form shows that as an invalid
            // code. The second click passes no folder, so the one already typed stays.
            Clic("_probar", "NO-EXISTE", carpeta);
            Assert.Equal("El código de conexión no es válido o el conector está desactivado.", Resultado);
            Clic("_probar", "DEMO-CENTRO");
            Assert.Equal("Conexión correcta: Demo SA · sucursal Centro · cada 5 min. La carpeta de Lince está bien.", Resultado);

            // Guardar is expected to save and upload once: 3 rows, all new, in each table, and
            // lotes goes to 1 in the portal's file.
            Clic("_guardar", esperar: "filas");
            Assert.StartsWith("fac.dbf: 3 filas, 3 nuevas; cli.dbf: 3 filas, 3 nuevas.", Resultado);
            Assert.Contains("\"lotes\":1,", _portal.Guardado("demo-centro", "recibido.json"));
            var cfg = Configuracion.Cargar();
            var con = cfg.Conexiones.Single();
            Assert.Equal(("DEMO-CENTRO", carpeta, _portal.Url), (con.Codigo, con.Carpeta, cfg.Servidor));
            Assert.Equal(new[] { "Centro · " + carpeta }, Lista);
            Assert.Equal("Conector: Demo SA · sucursal Centro · cada 5 min", Control<Label>("_conector").Text);

            // The same rows are sent again, so the portal's duplicate check reports 0 new while
            // lotes rises to 2.
            Clic("_sincronizar", esperar: "0 nuevas");
            Assert.Contains("\"lotes\":2,", _portal.Guardado("demo-centro", "recibido.json"));
        }

        [Fact]
        public void ListaAgregarYQuitar()
        {
            ConfigurarCentro();
            Abrir();
            Assert.Equal(new[] { "Sucursal 1 · " + Entorno.Muestra }, Lista);
            Assert.False(Control<Button>("_quitar").Enabled);

            // While the new entry is still incomplete, a second Agregar is refused. Saving the
            // code that the first connection already uses is refused as well.
            Clic("_agregar");
            Assert.Equal("Sucursal 2 · sin configurar", Lista[1]);
            Assert.StartsWith("Pegá el código de conexión del otro Lince", Resultado);
            Clic("_agregar");
            Assert.StartsWith("Primero terminá de configurar", Resultado);
            Clic("_guardar", "DEMO-CENTRO", Entorno.CopiaMuestra());
            Assert.StartsWith("Ese código ya está en otro Lince de esta PC.", Resultado);

            // «Quitar» pregunta: se contesta que sí desde la misma cola de mensajes.
            Control<ComboBox>("_lista").SelectedIndex = 0;
            // The confirmation from Quitar is modal and blocks PerformClick. This timer ticks on
            // the message loop the dialog runs, finds the other open form, answers Yes and stops
            // itself. The remaining connection keeps id 2, so ids are not renumbered.
            var contestar = new Timer { Interval = 100 };
            contestar.Tick += (s, e) =>
            {
                var pregunta = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != _form);
                if (pregunta != null) { contestar.Stop(); pregunta.DialogResult = DialogResult.Yes; }
            };
            contestar.Start();
            Clic("_quitar");
            Assert.Equal(new[] { "Sucursal 2 · sin configurar" }, Lista);
            Assert.Equal(2, Configuracion.Cargar().Conexiones.Single().Id);
        }

        [Fact]
        public void GuardarRevisaLaCarpeta()
        {
            ConfigurarCentro();
            Abrir();
            Clic("_agregar");
            var sinFac = Entorno.Temporal();
            // The folder checks come in this order: empty, missing, lacking fac.dbf, already used
            // by another connection. The code typed here stays in the field for the later clicks.
            Clic("_guardar", "DEMO-NORTE", "");
            Assert.Equal("Elegí la carpeta de datos de Lince.", Resultado);
            Clic("_guardar", carpeta: "/no/existe");
            Assert.Equal("No existe la carpeta /no/existe.", Resultado);
            Clic("_guardar", carpeta: sinFac);
            Assert.Equal("En " + sinFac + " no está fac.dbf: no parece la carpeta de datos de Lince.", Resultado);
            Clic("_guardar", carpeta: Entorno.Muestra);
            Assert.Equal("La carpeta " + Entorno.Muestra + " ya está configurada en otro Lince de esta PC.", Resultado);
            // Probar still reports the folder clash after a good connection, but nothing is saved,
            // so one connection remains.
            Clic("_probar");
            Assert.Equal("Conexión correcta: Demo SA · sucursal Norte · cada 15 min · EN ENSAYO (no guarda). Pero: La carpeta " + Entorno.Muestra + " ya está configurada en otro Lince de esta PC.", Resultado);
            Assert.Single(Configuracion.Cargar().Conexiones);
        }

        [Fact]
        public void CerrarMientrasSincroniza()
        {
            ConfigurarCentro();
            Abrir();
            Exception perdida = null;
            // Closing during a sync must not leave a faulted task that nobody observes. The
            // repeated collections and finalizer runs make any such exception reach
            // UnobservedTaskException before the handler is removed. Waiting for lotes 1 shows
            // that the upload still finished after the close.
            EventHandler<UnobservedTaskExceptionEventArgs> ver = (s, e) => perdida = e.Exception.GetBaseException();
            TaskScheduler.UnobservedTaskException += ver;
            Clic("_sincronizar");
            _form.Close();
            Entorno.Esperar(() => _portal.Guardado("demo-centro", "recibido.json").Contains("\"lotes\":1,"), 60);
            for (int i = 0; i < 20; i++) { Thread.Sleep(100); GC.Collect(); GC.WaitForPendingFinalizers(); }
            TaskScheduler.UnobservedTaskException -= ver;
            Assert.Null(perdida);
        }
    }
}
