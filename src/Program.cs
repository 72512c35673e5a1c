using System;
using System.Windows.Forms;

namespace RalnoRo
{
    static class Program
    {
        /// <summary>
        /// Punto de entrada. El protocolo ralnoro:// registrado abre el ejecutable con la URI como primer argumento.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            FormPrincipal form = new FormPrincipal();
            if (args.Length > 0 && args[0].StartsWith("ralnoro://", StringComparison.OrdinalIgnoreCase))
                form.Shown += (s, e) => form.ProcesarJsonDesdeUri(args[0]);
            Application.Run(form);
        }
    }
}
