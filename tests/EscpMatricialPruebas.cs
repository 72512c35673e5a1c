/*
 * Checks the exact bytes that EscpMatricial.Construir emits. They are read back through Latin-1
 * (code page 28591), so each byte becomes one char of the same value and the expected streams can
 * be written as escaped strings. The cases cover the character table per head, accent folding,
 * bold tags, column cut, pagination, pitch choice and the QR bit-image bands.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace RalnoRo.Tests
{
    public class EscpMatricialPruebas
    {
        private static string Escp(int agujas, bool sinAcentos, int columnas, params List<string>[] paginas) =>
            Encoding.GetEncoding(28591).GetString(EscpMatricial.Construir(new TextoMatricial { columnas = columnas, lineas_pagina = 33, paginas = new List<List<string>>(paginas) }, agujas, sinAcentos));

        [Fact]
        public void LaTablaDeCaracteresDependeDelCabezalYSinAcentosLosPliega()
        {
            var linea = new List<string> { "¿Ávila ñ «ü»·¡" };
            // 0x21 after ESC C is the 33 lines per page set by Escp. Only the 24-pin stream sends
            // ESC ( t before ESC t 1, and with sinAcentos both table commands are left out while
            // the marks and signs fold to ASCII.
            Assert.Equal("\x1B@\x1B" + "C\x21\x1BP\x1Bt\x01" + "\xA8" + "Avila \xA4 \xAE\x81\xAF\xFA\xAD\r\n\f", Escp(9, false, 80, linea));
            Assert.Equal("\x1B@\x1B" + "C\x21\x1BP\x1B(t\x03\x00\x01\x03\x00\x1Bt\x01" + "\xA8\xB5vila \xA4 \xAE\x81\xAF\xFA\xAD\r\n\f", Escp(24, false, 80, linea));
            Assert.Equal("\x1B@\x1B" + "C\x21\x1BP" + "?Avila n \"u\".!\r\n\f", Escp(24, true, 80, linea));
        }

        [Fact]
        public void NegritaPasoDeCaracteresCorteYPaginas()
        {
            // With 5 columns the bold tags take no width, so "12" plus "345" fill the cap and
            // "6789" is cut. "Hoja 2" likewise loses its sixth character, and each page ends in
            // its own form feed.
            Assert.Equal("\x1B@\x1B" + "C\x21\x1BP\x1B" + "E12\x1B" + "F345\r\n\fHoja \r\n\f", Escp(9, true, 5, new List<string> { "[B]12[/B]3456789" }, new List<string> { "Hoja 2" }));
            // 96 columns is not above 96, so it stays at 12 cpi (ESC M). 136 is above 96 and gets
            // ESC P followed by 0x0F, and an empty page still yields its form feed.
            Assert.Equal("\x1B@\x1B" + "C\x21\x1BM\f", Escp(9, true, 96, new List<string>()));
            Assert.Equal("\x1B@\x1B" + "C\x21\x1BP\x0F\f", Escp(9, true, 136, new List<string>()));
        }

        [Fact]
        public void ElQrSaleEnBandasDeImagenDeBitsSegunElCabezal()
        {
            string nueve = Escp(9, true, 80, new List<string> { "[QR:4]hola" }), veinticuatro = Escp(24, true, 80, new List<string> { "[QR:4]hola" });
            // 29 módulos (versión 1 con su margen): 9 agujas, 48 puntos → escala 1, 4 bandas de 8; 24 agujas, 120 puntos → escala 4, 5 bandas de 24.
            Assert.Matches("^\x1B" + "A\x08(\x1B\\*\x05\x1D\x00[\\s\\S]{29}\r\n){4}\x1B" + "2\f$", nueve.Substring(7));
            // Substring(7) skips ESC @, ESC C 33 and ESC P, which are 2+3+2 bytes. At 24 pins the
            // side is 29*4 = 116 = 0x74 dots, each band repeats ESC * 39 (the apostrophe), and
            // each column takes 3 bytes, so a band holds 116*3 = 348.
            Assert.Matches("^\x1B" + "3\x18(\x1B\\*'\x74\x00[\\s\\S]{348}\r\n){5}\x1B" + "2\f$", veinticuatro.Substring(7));
            // Columna 16, tras el margen de 4 módulos: puntos 8-15 en blanco, 16-23 ya en el patrón de posición.
            Assert.Equal("\x00\xFF", veinticuatro.Substring(7 + 3 + 5 + 16 * 3 + 1, 2));
        }
    }
}
