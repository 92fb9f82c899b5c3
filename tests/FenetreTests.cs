/*
 * Opens the real window in this process through Aide.Fenetre, each time after Preparer has pointed
 * PAYS_APPLI at a fresh folder and saved a memory whose music folder holds one folder per artist,
 * each with an Album folder inside. The steps find controls by Name, write grid cells directly to
 * raise CellValueChanged, and click with PerformClick. After the window closes, Memoire.Charger
 * reads back what was saved. The search tests first start the Bouchon and copy its addresses into
 * this process's environment, so the window's Chercheur uses it.
 */
namespace PaysMusiqueFacile.Tests;

public class FenetreTests
{
    private static string Preparer(params string[] artistes)
    {
        // Set in this process because the window runs here and reads its memory from this folder.
        Environment.SetEnvironmentVariable("PAYS_APPLI", Aide.Temporaire());
        var musique = Aide.Musique(artistes.Select(a => Path.Combine(a, "Album")).ToArray());
        new Memoire { Dossier = musique }.Enregistrer();
        return musique;
    }

    private static DataGridViewRow Ligne(Form f, string artiste)
        => Aide.Controle<DataGridView>(f, "grille").Rows.Cast<DataGridViewRow>().Single(l => (string)l.Cells[0].Value == artiste);

    [Fact]
    public void UneCorrectionALaMainEstGardee()
    {
        Preparer("Alpha", "Beta");
        Aide.Fenetre(f =>
        {
            Assert.Equal(2, Aide.Controle<DataGridView>(f, "grille").Rows.Count);
            // Writing Value raises CellValueChanged, which runs Corriger right away, so the state
            // cell is already Manuel below.
            Ligne(f, "Alpha").Cells[1].Value = "Canada";
            Ligne(f, "Beta").Cells[1].Value = "";            // ce que Mono met en ouvrant la liste : pas un choix
            Aide.Controle<CheckBox>(f, "inconnus").Checked = false;
            Assert.Equal(Etat.Manuel, Ligne(f, "Alpha").Cells[2].Value);
            return Task.CompletedTask;
        });

        var m = Memoire.Charger();
        Assert.Equal("Canada", m.Artistes["Alpha"].Pays);
        Assert.Equal(Etat.Manuel, m.Artistes["Alpha"].Etat);
        // The empty value was ignored, so Beta never got an entry.
        Assert.False(m.Artistes.ContainsKey("Beta"));
        // The checkbox change was saved as soon as it happened.
        Assert.False(m.InconnusDansDossier);
    }

    [Fact]
    public void RangerPuisDefaire()
    {
        var musique = Preparer("Alpha", "Beta", "Gamma");
        Aide.Fenetre(f =>
        {
            var defaire = Aide.Controle<Button>(f, "defaire");
            var inconnus = Aide.Controle<CheckBox>(f, "inconnus");
            // With a fresh PAYS_APPLI, Rangeur has nothing to undo yet.
            Assert.False(defaire.Enabled);
            Ligne(f, "Alpha").Cells[1].Value = "Canada";
            // Choosing Pays.Inconnu by hand stores it like any other country, with the Manuel
            // state.
            Ligne(f, "Beta").Cells[1].Value = Pays.Inconnu;

            // case décochée : l'inconnu reste en place, Gamma (pas cherché) aussi
            inconnus.Checked = false;
            // Ranger runs synchronously inside PerformClick; Aide's timer closes the summary
            // message box.
            Aide.Controle<Button>(f, "ranger").PerformClick();
            Assert.True(Directory.Exists(Path.Combine(musique, "Canada", "Alpha", "Album")));
            Assert.True(Directory.Exists(Path.Combine(musique, "Beta")));
            Assert.True(Directory.Exists(Path.Combine(musique, "Gamma")));
            // The rebuilt grid lists only the artist folders left at the top level; Alpha now sits
            // under Canada.
            Assert.Equal(new[] { "Beta", "Gamma" }, Aide.Controle<DataGridView>(f, "grille").Rows.Cast<DataGridViewRow>().Select(l => (string)l.Cells[0].Value).OrderBy(a => a));
            Assert.True(defaire.Enabled);

            defaire.PerformClick();
            Assert.True(Directory.Exists(Path.Combine(musique, "Alpha", "Album")));
            Assert.False(Directory.Exists(Path.Combine(musique, "Canada")));
            Assert.False(defaire.Enabled);

            // case cochée : l'inconnu va dans « Pays inconnu »
            inconnus.Checked = true;
            Aide.Controle<Button>(f, "ranger").PerformClick();
            // Alpha's hand correction outlived the undo, so the second Ranger moves it again.
            Assert.True(Directory.Exists(Path.Combine(musique, "Canada", "Alpha")));
            Assert.True(Directory.Exists(Path.Combine(musique, Pays.Inconnu, "Beta")));
            return Task.CompletedTask;
        });
    }

    private static async Task Attendre(Button b)
    {
        // Waits at most 600 × 100 ms, that is 60 s. Each await lets the window's message loop keep
        // running the search.
        for (int i = 0; i < 600 && !b.Enabled; i++) await Task.Delay(100);
        Assert.True(b.Enabled, "la recherche ne finit pas");
    }

    // le bouchon lancé, Chercheur dirigé vers lui, et deux artistes : un trouvé, un introuvable
    private static Bouchon PreparerLaRecherche()
    {
        var bouchon = new Bouchon();
        foreach (var v in bouchon.Variables) Environment.SetEnvironmentVariable(v.Key, v.Value);
        Preparer("Les Cowboys Fringants", "Groupe Introuvable");
        return bouchon;
    }

    [Fact]
    public void LaRechercheRemplitLesLignes()
    {
        using var bouchon = PreparerLaRecherche();
        Aide.Fenetre(async f =>
        {
            var chercher = Aide.Controle<Button>(f, "chercher");
            chercher.PerformClick();
            // The async click handler runs ChercherAsync up to its first await, so Occupe(true)
            // has already disabled the button.
            Assert.False(chercher.Enabled);
            await Attendre(chercher);
            var l = Ligne(f, "Les Cowboys Fringants");
            // Cells 1 to 3 are country, state and note.
            Assert.Equal(new object[] { "Canada", Etat.Sur, "nom trouvé" }, l.Cells.Cast<DataGridViewCell>().Skip(1).Select(c => c.Value));
            // Not found is stored with Pays.Inconnu, as the check after the window closes shows.
            Assert.Equal(Etat.PasTrouve, Ligne(f, "Groupe Introuvable").Cells[2].Value);
        });
        var m = Memoire.Charger();
        Assert.Equal("Canada", m.Artistes["Les Cowboys Fringants"].Pays);
        Assert.Equal(Pays.Inconnu, m.Artistes["Groupe Introuvable"].Pays);
    }

    [Fact]
    public void ArreterLaRecherche()
    {
        using var bouchon = PreparerLaRecherche();
        Aide.Fenetre(async f =>
        {
            Aide.Controle<Button>(f, "chercher").PerformClick();
            // Clicked straight after starting, so the cancellation is meant to land before the
            // first artist's answer.
            Aide.Controle<Button>(f, "arreter").PerformClick();
            await Attendre(Aide.Controle<Button>(f, "chercher"));
            Assert.Null(Ligne(f, "Les Cowboys Fringants").Cells[1].Value);
        });
        // The stopped search saved no result.
        Assert.Empty(Memoire.Charger().Artistes);
    }
}
