using System.Text.Json;

namespace PaysMusiqueFacile;

/// <summary>
/// Le changement de dossiers.
///
/// Déplacer un artiste, c'est déplacer son dossier : les albums et les chansons
/// vont avec, et rien d'autre ne change. Ni les étiquettes ni les pochettes ne
/// sont modifiées.
/// </summary>
internal static class Rangeur
{
    // les dossiers à ne pas toucher : ceux qui n'ont pas de pays
    private static readonly HashSet<string> aGarder = new(StringComparer.OrdinalIgnoreCase)
    {
        "Artiste inconnu", "Compilations", "Compilation", "Various Artists",
        "Artistes variés", "Divers", "Déjà rangés", "Doublons",
    };

    /// <summary>
    /// Looks only at direct subfolders of the root. Hidden and system folders, the kept names and
    /// existing country folders are skipped, so a second run does not re-sort countries.
    /// </summary>
    public static List<string> ArtistesARanger(string racine)
    {
        var l = new List<string>();
        if (!Directory.Exists(racine)) return l;
        foreach (var d in Directory.GetDirectories(racine))
        {
            var info = new DirectoryInfo(d);
            if ((info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
            var nom = info.Name;
            if (aGarder.Contains(nom) || Pays.EstDossierPays(nom)) continue;   // déjà des pays : jamais recréés
            l.Add(nom);
        }
        return l;
    }

    /// Les albums = les dossiers directs (les CD2 sont avec leur album).
    public static List<string> Albums(string racine, string artiste)
    {
        // Returns folder names only, not paths. A missing or unreadable artist folder gives an
        // empty list.
        try { return Directory.GetDirectories(Path.Combine(racine, artiste)).Select(Path.GetFileName)!.ToList(); }
        catch { return new List<string>(); }
    }

    public sealed class Mouvement
    {
        public string De { get; set; } = "";
        public string Vers { get; set; } = "";
    }

    /// <summary>Le journal des déplacements, en JSON, à côté du memoire.json.</summary>
    private static string FichierJournal => Path.Combine(Memoire.DossierAppli, "journal.json");

    /// <summary>Déplace les dossiers ; le journal de ce qui est fait permet de tout remettre.</summary>
    public static (int n, List<string> problemes) Ranger(string racine, IEnumerable<(string artiste, string pays)> choix,
        Action<string>? progres = null)
    {
        var faits = new List<Mouvement>();
        var problemes = new List<string>();
        int n = 0;

        foreach (var (artiste, pays) in choix)
        {
            // A blank country or NePasDeplacer leaves the folder in place. A missing source is
            // skipped silently and not counted.
            if (string.IsNullOrWhiteSpace(pays) || pays == Pays.NePasDeplacer) continue;
            var src = Path.Combine(racine, artiste);
            if (!Directory.Exists(src)) continue;

            var dossierPays = Path.Combine(racine, pays);
            var dest = Path.Combine(dossierPays, artiste);

            progres?.Invoke(artiste);
            try
            {
                Directory.CreateDirectory(dossierPays);

                if (!Directory.Exists(dest))
                {
                    Directory.Move(src, dest);
                    faits.Add(new Mouvement { De = src, Vers = dest });
                }
                else
                {
                    // l'artiste existe déjà dans ce pays : on fusionne, ce qui est déjà là n'est jamais écrasé
                    Fusionner(src, dest, faits, problemes);
                    SupprimerSiVide(src);
                }
                // Counts the artist even when the merge left conflicting files behind; those files
                // appear in problemes.
                n++;
            }
            catch (Exception e) { problemes.Add($"{artiste} : {e.Message}"); }
        }

        // The journal is overwritten only when something moved, and it holds only this run.
        // Earlier runs can no longer be undone from it.
        if (faits.Count > 0)
        {
            try { File.WriteAllText(FichierJournal, JsonSerializer.Serialize(faits), new System.Text.UTF8Encoding(false)); }
            catch { }
        }
        return (n, problemes);
    }

    /// <summary>
    /// Recursive merge. A file whose name already exists in dest stays in src, which keeps src
    /// non-empty, so it is not deleted.
    /// </summary>
    private static void Fusionner(string src, string dest, List<Mouvement> faits, List<string> problemes)
    {
        foreach (var f in Directory.GetFiles(src))
        {
            var d = Path.Combine(dest, Path.GetFileName(f));
            if (File.Exists(d)) problemes.Add($"déjà là, laissé en place : {f}");
            else { File.Move(f, d); faits.Add(new Mouvement { De = f, Vers = d }); }
        }
        foreach (var sous in Directory.GetDirectories(src))
        {
            var d = Path.Combine(dest, Path.GetFileName(sous));
            if (!Directory.Exists(d)) { Directory.Move(sous, d); faits.Add(new Mouvement { De = sous, Vers = d }); }
            else { Fusionner(sous, d, faits, problemes); SupprimerSiVide(sous); }
        }
    }

    private static void SupprimerSiVide(string d)
    {
        // seulement si vraiment vide : rien n'est jamais effacé ici
        try { if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
        catch { }
    }

    public static bool PeutDefaire => File.Exists(FichierJournal);

    /// <summary>Remet les dossiers là où ils étaient, puis efface les dossiers de pays devenus vides.</summary>
    public static (int n, List<string> problemes) Defaire()
    {
        var pb = new List<string>();
        int n = 0;
        List<Mouvement> faits;
        try { faits = JsonSerializer.Deserialize<List<Mouvement>>(File.ReadAllText(FichierJournal)) ?? new(); }
        catch { return (0, new() { "Rien à défaire." }); }

        var foyers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Later moves are undone first. An item merged into a folder is taken back out before
        // anything that depends on that folder.
        for (int i = faits.Count - 1; i >= 0; i--)   // dans l'ordre inverse
        {
            var f = faits[i];
            try
            {
                bool dossier = Directory.Exists(f.Vers);
                if (!dossier && !File.Exists(f.Vers)) { pb.Add($"introuvable : {f.Vers}"); continue; }
                // Nothing is ever overwritten. An occupied original place is reported and left as
                // it is.
                if (Directory.Exists(f.De) || File.Exists(f.De)) { pb.Add($"déjà occupé : {f.De}"); continue; }

                Directory.CreateDirectory(Path.GetDirectoryName(f.De)!);
                if (dossier) Directory.Move(f.Vers, f.De); else File.Move(f.Vers, f.De);
                // For a whole-artist move this is the country folder. For a merged item it is the
                // artist folder inside the country.
                foyers.Add(Path.GetDirectoryName(f.Vers)!);   // le dossier du pays
                n++;
            }
            catch (Exception e) { pb.Add($"{f.Vers} : {e.Message}"); }
        }

        // Longest paths first, so deeper folders are emptied before their parents are tried.
        foreach (var foyer in foyers.OrderByDescending(p => p.Length))
        {
            SupprimerSiVide(foyer);
            var pays = Path.GetDirectoryName(foyer);
            // The parent is removed only if its name is a known country folder, so the library
            // root is never touched.
            if (pays != null && Pays.EstDossierPays(Path.GetFileName(pays)))
                SupprimerSiVide(pays);
        }

        // The journal is kept if any step failed, so the undo can be tried again.
        if (pb.Count == 0) { try { File.Delete(FichierJournal); } catch { } }
        return (n, pb);
    }
}
