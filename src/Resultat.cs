using System.Text.Json.Serialization;

namespace PaysMusiqueFacile;

/// <summary>
/// No enum converter is set, so the values are stored in memoire.json as numbers. Reordering the
/// members would change the meaning of saved files.
/// </summary>
public enum Etat { Sur, AVerifier, PasTrouve, Manuel }

/// <summary>
/// Le pays qu'on a trouvé pour un artiste, avec pourquoi et à quel point on s'y
/// fie. Sert aussi au fichier memoire.json.
/// </summary>
public sealed class Resultat
{
    /// <summary>
    /// A display name, used as-is by Rangeur as a folder name under the root.
    /// </summary>
    public string Pays { get; set; } = "";
    public string? Code { get; set; }                               // le code pays trouvé
    public Etat Etat { get; set; }
    public string? Note { get; set; }

    // ce qui doit survivre au redémarrage (memoire.json)
    public Dictionary<string, double>? Votes { get; set; }          // pays → total de poids de votes
    public List<CandidatData>? Candidats { get; set; }              // pour réafficher la liste
    public string? SourceMbz { get; set; }                          // artiste MusicBrainz trouvé
    public Dictionary<string, string>? AlbumPays { get; set; }      // album → pays, s'il y en a d'autres
    public string? Raison { get; set; }                             // la consigne utilisée (conseils)
}

/// <summary>Un candidat de la recherche, tel qu'il est gardé dans memoire.json.</summary>
public sealed class CandidatData
{
}
