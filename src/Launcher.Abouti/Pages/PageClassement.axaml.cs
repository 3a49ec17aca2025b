/*
 * Avalonia page that asks the context's score service for up to 100 leaderboard entries, turns
 * them into display rows matched against the current profile's pseudo, and fills the list and
 * three summary texts from the player's own row. AfficherClassement can also be called directly
 * with a list that was already loaded.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Launcher.Modeles;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Launcher.Abouti.Pages
{
    /// <summary>
    /// Page « Records » : votre rang, votre meilleur score et le classement des pilotes.
    /// </summary>
    public partial class PageClassement : UserControl, IPage
    {
        private readonly Contexte _ctx;

        /// <summary>Constructeur de conception (aperçu du concepteur).</summary>
        public PageClassement() : this(Contexte.PourApercu()) { }

        public PageClassement(Contexte ctx)
        {
            _ctx = ctx;
            InitializeComponent();
        }

        public string Titre => "Records";
        public string SousTitre => "Les meilleurs pilotes de Comète, partie après partie.";

        public async Task ChargerAsync()
        {
            AfficherClassement(await _ctx.Scores.ClassementAsync(100));
        }

        /// <summary>Affiche un classement déjà chargé.</summary>
        public void AfficherClassement(List<LigneClassement> classement)
        {
            // With no profile loaded, a null pseudo is passed.
            List<LigneRang> lignes = LigneRang.Depuis(classement, _ctx.Profil?.Pseudo);
            Liste.ItemsSource = lignes;
            // An empty list shows the empty-state control instead.
            ClassementVide.IsVisible = lignes.Count == 0;

            // If no row has EstMoi, the rank and best-score texts show a dash and the games count
            // shows "0".
            LigneRang? moi = lignes.FirstOrDefault(l => l.EstMoi);
            TexteRang.Text = moi == null ? "—" : Format.Rang(moi.Rang);
            TexteMeilleur.Text = moi?.ScoreTexte ?? "—";
            TexteParties.Text = moi == null ? "0" : Format.Nombre(moi.Parties);
        }
    }
}
