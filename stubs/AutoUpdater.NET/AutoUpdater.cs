// Stand-in del paquete Autoupdater.NET.Official (no lo sirve ningún registro aquí): solo AutoUpdater.Start.
// Lee el feed XML (<item><version/><url/></item>) y, si su versión es más nueva que la del programa,
// pregunta al usuario y abre la URL de descarga.
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        public static void Start(string appCast)
        {
            Version actual = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
            SynchronizationContext ui = SynchronizationContext.Current ?? new SynchronizationContext();
            Task.Run(() =>
            {
                try
                {
                    XElement item;
                    using (WebClient wc = new WebClient()) item = XDocument.Parse(wc.DownloadString(appCast)).Descendants("item").First();
                    Version nueva = new Version(item.Element("version").Value.Trim());
                    if (nueva <= actual) return;
                    ui.Post(_ =>
                    {
                        if (MessageBox.Show($"Hay una nueva versión {nueva} disponible (instalada: {actual}). ¿Desea actualizar ahora?", "Actualización disponible", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                            Process.Start(item.Element("url").Value.Trim());
                    }, null);
                }
                catch { /* feed inaccesible o inválido: no se muestra nada */ }
            });
        }
    }
}
