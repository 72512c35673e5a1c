/*
 * Drives a live FormPrincipal through its private controls and its protocol entry point, then
 * checks what reaches the print queues and which dialogs appeared. One background STA thread,
 * started by the static field ui, owns every form, and each interaction is marshalled onto it
 * through EnUi. Trabajo waits for the next new file in a queue folder under Spool. Settings are
 * rewritten before each test, and Uri signs documents with the same key stored in SecretoHmac.
 * Tests run one at a time because they share that thread, the dialog queue and the queues.
 */
using FontAwesome.Sharp;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalnoRo.Tests
{
    /// <summary>
    /// Los trabajos del programa, por su propio código: requieren un display (Xvfb) y las colas de CUPS de
    /// stubs/cups/iniciar-cups.sh. Los formularios viven en un hilo de interfaz propio, donde un temporizador
    /// cierra cada MessageBox y anota su texto.
    /// </summary>
    public class Pruebas : IDisposable
    {
        /// <summary>
        /// Ticket and Matricial name the two queues the tests expect to exist. Clave is both saved
        /// as the form's key and used by Uri to sign.
        /// </summary>
        private const string Ticket = "RalnoRo-Ticket", Matricial = "RalnoRo-Matricial", Clave = "clave de esta instalación";
        /// <summary>
        /// Root folder holding one subfolder per queue, where Trabajo looks for new jobs.
        /// </summary>
        private static readonly string Spool = Environment.GetEnvironmentVariable("RALNORO_SPOOL") ?? "/tmp/ralnoro-spool";
        /// <summary>
        /// Collects the text of every modal dialog closed by the UI thread's timer, in order. Each
        /// test empties it in the constructor and compares it at the end.
        /// </summary>
        private static readonly ConcurrentQueue<string> dialogos = new ConcurrentQueue<string>();
        /// <summary>
        /// Static, so the UI thread starts once, on first use of the class, and serves every test
        /// instance.
        /// </summary>
        private static readonly Control ui = IniciarHiloUi();
        private readonly FormPrincipal form;

        /// <summary>
        /// xUnit builds one instance per test, so every test starts with no dialogs, both queues
        /// selected, 24 pins, accents removed and a freshly shown form.
        /// </summary>
        public Pruebas()
        {
            while (dialogos.TryDequeue(out _)) { }
            // The settings go in before the form is built, because the startup test expects the
            // form to show these saved values.
            Configurar(Ticket, Matricial, 24, true);
            Properties.Settings.Default["SecretoHmac"] = Clave;
            form = EnUi(() => { var f = new FormPrincipal(); f.Show(); return f; });
        }

        /// <summary>
        /// Disposed on the UI thread that created the form, as Windows Forms requires.
        /// </summary>
        public void Dispose() => EnUi(() => form.Dispose());

        [Fact]
        public void AlIniciarMuestraUuidImpresorasYConfiguracionGuardadaYRegistraElProtocolo()
        {
            // This only checks that the text parses as a GUID, so it holds for both the WMI value
            // and the machine-name hash.
            Assert.True(Guid.TryParse(Campo<TextBox>("txtUUID").Text, out _));
            ComboBox ticket = Campo<ComboBox>("cmbImpresoraTicket");
            // Index 0 is this placeholder, which later tests select to mean no printer.
            Assert.Equal("--- SELECCIONE IMPRESORA ---", ticket.Items[0]);
            Assert.Contains(Matricial, ticket.Items.Cast<string>());
            Assert.Equal(Ticket, ticket.SelectedItem);
            Assert.Equal(Matricial, Campo<ComboBox>("cmbImpresoraMatrix").SelectedItem);
            // Index 1 corresponds to the 24 pins saved by the constructor, and index 0 is saved as
            // 9 pins.
            Assert.Equal(1, Campo<ComboBox>("cmbCabezal").SelectedIndex);
            Assert.True(Campo<CheckBox>("chkSinAcentos").Checked);
            // The protocol command quotes both the executable path and %1, the URI the shell
            // substitutes.
            using (RegistryKey comando = Registry.CurrentUser.OpenSubKey(@"Software\Classes\ralnoro\shell\open\command"))
                Assert.Equal($"\"{Application.ExecutablePath}\" \"%1\"", comando.GetValue(""));
        }

        [Fact]
        public void ElDescubrimientoRespondeElUuidDePantallaConCors()
        {
            using (HttpClient cliente = new HttpClient())
            {
                string json = null;
                // The discovery listener may not be up yet when the form shows. The GET is retried
                // up to 50 times, 100 ms apart, for about five seconds.
                for (int i = 0; json == null && i < 50; i++)
                    try { json = cliente.GetStringAsync("http://127.0.0.1:8088/ralnoro/").Result; } catch { Thread.Sleep(100); }
                Assert.Equal(Campo<TextBox>("txtUUID").Text, JsonDocument.Parse(json).RootElement.GetProperty("uuid").GetString());

                // A preflight from the accepted origin must be answered with 200 and that same
                // origin echoed back.
                var opciones = new HttpRequestMessage(HttpMethod.Options, "http://127.0.0.1:8088/ralnoro/");
                opciones.Headers.Add("Origin", "https://app.vendor.example");
                HttpResponseMessage respuesta = cliente.SendAsync(opciones).Result;
                Assert.Equal(200, (int)respuesta.StatusCode);
                Assert.Equal("https://app.vendor.example", respuesta.Headers.GetValues("Access-Control-Allow-Origin").Single());

                // A request from another origin still gets an answer, but without
                // Access-Control-Allow-Origin, so a browser would hide the reply from that page.
                var ajena = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:8088/ralnoro/");
                ajena.Headers.Add("Origin", "https://app.example");
                Assert.False(cliente.SendAsync(ajena).Result.Headers.Contains("Access-Control-Allow-Origin"));
            }
        }

        [Fact]
        public void GuardarConfiguracionPersisteLaSeleccion()
        {
            EnUi(() =>
            {
                // The placeholder is saved as an empty matrix printer name, and cabezal index 0 is
                // saved as 9 pins.
                Campo<ComboBox>("cmbImpresoraMatrix").SelectedIndex = 0;
                Campo<ComboBox>("cmbCabezal").SelectedIndex = 0;
                Campo<CheckBox>("chkSinAcentos").Checked = false;
                Campo<IconButton>("btnGuardarConfig").PerformClick();
            });
            Assert.Equal(new[] { "Configuración de impresoras guardada exitosamente." }, dialogos);
            // Reload rereads the stored values, so the asserts check what was persisted and not
            // only what is in memory.
            Properties.Settings.Default.Reload();
            Assert.Equal(Ticket, Properties.Settings.Default.PrinterTicket);
            Assert.Equal("", Properties.Settings.Default.PrinterMatrix);
            Assert.Equal(9, Properties.Settings.Default.MatrixAgujas);
            Assert.False(Properties.Settings.Default.MatrixSinAcentos);
        }

        [Fact]
        public void ProbarTicketImprimeEnLaTermicaYSinImpresoraAvisa()
        {
            // The ticket queue stores each job as PostScript, so only its header is checked.
            Assert.StartsWith("%!PS", Encoding.ASCII.GetString(Trabajo("ticket", () => Campo<IconButton>("btnProbarTicket").PerformClick())));

            // With the placeholder selected nothing may be queued. The wait is cut to 3 seconds
            // because null is the expected result.
            Assert.Null(Trabajo("ticket", () => { Campo<ComboBox>("cmbImpresoraTicket").SelectedIndex = 0; Campo<IconButton>("btnProbarTicket").PerformClick(); }, 3));
            Assert.Equal(new[] { "Seleccione una impresora válida en el menú desplegable." }, dialogos);
        }

        [Fact]
        public void ProbarMatricialEnviaEscpConElCabezalYLosAcentosDePantalla()
        {
            byte[] datos = Trabajo("matricial", () =>
            {
                Campo<CheckBox>("chkSinAcentos").Checked = false;
                Campo<IconButton>("btnProbarMatrix").PerformClick();
            });
            // The saved setting removes accents, but the checkbox was just cleared on screen, so
            // the table commands in the header prove the on-screen value is used.
            Assert.StartsWith("\x1B@\x1B" + "C\x21\x1BP\x1B(t\x03\x00\x01\x03\x00\x1Bt\x01\x1B" + "ERALNORO \xFA PRUEBA", Encoding.GetEncoding(28591).GetString(datos), StringComparison.Ordinal);
            // ESC * 39 (the apostrophe) is the 24-pin bit-image mode EscribirQr writes, so the
            // test page carries a QR.
            Assert.Contains("\x1B*\x27", Encoding.GetEncoding(28591).GetString(datos), StringComparison.Ordinal);
            Assert.Empty(dialogos);
        }

        [Fact]
        public void CerrarLaVentanaLaOcultaEnLaBandeja()
        {
            // Closing must neither dispose the form nor keep it visible, and the tray menu item
            // shows it again.
            EnUi(() => form.Close());
            Assert.False(form.IsDisposed);
            Assert.False(form.Visible);
            EnUi(() => Campo<ToolStripMenuItem>("menuAbrir").PerformClick());
            Assert.True(form.Visible);
        }

        [Fact]
        public void IniciarConWindowsAlternaElValorDeRun()
        {
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").Dispose();   // Windows siempre la tiene; el registro de Mono, no
            ToolStripMenuItem menu = Campo<ToolStripMenuItem>("menuAutoInicio");
            bool antes = menu.Checked;
            // Each click flips whether a RalnoRo value exists under Run. The second click restores
            // the starting state, so the registry is left as it was found.
            EnUi(() => menu.PerformClick());
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal(!antes, run.GetValue("RalnoRo") != null);
            EnUi(() => menu.PerformClick());
            Assert.Equal(antes, menu.Checked);
        }

        [Fact]
        public void LasFacturasFirmadasSeDibujanEnSuImpresoraConElQrDelECF()
        {
            var factura = new FacturaFiscal
            {
                ncf = "E310000000001", qr_url = "https://ecf.example/consulta?rnc=1", codigo_seguridad = "AB12CD", total = 118,
                detalles = new List<DetalleFactura> { new DetalleFactura { desc = "Café", cant = 2, precio = 59 } },
                layout = new List<LayoutBlock> { new LayoutBlock { type = "header", value = "MI EMPRESA" }, new LayoutBlock { type = "items_table" }, new LayoutBlock { type = "qr_ecf" } }
            };
            // The print command goes to the ticket queue and matrix to the dot-matrix queue, both
            // as PostScript. /ImageMatrix belongs to an image dictionary, expected here because of
            // the qr_ecf block.
            string ticket = Encoding.ASCII.GetString(Trabajo("ticket", () => form.ProcesarJsonDesdeUri(Uri("print", factura))));
            Assert.StartsWith("%!PS", ticket);
            Assert.Contains("/ImageMatrix", ticket);
            Assert.StartsWith("%!PS", Encoding.ASCII.GetString(Trabajo("matricial", () => form.ProcesarJsonDesdeUri(Uri("matrix", factura)))));
            Assert.Empty(dialogos);

            factura.layout = null;   // el diseño por omisión lleva el NCF
            ticket = Encoding.ASCII.GetString(Trabajo("ticket", () => form.ProcesarJsonDesdeUri(Uri("print", factura))));
            // The regex removes the kerning numbers that PostScript text can carry between string
            // pieces, such as ") -12 (", so the NCF label can be matched as one string.
            Assert.Contains("(NCF: E310000000001)", Regex.Replace(ticket, @"\)\s*-?\d+\s*\(", ""));
        }

        [Fact]
        public void ElTextoMatricialSaleEnEscpConLaConfiguracionGuardadaYUnaImpresoraDesconocidaDaError()
        {
            var texto = new TextoMatricial { documento = "Conduce", columnas = 80, lineas_pagina = 33, paginas = new List<List<string>> { new List<string> { "[B]Señor[/B]" }, new List<string> { "Hoja 2" } } };
            // The matrixtext job must equal Construir's output byte for byte with the saved 24
            // pins and accents removed, so the queue stores ESC/P unchanged.
            Assert.Equal(EscpMatricial.Construir(texto, 24, true), Trabajo("matricial", () => form.ProcesarJsonDesdeUri(Uri("matrixtext", texto))));

            // Pointing the matrix setting at a queue that does not exist makes the send fail, and
            // exactly one dialog must report it.
            Configurar(Ticket, "NoExiste", 9, false);
            EnUi(() => form.ProcesarJsonDesdeUri(Uri("matrixtext", texto)));
            Assert.StartsWith("Error enviando a la matricial: ", dialogos.Single());
        }

        [Fact]
        public void ElReporteSeDibujaEnLaTermica()
        {
            var reporte = new ReporteGeneral
            {
                total = 1180, formas_pago = new List<ReporteFormaPago> { new ReporteFormaPago { descripcion = "Efectivo", total = 1180 } },
                layout = new List<LayoutBlock> { new LayoutBlock { type = "formas_pago" }, new LayoutBlock { type = "total", key = "total" } }
            };
            Assert.StartsWith("%!PS", Encoding.ASCII.GetString(Trabajo("ticket", () => form.ProcesarJsonDesdeUri(Uri("report", reporte)))));
            Assert.Empty(dialogos);
        }

        [Fact]
        public void UnaFirmaInvalidaNoImprime()
        {
            // The envelope is signed with a key other than the saved one. The invoice is empty
            // because nothing should print anyway.
            Assert.Null(Trabajo("ticket", () => form.ProcesarJsonDesdeUri(Uri("print", new FacturaFiscal(), "CAMBIAR_SECRETO_HMAC")), 3));
            Assert.Equal(new[] { "Firma digital inválida. Ticket denegado." }, dialogos);
        }

        [Fact]
        public void SinImpresoraConfiguradaAvisa()
        {
            Configurar("", Matricial, 9, false);
            // With an empty ticket printer setting, the report stops with the configuration
            // warning and queues nothing.
            Assert.Null(Trabajo("ticket", () => form.ProcesarJsonDesdeUri(Uri("report", new ReporteGeneral())), 3));
            Assert.Equal(new[] { "Falta configurar la impresora." }, dialogos);
        }

        /// <summary>
        /// Changes only the in-memory settings without saving. The unknown-printer test relies on
        /// the form reading them when each command runs.
        /// </summary>
        private static void Configurar(string ticket, string matricial, int agujas, bool sinAcentos)
        {
            Properties.Settings.Default.PrinterTicket = ticket;
            Properties.Settings.Default.PrinterMatrix = matricial;
            Properties.Settings.Default.MatrixAgujas = agujas;
            Properties.Settings.Default.MatrixSinAcentos = sinAcentos;
        }

        /// <summary>
        /// Serializes the document, signs its UTF-8 bytes with HMAC-SHA256 under the key, wraps
        /// JSON and signature in a SignedPayload, and Base64-encodes that after the command.
        /// BitConverter.ToString gives uppercase pairs joined by dashes, such as "AB-12", so
        /// removing the dashes leaves plain uppercase hex.
        /// </summary>
        private static string Uri(string comando, object documento, string clave = Clave)
        {
            string json = JsonSerializer.Serialize(documento);
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(clave)))
            {
                string firma = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(json))).Replace("-", "");
                return $"ralnoro://{comando}/" + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new SignedPayload { payload_json = json, firma = firma })));
            }
        }

        /// <summary>Ejecuta la acción en la interfaz y devuelve el primer trabajo nuevo de la cola, o null.</summary>
        private static byte[] Trabajo(string cola, Action accion, int segundos = 20)
        {
            string carpeta = Path.Combine(Spool, cola);
            // Files already present are noted first, so a job left over from an earlier test is
            // not taken for the new one.
            var antes = new HashSet<string>(Directory.GetFiles(carpeta));
            EnUi(accion);
            // Polls every 200 ms, five times a second, so the default 20 seconds gives 100 tries.
            // Null means no new file arrived in that time.
            for (int i = 0; i < segundos * 5; i++)
            {
                Thread.Sleep(200);
                string nuevo = Directory.GetFiles(carpeta).FirstOrDefault(f => !antes.Contains(f));
                // The extra 300 ms gives the queue time to finish writing the file before it is
                // read whole.
                if (nuevo != null) { Thread.Sleep(300); return File.ReadAllBytes(nuevo); }
            }
            return null;
        }

        /// <summary>
        /// Reads a private field by reflection. A wrong name makes GetField return null and
        /// GetValue then throw, and a wrong type fails the cast.
        /// </summary>
        private T Campo<T>(string nombre) => (T)typeof(FormPrincipal).GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        /// <summary>
        /// Invoke blocks until the delegate has run on the UI thread and rethrows its exception to
        /// the test.
        /// </summary>
        private static T EnUi<T>(Func<T> funcion) => (T)ui.Invoke(funcion);
        private static void EnUi(Action accion) => ui.Invoke(accion);

        private static Control IniciarHiloUi()
        {
            Control control = null;
            // The caller waits on listo until the control's handle and the timer exist on the new
            // thread. Invoke needs that handle, which belongs to the thread that created it.
            using (ManualResetEventSlim listo = new ManualResetEventSlim())
            {
                Thread hilo = new Thread(() =>
                {
                    control = new Control();
                    control.CreateControl();
                    // Every 100 ms the timer closes any modal form, which is how MessageBox calls
                    // made under test return instead of blocking.
                    System.Windows.Forms.Timer cierre = new System.Windows.Forms.Timer { Interval = 100 };
                    cierre.Tick += (s, e) =>
                    {
                        foreach (Form dialogo in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                        {
                            // The message body is read from the private msgbox_text field, and
                            // where that field is missing the dialog's caption is recorded
                            // instead.
                            dialogos.Enqueue(dialogo.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialogo) as string ?? dialogo.Text);
                            dialogo.Close();
                        }
                    };
                    cierre.Start();
                    listo.Set();
                    // Application.Run without a form keeps the message loop alive for the whole
                    // run. IsBackground lets the test process exit without stopping it.
                    Application.Run();
                }) { IsBackground = true };
                // Windows Forms controls and their dialogs need a single-threaded apartment.
                hilo.SetApartmentState(ApartmentState.STA);
                hilo.Start();
                listo.Wait();
            }
            return control;
        }
    }
}
