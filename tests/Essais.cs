/*
 * Runs the built program end to end under mono through Aide.Lancer, each time with its own
 * temporary PAYS_APPLI folder, and checks what it leaves on disk. The --pays test checks the
 * written country list. The --essai test searches against the Bouchon server, tidies the folders
 * and undoes the moves, then checks the report line by line, what memoire.json holds, and a second
 * tidy run that relies only on memory. The --capture test checks the saved picture of the window.
 */
using System.Drawing;
using System.Text;

namespace PaysMusiqueFacile.Tests;

public class Essais
{
    [Fact]
    public void PaysEcritLaListeTrieeEnFrancais()
    {
        var fichier = Path.Combine(Aide.Temporaire(), "pays.txt");
        Aide.Lancer(new Dictionary<string, string>(), "--pays", fichier);

        var octets = File.ReadAllBytes(fichier);
        // 0xEF is the first byte of a UTF-8 byte order mark.
        Assert.NotEqual(0xEF, octets[0]);                      // sans BOM
        var noms = Encoding.UTF8.GetString(octets).Split(new[] { Environment.NewLine }, StringSplitOptions.None).ToList();
        int egypte = noms.IndexOf("Égypte");
        // Djibouti two places before Égypte, an É name right after it and Espagne later on put
        // accented É among the D and E names, not after Z.
        Assert.Equal("Djibouti", noms[egypte - 2]);
        Assert.StartsWith("É", noms[egypte + 1]);
        Assert.Contains("Espagne", noms.Skip(egypte));
        // Pays.Inconnu goes into the grid's list but not into this file.
        Assert.DoesNotContain(Pays.Inconnu, noms);
        Assert.Contains("France", noms);
    }

    [Fact]
    public void EssaiCherchePuisRangeEtDefait()
    {
        using var bouchon = new Bouchon();
        var v = new Dictionary<string, string>(bouchon.Variables) { ["PAYS_APPLI"] = Aide.Temporaire() };
        // Seven artist folders; Nirvana and Ziggy Stardust also get an album folder, which the
        // search can use to identify them.
        var musique = Aide.Musique("Les Cowboys Fringants", Path.Combine("Nirvana", "Nevermind"), "Bush",
            Path.Combine("Ziggy Stardust", "1972 - The Rise and Fall of Ziggy Stardust"), "Kraftwerk", "Cesária Évora", "Groupe Introuvable");
        var rapport = Path.Combine(Aide.Temporaire(), "rapport.txt");

        // Arguments: the music folder, the report file, then the actions in order.
        Aide.Lancer(v, "--essai", musique, rapport, "ranger", "defaire");
        var lignes = File.ReadAllLines(rapport);
        Assert.Equal("7 artistes", lignes[0]);
        Assert.DoesNotContain(lignes, l => l.Contains("raté") || l.Contains("ERREUR"));
        // Picks the one line that starts with the name plus a space and collapses runs of
        // whitespace, so column padding in the report doesn't matter.
        string Ligne(string a) => System.Text.RegularExpressions.Regex.Replace(lignes.Single(l => l.StartsWith(a + " ")), @"\s+", " ");
        Assert.Equal("Les Cowboys Fringants Canada Sur nom trouvé", Ligne("Les Cowboys Fringants"));
        Assert.Equal("Nirvana États-Unis Sur album « Nevermind » reconnu [Seattle]", Ligne("Nirvana"));
        Assert.Equal("Bush Royaume-Uni AVerifier 2 artistes de ce nom (Royaume-Uni, Canada) : à vérifier", Ligne("Bush"));
        Assert.Equal("Ziggy Stardust Royaume-Uni AVerifier trouvé par l'album « The Rise and Fall of Ziggy Stardust » (David Bowie)", Ligne("Ziggy Stardust"));
        Assert.Equal("Kraftwerk Allemagne Sur trouvé par sa ville", Ligne("Kraftwerk"));
        Assert.Equal("Cesária Évora Cap-Vert Sur trouvé sur Wikidata [Cape Verdean singer]", Ligne("Cesária Évora"));
        Assert.Equal("Groupe Introuvable Pays inconnu PasTrouve pas trouvé (MusicBrainz, Wikidata)", Ligne("Groupe Introuvable"));
        Assert.Contains("Rangés : 7  problèmes : 0", lignes);
        Assert.Contains("Remis : 7  problèmes : 0", lignes);
        // Once undone, the seven artist folders are back at the top level and no country folder is
        // left.
        Assert.Equal(7, Directory.GetDirectories(musique).Length);                 // tous remis en place
        Assert.True(Directory.Exists(Path.Combine(musique, "Nirvana", "Nevermind")));

        // The child process got PAYS_APPLI only through its own environment; setting it here makes
        // Memoire.Charger read the same folder.
        Environment.SetEnvironmentVariable("PAYS_APPLI", v["PAYS_APPLI"]);
        var m = Memoire.Charger();
        Assert.Equal(Etat.AVerifier, m.Artistes["Bush"].Etat);
        Assert.Equal("DE", m.Artistes["Kraftwerk"].Code);
        // memoire.json illisible un moment : une erreur, pas une mémoire vide qu'on enregistrerait par-dessus
        using (new FileStream(Path.Combine(v["PAYS_APPLI"], "memoire.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.ThrowsAny<IOException>(() => Memoire.Charger());

        // ranger seul : les pays sont repris de memoire.json
        Aide.Lancer(v, "--essai", musique, rapport, "ranger");
        Assert.Contains("Rangés : 7  problèmes : 0", File.ReadAllLines(rapport));
        Assert.True(Directory.Exists(Path.Combine(musique, "Royaume-Uni", "Ziggy Stardust")));
        Assert.True(Directory.Exists(Path.Combine(musique, "Cap-Vert", "Cesária Évora")));
        Assert.True(Directory.Exists(Path.Combine(musique, Pays.Inconnu, "Groupe Introuvable")));
        // Bush's AVerifier result is still moved into its country folder.
        Assert.False(Directory.Exists(Path.Combine(musique, "Bush")));
    }

    [Fact]
    public void CaptureEnregistreLaFenetrePuisFerme()
    {
        var appli = Aide.Temporaire();
        Environment.SetEnvironmentVariable("PAYS_APPLI", appli);
        new Memoire { Dossier = Aide.Musique("Alpha", "Beta") }.Enregistrer();
        var image = Path.Combine(appli, "fenetre.png");
        // Goes four folders up from the test output to reach stubs/bin, which is put on
        // LD_LIBRARY_PATH for the capture run.
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "bin"));

        Aide.Lancer(new Dictionary<string, string> { ["PAYS_APPLI"] = appli, ["LD_LIBRARY_PATH"] = stubs }, "--capture", image);
        using var bmp = new Bitmap(image);
        // Matches the window size set in the FenetrePrincipale constructor.
        Assert.Equal(new Size(900, 600), bmp.Size);
        var couleurs = new HashSet<int>();
        // Samples every fifth pixel in each direction; more than five distinct colours shows the
        // window was drawn.
        for (int x = 0; x < bmp.Width; x += 5)
            for (int y = 0; y < bmp.Height; y += 5) couleurs.Add(bmp.GetPixel(x, y).ToArgb());
        Assert.True(couleurs.Count > 5, "l'image est d'une seule couleur");
    }
}
