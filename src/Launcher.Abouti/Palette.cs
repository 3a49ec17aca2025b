using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Launcher.Abouti;

/// <summary>
/// La palette du lanceur. Tout part d'ici : un seul endroit où la direction
/// artistique sait ses couleurs (l'abysse, la braise, la pluie turquoise). Les
/// pinceaux ne sont faits qu'une fois et mis en cache, car on les demande en
/// rafale au fil des particules.
/// </summary>
public static class Palette
{
    /// <summary>Mélange linéaire de deux teintes.</summary>
    public static Color Mix(Color a, Color b, double t)
    {
        // Clamping keeps every channel between the two inputs, so the byte casts cannot wrap. The
        // casts truncate, so mixing 0 and 255 at 0.5 gives 127.
        t = System.Math.Clamp(t, 0, 1);
        return Color.FromArgb(
            (byte)(a.A + (b.A - a.A) * t),
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }

    /// <summary>
    /// Un pinceau d'une couleur avec une opacité réglable par paliers de 1/40.
    /// Les particules s'atténuent et s'embrasent sans cesse ; en se réglant sur
    /// 40 crans, le nombre de pinceaux différents reste borné et ils se partagent.
    /// </summary>
    public static IBrush Pinceau(Color couleur, double opacite = 1.0)
    {
        // Opacity is clamped, then rounded to the nearest fortieth, so at most 41 brushes exist
        // per colour. For example, 0.51 gives step 20 and is drawn at 0.5.
        int cran = (int)System.Math.Round(System.Math.Clamp(opacite, 0, 1) * 40);
        if (!Pinceaux.TryGetValue((couleur, cran), out IBrush? brosse))
        {
            brosse = new ImmutableSolidColorBrush(couleur, cran / 40.0);
            Pinceaux[(couleur, cran)] = brosse;
        }
        return brosse;
    }

    /// <summary>Le halo d'une couleur qui s'évapore en douceur.</summary>
    public static IBrush Halo(Color couleur, double opacite)
    {
        int cran = (int)System.Math.Round(System.Math.Clamp(opacite, 0, 1) * 40);
        if (!Halos.TryGetValue((couleur, cran), out IBrush? brosse))
        {
            double o = cran / 40.0;
            // Alpha is the rounded step times the stop's factor, and the colour's own alpha is
            // ignored. At step 20, the 0.25 stop gets alpha 63.
            Color teinte(double l) => Color.FromArgb((byte)(255 * o * l), couleur.R, couleur.G, couleur.B);
            // The radius is half the bounds on each axis, so the glow fades to zero at the edge of
            // the filled box.
            var mitoyen = new RelativeScalar(0.5, RelativeUnit.Relative);
            brosse = new ImmutableRadialGradientBrush(
                [
                    new ImmutableGradientStop(0.00, teinte(1.00)),
                    new ImmutableGradientStop(0.25, teinte(0.50)),
                    new ImmutableGradientStop(0.50, teinte(0.19)),
                    new ImmutableGradientStop(0.75, teinte(0.036)),
                    new ImmutableGradientStop(1.00, teinte(0.00)),
                ],
                radiusX: mitoyen, radiusY: mitoyen);
            Halos[(couleur, cran)] = brosse;
        }
        return brosse;
    }

    public static readonly Color Abysse = Color.Parse("#05070f");
    public static readonly Color Nuit = Color.Parse("#161d30");
    public static readonly Color Gris = Color.Parse("#8f95a4");
    public static readonly Color Turquoise = Color.Parse("#27cfc3");
    public static readonly Color Braise = Color.Parse("#fa2d0c");
    public static readonly Color Texte = Color.Parse("#e9eef7");
    public static readonly Color TexteDoux = Color.Parse("#a9b1c4");
    public static readonly Color Or = Color.Parse("#ffd166");
    public static readonly Color Orange = Color.Parse("#ff8a3d");
    public static readonly Color Glace = Color.Parse("#8fe3ff");
    public static readonly Color Violet = Color.Parse("#b48cff");
    public static readonly Color Vert = Color.Parse("#6dffb0");
    public static readonly Color Blanc = Colors.White;

    // Les pinceaux se font une seule fois et se partagent.
    private static readonly Dictionary<(Color, int), IBrush> Pinceaux = [];
    private static readonly Dictionary<(Color, int), IBrush> Halos = [];
}
