/*
 * Runs as a tray-resident print bridge. On load it shows a terminal identifier, lists the
 * installed printers, restores the saved choices and registers a custom URI scheme and browser
 * policy entries under the current user. It then starts a loopback HTTP endpoint that reports the
 * identifier as JSON, and starts an update check. Print jobs arrive through ProcesarJsonDesdeUri
 * as base64 JSON signed with HMAC-SHA256. Verified jobs go onto a concurrent queue drained by
 * ProcesarColaImpresionLocal, and DispararImpresionEnrutada sends each one on the UI thread either
 * as raw ESC/P bytes or through a PrintDocument drawn by the layout-block renderer. Printer names,
 * head type and the accent flag are shared through Properties.Settings: the save button writes
 * them and the dispatcher reads them.
 */
using AutoUpdaterDotNET;
using FontAwesome.Sharp;
using Microsoft.Win32;
using QRCoder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalnoRo
{
    public partial class FormPrincipal : Form
    {
        /// <summary>
        /// These controls are created in InitializeAdvancedUI and stay null until the constructor
        /// has run it, so anything that touches them, such as ConfigurarTrayMenu reading
        /// notifyIcon1, must run afterwards.
        /// </summary>
        private Panel pnlHeader;
        private IconPictureBox iconHeader;
        private Label lblAppTitle;
        private Label lblAppSubtitle;
        private Label lblUuidTitle;
        private TextBox txtUUID;
        private GroupBox gbImpresoras;
        private IconPictureBox iconTicket;
        private Label lblTicketTitle;
        private ComboBox cmbImpresoraTicket;
        private IconPictureBox iconMatrix;
        private Label lblMatrixTitle;
        private ComboBox cmbImpresoraMatrix;
        private Label lblCabezal;
        private ComboBox cmbCabezal;
        private CheckBox chkSinAcentos;
        private IconButton btnGuardarConfig;
        private IconButton btnProbarTicket;
        private IconButton btnProbarMatrix;
        private NotifyIcon notifyIcon1;
        private ContextMenuStrip trayMenu;
        private ToolStripMenuItem menuAbrir;
        private ToolStripMenuItem menuAutoInicio;
        private ToolStripMenuItem menuSalir;
        /// <summary>
        /// Owns notifyIcon1, which is created with this container, and is disposed in Dispose so
        /// the tray icon is released along with the form.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// One queued print job. DispararImpresionEnrutada checks Texto first (raw ESC/P), then
        /// EsReporte (Reporte is drawn), and otherwise draws Factura. EsMatricial only decides
        /// which saved printer receives the job.
        /// </summary>
        private class FacturaQueueItem {
            public FacturaFiscal Factura { get; set; }
            public ReporteGeneral Reporte { get; set; }
            public bool EsMatricial { get; set; }
            public bool EsReporte { get; set; }   // true → usar ReporteGeneral / Factura es null
            public TextoMatricial Texto { get; set; }   // != null → impresión matricial ESC/P en bruto
        }

        /// <summary>
        /// Created once in ConfigurarFuentes and shared by the controls and the GDI test page, so
        /// they must exist before InitializeAdvancedUI assigns them to controls.
        /// </summary>
        private Font fontNormal;
        private Font fontBold;
        private Font fontTitle;
        /// <summary>
        /// Guard for ProcesarColaImpresionLocal: a call made while a drain is running returns at
        /// once and leaves its item for the loop that is already running.
        /// </summary>
        private bool imprimiendo = false;
        /// <summary>
        /// Read once when the form is constructed and used as the HMAC key in ValidarFirmaDigital;
        /// when the setting is empty, every signature is rejected.
        /// </summary>
        private readonly string SECRET = Properties.Settings.Default.SecretoHmac;

        /// <summary>
        /// Used in two ways: written as a multi-string browser policy value, and matched by
        /// OrigenPermitido against the Origin header, where the leading "*://" is stripped and only
        /// the host part is compared.
        /// </summary>
        private static readonly string[] OrigenesPermitidos = { "*://*.vendor-test.example", "*://*.vendor-intl.example", "*://vendor.example", "*://*.vendor.example" };

        /// <summary>
        /// Filled by ProcesarJsonDesdeUri after a signature check and emptied by
        /// ProcesarColaImpresionLocal in arrival order.
        /// </summary>
        private readonly ConcurrentQueue<FacturaQueueItem> colaImpresion = new ConcurrentQueue<FacturaQueueItem>();
        /// <summary>
        /// Keyed by logo URL and holding bitmap copies for the life of the form; this code adds
        /// entries but never removes them, and callers share the cached instance.
        /// </summary>
        private readonly Dictionary<string, Image> logoCache = new Dictionary<string, Image>();

        public FormPrincipal()
        {
            // Sets the process-wide protocol for ServicePointManager-based clients, including the
            // WebClient that downloads logos, before any request is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Order matters: the fonts must exist before the controls that use them are built, and
            // notifyIcon1 must exist before the tray menu is attached to it.
            ConfigurarFuentes();
            InitializeAdvancedUI();
            ConfigurarTrayMenu();
        }

        private void ConfigurarFuentes()
        {
            fontNormal = new Font("Segoe UI", 9F, FontStyle.Regular);
            fontBold = new Font("Segoe UI", 9F, FontStyle.Bold);
            fontTitle = new Font("Segoe UI", 14F, FontStyle.Bold);
        }

        /// <summary>
        /// Builds the whole interface in code with absolute coordinates inside a fixed 460x505
        /// client area, and hooks Load and FormClosing at the end.
        /// </summary>
        private void InitializeAdvancedUI()
        {
            this.components = new Container();
            this.Text = "RalnoRo Enterprise Engine";
            this.ClientSize = new Size(460, 505);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(248, 250, 252);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;

            try
            {
                // The window icon is rendered from a glyph bitmap; if that fails, the form keeps
                // its default icon, and the tray icon created later reuses whatever this.Icon
                // holds.
                using (var bmp = FontAwesome.Sharp.FormsIconHelper.ToBitmap(IconChar.ShieldHalved, Color.FromArgb(79, 70, 229), 32, 0, FlipOrientation.Normal))
                {
                    this.Icon = Icon.FromHandle(bmp.GetHicon());
                }
            }
            catch { /* Fallback si el bitmap o el icono no se pueden generar */ }

            // Encabezado Ejecutivo
            pnlHeader = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Color.FromArgb(15, 23, 42) };
            iconHeader = new IconPictureBox { IconChar = IconChar.ShieldHalved, IconColor = Color.FromArgb(79, 70, 229), IconSize = 32, Location = new Point(20, 18), Size = new Size(32, 32), BackColor = Color.Transparent };
            lblAppTitle = new Label { Text = "RALNORO BRIDGE", Font = fontTitle, ForeColor = Color.White, Location = new Point(58, 14), AutoSize = true };
            lblAppSubtitle = new Label { Text = "Hardware Discovery & Secure Print Routing", Font = new Font("Segoe UI", 8F, FontStyle.Regular), ForeColor = Color.FromArgb(148, 163, 184), Location = new Point(61, 40), AutoSize = true };
            pnlHeader.Controls.Add(iconHeader);
            pnlHeader.Controls.Add(lblAppTitle);
            pnlHeader.Controls.Add(lblAppSubtitle);

            lblUuidTitle = new Label { Text = "IDENTIFICADOR ÚNICO DE TERMINAL (UUID):", Font = new Font("Segoe UI", 8F, FontStyle.Bold), ForeColor = Color.FromArgb(71, 85, 105), Location = new Point(20, 85), AutoSize = true };
            txtUUID = new TextBox { Location = new Point(20, 105), Size = new Size(420, 25), ReadOnly = true, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Center, Font = new Font("Consolas", 9.5F, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42) };

            // --- PANEL DE IMPRESORAS ---
            gbImpresoras = new GroupBox { Text = "Enrutamiento de Impresoras Locales", Font = fontBold, ForeColor = Color.FromArgb(15, 23, 42), Location = new Point(20, 145), Size = new Size(420, 275), BackColor = Color.FromArgb(248, 250, 252) };

            iconTicket = new IconPictureBox { IconChar = IconChar.Print, IconColor = Color.FromArgb(79, 70, 229), IconSize = 22, Location = new Point(15, 32), Size = new Size(22, 22), BackColor = Color.Transparent };
            lblTicketTitle = new Label { Text = "Impresora de Tickets (Térmica POS):", Font = fontNormal, Location = new Point(42, 33), AutoSize = true };
            cmbImpresoraTicket = new ComboBox { Location = new Point(15, 58), Size = new Size(390, 23), DropDownStyle = ComboBoxStyle.DropDownList, Font = fontNormal };

            iconMatrix = new IconPictureBox { IconChar = IconChar.Fax, IconColor = Color.FromArgb(5, 150, 105), IconSize = 22, Location = new Point(15, 102), Size = new Size(22, 22), BackColor = Color.Transparent };
            lblMatrixTitle = new Label { Text = "Impresora Matricial (Formato Ancho / Pre-impreso):", Font = fontNormal, Location = new Point(42, 103), AutoSize = true };
            cmbImpresoraMatrix = new ComboBox { Location = new Point(15, 128), Size = new Size(390, 23), DropDownStyle = ComboBoxStyle.DropDownList, Font = fontNormal };

            // Configuración de la Matricial: cabezal de agujas (ESC/P vs ESC/P2) y tabla de caracteres
            lblCabezal = new Label { Text = "Cabezal:", Font = fontNormal, Location = new Point(15, 166), AutoSize = true };
            // Index 0 means 9 pins and index 1 means 24. The same mapping is repeated in
            // CargarImpresorasGuardadas, BtnGuardarConfig_Click and EjecutarPruebaMatricialTexto,
            // so reordering these items would swap the head types.
            cmbCabezal = new ComboBox { Location = new Point(75, 162), Size = new Size(150, 23), DropDownStyle = ComboBoxStyle.DropDownList, Font = fontNormal };
            cmbCabezal.Items.AddRange(new object[] { "9 agujas (LX / FX)", "24 agujas (LQ)" });
            chkSinAcentos = new CheckBox { Text = "Imprimir sin acentos", Font = fontNormal, Location = new Point(240, 164), AutoSize = true };

            btnGuardarConfig = new IconButton { Text = " GUARDAR CONFIGURACIÓN", IconChar = IconChar.FloppyDisk, IconColor = Color.White, IconSize = 20, TextImageRelation = TextImageRelation.ImageBeforeText, Font = fontBold, Location = new Point(15, 212), Size = new Size(390, 42), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(15, 23, 42), ForeColor = Color.White, Cursor = Cursors.Hand };
            btnGuardarConfig.FlatAppearance.BorderSize = 0;
            btnGuardarConfig.Click += new EventHandler(BtnGuardarConfig_Click);

            gbImpresoras.Controls.Add(iconTicket);
            gbImpresoras.Controls.Add(lblTicketTitle);
            gbImpresoras.Controls.Add(cmbImpresoraTicket);
            gbImpresoras.Controls.Add(iconMatrix);
            gbImpresoras.Controls.Add(lblMatrixTitle);
            gbImpresoras.Controls.Add(cmbImpresoraMatrix);
            gbImpresoras.Controls.Add(lblCabezal);
            gbImpresoras.Controls.Add(cmbCabezal);
            gbImpresoras.Controls.Add(chkSinAcentos);
            gbImpresoras.Controls.Add(btnGuardarConfig);

            btnProbarTicket = new IconButton { Text = " Probar Ticket", IconChar = IconChar.Receipt, IconColor = Color.White, IconSize = 18, TextImageRelation = TextImageRelation.ImageBeforeText, Font = fontNormal, Location = new Point(20, 435), Size = new Size(205, 42), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(79, 70, 229), ForeColor = Color.White, Cursor = Cursors.Hand };
            btnProbarTicket.FlatAppearance.BorderSize = 0;
            // The tests use the combo's current text rather than the saved setting, so a printer
            // can be tried before the configuration is saved.
            btnProbarTicket.Click += (s, e) => EjecutarPruebaImpresion(cmbImpresoraTicket.Text, "TICKET TÉRMICO DE PRUEBA");

            btnProbarMatrix = new IconButton { Text = " Probar Matricial", IconChar = IconChar.FileInvoice, IconColor = Color.White, IconSize = 18, TextImageRelation = TextImageRelation.ImageBeforeText, Font = fontNormal, Location = new Point(235, 435), Size = new Size(205, 42), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(5, 150, 105), ForeColor = Color.White, Cursor = Cursors.Hand };
            btnProbarMatrix.FlatAppearance.BorderSize = 0;
            btnProbarMatrix.Click += (s, e) => EjecutarPruebaMatricialTexto();

            // Visible from creation, so the tray icon stays available while the form is hidden.
            notifyIcon1 = new NotifyIcon(this.components) { Text = "RalnoRo Bridge Engine", Visible = true, Icon = this.Icon };
            notifyIcon1.DoubleClick += (s, e) => MostrarFormulario();

            this.Controls.Add(pnlHeader);
            this.Controls.Add(lblUuidTitle);
            this.Controls.Add(txtUUID);
            this.Controls.Add(gbImpresoras);
            this.Controls.Add(btnProbarTicket);
            this.Controls.Add(btnProbarMatrix);

            this.Load += new EventHandler(FormPrincipal_Load);
            this.FormClosing += new FormClosingEventHandler(FormPrincipal_FormClosing);
        }

        private void ConfigurarTrayMenu()
        {
            trayMenu = new ContextMenuStrip();
            // Tray menu: reopen the form, toggle autostart in the Run key, or exit completely.
            menuAbrir = new ToolStripMenuItem("Abrir Panel de Control", null, (s, e) => MostrarFormulario()) { Font = fontBold };
            menuAutoInicio = new ToolStripMenuItem("Iniciar con Windows", null, MenuAutoInicio_Click);
            menuSalir = new ToolStripMenuItem("Cerrar RalnoRo Totalmente", null, (s, e) => SalirDeAplicacion());

            trayMenu.Items.Add(menuAbrir);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(menuAutoInicio);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(menuSalir);

            notifyIcon1.ContextMenuStrip = trayMenu;
        }

        private void MostrarFormulario() { this.Show(); this.WindowState = FormWindowState.Normal; this.Activate(); }
        /// <summary>
        /// Environment.Exit ends the process without going through the FormClosing cancel below;
        /// the icon is hidden first so it does not linger in the tray.
        /// </summary>
        private void SalirDeAplicacion() { notifyIcon1.Visible = false; Environment.Exit(0); }
        /// <summary>
        /// Only a user close is cancelled and turned into hiding; shutdown or other close reasons
        /// go through, so the print engine keeps running unless the process really ends.
        /// </summary>
        private void FormPrincipal_FormClosing(object sender, FormClosingEventArgs e) { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; this.Hide(); notifyIcon1.ShowBalloonTip(1500, "RalnoRo Oculto", "El motor de impresión sigue activo en la barra de tareas.", ToolTipIcon.Info); } }

        /// <summary>
        /// Load order: the identifier is set first because the HTTP responder reads txtUUID; the
        /// printer list is filled before the saved names are restored, because the restore checks
        /// Items.Contains. The listener runs on the thread pool so it does not block the UI.
        /// </summary>
        private void FormPrincipal_Load(object sender, EventArgs e) { txtUUID.Text = GetHardwareUUID(); CargarListaImpresorasLocales(); CargarImpresorasGuardadas(); RegistrarProtocoloNativo(); AutorizarNavegadoresCORS(); VerificarEstadoAutoInicio(); Task.Run(IniciarServidorDescubrimientoUUIDAsync); AutoUpdater.Start("https://vendor.example/ralnoro-update.xml"); }

        /// <summary>
        /// The autostart item is checked when the value "RalnoRo" exists under the current user's
        /// Run key; a missing key or any error leaves it unchecked.
        /// </summary>
        private void VerificarEstadoAutoInicio() { try { using (RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", false)) { object val = rkApp?.GetValue("RalnoRo"); menuAutoInicio.Checked = (val != null); } } catch { } }
        /// <summary>
        /// Checked is flipped only after the registry write succeeds; if the Run key cannot be
        /// opened, nothing changes and no message appears.
        /// </summary>
        private void MenuAutoInicio_Click(object sender, EventArgs e) { bool estadoActual = !menuAutoInicio.Checked; try { using (RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true)) { if (rkApp != null) { if (estadoActual) rkApp.SetValue("RalnoRo", Application.ExecutablePath); else rkApp.DeleteValue("RalnoRo", false); menuAutoInicio.Checked = estadoActual; } } } catch (Exception ex) { MessageBox.Show("No se pudo modificar el inicio automático: " + ex.Message, "Error de Permisos", MessageBoxButtons.OK, MessageBoxIcon.Error); } }

        /// <summary>
        /// Index 0 of both combos is a placeholder starting with "---", and every later check
        /// relies on that prefix or on index 0; both combos receive the same installed-printer
        /// list.
        /// </summary>
        private void CargarListaImpresorasLocales() { cmbImpresoraTicket.Items.Clear(); cmbImpresoraMatrix.Items.Clear(); cmbImpresoraTicket.Items.Add("--- SELECCIONE IMPRESORA ---"); cmbImpresoraMatrix.Items.Add("--- SELECCIONE IMPRESORA ---"); foreach (string printer in PrinterSettings.InstalledPrinters) { cmbImpresoraTicket.Items.Add(printer); cmbImpresoraMatrix.Items.Add(printer); } }

        /// <summary>
        /// A saved name that is no longer installed falls back to the placeholder. MatrixAgujas
        /// maps to the head combo as 24 or more → index 1 and anything else → index 0, so 9 → 0.
        /// </summary>
        private void CargarImpresorasGuardadas() { string guardadaTicket = Properties.Settings.Default.PrinterTicket; string guardadaMatrix = Properties.Settings.Default.PrinterMatrix; if (!string.IsNullOrEmpty(guardadaTicket) && cmbImpresoraTicket.Items.Contains(guardadaTicket)) cmbImpresoraTicket.SelectedItem = guardadaTicket; else cmbImpresoraTicket.SelectedIndex = 0; if (!string.IsNullOrEmpty(guardadaMatrix) && cmbImpresoraMatrix.Items.Contains(guardadaMatrix)) cmbImpresoraMatrix.SelectedItem = guardadaMatrix; else cmbImpresoraMatrix.SelectedIndex = 0; cmbCabezal.SelectedIndex = Properties.Settings.Default.MatrixAgujas >= 24 ? 1 : 0; chkSinAcentos.Checked = Properties.Settings.Default.MatrixSinAcentos; }

        /// <summary>
        /// Choosing the placeholder saves an empty string, which the dispatcher treats as not
        /// configured. The head index is saved back as 24 or 9 pins.
        /// </summary>
        private void BtnGuardarConfig_Click(object sender, EventArgs e) { string selTicket = cmbImpresoraTicket.SelectedIndex > 0 ? cmbImpresoraTicket.Text : ""; string selMatrix = cmbImpresoraMatrix.SelectedIndex > 0 ? cmbImpresoraMatrix.Text : ""; Properties.Settings.Default.PrinterTicket = selTicket; Properties.Settings.Default.PrinterMatrix = selMatrix; Properties.Settings.Default.MatrixAgujas = cmbCabezal.SelectedIndex == 1 ? 24 : 9; Properties.Settings.Default.MatrixSinAcentos = chkSinAcentos.Checked; Properties.Settings.Default.Save(); MessageBox.Show("Configuración de impresoras guardada exitosamente.", "RalnoRo", MessageBoxButtons.OK, MessageBoxIcon.Information); }

        /// <summary>
        /// Prints a GDI test page with title, version, identifier and date at fixed offsets 10 to
        /// 120; spooler errors are shown to the user rather than thrown.
        /// </summary>
        private void EjecutarPruebaImpresion(string nombreImpresora, string tipoPrueba) { if (string.IsNullOrWhiteSpace(nombreImpresora) || nombreImpresora.StartsWith("---")) { MessageBox.Show("Seleccione una impresora válida en el menú desplegable.", "Atención", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; } using (PrintDocument doc = new PrintDocument()) { doc.PrinterSettings.PrinterName = nombreImpresora; doc.PrintPage += (s, ev) => { Graphics g = ev.Graphics; g.DrawString(tipoPrueba, fontTitle, Brushes.Black, 10, 10); g.DrawString("RalnoRo Bridge Engine V2.6", fontNormal, Brushes.Black, 10, 40); using (Font fConsolas = new Font("Consolas", 8)) g.DrawString($"UUID: {txtUUID.Text}", fConsolas, Brushes.Black, 10, 60); g.DrawString($"Fecha: {DateTime.Now.ToString("g")}", fontNormal, Brushes.Black, 10, 80); g.DrawString("----------------------------------------", fontNormal, Brushes.Black, 10, 100); g.DrawString("ESTADO: ENRUTAMIENTO EXITOSO", fontBold, Brushes.Black, 10, 120); }; try { doc.Print(); } catch (Exception ex) { MessageBox.Show($"Error enviando al Spooler: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); } } }

        /// <summary>
        /// Imprime una página matricial de prueba (texto y gráficos en ESC/P), independiente de Windows GDI.
        /// </summary>
        private void EjecutarPruebaMatricialTexto()
        {
            // The test reads the combo selection, not the saved setting.
            string nombreImpresora = cmbImpresoraMatrix.Text;
            if (string.IsNullOrWhiteSpace(nombreImpresora) || nombreImpresora.StartsWith("---"))
            {
                MessageBox.Show("Seleccione una impresora válida en el menú desplegable.", "Atención", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Markers such as [B]...[/B] and [QR:10] are left in the text for
            // EscpMatricial.Construir. The 80-character digit ruler matches the columnas value
            // below, so a shifted last digit shows the line width.
            List<string> lineas = new List<string>
            {
                "[B]RALNORO · PRUEBA DE IMPRESORA MATRICIAL[/B]",
                $"Fecha: {DateTime.Now:dd/MM/yyyy hh:mm tt}   Equipo: {Environment.MachineName}",
                "1234567890123456789012345678901234567890123456789012345678901234567890123456789X",
                "Acentos: áéíóú ÁÉÍÓÚ ñÑ ü ¿? ¡!  (si salen mal, marque «Imprimir sin acentos»)",
                "--------------------------------------------------------------------------------",
                "La hoja mide 33 líneas (media página 9.5 x 5.5). La próxima debe empezar en su",
                "principio: si no, ajuste el papel y la perforación al prender la impresora.",
                "",
                "[QR:10]https://vendor.example"
            };

            // A single page of 80 columns and 33 lines, matching the page height stated in the
            // printed text.
            TextoMatricial doc = new TextoMatricial { documento = "RalnoRo prueba matricial", columnas = 80, lineas_pagina = 33, paginas = new List<List<string>> { lineas } };
            try
            {
                // The head type comes from the current combo (index 1 → 24, else 9) and the accent
                // flag from the checkbox, unlike queued jobs, which use the saved settings.
                ImpresoraRaw.Enviar(nombreImpresora, doc.documento, EscpMatricial.Construir(doc, cmbCabezal.SelectedIndex == 1 ? 24 : 9, chkSinAcentos.Checked));
            }
            catch (Exception ex) { MessageBox.Show($"Error enviando a la matricial: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Registers the ralnoro: scheme under the current user's Classes key. The empty "URL
        /// Protocol" value marks it as a URL handler, and the command passes the full URI as the
        /// quoted first argument. Failures are ignored.
        /// </summary>
        private void RegistrarProtocoloNativo() {
            try {
                string protocolName = "ralnoro";
                string exePath = $"\"{Application.ExecutablePath}\" \"%1\"";
                using (RegistryKey keyProtocol = Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + protocolName)) { 
                    if (keyProtocol != null) { 
                        keyProtocol.SetValue("", "URL:RalnoRo Protocol"); 
                        keyProtocol.SetValue("URL Protocol", ""); 
                        using (RegistryKey keyShell = keyProtocol.CreateSubKey("shell\\open\\command")) { keyShell?.SetValue("", exePath); } 
                    } 
                }
            }
            catch { }
        }

        private void AutorizarNavegadoresCORS() {
            try {
                string[] browserPaths = { @"SOFTWARE\Policies\Google\Chrome\URLAllowlist", @"SOFTWARE\Policies\Microsoft\Edge\URLAllowlist" };
                foreach (var path in browserPaths) { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path)) { key?.SetValue("1", "ralnoro://*"); } }
                string[] prefs = { @"SOFTWARE\Policies\Google\Chrome\AutoLaunchProtocolsFromOrigins", @"SOFTWARE\Policies\Microsoft\Edge\AutoLaunchProtocolsFromOrigins" };
                foreach (var path in prefs) { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path + @"\1")) { if (key != null) { key.SetValue("protocol", "ralnoro"); key.SetValue("allowed_origins", OrigenesPermitidos, RegistryValueKind.MultiString); } } }
            }
            catch { }
        }

        private async Task IniciarServidorDescubrimientoUUIDAsync() {
            try {
                using (HttpListener listener = new HttpListener()) {
                    listener.Prefixes.Add("http://127.0.0.1:8088/ralnoro/");
                    listener.Start();
                    while (listener.IsListening) {
                        HttpListenerContext context = await listener.GetContextAsync();
                        // Each request is handled on its own task and is not awaited, so a slow
                        // client does not hold up the accept loop; the handler catches its own
                        // exceptions.
                        Task.Run(() => ResponderPeticionHTTP(context));
                    }
                }
            }
            catch (Exception ex) { this.BeginInvoke(new Action(() => notifyIcon1.ShowBalloonTip(3000, "RalnoRo", "No se pudo iniciar el servidor de descubrimiento: " + ex.Message, ToolTipIcon.Warning))); }
        }

        private void ResponderPeticionHTTP(HttpListenerContext context) {
            try {
                HttpListenerResponse response = context.Response;
                // A missing Origin header becomes "*". The allow-origin header is echoed only for
                // "*" or a matching origin; other origins still receive the body, but without that
                // header.
                string allowedOrigin = context.Request.Headers["Origin"] ?? "*";
                if (allowedOrigin == "*" || OrigenPermitido(allowedOrigin)) response.AppendHeader("Access-Control-Allow-Origin", allowedOrigin);
                response.AppendHeader("Access-Control-Allow-Methods", "GET, OPTIONS");
                response.AppendHeader("Access-Control-Allow-Headers", "Content-Type");
                // Preflight requests get only the CORS headers and a 200.
                if (context.Request.HttpMethod == "OPTIONS") { response.StatusCode = 200; response.Close(); return; }

                string uuid = "";
                // The handler runs off the UI thread, so the text box is read through Invoke.
                if (txtUUID.InvokeRequired) { txtUUID.Invoke(new Action(() => { uuid = txtUUID.Text; })); }
                else { uuid = txtUUID.Text; }

                // The response always has the same four fields, with only uuid taken from the
                // form.
                string jsonResponse = JsonSerializer.Serialize(new { uuid = uuid, status = "online", app = "RalnoRo", version = "2.6-Enterprise" });
                byte[] buffer = Encoding.UTF8.GetBytes(jsonResponse);
                response.ContentType = "application/json"; response.ContentLength64 = buffer.Length; response.StatusCode = 200;
                using (Stream output = response.OutputStream) { output.Write(buffer, 0, buffer.Length); }
            }
            catch { }
        }

        private static bool OrigenPermitido(string origen) => Uri.TryCreate(origen, UriKind.Absolute, out Uri uri) && Array.Exists(OrigenesPermitidos, patron => { string host = patron.Substring("*://".Length); return host.StartsWith("*.") ? uri.Host.EndsWith(host.Substring(1), StringComparison.OrdinalIgnoreCase) : uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase); });

        public void ProcesarJsonDesdeUri(string rawUri) {
            try {
                if (rawUri.StartsWith("ralnoro://", StringComparison.OrdinalIgnoreCase)) {
                    string content = rawUri.Substring("ralnoro://".Length).TrimEnd('/');
                    int separatorIndex = content.IndexOf('/');
                    if (separatorIndex < 0) return;

                    string command = content.Substring(0, separatorIndex).ToLower();
                    string b64 = content.Substring(separatorIndex + 1);
                    // Convert.FromBase64String throws FormatException on malformed input, and the
                    // catch below reports it.
                    byte[] dataBytes = Convert.FromBase64String(b64);
                    string payloadJson = Encoding.UTF8.GetString(dataBytes);

                    if (command == "print") {
                        // The signature covers payload_json exactly as sent, and that same string
                        // is parsed again, so the signer must sign the inner JSON text byte for
                        // byte.
                        SignedPayload signed = JsonSerializer.Deserialize<SignedPayload>(payloadJson);
                        if (ValidarFirmaDigital(signed.payload_json, signed.firma)) {
                            FacturaFiscal factura = JsonSerializer.Deserialize<FacturaFiscal>(signed.payload_json);
                            // "print" routes the invoice to the ticket printer; "matrix" (below)
                            // sends the same model to the matrix printer.
                            colaImpresion.Enqueue(new FacturaQueueItem { Factura = factura, EsMatricial = false });
                            // Each accepted job triggers a drain immediately; if a drain is
                            // already running, the item waits in the queue for it.
                            ProcesarColaImpresionLocal();
                        }
                    }
                    else if (command == "matrix") {
                        SignedPayload signed = JsonSerializer.Deserialize<SignedPayload>(payloadJson);
                        if (ValidarFirmaDigital(signed.payload_json, signed.firma)) {
                            FacturaFiscal factura = JsonSerializer.Deserialize<FacturaFiscal>(signed.payload_json);
                            colaImpresion.Enqueue(new FacturaQueueItem { Factura = factura, EsMatricial = true });
                            ProcesarColaImpresionLocal();
                        }
                    }
                    else if (command == "matrixtext") {
                        SignedTextPayload signed = JsonSerializer.Deserialize<SignedTextPayload>(payloadJson);
                        if (ValidarFirmaDigital(signed.payload_json, signed.firma)) {
                            TextoMatricial texto = JsonSerializer.Deserialize<TextoMatricial>(signed.payload_json);
                            // A matrixtext job carries a TextoMatricial and is sent as raw ESC/P
                            // to the matrix printer.
                            colaImpresion.Enqueue(new FacturaQueueItem { Texto = texto, EsMatricial = true });
                            ProcesarColaImpresionLocal();
                        }
                    }
                    else if (command == "report") {
                        SignedReportPayload signed = JsonSerializer.Deserialize<SignedReportPayload>(payloadJson);
                        if (ValidarFirmaDigital(signed.payload_json, signed.firma)) {
                            // Para reportes se encola con Factura=null y el flag EsReporte
                            ReporteGeneral reporte = JsonSerializer.Deserialize<ReporteGeneral>(signed.payload_json);
                            // Reports always go to the ticket printer and are drawn from Reporte.
                            colaImpresion.Enqueue(new FacturaQueueItem { Factura = null, Reporte = reporte, EsMatricial = false, EsReporte = true });
                            ProcesarColaImpresionLocal();
                        }
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show($"Error en paquete URI: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Computes HMAC-SHA256 over the UTF-8 payload and formats it as uppercase hex without
        /// dashes, for example bytes 0A FF → "0A-FF" → "0AFF". The comparison with firma is
        /// case-sensitive, so a valid signature is 64 uppercase hex characters. On failure it shows
        /// a message on the calling thread.
        /// </summary>
        private bool ValidarFirmaDigital(string payloadJson, string firmaRecibida) {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SECRET))) {
                if (string.IsNullOrEmpty(SECRET) || BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payloadJson))).Replace("-", "") != firmaRecibida) { MessageBox.Show("Firma digital inválida. Ticket denegado.", "Seguridad", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
                return true;
            }
        }

        /// <summary>
        /// Drains the queue one item at a time until it is empty; the finally block resets the flag
        /// even if an item throws.
        /// </summary>
        private void ProcesarColaImpresionLocal() {
            if (imprimiendo) return;
            imprimiendo = true;
            try {
                while (colaImpresion.TryDequeue(out FacturaQueueItem item)) {
                    DispararImpresionEnrutada(item);
                }
            } finally {
                imprimiendo = false;
            }
        }

        private void DispararImpresionEnrutada(FacturaQueueItem item) {
            // The whole dispatch is moved to the UI thread with a synchronous Invoke, so printing
            // and message boxes happen there and the drain loop waits for each job.
            if (this.InvokeRequired) { this.Invoke(new Action(() => DispararImpresionEnrutada(item))); return; }
            // Queued jobs use the saved printer names, not the current combo selection.
            string impresoraDestino = item.EsMatricial ? Properties.Settings.Default.PrinterMatrix : Properties.Settings.Default.PrinterTicket;
            // An unconfigured printer drops the job after a warning; it is not requeued.
            if (string.IsNullOrWhiteSpace(impresoraDestino) || impresoraDestino.StartsWith("---")) {
                MessageBox.Show("Falta configurar la impresora.", "Atención", MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
            }

            // Documento matricial de texto: se envía en ESC/P directo a la impresora
            if (item.Texto != null)
            {
                try
                {
                    // Raw text jobs use the saved head type and accent flag.
                    ImpresoraRaw.Enviar(impresoraDestino, item.Texto.documento, EscpMatricial.Construir(item.Texto, Properties.Settings.Default.MatrixAgujas, Properties.Settings.Default.MatrixSinAcentos));
                }
                catch (Exception ex) { MessageBox.Show($"Error enviando a la matricial: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                return;
            }

            // PrintPage never sets HasMorePages, so each job prints as one page; blocks drawn past
            // the page edge are not carried to a new page.
            PrintDocument printDoc = new PrintDocument();
            printDoc.PrinterSettings.PrinterName = impresoraDestino;
            printDoc.PrintPage += (s, e) => {
                if (item.EsReporte) GenerarMotorGraficoReporte(e.Graphics, item.Reporte, item.EsMatricial);
                else GenerarMotorGraficoFactura(e.Graphics, item.Factura, item.EsMatricial);
            };
            try { printDoc.Print(); } catch (Exception ex) { MessageBox.Show($"Error físico de cola: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Convierte un logo en monocromo de impresión térmica: ajuste de brillo y contraste y difuminado
        /// Floyd-Steinberg.
        /// </summary>
        private Bitmap PrepararLogoTermico(Image original, int anchoSalida, int altoSalida, double brillo = 10, double contraste = 0.9)
        {
            // Null input throws; both sizes are clamped to at least 1 so the bitmaps can be
            // created.
            if (original == null) throw new ArgumentNullException(nameof(original));
            anchoSalida = Math.Max(1, anchoSalida);
            altoSalida = Math.Max(1, altoSalida);

            using (Bitmap trabajo = new Bitmap(anchoSalida, altoSalida, PixelFormat.Format24bppRgb))
            using (Graphics gTrabajo = Graphics.FromImage(trabajo))
            {
                // The white fill makes transparent areas of the logo white rather than black in
                // the 24-bit working bitmap.
                gTrabajo.Clear(Color.White);
                gTrabajo.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gTrabajo.SmoothingMode = SmoothingMode.None;
                gTrabajo.PixelOffsetMode = PixelOffsetMode.HighQuality;
                gTrabajo.CompositingMode = CompositingMode.SourceOver;
                gTrabajo.DrawImage(original,
                    new Rectangle(0, 0, anchoSalida, altoSalida),
                    0, 0, original.Width, original.Height,
                    GraphicsUnit.Pixel);

                var grises = new double[altoSalida, anchoSalida];
                for (int y = 0; y < altoSalida; y++)
                {
                    for (int x = 0; x < anchoSalida; x++)
                    {
                        Color pixel = trabajo.GetPixel(x, y);
                        // Rec. 601 luminance, then contrast around the 127.5 midpoint plus
                        // brightness, clamped to 0..255. With the defaults, a gray of 100 becomes
                        // (100−127.5)×0.9+127.5+10 = 112.75.
                        double lum = 0.299 * pixel.R + 0.587 * pixel.G + 0.114 * pixel.B;
                        lum = (lum - 127.5) * contraste + 127.5 + brillo;
                        grises[y, x] = Math.Max(0, Math.Min(255, lum));
                    }
                }

                // The caller owns the returned bitmap; it is disposed here only if an exception
                // stops the loop.
                Bitmap resultado = new Bitmap(anchoSalida, altoSalida, PixelFormat.Format24bppRgb);
                try
                {
                    for (int y = 0; y < altoSalida; y++)
                    {
                        for (int x = 0; x < anchoSalida; x++)
                        {
                            double viejo = grises[y, x];
                            // Floyd-Steinberg dithering: threshold 128, and the error is spread
                            // 7/16 right, 3/16 below-left, 5/16 below and 1/16 below-right,
                            // skipping neighbours outside the image. For 112.75 → black, the error
                            // is 112.75 and the right pixel gains about 49.33.
                            double nuevo = viejo < 128 ? 0 : 255;
                            double error = viejo - nuevo;

                            resultado.SetPixel(x, y, nuevo == 0 ? Color.Black : Color.White);

                            if (x + 1 < anchoSalida) grises[y, x + 1] += error * 7d / 16d;
                            if (y + 1 < altoSalida)
                            {
                                if (x > 0) grises[y + 1, x - 1] += error * 3d / 16d;
                                grises[y + 1, x] += error * 5d / 16d;
                                if (x + 1 < anchoSalida) grises[y + 1, x + 1] += error * 1d / 16d;
                            }
                        }
                    }

                    return resultado;
                }
                catch
                {
                    resultado.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Descarga una imagen para impresión desde una URL. La imagen se cachea por URL.
        /// </summary>
        private Image ObtenerImagenLogo(string url)
        {
            // An empty URL returns null without caching. A failed download is not cached, so it is
            // retried at the next logo block.
            if (string.IsNullOrWhiteSpace(url)) return null;
            if (logoCache.TryGetValue(url, out Image cacheada)) return cacheada;
            try
            {
                using (WebClient wc = new WebClient())
                using (MemoryStream ms = new MemoryStream(wc.DownloadData(url)))
                using (Image original = Image.FromStream(ms))
                {
                    // The copy is cached because an image from Image.FromStream depends on its
                    // stream, and that stream is disposed when this block ends.
                    Bitmap copia = new Bitmap(original);
                    logoCache[url] = copia;
                    return copia;
                }
            }
            catch { return null; }
        }

        private void GenerarMotorGraficoFactura(Graphics g, FacturaFiscal factura, bool esMatricial) {
            // Matrix jobs use larger fonts (title 12, body 10 versus 10 and 9), larger margins,
            // and a line width of 65 characters instead of 32.
            using (Font fTitulo = new Font("Courier New", esMatricial ? 12 : 10, FontStyle.Bold), fNormal = new Font("Courier New", esMatricial ? 10 : 9, FontStyle.Regular), fBold = new Font("Courier New", esMatricial ? 10 : 9, FontStyle.Bold)) {
                int y = esMatricial ? 20 : 10, x = esMatricial ? 15 : 5, ancho = esMatricial ? 65 : 32;
                var totales = new Dictionary<string, decimal> { { "subtotal", factura.subtotal }, { "itbis", factura.itbis }, { "total", factura.total } };

                // A missing or empty layout falls back to DefaultLayoutTicket. The totals
                // dictionary holds the only keys that "total" blocks can show.
                List<LayoutBlock> layoutBlocks = factura.layout != null && factura.layout.Count > 0 ? factura.layout : DefaultLayoutTicket(factura);

                ProcesarRenderizadoDeBloques(g, layoutBlocks, totales, null, factura, fTitulo, fNormal, fBold, ancho, x, ref y, esMatricial);
            }
        }

        /// <summary>
        /// Reports always start at x 5, y 10. Without a layout, only a title is printed.
        /// </summary>
        private void GenerarMotorGraficoReporte(Graphics g, ReporteGeneral reporte, bool esMatricial) {
            using (Font fTitulo = new Font("Courier New", esMatricial ? 12 : 10, FontStyle.Bold), fNormal = new Font("Courier New", esMatricial ? 10 : 9, FontStyle.Regular), fBold = new Font("Courier New", esMatricial ? 10 : 9, FontStyle.Bold)) {
                int y = 10, x = 5, ancho = esMatricial ? 65 : 32;

                if (reporte.layout != null && reporte.layout.Count > 0) {
                    var totales = new Dictionary<string, decimal> { { "subtotal", reporte.subtotal }, { "itbis", reporte.itbis }, { "total", reporte.total } };
                    FacturaFiscal dummyFactura = new FacturaFiscal { subtotal = reporte.subtotal, itbis = reporte.itbis, total = reporte.total };
                    ProcesarRenderizadoDeBloques(g, reporte.layout, totales, reporte.formas_pago, dummyFactura, fTitulo, fNormal, fBold, ancho, x, ref y, esMatricial);
                } else {
                    g.DrawString("REPORTE FISCAL", fTitulo, Brushes.Black, x, y);
                }
            }
        }

        /// <summary>
        /// Dibuja los bloques del layout (logo, QR e-CF, encabezados, campos, detalle, formas de pago y totales)
        /// sobre el Graphics de impresión.
        /// </summary>
        private void ProcesarRenderizadoDeBloques(Graphics g, List<LayoutBlock> blocks, Dictionary<string, decimal> totales, List<ReporteFormaPago> formasPago, FacturaFiscal factura, Font fTitulo, Font fNormal, Font fBold, int ancho, int x, ref int y, bool esMatricial)
        {
            // Blocks are drawn top to bottom, and each advances y by its own height; unknown types
            // are ignored.
            foreach (var bloque in blocks)
            {
                Font fuente = bloque.bold ? fBold : fNormal;
                switch (bloque.type)
                {
                    case "logo":
                        if (string.IsNullOrWhiteSpace(bloque.value)) break;
                        Image logoImg = ObtenerImagenLogo(bloque.value);
                        if (logoImg == null) break;

                        int logoMaxWidthPx = esMatricial ? 350 : 200;
                        int logoMaxHeightPx = esMatricial ? 150 : 100;
                        // The logo is scaled to fit 200x100 on tickets (350x150 on matrix) and
                        // never enlarged. For a 400x200 image on a ticket, the scale is min(0.5,
                        // 0.5) = 0.5, giving 200x100.
                        double escala = Math.Min((double)logoMaxWidthPx / logoImg.Width, (double)logoMaxHeightPx / logoImg.Height);
                        escala = Math.Min(escala, 1d);
                        int anchoFinal = Math.Max(1, (int)Math.Round(logoImg.Width * escala));
                        int altoFinal = Math.Max(1, (int)Math.Round(logoImg.Height * escala));

                        // The line width is estimated at 8 units per character. On a ticket, 32×8
                        // = 256, so a 200-wide logo is centred at x + 28.
                        int anchoLineaPx = ancho * 8;
                        int logoX = x + Math.Max(0, (anchoLineaPx - anchoFinal) / 2);

                        if (esMatricial)
                        {
                            g.DrawImage(logoImg, logoX, y, anchoFinal, altoFinal);
                        }
                        else
                        {
                            int dpiX = Math.Max(1, (int)Math.Round(g.DpiX));
                            int dpiY = Math.Max(1, (int)Math.Round(g.DpiY));
                            // The print Graphics measures in hundredths of an inch, so the size is
                            // converted to device dots (200 at 203 dpi → 406). Dithering at that
                            // resolution and drawing back into the same rectangle with
                            // nearest-neighbour keeps about one dot per device dot.
                            int anchoTermico = Math.Max(1, (int)Math.Round(anchoFinal * dpiX / 100d));
                            int altoTermico = Math.Max(1, (int)Math.Round(altoFinal * dpiY / 100d));
                            using (Bitmap preparado = PrepararLogoTermico(logoImg, anchoTermico, altoTermico, 10, 0.9))
                            {
                                // The graphics state is saved and restored so the sharp drawing
                                // modes do not affect the text drawn after the logo.
                                var estado = g.Save();
                                try
                                {
                                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                                    g.SmoothingMode = SmoothingMode.None;
                                    g.PixelOffsetMode = PixelOffsetMode.None;
                                    g.DrawImage(preparado,
                                        new Rectangle(logoX, y, anchoFinal, altoFinal),
                                        0, 0, preparado.Width, preparado.Height,
                                        GraphicsUnit.Pixel);
                                }
                                finally
                                {
                                    g.Restore(estado);
                                }
                            }
                        }
                        // Moves y below the logo plus a 15-unit gap.
                        y += altoFinal + 15;
                        break;
                    case "qr_ecf":
                        // A QR code is drawn only for an NCF starting with "E" that has a qr_url,
                        // using medium error correction and 3 pixels per module. If generation
                        // fails, a centred placeholder line is printed instead.
                        if (factura == null || string.IsNullOrWhiteSpace(factura.ncf) || !factura.ncf.StartsWith("E") || string.IsNullOrWhiteSpace(factura.qr_url)) break;
                        y += 10;
                        try {
                            using (var qrGen = new QRCodeGenerator())
                            using (var qrData = qrGen.CreateQrCode(factura.qr_url, QRCodeGenerator.ECCLevel.M))
                            using (var qrCode = new QRCode(qrData))
                            using (Bitmap qrBitmap = qrCode.GetGraphic(3)) {
                                int anchoQr = qrBitmap.Width;
                                int xQr = x + Math.Max(0, (ancho * 8 - anchoQr) / 2);
                                g.DrawImage(qrBitmap, xQr, y);
                                y += qrBitmap.Height + 5;
                            }
                        } catch {
                            CentrarTexto(g, "[Error al generar QR]", fNormal, ancho, x, ref y);
                        }
                        if (!string.IsNullOrWhiteSpace(factura.codigo_seguridad)) { CentrarTexto(g, "Código de Seguridad:", fBold, ancho, x, ref y); CentrarTexto(g, factura.codigo_seguridad, fNormal, ancho, x, ref y); }
                        if (!string.IsNullOrWhiteSpace(factura.fecha_firma)) { y += 2; CentrarTexto(g, "Fecha Firma:", fBold, ancho, x, ref y); CentrarTexto(g, factura.fecha_firma, fNormal, ancho, x, ref y); }
                        y += 10;
                        break;
                    case "header":
                        if (string.IsNullOrWhiteSpace(bloque.value)) break;
                        CentrarTexto(g, bloque.value, fTitulo, ancho, x, ref y);
                        break;
                    case "subheader":
                        if (string.IsNullOrWhiteSpace(bloque.value)) break;
                        CentrarTexto(g, bloque.value, fuente, ancho, x, ref y);
                        break;
                    case "divider":
                        // The divider character is the first character of value, else the first of
                        // char, else '-'. A space produces a 10-unit gap instead of a line.
                        char ch = string.IsNullOrWhiteSpace(bloque.value) ? (string.IsNullOrWhiteSpace(bloque.@char) ? '-' : bloque.@char[0]) : bloque.value[0];
                        if (ch == ' ') { y += 10; break; }
                        g.DrawString(new string(ch, ancho), fNormal, Brushes.Black, x, y);
                        y += 20;
                        break;
                    case "field":
                        if (string.IsNullOrWhiteSpace(bloque.value)) break;
                        // Any trailing colon on the label is replaced, so "NCF" and "NCF:" both
                        // give "NCF: ".
                        string prefix = !string.IsNullOrWhiteSpace(bloque.label) ? bloque.label.TrimEnd(':') + ": " : "";
                        g.DrawString(prefix + bloque.value, fuente, Brushes.Black, x, y);
                        y += 20;
                        break;
                    case "text":
                        if (string.IsNullOrWhiteSpace(bloque.value)) break;
                        g.DrawString(bloque.value, fuente, Brushes.Black, x, y);
                        y += 20;
                        break;
                    case "items_table":
                        if (factura?.detalles == null) break;
                        // Columns add up to the line width: 4+1+17+1+9 = 32 on tickets and
                        // 4+1+45+1+12 = 63 on matrix. For example, cant 2 and precio 1.5 show "2",
                        // the padded description and "3.00" right-aligned; longer descriptions are
                        // cut.
                        int anchoDesc = esMatricial ? 45 : 17;
                        foreach (var item in factura.detalles)
                        {
                            string desc = item.desc.Length <= anchoDesc ? item.desc.PadRight(anchoDesc) : item.desc.Substring(0, anchoDesc);
                            string linea = item.cant.ToString("0.##").PadRight(4) + " " + desc + " " + (item.cant * item.precio).ToString("N2").PadLeft(esMatricial ? 12 : 9);
                            g.DrawString(linea, fNormal, Brushes.Black, x, y);
                            y += esMatricial ? 22 : 18;
                        }
                        break;
                    case "formas_pago":
                        if (formasPago == null) break;
                        // Only reports pass payment forms; invoices pass null, so this block is
                        // skipped for them. The widths are 18+12 on tickets and 45+15 on matrix.
                        int anchoPago = esMatricial ? 45 : 18;
                        foreach (var pago in formasPago)
                        {
                            string linea = pago.descripcion.PadRight(anchoPago) + pago.total.ToString("N2").PadLeft(esMatricial ? 15 : 12);
                            g.DrawString(linea, fNormal, Brushes.Black, x, y);
                            y += esMatricial ? 22 : 18;
                        }
                        break;
                    case "total":
                        // The key must be exactly subtotal, itbis or total, because the dictionary
                        // comparison is case-sensitive. Without a label, the key is shown
                        // uppercased, e.g. "TOTAL: 1,250.00", right-aligned.
                        var key = bloque.key ?? "";
                        if (!totales.ContainsKey(key)) break;
                        string label = !string.IsNullOrWhiteSpace(bloque.label) ? bloque.label : key.ToUpper();
                        AlinearDerecha(g, label + ": " + totales[key].ToString("N2"), fuente, ancho, x, ref y);
                        break;
                    case "footer":
                        if (!string.IsNullOrWhiteSpace(bloque.value)) CentrarTexto(g, bloque.value, fuente, ancho, x, ref y);
                        break;
                }
            }
        }

        /// <summary>
        /// Used when an invoice has no layout: title, dash rule, bold NCF, item lines and bold
        /// total.
        /// </summary>
        private List<LayoutBlock> DefaultLayoutTicket(FacturaFiscal factura) => new List<LayoutBlock> { new LayoutBlock { type = "header", value = "DOCUMENTO FISCAL" }, new LayoutBlock { type = "divider", value = "-" }, new LayoutBlock { type = "field", label = "NCF", value = factura.ncf, bold = true }, new LayoutBlock { type = "items_table" }, new LayoutBlock { type = "total", label = "TOTAL", key = "total", bold = true } };

        /// <summary>
        /// Centring relies on the monospaced Courier New: text is cut to the line width and padded
        /// by half of the space left, so 10 characters on a 32-wide line get 11 spaces. y advances
        /// by the font height plus 2.
        /// </summary>
        private void CentrarTexto(Graphics g, string texto, Font fuente, int ancho, int x, ref int y) { string line = texto.Length > ancho ? texto.Substring(0, ancho) : texto; string pad = new string(' ', Math.Max(0, (ancho - line.Length) / 2)); g.DrawString(pad + line, fuente, Brushes.Black, x, y); y += fuente.Height + 2; }
        /// <summary>
        /// Pads on the left to the line width; text longer than the width is drawn in full, not
        /// cut.
        /// </summary>
        private void AlinearDerecha(Graphics g, string texto, Font fuente, int ancho, int x, ref int y) { g.DrawString(texto.PadLeft(ancho), fuente, Brushes.Black, x, y); y += fuente.Height + 2; }

        /// <summary>
        /// Disposes the component container, and with it the tray icon, before the base form is
        /// disposed.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && (components != null)) components.Dispose(); base.Dispose(disposing); }
    }
}
