// Stand-in del paquete FontAwesome.Sharp (no lo sirve ningún registro aquí): solo los miembros que RalnoRo
// llama, dibujando los glifos de la familia "FontAwesome" (fonts-font-awesome de Debian).
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace FontAwesome.Sharp
{
    /// <summary>Código de cada glifo en la fuente FontAwesome 4.7.</summary>
    public enum IconChar { ShieldHalved = 0xf132, Print = 0xf02f, Fax = 0xf1ac, FloppyDisk = 0xf0c7, Receipt = 0xf145, FileInvoice = 0xf15c }

    public enum FlipOrientation { Normal, Horizontal, Vertical }

    public static class FormsIconHelper
    {
        public static Bitmap ToBitmap(IconChar icon, Color color, int size, int rotation, FlipOrientation flip)
        {
            Bitmap bmp = new Bitmap(size, size);
            // The glyph is drawn with an installed font family named FontAwesome, and when it is
            // absent GDI+ falls back to a default family. The package instead renders from its own
            // embedded font files.
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font fuente = new Font("FontAwesome", size * 0.8f, GraphicsUnit.Pixel))
            using (Brush pincel = new SolidBrush(color))
            using (StringFormat centro = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                g.TranslateTransform(size / 2f, size / 2f);
                g.RotateTransform(rotation);
                g.ScaleTransform(flip == FlipOrientation.Horizontal ? -1 : 1, flip == FlipOrientation.Vertical ? -1 : 1);
                g.DrawString(((char)icon).ToString(), fuente, pincel, 0, 0, centro);
            }
            return bmp;
        }
    }

    public class IconPictureBox : PictureBox
    {
        private IconChar iconChar; private Color iconColor = Color.Black; private int iconSize = 32;
        public IconChar IconChar { get => iconChar; set { iconChar = value; Redibujar(); } }
        public Color IconColor { get => iconColor; set { iconColor = value; Redibujar(); } }
        public int IconSize { get => iconSize; set { iconSize = value; Redibujar(); } }
        private void Redibujar() { Image vieja = Image; Image = FormsIconHelper.ToBitmap(iconChar, iconColor, iconSize, 0, FlipOrientation.Normal); vieja?.Dispose(); }
    }

    public class IconButton : Button
    {
        private IconChar iconChar; private Color iconColor = Color.Black; private int iconSize = 32;
        public IconChar IconChar { get => iconChar; set { iconChar = value; Redibujar(); } }
        public Color IconColor { get => iconColor; set { iconColor = value; Redibujar(); } }
        public int IconSize { get => iconSize; set { iconSize = value; Redibujar(); } }
        private void Redibujar() { Image vieja = Image; Image = FormsIconHelper.ToBitmap(iconChar, iconColor, iconSize, 0, FlipOrientation.Normal); vieja?.Dispose(); }
    }
}
