using System.Text.Json;
using System.Text.Json.Serialization;

namespace PaysMusiqueFacile;

/// <summary>
/// Le fichier memoire.json : le dossier, et pour chaque artiste ce qu'on en a
/// trouvé (ou corrigé à la main).
///
/// S'il est absent, le programme repart de zéro.
/// </summary>
public sealed class Memoire
{
    public string Dossier { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);

    /// <summary>Les inconnus vont dans un dossier à part plutôt que d'être laissés en place.</summary>
    public bool InconnusDansDossier { get; set; } = true;

    public Dictionary<string, Resultat> Artistes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Le dossier du memoire.json et du journal, créé au besoin ; la variable PAYS_APPLI le remplace.</summary>
    public static string DossierAppli
    {
        get
        {
            // An empty PAYS_APPLI is not null, so it is used as the folder as it stands.
            var d = Environment.GetEnvironmentVariable("PAYS_APPLI")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pays Musique Facile");
            Directory.CreateDirectory(d);
            return d;
        }
    }
    private static string Fichier => Path.Combine(DossierAppli, "memoire.json");

    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };

    public static Memoire Charger()
    {
        try
        {
            // A file that can't be parsed falls through to a fresh Memoire, so a damaged file
            // means starting from zero. One that can't be read is an error, never an empty memory
            // that the next save would write over it.
            if (File.Exists(Fichier))
            {
                var m = JsonSerializer.Deserialize<Memoire>(File.ReadAllText(Fichier), Opt);
                if (m is not null)
                {
                    // The deserializer builds its own dictionary, which compares keys
                    // case-sensitively. Rebuilding it restores case-insensitive lookup, and a
                    // missing "Artistes" becomes an empty dictionary.
                    m.Artistes = new(m.Artistes ?? new(), StringComparer.OrdinalIgnoreCase);
                    return m;
                }
            }
        }
        catch (JsonException) { }

        return new Memoire();
    }

    public void Enregistrer()
    {
        // Write to a temporary file first, so the real file is only replaced once the new
        // content is complete. A failure goes to the caller, which shows it.
        var tmp = Fichier + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Opt), new System.Text.UTF8Encoding(false));
        if (File.Exists(Fichier)) File.Replace(tmp, Fichier, null); else File.Move(tmp, Fichier);   // remplacé en une fois, jamais à moitié écrit
    }
}
