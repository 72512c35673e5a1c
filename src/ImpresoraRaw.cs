/*
 * Sends a byte array to a named printer through the Windows spooler as one RAW job with a single
 * page, using the Ansi winspool entry points. Enviar opens a printer handle, then starts a
 * document whose datatype RAW makes the spooler pass the bytes to the device unchanged, then
 * writes them, then ends the page and the document. The handle is closed on every path, and any
 * failed step ends in a Win32Exception carrying the last Win32 error.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RalnoRo
{
    /// <summary>
    /// Envía bytes sin procesar (RAW) a una impresora por el spooler de Windows.
    /// </summary>
    public static class ImpresoraRaw
    {
        /// <summary>
        /// The sequential Ansi layout passes the three strings in the order of the native
        /// DOC_INFO_1. pOutputFile is left null, so the job goes to the printer's port and not to a
        /// file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOC_INFO_1 { public string pDocName; public string pOutputFile; public string pDatatype; }

        /// <summary>
        /// SetLastError on every import lets Enviar read the failure code with
        /// Marshal.GetLastWin32Error right after a false or zero return.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOC_INFO_1 pDocInfo);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        public static void Enviar(string impresora, string documento, byte[] datos)
        {
            if (!OpenPrinter(impresora, out IntPtr hPrinter, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                if (StartDocPrinter(hPrinter, 1, new DOC_INFO_1 { pDocName = documento, pDatatype = "RAW" }) == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
                // The && chain stops at the first call that returns false, so a failed
                // StartPagePrinter skips both the write and EndPagePrinter. The written-byte count
                // is discarded.
                bool escrito = StartPagePrinter(hPrinter) && WritePrinter(hPrinter, datos, datos.Length, out _) && EndPagePrinter(hPrinter);
                // The non-short-circuit | makes EndDocPrinter run even when a page step failed, so
                // the job is closed before the exception is thrown.
                if (!EndDocPrinter(hPrinter) | !escrito) throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally { ClosePrinter(hPrinter); }
        }
    }
}
