/*
 * Shows the artist folders of the saved music folder in a grid, with the country and status each
 * one has in memory, and saves every change to memory right away. The search goes through the grid
 * rows, asks Chercheur about each artist not yet in memory, and fills in each row as its answer
 * arrives; Arrêter cancels this through a shared token. Ranger and Défaire hand the folder moves
 * to Rangeur, then show a summary and rebuild the grid, because the folders have moved. Occupe
 * switches the buttons on and off around a search.
 */
namespace PaysMusiqueFacile;

/// <summary>
/// La fenêtre : le dossier de musique et ses artistes avec leur pays. On y cherche
/// les pays, on corrige à la main, puis on range (et on peut défaire).
/// </summary>
internal sealed class FenetrePrincipale : Form
{
    /// <summary>
    /// Loaded once per window; every handler changes this same instance and then saves it.
    /// </summary>
    private readonly Memoire memoire = Memoire.Charger();
    private readonly Label dossier = new() { Name = "dossier", AutoSize = true, Padding = new Padding(0, 8, 0, 0) };
    private readonly Button choisir = new() { Name = "choisir", Text = "Choisir le dossier…", AutoSize = true };
    private readonly Button chercher = new() { Name = "chercher", Text = "Chercher les pays", AutoSize = true };
    private readonly Button arreter = new() { Name = "arreter", Text = "Arrêter", AutoSize = true, Enabled = false };
    private readonly Button ranger = new() { Name = "ranger", Text = "Ranger", AutoSize = true };
    private readonly Button defaire = new() { Name = "defaire", Text = "Défaire", AutoSize = true };
    private readonly CheckBox inconnus = new() { Name = "inconnus", Text = "Les inconnus dans « Pays inconnu »", AutoSize = true };
    private readonly DataGridView grille = new()
    {
        Name = "grille", Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
    };
    private readonly DataGridViewComboBoxColumn colPays = new() { HeaderText = "Pays", Width = 200 };
    private readonly Label etat = new() { Name = "etat", Dock = DockStyle.Bottom, Height = 24 };
    /// <summary>
    /// Created at the start of each search, so it is null before the first one; the Arrêter handler
    /// uses ?. for that reason.
    /// </summary>
    private CancellationTokenSource? arret;

    public FenetrePrincipale()
    {
        Text = "Pays Musique Facile";
        Size = new Size(900, 600);

        // le pays se choisit dans la liste, ou inconnu, ou à laisser en place
        colPays.Items.AddRange(Pays.Liste.Concat(new[] { Pays.Inconnu, Pays.NePasDeplacer }).ToArray());
        // The column order is fixed: 0 artist, 1 country, 2 state, 3 note. Afficher, Corriger and
        // the CellValueChanged handler rely on these indices.
        grille.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Artiste", ReadOnly = true, Width = 250 });
        grille.Columns.Add(colPays);
        grille.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "État", ReadOnly = true });
        grille.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Note", ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });

        var haut = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        haut.Controls.AddRange(new Control[] { choisir, dossier, chercher, arreter, ranger, defaire, inconnus });
        // The grid is added first so that its Fill docking only takes the space the top panel and
        // the status label leave free.
        Controls.AddRange(new Control[] { grille, haut, etat });

        // Set before the handler below is attached, so loading the saved value doesn't trigger a
        // save.
        inconnus.Checked = memoire.InconnusDansDossier;
        inconnus.CheckedChanged += (_, _) => { memoire.InconnusDansDossier = inconnus.Checked; memoire.Enregistrer(); };
        choisir.Click += (_, _) => Choisir();
        chercher.Click += async (_, _) => await ChercherAsync();
        arreter.Click += (_, _) => arret?.Cancel();
        ranger.Click += (_, _) => Ranger();
        defaire.Click += (_, _) => { var (n, pb) = Rangeur.Defaire(); Bilan("Remis", n, pb); };
        // A row index of −1 is the header. Only edits in the country column count as corrections.
        grille.CellValueChanged += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex == 1) Corriger(grille.Rows[e.RowIndex]); };

        Lister();
    }

    private void Lister()
    {
        dossier.Text = memoire.Dossier;
        grille.Rows.Clear();
        // Rows.Add returns the index of the new row, whose first cell holds the artist name. An
        // artist with no result in memory gets empty cells.
        foreach (var a in Rangeur.ArtistesARanger(memoire.Dossier))
            Afficher(grille.Rows[grille.Rows.Add(a)], memoire.Artistes.TryGetValue(a, out var r) ? r : null);
        defaire.Enabled = Rangeur.PeutDefaire;
    }

    private void Afficher(DataGridViewRow ligne, Resultat? r)
    {
        // un pays que .NET a nommé (hors de la table) doit être dans la liste pour s'afficher
        if (r != null && !colPays.Items.Contains(r.Pays)) colPays.Items.Add(r.Pays);
        // A null result clears the cells. Writing cell 1 raises CellValueChanged, which reaches
        // Corriger.
        ligne.Cells[1].Value = r?.Pays;
        ligne.Cells[2].Value = r?.Etat;
        ligne.Cells[3].Value = r?.Note;
    }

    /// <summary>
    /// Relies on cell 0 always holding the string that Lister put there.
    /// </summary>
    private static string Artiste(DataGridViewRow ligne) => (string)ligne.Cells[0].Value;

    private void Choisir()
    {
        using var d = new FolderBrowserDialog { SelectedPath = memoire.Dossier };
        // A cancelled dialog leaves the folder and the grid as they were.
        if (d.ShowDialog(this) != DialogResult.OK) return;
        memoire.Dossier = d.SelectedPath;
        memoire.Enregistrer();
        Lister();
    }

    // Une correction à la main : seulement si le pays choisi n'est pas déjà celui qu'on a.
    private void Corriger(DataGridViewRow ligne)
    {
        // une case vide n'est pas un choix (Mono en met une en ouvrant la liste d'une case pas encore éditée)
        if (ligne.Cells[1].Value is not string pays || pays == "") return;
        var a = Artiste(ligne);
        // Afficher stores the search result before it writes the cell, so the value-changed event
        // arrives here with the country already in memory. This return stops a found result from
        // being relabelled Manuel.
        if (memoire.Artistes.TryGetValue(a, out var r) && r.Pays == pays) return;
        // An artist that was never searched gets a new Resultat; its other fields keep their
        // defaults.
        if (r == null) memoire.Artistes[a] = r = new Resultat();
        r.Pays = pays;
        r.Etat = Etat.Manuel;
        memoire.Enregistrer();
        // Only the state cell is rewritten; the note from an earlier search stays.
        ligne.Cells[2].Value = r.Etat;
    }

    private void Occupe(bool oui)
    {
        choisir.Enabled = chercher.Enabled = ranger.Enabled = !oui;
        // Défaire also needs Rangeur to have something to undo.
        defaire.Enabled = !oui && Rangeur.PeutDefaire;
        arreter.Enabled = oui;
    }

    private async Task ChercherAsync()
    {
        Occupe(true);
        arret = new CancellationTokenSource();
        try
        {
            using var chercheur = new Chercheur();
            foreach (DataGridViewRow ligne in grille.Rows)
            {
                var a = Artiste(ligne);
                // Artists already in memory, whether found or corrected by hand, are skipped, so a
                // second search only fills the empty rows.
                if (memoire.Artistes.ContainsKey(a)) continue;
                etat.Text = "Recherche : " + a;
                try
                {
                    var r = await chercheur.TrouverAsync(a, Rangeur.Albums(memoire.Dossier, a), arret.Token);
                    memoire.Artistes[a] = r;
                    // Saving after each artist keeps the earlier answers if the search is stopped
                    // or fails later.
                    memoire.Enregistrer();
                    Afficher(ligne, r);
                }
                catch (OperationCanceledException) when (arret.IsCancellationRequested) { break; }
                catch (Exception e) { ligne.Cells[3].Value = e.Message; }
            }
        }
        finally
        {
            // Runs after errors and after Arrêter too, so the buttons always come back.
            etat.Text = "";
            Occupe(false);
        }
    }

    private void Ranger()
    {
        // seuls les artistes qui ont un pays ; les inconnus restent en place si la case n'est pas cochée
        var choix = grille.Rows.Cast<DataGridViewRow>().Select(Artiste).Where(memoire.Artistes.ContainsKey)
            .Select(a => (a, memoire.Artistes[a].Pays))
            .Where(c => c.Pays != Pays.Inconnu || memoire.InconnusDansDossier).ToList();
        // The lambda captures k; with 3 chosen artists the status reads "Rangement 1/3 : Alpha".
        // Refresh forces the label to repaint, because the moves run on the interface thread.
        int k = 0;
        var (n, pb) = Rangeur.Ranger(memoire.Dossier, choix, a => { etat.Text = $"Rangement {++k}/{choix.Count} : {a}"; etat.Refresh(); });
        etat.Text = "";
        Bilan("Rangés", n, pb);
    }

    private void Bilan(string quoi, int n, List<string> pb)
    {
        // For example "Rangés : 2  problèmes : 1", followed by one indented line for each problem.
        // Then the grid is rebuilt from the folders as they now are.
        MessageBox.Show(this, $"{quoi} : {n}  problèmes : {pb.Count}" + string.Concat(pb.Select(p => "\n  " + p)), Text);
        Lister();
    }
}
