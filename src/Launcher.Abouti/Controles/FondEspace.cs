using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace Launcher.Abouti.Controles;

/// <summary>
/// Le fond animé de la fenêtre : l'abysse, des braises qui montent en s'embrasant et la pluie
/// turquoise qui tombe en biais. Les particules restent en place quand les animations sont
/// coupées.
/// </summary>
public sealed class FondEspace : Control
{
    /// <summary>Préférence de la page Installation, lue à chaque image : le changement se voit aussitôt.</summary>
    public static bool AnimationsActivees { get; set; } = true;

    private sealed record Particule(double X, double Y, double Vitesse, double Taille, double Phase, bool Braise);

    private readonly Random _hasard = new();
    private readonly List<Particule> _particules = [];
    private readonly DispatcherTimer _horloge;
    private double _temps;

    public FondEspace()
    {
        IsHitTestVisible = false;
        for (var i = 0; i < 90; i++)
            _particules.Add(Nouvelle(_hasard.NextDouble(), i % 3 == 0));
        _horloge = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render, (_, _) => Avancer());
        AttachedToVisualTree += (_, _) => _horloge.Start();
        DetachedFromVisualTree += (_, _) => _horloge.Stop();
    }

    // Positions relatives à la taille du contrôle (0 à 1), pour suivre le redimensionnement.
    private Particule Nouvelle(double y, bool braise) => new(
        _hasard.NextDouble(), y,
        braise ? 0.0006 + _hasard.NextDouble() * 0.001 : 0.004 + _hasard.NextDouble() * 0.006,
        braise ? 2 + _hasard.NextDouble() * 3 : 0.8 + _hasard.NextDouble(),
        _hasard.NextDouble() * Math.Tau, braise);

    private void Avancer()
    {
        if (!AnimationsActivees) return;
        _temps += 0.033;
        for (var i = 0; i < _particules.Count; i++)
        {
            var p = _particules[i];
            // Les braises montent, la pluie descend en biais ; sortie de l'écran, une particule renaît de l'autre côté.
            var y = p.Braise ? p.Y - p.Vitesse : p.Y + p.Vitesse;
            _particules[i] = y < -0.05 ? Nouvelle(1.05, true)
                           : y > 1.05 ? Nouvelle(-0.05, false)
                           : p with { X = p.Braise ? p.X : p.X + p.Vitesse * 0.25, Y = y };
        }
        InvalidateVisual();
    }

    public override void Render(DrawingContext contexte)
    {
        var (l, h) = (Bounds.Width, Bounds.Height);
        contexte.FillRectangle(Palette.Pinceau(Palette.Abysse), new Rect(Bounds.Size));
        foreach (var p in _particules)
        {
            var centre = new Point(p.X % 1 * l, p.Y * h);
            if (p.Braise)
            {
                // L'éclat vacille : l'opacité suit une sinusoïde propre à chaque braise.
                var eclat = 0.45 + 0.35 * Math.Sin(_temps * 2 + p.Phase);
                var couleur = Palette.Mix(Palette.Braise, Palette.Or, (Math.Sin(p.Phase) + 1) / 2);
                contexte.DrawEllipse(Palette.Halo(couleur, eclat * 0.6), null, centre, p.Taille * 5, p.Taille * 5);
                contexte.DrawEllipse(Palette.Pinceau(couleur, eclat), null, centre, p.Taille / 2, p.Taille / 2);
            }
            else
            {
                var trait = new Pen(Palette.Pinceau(Palette.Turquoise, 0.25 + 0.2 * Math.Sin(p.Phase)), p.Taille);
                contexte.DrawLine(trait, centre, centre - new Point(p.Vitesse * 0.25 * l * 4, p.Vitesse * h * 4));
            }
        }
    }
}
