using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Launcher.Abouti.Controles;

/// <summary>
/// Les images du launcher, dessinées au pixel près dans les couleurs de la palette : une comète
/// dont la queue turquoise traverse un disque d'abysse cerclé de turquoise.
/// </summary>
public static class Textures
{
    public static WindowIcon Icone() => new(Logo(64));

    public static Bitmap Logo(int taille)
    {
        var pixels = new int[taille * taille];
        double r = taille / 2.0;
        for (var y = 0; y < taille; y++)
        for (var x = 0; x < taille; x++)
        {
            double dx = (x + 0.5 - r) / r, dy = (y + 0.5 - r) / r;
            double d = Math.Sqrt(dx * dx + dy * dy);
            if (d > 1) continue;
            // La tête, en haut à droite ; la queue s'étire vers le bas à gauche en s'évaporant.
            double tx = dx - 0.3, ty = dy + 0.3;
            double tete = Math.Max(0, 1 - Math.Sqrt(tx * tx + ty * ty) / 0.22);
            double leLong = -(tx - ty) / Math.Sqrt(2), travers = Math.Abs(tx + ty) / Math.Sqrt(2);
            double queue = leLong > 0 ? Math.Max(0, 1 - travers / (0.05 + leLong * 0.25)) * Math.Max(0, 1 - leLong / 1.1) : 0;
            var couleur = d > 0.9 ? Palette.Turquoise
                : Palette.Mix(Palette.Mix(Palette.Abysse, Palette.Turquoise, queue), Palette.Blanc, tete);
            pixels[y * taille + x] = couleur.A << 24 | couleur.R << 16 | couleur.G << 8 | couleur.B;
        }

        var image = new WriteableBitmap(new PixelSize(taille, taille), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var tampon = image.Lock())
            for (var y = 0; y < taille; y++)
                Marshal.Copy(pixels, y * taille, tampon.Address + y * tampon.RowBytes, taille);
        return image;
    }
}
