using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Quasavia.Services.Notifiche;

public static partial class SchedaStatoVolo
{
    private const int Larghezza = 640;
    private const int Altezza = 360;
    private const double AreaRotta = 300;

    /// <summary>
    /// The card as a PNG: the text on the left, the route scaled into a box on the right with the
    /// aircraft's position. Null when there is nothing to draw the route from.
    /// </summary>
    public static byte[]? GeneraPng(StatoVolo stato, ProgressoVolo progresso, string? evento)
    {
        var punti = stato.Rotta.Append((stato.Lat, stato.Lon)).ToList();
        if (stato.Rotta.Count < 2) return null;

        var visuale = new DrawingVisual();
        using (var disegno = visuale.RenderOpen())
        {
            disegno.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x1E, 0x23, 0x2B)), null, new Rect(0, 0, Larghezza, Altezza));
            var testo = new FormattedText(ComponiTesto(stato, progresso, evento), CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 14, Brushes.WhiteSmoke, 1.0) { MaxTextWidth = 300 };
            disegno.DrawText(testo, new Point(16, 16));

            // Equirectangular box around route and aircraft, longitudes shrunk by the mean latitude.
            double latMin = punti.Min(p => p.Lat), latMax = punti.Max(p => p.Lat);
            double lonMin = punti.Min(p => p.Lon), lonMax = punti.Max(p => p.Lon);
            var coseno = Math.Cos((latMin + latMax) / 2 * Math.PI / 180);
            var scala = AreaRotta / Math.Max(Math.Max(latMax - latMin, (lonMax - lonMin) * coseno), 0.01);
            Point Punto((double Lat, double Lon) p) =>
                new(Larghezza - AreaRotta - 20 + (p.Lon - lonMin) * coseno * scala, 30 + (latMax - p.Lat) * scala);

            var rotta = new StreamGeometry();
            using (var contesto = rotta.Open())
            {
                contesto.BeginFigure(Punto(stato.Rotta[0]), false, false);
                contesto.PolyLineTo(stato.Rotta.Skip(1).Select(Punto).ToList(), true, true);
            }
            disegno.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromRgb(0x64, 0xB5, 0xF6)), 2), rotta);
            disegno.DrawEllipse(Brushes.Orange, null, Punto((stato.Lat, stato.Lon)), 6, 6);
        }

        var immagine = new RenderTargetBitmap(Larghezza, Altezza, 96, 96, PixelFormats.Pbgra32);
        immagine.Render(visuale);
        var codificatore = new PngBitmapEncoder();
        codificatore.Frames.Add(BitmapFrame.Create(immagine));
        using var flusso = new MemoryStream();
        codificatore.Save(flusso);
        return flusso.ToArray();
    }
}
