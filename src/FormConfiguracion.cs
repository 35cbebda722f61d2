/*
 * Shows the connectors stored in a Configuracion and lets the user edit, test, save, add, remove
 * and sync them. The constructor lays out the controls, wires their events and then calls Cargar.
 * Cargar reloads the config from disk and passes a connection to LlenarLista, which rebuilds the
 * combo and calls Elegir to load that connection into the fields. Every handler acts on _actual,
 * the Conexion currently selected inside _cfg.Conexiones. Guardar validates the folder, probes the
 * server, stores the values, starts the Windows service and runs a background sync whose result is
 * marshalled back to the UI thread. A 5-second timer keeps the status labels current through
 * RefrescarEstado.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalriNex
{
    // Ventana para configurar los conectores de esta PC. Cada Lince (uno por sucursal) se elige de la
    // lista de arriba y se configura abajo; también se agregan o quitan Lince de la PC con un clic.
    // Si la carpeta de datos no aparece sola, hay un botón Buscar.
    public class FormConfiguracion : Form
    {
        /// <summary>
        /// A shared palette used by the header, the buttons, the status labels and Mostrar, which
        /// uses Rojo for errors and Marino for normal messages.
        /// </summary>
        static readonly Color Marino = Color.FromArgb(15, 23, 42);
        static readonly Color Rosa = Color.FromArgb(244, 114, 182);
        static readonly Color Gris = Color.FromArgb(100, 116, 139);
        static readonly Color Verde = Color.FromArgb(22, 163, 74);
        static readonly Color Rojo = Color.FromArgb(220, 38, 38);

        /// <summary>
        /// Item i of this combo always shows _cfg.Conexiones[i], because LlenarLista adds the items
        /// in list order; the SelectedIndexChanged handler relies on that.
        /// </summary>
        readonly ComboBox _lista = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly Button _agregar = Boton("+ Agregar otro Lince");
        readonly Button _quitar = Boton("Quitar");
        /// <summary>
        /// _cfg is replaced on every Cargar, so _actual must be taken again from the new list
        /// (LlenarLista does that) and never kept across a reload.
        /// </summary>
        Configuracion _cfg;
        Conexion _actual;
        /// <summary>
        /// True while LlenarLista clears and refills _lista, so the index-change events raised
        /// during the rebuild do not call Elegir with a half-built list.
        /// </summary>
        bool _llenando;

        readonly TextBox _codigo = new TextBox();
        readonly TextBox _servidor = new TextBox();
        /// <summary>
        /// DropDown rather than DropDownList, so the user can type or browse to a path the detector
        /// did not list.
        /// </summary>
        readonly ComboBox _carpeta = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
        readonly Label _conector = new Label();
        readonly Label _servicio = new Label();
        readonly Label _ultima = new Label();
        readonly TextBox _resultado = new TextBox();
        readonly Button _probar = Boton("Probar conexión");
        readonly Button _guardar = Boton("Guardar y activar", primario: true);
        readonly Button _sincronizar = Boton("Sincronizar ahora");
        readonly Button _servicioBtn = Boton("Iniciar");
        readonly Button _registro = Boton("Ver registro");
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so RefrescarEstado can touch the controls
        /// directly; OnFormClosed stops it.
        /// </summary>
        readonly System.Windows.Forms.Timer _refresco = new System.Windows.Forms.Timer { Interval = 5000 };

        public FormConfiguracion()
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            Text = "Velronor Conector · Lince";
            Font = new Font("Segoe UI", 9.5F);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(700, 716);
            BackColor = Color.White;
            // If no icon can be read from the executable, the exception is swallowed and the form
            // keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Controls.Add(Encabezado());
            Controls.Add(Pie());

            // y is a running vertical cursor, and each section adds its own height: the list sits
            // at 104, the code at 172, the folder at 264, the save row at 354, the separator at
            // 406 and Estado at 420.
            int y = 104;
            Controls.Add(Titulo("Lince de esta PC", 24, y));
            _lista.SetBounds(24, y + 26, 404, 28);
            Controls.Add(_lista);
            _agregar.SetBounds(440, y + 24, 150, 30);
            Controls.Add(_agregar);
            _quitar.SetBounds(600, y + 24, 76, 30);
            Controls.Add(_quitar);
            y += 68;

            Controls.Add(Titulo("1. Código de conexión", 24, y));
            Controls.Add(Ayuda("Lo genera el administrador en Velronor → Configuración → Conectores. Uno por cada Lince (sucursal).", 24, y + 22));
            _codigo.SetBounds(24, y + 46, 420, 28);
            _codigo.Font = new Font("Consolas", 11F);
            // Typed codes are shown in upper case; Guardar's duplicate check ignores case in any
            // event.
            _codigo.CharacterCasing = CharacterCasing.Upper;
            Controls.Add(_codigo);
            _probar.SetBounds(456, y + 44, 220, 30);
            Controls.Add(_probar);
            y += 92;

            Controls.Add(Titulo("2. Carpeta de datos de Lince", 24, y));
            Controls.Add(Ayuda("La carpeta DBF del sistema (por ejemplo C:\\LinceV3\\EMPRESA\\DBF). Si Lince está instalado, aparece sola.", 24, y + 22));
            _carpeta.SetBounds(24, y + 46, 540, 28);
            Controls.Add(_carpeta);
            Button buscar = Boton("Buscar…");
            buscar.SetBounds(576, y + 44, 100, 30);
            buscar.Click += (s, e) => Buscar();
            Controls.Add(buscar);
            y += 90;

            _guardar.SetBounds(24, y, 220, 34);
            Controls.Add(_guardar);
            Controls.Add(new Label { Text = "Servidor", ForeColor = Gris, AutoSize = true, Location = new Point(270, y + 9) });
            _servidor.SetBounds(330, y + 5, 346, 26);
            _servidor.ForeColor = Gris;
            Controls.Add(_servidor);
            y += 52;

            Controls.Add(new Label { BorderStyle = BorderStyle.Fixed3D, Location = new Point(24, y), Size = new Size(652, 2) });
            y += 14;

            Controls.Add(Titulo("Estado", 24, y));
            _conector.SetBounds(24, y + 24, 652, 22);
            _servicio.SetBounds(24, y + 48, 420, 22);
            _ultima.SetBounds(24, y + 72, 652, 22);
            // The chained assignment gives both status labels the same bold Font instance.
            _servicio.Font = _conector.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            Controls.Add(_conector);
            Controls.Add(_servicio);
            Controls.Add(_ultima);

            _servicioBtn.SetBounds(456, y + 44, 104, 28);
            Controls.Add(_servicioBtn);
            _registro.SetBounds(572, y + 44, 104, 28);
            Controls.Add(_registro);

            _resultado.SetBounds(24, y + 100, 652, 76);
            _resultado.Multiline = true;
            _resultado.ReadOnly = true;
            _resultado.ScrollBars = ScrollBars.Vertical;
            _resultado.BackColor = Color.FromArgb(248, 250, 252);
            Controls.Add(_resultado);
            _sincronizar.SetBounds(24, y + 194, 220, 32);
            Controls.Add(_sincronizar);

            // Works only when a selection exists and no rebuild is under way; during LlenarLista
            // the guard skips this, and LlenarLista calls Elegir itself once the list is full.
            _lista.SelectedIndexChanged += (s, e) => { if (!_llenando && _lista.SelectedIndex >= 0) Elegir(_cfg.Conexiones[_lista.SelectedIndex]); };
            _agregar.Click += (s, e) => Agregar();
            _quitar.Click += (s, e) => Quitar();
            _probar.Click += (s, e) => Probar();
            _guardar.Click += (s, e) => Guardar();
            _sincronizar.Click += (s, e) => Sincronizar();
            _servicioBtn.Click += (s, e) => AlternarServicio();
            // The log folder is created first, so Explorer always opens an existing path, even
            // before anything has been logged.
            _registro.Click += (s, e) => { Directory.CreateDirectory(Rutas.Registro); System.Diagnostics.Process.Start("explorer.exe", Rutas.Registro); };
            _refresco.Tick += (s, e) => RefrescarEstado();

            ResumeLayout(false);
            PerformLayout();

            // Loading runs after layout and before the timer starts, so the first tick already has
            // _cfg and _actual set.
            Cargar();
            _refresco.Start();
        }

        Control Encabezado()
        {
            var panel = new Panel { Dock = DockStyle.Top, Height = 88, BackColor = Marino };
            // Both logos are optional: Imagen returns null when the resource is missing or
            // unreadable, and the PictureBox is then left out.
            var logo = Imagen("logo-velronor.png");
            if (logo != null)
            {
                panel.Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(20, 14, 60, 60), BackColor = Marino });
            }
            panel.Controls.Add(new Label { Text = "Velronor Conector", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 17F), AutoSize = true, Location = new Point(92, 14), BackColor = Marino });
            panel.Controls.Add(new Label { Text = "Conector para Lince · sube las ventas de esta sucursal a Velronor", ForeColor = Rosa, Font = new Font("Segoe UI", 9.5F), AutoSize = true, Location = new Point(95, 50), BackColor = Marino });
            var logoWeldemex = Imagen("logo-weldemex.png");
            if (logoWeldemex != null)
            {
                panel.Controls.Add(new PictureBox { Image = logoWeldemex, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(606, 12, 76, 64), BackColor = Color.White, Padding = new Padding(6) });
            }
            return panel;
        }

        Control Pie()
        {
            var pie = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = Color.FromArgb(241, 245, 249) };
            pie.Controls.Add(new Label { Text = "WeldeMex · Experiencia convertida en inteligencia · versión " + Rutas.Version, ForeColor = Gris, AutoSize = true, Location = new Point(24, 7) });
            return pie;
        }

        static Label Titulo(string t, int x, int y) =>
            new Label { Text = t, Font = new Font("Segoe UI Semibold", 10.5F), ForeColor = Marino, AutoSize = true, Location = new Point(x, y) };

        static Label Ayuda(string t, int x, int y) =>
            new Label { Text = t, ForeColor = Gris, AutoSize = false, Location = new Point(x, y), Size = new Size(652, 20) };

        static Button Boton(string t, bool primario = false)
        {
            var b = new Button { Text = t, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = primario ? Marino : Color.FromArgb(203, 213, 225);
            if (primario)
            {
                b.BackColor = Marino;
                b.ForeColor = Color.White;
                b.Font = new Font("Segoe UI Semibold", 9.5F);
            }
            return b;
        }

        /// <summary>
        /// Reads an embedded resource by its exact manifest name and returns null on any failure.
        /// The stream stays open, since Image.FromStream needs it for the whole life of the image.
        /// </summary>
        static Image Imagen(string nombre)
        {
            try
            {
                var stream = typeof(FormConfiguracion).Assembly.GetManifestResourceStream(nombre);
                return stream == null ? null : Image.FromStream(stream);
            }
            catch { return null; }
        }

        // ------------------------------ cargar y elegir

        void Cargar(int? elegir = null)
        {
            // The config is re-read from disk each time, so field edits that were never saved are
            // lost.
            _cfg = Configuracion.Cargar();
            _servidor.Text = _cfg.Servidor ?? Rutas.ServidorPorDefecto;
            // Ensures at least one connection, so the Conexiones[0] fallback below cannot fail on
            // an empty list.
            if (_cfg.Conexiones.Count == 0) _cfg.Nueva();
            _carpeta.Items.Clear();
            // The folder suggestions are detected again on every load, and CarpetaLibre picks from
            // them.
            foreach (string c in Detector.CarpetasLince()) _carpeta.Items.Add(c);
            // With elegir null, or with an Id that no longer exists (for example after Quitar), no
            // Id matches and the first connection is selected.
            LlenarLista(_cfg.Conexiones.FirstOrDefault(c => c.Id == elegir) ?? _cfg.Conexiones[0]);
        }

        void LlenarLista(Conexion elegida)
        {
            _llenando = true;
            _lista.Items.Clear();
            foreach (Conexion c in _cfg.Conexiones) _lista.Items.Add(c.Texto());
            _lista.SelectedIndex = _cfg.Conexiones.IndexOf(elegida);
            _llenando = false;
            // Removing is allowed only while at least two connections remain, the same rule Quitar
            // checks.
            _quitar.Enabled = _cfg.Conexiones.Count > 1;
            Elegir(elegida);
        }

        // Llenar el panel con el Lince elegido en la lista.
        void Elegir(Conexion c)
        {
            _actual = c;
            // A null code is shown as an empty box.
            _codigo.Text = c.Codigo ?? "";
            // Si el Lince todavía no tiene carpeta, propongo una que no esté usada.
            _carpeta.Text = string.IsNullOrWhiteSpace(c.Carpeta) ? (CarpetaLibre() ?? "") : c.Carpeta;
            // The result box is cleared, so the next RefrescarEstado can show this connection's
            // last stored result.
            _resultado.Text = "";
            RefrescarEstado();
        }

        /// <summary>
        /// Returns the first detected folder that no other connection uses. Example: the
        /// suggestions are C:\A\DBF and C:\B\DBF, and another Lince has "c:\a\dbf\"; the trailing
        /// slash is trimmed and case is ignored, so C:\B\DBF is proposed. If every suggestion is
        /// taken, it returns null.
        /// </summary>
        string CarpetaLibre() => _carpeta.Items.Cast<string>().FirstOrDefault(d =>
            !_cfg.Conexiones.Any(c => c != _actual && MismaCarpeta(c.Carpeta, d)));

        /// <summary>
        /// An empty or null path never matches, so connections that have no folder yet never count
        /// as using one.
        /// </summary>
        static bool MismaCarpeta(string a, string b) =>
            !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) &&
            string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

        // ------------------------------ agregar y quitar conectores

        void Agregar()
        {
            // Only one incomplete connection may exist at a time, which keeps blank entries from
            // piling up in the list.
            if (_cfg.Conexiones.Any(c => !c.Completa))
            {
                Mostrar("Primero terminá de configurar el Lince que está sin configurar (o quitalo).", true);
                return;
            }
            // The new connection returned by Nueva becomes the selected one.
            LlenarLista(_cfg.Nueva());
            Mostrar("Pegá el código de conexión del otro Lince (cada sucursal tiene el suyo), revisá la carpeta y tocá «Guardar y activar».", false);
        }

        void Quitar()
        {
            // The same rule as the disabled button, checked again here because the method can
            // still be reached with one connection left.
            if (_actual == null || _cfg.Conexiones.Count < 2) return;
            var resp = MessageBox.Show(this,
                "¿Dejar de sincronizar «" + _actual.Texto() + "» desde esta PC?\n\nEn Velronor no se borra nada: el conector queda sin contacto hasta que se vuelva a configurar.",
                "Quitar Lince", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (resp != DialogResult.Yes) return;
            int quitado = _actual.Id;
            // The removal is saved at once. Cargar then reloads from disk and, since no Id is
            // passed, falls back to the first connection.
            _cfg.Conexiones.Remove(_actual);
            _cfg.Guardar();
            Registro.Info($"Lince {quitado} quitado de esta PC.");
            Cargar();
        }

        void Buscar()
        {
            // The dialog opens at whatever path is in the folder box.
            using (var dlg = new FolderBrowserDialog { Description = "Elegí la carpeta DBF de Lince (la que tiene fac.dbf y cli.dbf)", SelectedPath = _carpeta.Text })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _carpeta.Text = dlg.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Returns null when the folder is usable; otherwise it returns the message for the first
        /// failed check. The checks run in order: empty, not existing, no fac.dbf, and already used
        /// by another connection.
        /// </summary>
        string ValidarCarpeta()
        {
            string carpeta = _carpeta.Text.Trim();
            if (carpeta.Length == 0) return "Elegí la carpeta de datos de Lince.";
            if (!Directory.Exists(carpeta)) return "No existe la carpeta " + carpeta + ".";
            if (!File.Exists(Path.Combine(carpeta, "fac.dbf")))
            {
                return "En " + carpeta + " no está fac.dbf: no parece la carpeta de datos de Lince.";
            }
            if (_cfg.Conexiones.Any(x => x != _actual && MismaCarpeta(x.Carpeta, carpeta)))
            {
                return "La carpeta " + carpeta + " ya está configurada en otro Lince de esta PC.";
            }
            return null;
        }

        void Probar()
        {
            // The probe runs on the UI thread, so the window stays unresponsive until Motor.Probar
            // returns; the finally block always restores the cursor.
            Cursor = Cursors.WaitCursor;
            try
            {
                string error;
                ConfigConector c = Motor.Probar(_servidor.Text.Trim(), _codigo.Text.Trim(), out error);
                string problema = ValidarCarpeta();
                // A server failure takes priority over any folder problem. When the server
                // answers, a folder problem is appended and the message is shown in the error
                // colour.
                if (c == null)
                {
                    Mostrar(error, true);
                    return;
                }
                Mostrar("Conexión correcta: " + c.Empresa + " · sucursal " + c.Sucursal + " · cada " + c.IntervaloMinutos + " min" + (c.SoloEnsayo ? " · EN ENSAYO (no guarda)" : "") + (problema == null ? ". La carpeta de Lince está bien." : ". Pero: " + problema), problema != null);
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// The folder is checked before the network probe, and the duplicate code after it. _actual
        /// and _cfg are changed only once all three checks pass, so a failed save leaves the stored
        /// config untouched.
        /// </summary>
        void Guardar()
        {
            string problema = ValidarCarpeta();
            if (problema != null) { Mostrar(problema, true); return; }
            string error;
            ConfigConector c = Motor.Probar(_servidor.Text.Trim(), _codigo.Text.Trim(), out error);
            if (c == null) { Mostrar(error, true); return; }
            string codigo = _codigo.Text.Trim();
            // The same code cannot be used by two connections on this PC; the comparison ignores
            // case.
            if (_cfg.Conexiones.Any(x => x != _actual && string.Equals(x.Codigo, codigo, StringComparison.OrdinalIgnoreCase)))
            {
                Mostrar("Ese código ya está en otro Lince de esta PC. Cada Lince lleva el código de su sucursal.", true);
                return;
            }
            // The server address belongs to the whole config, not to one connection, so saving any
            // connection changes it for all of them.
            _cfg.Servidor = _servidor.Text.Trim();
            _actual.Codigo = codigo;
            _actual.Carpeta = _carpeta.Text.Trim();
            _cfg.Guardar();
            Registro.Info($"Configuración guardada: Lince {_actual.Id} · {c.Empresa} · sucursal {c.Sucursal} · carpeta {_actual.Carpeta}.");
            // Service failures are only logged here, and the first sync runs whether or not the
            // service started.
            AsegurarServicio();
            Mostrar("Guardado. " + c.Empresa + " · sucursal " + c.Sucursal + ". Hago la primera sincronización…", false);
            // The first sync is limited to the connection just saved.
            Sincronizar(_actual.Id);
        }

        void Sincronizar(int? soloConexion = null)
        {
            // Sync and Save stay disabled until the background run ends, so two runs cannot
            // overlap from this window.
            _sincronizar.Enabled = _guardar.Enabled = false;
            Cursor = Cursors.WaitCursor;
            _resultado.Text = "Sincronizando… (la primera vez manda todo el historial y puede tardar unos minutos)";
            // Motor.Ejecutar runs on the thread pool. ContinueWith also runs off the UI thread, so
            // the controls are only touched through BeginInvoke.
            Task.Run(() => Motor.Ejecutar(true, soloConexion)).ContinueWith(t =>
            {
                if (IsDisposed) return;   // la ventana se cerró mientras sincronizaba
                BeginInvoke(new Action(() =>
                {
                    _sincronizar.Enabled = _guardar.Enabled = true;
                    Cursor = Cursors.Default;
                    // A faulted task is turned into a Vuelta that carries the innermost
                    // exception's message, so the UI code below handles success and failure the
                    // same way.
                    Motor.Vuelta v = t.IsFaulted ? new Motor.Vuelta { Mensaje = t.Exception?.GetBaseException().Message } : t.Result;
                    Mostrar(v.Mensaje, !v.Ok);
                    // Cargar calls Elegir, which clears the result box; that is why the message is
                    // shown a second time after the reload. Passing _actual?.Id keeps the same
                    // connection selected.
                    Cargar(_actual?.Id);
                    Mostrar(v.Mensaje, !v.Ok);
                }));
            });
        }

        void Mostrar(string texto, bool error)
        {
            _resultado.ForeColor = error ? Rojo : Marino;
            _resultado.Text = texto;
        }

        // ------------------------------ estado y servicio de Windows

        static ServiceController Servicio() =>
            ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == Rutas.Servicio);

        // El servicio lo instala el instalador: esto solo verifica y lo inicia, sin cerrar la ventana.
        void AsegurarServicio()
        {
            try
            {
                using (ServiceController servicio = Servicio())
                {
                    // The error is only logged; the user sees the service state through
                    // RefrescarEstado.
                    if (servicio == null) { Registro.Error("El servicio no está instalado: reinstalá el programa."); return; }
                    if (servicio.Status == ServiceControllerStatus.Stopped)
                    {
                        servicio.Start();
                        // WaitForStatus throws after 20 seconds if the service is still not
                        // running, and the catch below logs that.
                        servicio.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                    }
                }
            }
            catch (Exception e) { Registro.Error("No se pudo iniciar el servicio: " + e.Message); }
        }

        void AlternarServicio()
        {
            try
            {
                using (ServiceController servicio = Servicio())
                {
                    if (servicio == null) return;
                    // Only Running leads to Stop; every other status, pending states included,
                    // leads to Start.
                    if (servicio.Status == ServiceControllerStatus.Running)
                    {
                        servicio.Stop();
                        servicio.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                    else
                    {
                        servicio.Start();
                        servicio.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                    }
                }
            }
            catch (Exception ex) { Mostrar("No se pudo cambiar el estado del servicio: " + ex.Message, true); }
            // Runs whether or not the toggle worked, so the label and button text show the real
            // status afterwards.
            RefrescarEstado();
        }

        void RefrescarEstado()
        {
            // With no selection, an empty EstadoLocal makes every label show its "no data yet"
            // text.
            EstadoLocal e = _actual?.Estado() ?? new EstadoLocal();
            _conector.Text = string.IsNullOrEmpty(e.Empresa) ? "Conector: todavía sin datos del servidor." : "Conector: " + e.Empresa + " · sucursal " + e.Sucursal + " · cada " + e.Intervalo + " min";
            _conector.ForeColor = Marino;
            try
            {
                using (ServiceController servicio = Servicio())
                {
                    if (servicio == null) { _servicio.Text = "Servicio: no instalado"; _servicio.ForeColor = Rojo; _servicioBtn.Enabled = false; }
                    else
                    {
                        bool corriendo = servicio.Status == ServiceControllerStatus.Running;
                        _servicio.Text = corriendo ? "Servicio: funcionando (sincroniza solo)" : "Servicio: detenido";
                        _servicio.ForeColor = corriendo ? Verde : Rojo;
                        _servicioBtn.Text = corriendo ? "Detener" : "Iniciar";
                        _servicioBtn.Enabled = true;
                    }
                }
            }
            catch { _servicio.Text = "Servicio: sin acceso"; }
            // The upload time is added only when UltimaSubida parses as a date, formatted for
            // example as 05/03/2024 14:30; an empty or unparseable value is left out.
            _ultima.Text = string.IsNullOrEmpty(e.UltimaVuelta) ? "Última vuelta: todavía ninguna." : "Última vuelta: " + e.UltimaVuelta + (e.UltimoError ? " · CON ERROR" : "") + (DateTime.TryParse(e.UltimaSubida, out DateTime subida) ? $" · última subida {subida:dd/MM/yyyy HH:mm}" : "");
            _ultima.ForeColor = e.UltimoError ? Rojo : Gris;
            // The stored result is written only into an empty box, so timer ticks never overwrite
            // a message from the user's own action; Elegir clears the box, so a newly selected
            // connection shows its last result.
            if (string.IsNullOrEmpty(_resultado.Text) && !string.IsNullOrEmpty(e.UltimoResultado))
            {
                Mostrar(e.UltimoResultado, e.UltimoError);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stopping the timer keeps ticks from reaching controls that are being disposed.
            _refresco.Stop();
            base.OnFormClosed(e);
        }
    }
}
