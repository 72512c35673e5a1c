using QRCoder;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RalnoRo
{
    /// <summary>
    /// Convierte un TextoMatricial en comandos ESC/P (9 agujas) o ESC/P2 (24 agujas) para enviar en bruto:
    /// largo de página, paso de caracteres según columnas, negrita con [B]...[/B], códigos QR con [QR:n]datos
    /// (n = líneas de texto de alto) y tabla de caracteres PC437 / PC850, o texto sin acentos.
    /// </summary>
    public static class EscpMatricial
    {
        private const byte ESC = 0x1B;

        public static byte[] Construir(TextoMatricial doc, int agujas, bool sinAcentos)
        {
            bool lq = agujas >= 24;
            Encoding tabla = sinAcentos ? Encoding.ASCII : Encoding.GetEncoding(lq ? 850 : 437);
            int limite = doc.columnas > 0 ? doc.columnas : int.MaxValue;
            MemoryStream salida = new MemoryStream();

            Escribir(salida, ESC, (byte)'@');
            if (doc.lineas_pagina > 0) Escribir(salida, ESC, (byte)'C', (byte)doc.lineas_pagina);
            if (doc.columnas > 96) Escribir(salida, ESC, (byte)'P', 0x0F);   // condensado: hasta 137 columnas
            else Escribir(salida, ESC, doc.columnas > 80 ? (byte)'M' : (byte)'P');   // 12 o 10 cpi
            if (!sinAcentos)
            {
                if (lq) Escribir(salida, ESC, (byte)'(', (byte)'t', 3, 0, 1, 3, 0);   // tabla 1 = PC850
                Escribir(salida, ESC, (byte)'t', 1);
            }

            foreach (List<string> pagina in doc.paginas ?? new List<List<string>>())
            {
                foreach (string linea in pagina)
                {
                    Match qr = Regex.Match(linea ?? "", @"^\[QR:(\d+)\](.*)$");
                    if (qr.Success) { EscribirQr(salida, qr.Groups[2].Value, int.Parse(qr.Groups[1].Value), lq); continue; }

                    int impresos = 0;
                    foreach (string parte in Regex.Split(linea ?? "", @"(\[/?B\])"))
                    {
                        if (parte == "[B]") Escribir(salida, ESC, (byte)'E');
                        else if (parte == "[/B]") Escribir(salida, ESC, (byte)'F');
                        else
                        {
                            string texto = parte.Substring(0, Math.Min(parte.Length, limite - impresos));
                            impresos += texto.Length;
                            Escribir(salida, tabla.GetBytes(sinAcentos ? QuitarAcentos(texto) : texto));
                        }
                    }
                    Escribir(salida, 0x0D, 0x0A);
                }
                Escribir(salida, 0x0C);   // la próxima página empieza en su principio
            }
            return salida.ToArray();
        }

        /// <summary>
        /// QR en imagen de bits: bandas de 8 puntos a 72x72 ppp (ESC * 5) o de 24 a 180x180 ppp (ESC * 39),
        /// escalado para ocupar unas <paramref name="lineas"/> líneas de 1/6".
        /// </summary>
        private static void EscribirQr(MemoryStream salida, string datos, int lineas, bool lq)
        {
            List<BitArray> modulos;
            using (QRCodeGenerator generador = new QRCodeGenerator())
            using (QRCodeData qr = generador.CreateQrCode(datos, QRCodeGenerator.ECCLevel.M))
                modulos = qr.ModuleMatrix;

            int banda = lq ? 24 : 8;
            int escala = Math.Max(1, lineas * (lq ? 30 : 12) / modulos.Count), lado = modulos.Count * escala;
            if (lq) Escribir(salida, ESC, (byte)'3', 24); else Escribir(salida, ESC, (byte)'A', 8);
            for (int y0 = 0; y0 < lado; y0 += banda)
            {
                Escribir(salida, ESC, (byte)'*', (byte)(lq ? 39 : 5), (byte)(lado % 256), (byte)(lado / 256));
                for (int x = 0; x < lado; x++)
                    for (int y = y0; y < y0 + banda; y += 8)
                    {
                        int columna = 0;
                        for (int bit = 0; bit < 8; bit++)
                            if (y + bit < lado && modulos[(y + bit) / escala][x / escala]) columna |= 0x80 >> bit;
                        salida.WriteByte((byte)columna);
                    }
                Escribir(salida, 0x0D, 0x0A);
            }
            Escribir(salida, ESC, (byte)'2');   // vuelve a 1/6"
        }

        private static string QuitarAcentos(string texto)
        {
            StringBuilder plano = new StringBuilder();
            foreach (char c in texto.Normalize(NormalizationForm.FormD))
            {
                int signo = "¿¡«»·".IndexOf(c);
                if (signo >= 0) plano.Append("?!\"\"."[signo]);
                else if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) plano.Append(c);
            }
            return plano.ToString();
        }

        private static void Escribir(MemoryStream salida, params byte[] bytes) => salida.Write(bytes, 0, bytes.Length);
    }
}
