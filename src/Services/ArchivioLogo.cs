using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Quasavia.Services;

/// <summary>
/// Logos and avatars by URL, each downloaded once per run: the theme switches between logos often
/// and the sidebar, title bar and login view ask for the same ones.
/// </summary>
public static class ArchivioLogo
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly Dictionary<string, Task<ImageSource?>> Immagini = new();

    /// <summary>The image, or null for a blank URL or any failure (the caller falls back to its own).</summary>
    public static Task<ImageSource?> OttieniAsync(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return Task.FromResult<ImageSource?>(null);
        lock (Immagini)
        {
            if (!Immagini.TryGetValue(url, out var immagine))
                Immagini[url] = immagine = ScaricaAsync(url);
            return immagine;
        }
    }

    private static async Task<ImageSource?> ScaricaAsync(string url)
    {
        try
        {
            var byte_ = await Http.GetByteArrayAsync(url);
            var immagine = new BitmapImage();
            immagine.BeginInit();
            immagine.CacheOption = BitmapCacheOption.OnLoad;
            immagine.StreamSource = new MemoryStream(byte_);
            immagine.EndInit();
            immagine.Freeze();
            return immagine;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
