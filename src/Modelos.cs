/*
 * Plain data classes that a JSON serializer fills from the documents received by the program. They
 * cover invoice and report content with their rows, the layout blocks that list what to draw, the
 * text pages for the dot-matrix printer, and the signed envelope that carries any of these as a
 * JSON string next to its signature. They hold no logic of their own.
 */
using System.Collections.Generic;

namespace RalnoRo
{
    // Documentos que llegan por ralnoro://; los nombres de las propiedades son los del JSON.

    public class FacturaFiscal
    {
        public string ncf { get; set; }
        public string qr_url { get; set; }
        public string codigo_seguridad { get; set; }
        public string fecha_firma { get; set; }
        public decimal subtotal { get; set; }
        public decimal itbis { get; set; }
        public decimal total { get; set; }
        public List<LayoutBlock> layout { get; set; }
        public List<DetalleFactura> detalles { get; set; }
    }

    public class DetalleFactura
    {
        public string desc { get; set; }
        public decimal cant { get; set; }
        public decimal precio { get; set; }
    }

    public class ReporteGeneral
    {
        public decimal subtotal { get; set; }
        public decimal itbis { get; set; }
        public decimal total { get; set; }
        public List<LayoutBlock> layout { get; set; }
        public List<ReporteFormaPago> formas_pago { get; set; }
    }

    public class ReporteFormaPago
    {
        public string descripcion { get; set; }
        public decimal total { get; set; }
    }

    public class LayoutBlock
    {
        public string type { get; set; }
        public string value { get; set; }
        public string label { get; set; }
        public string key { get; set; }
        /// <summary>
        /// The @ prefix escapes the C# keyword, so the property is named char to match its key.
        /// </summary>
        public string @char { get; set; }
        public bool bold { get; set; }
    }

    public class TextoMatricial
    {
        public string documento { get; set; }
        /// <summary>
        /// Caps the characters printed per line in EscpMatricial.Construir, and 0 or less means no
        /// cap. Above 80 it selects 12 cpi, and above 96 condensed 10 cpi.
        /// </summary>
        public int columnas { get; set; }
        /// <summary>
        /// Construir writes this as a single byte after ESC C, and only when it is positive. With
        /// 0, no page length command is sent.
        /// </summary>
        public int lineas_pagina { get; set; }
        /// <summary>
        /// Each inner list is one page that Construir closes with a form feed, and null gives no
        /// pages. A line may be a whole [QR:n] marker or carry [B] and [/B] tags.
        /// </summary>
        public List<List<string>> paginas { get; set; }
    }

    /// <summary>Documento JSON firmado: firma = HMAC-SHA256 de payload_json en hexadecimal mayúscula.</summary>
    public class SignedPayload
    {
        public string payload_json { get; set; }
        public string firma { get; set; }
    }

    /// <summary>
    /// Both subclasses add no members, so they deserialize exactly like SignedPayload.
    /// </summary>
    public class SignedTextPayload : SignedPayload { }

    public class SignedReportPayload : SignedPayload { }
}
