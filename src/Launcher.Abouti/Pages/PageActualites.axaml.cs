/*
 * Loads up to thirty news items from the context, either the latest or those of one category, and
 * shows them as cards in a list beside a detail panel. Category filter buttons change the shared
 * category field and reload. Selecting a card copies its fields into the detail panel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Launcher.Modeles;

namespace Launcher.Abouti.Pages;

public partial class PageActualites : UserControl, IPage
{
    private readonly Contexte _ctx;
    /// <summary>
    /// An empty string means no filter, so ChargerAsync asks for the latest items.
    /// </summary>
    private string _categorie = "";

    public PageActualites() : this(Contexte.PourApercu()) { }

    public PageActualites(Contexte ctx)
    {
        _ctx = ctx;
        InitializeComponent();
    }

    public string Titre => "Actualités";
    public string SousTitre => "Les nouvelles du jeu et du serveur.";

    public async Task ChargerAsync()
    {
        List<Actualite> actus = _categorie == ""
            ? await _ctx.Actualites.DernieresAsync(30)
            : await _ctx.Actualites.ParCategorieAsync(_categorie, 30);

        AfficherActualites(actus);
    }

    public void AfficherActualites(List<Actualite> actualites)
    {
        var cartes = actualites.Select(a => new CarteActualite(a)).ToList();
        Liste.ItemsSource = cartes;
        ListeVide.IsVisible = cartes.Count == 0;
        Detail.IsVisible = cartes.Count > 0;
        // Selecting the first card lets Liste_SelectionChanged fill the detail panel; -1 applies
        // when the list is empty and the panel is hidden.
        Liste.SelectedIndex = cartes.Count > 0 ? 0 : -1;
    }

    private async void Filtre_Click(object? sender, RoutedEventArgs e)
    {
        // The category is read from the button's Tag; clicking the active filter again skips the
        // reload.
        if (sender is RadioButton rb && rb.Tag is string cat && cat != _categorie)
        {
            _categorie = cat;
            await _ctx.Essayer(ChargerAsync);
        }
    }

    private void Liste_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A cleared selection leaves the detail panel as it was.
        if (Liste.SelectedItem is not CarteActualite a) return;
        BadgeCategorie.Background = a.FondCategorie;
        BadgeCategorie.BorderBrush = a.CouleurCategorie;
        DetailCategorie.Foreground = a.CouleurCategorie;
        DetailCategorie.Text = a.Categorie;
        DetailDate.Text = a.Date;
        DetailTitre.Text = a.Titre;
        DetailResume.Text = a.Resume.ToUpperInvariant();
        DetailContenu.Text = a.Contenu;
    }
}
