/*
 * Turns country codes into the French folder names used for sorting. A static constructor fills a
 * case-insensitive code-to-name dictionary and a set of every name from one pipe-separated table.
 * Nom looks a code up and, for an unlisted two-letter code, falls back to .NET's region data,
 * adding the result to both collections and clearing the cached sorted list. EstDossierPays and
 * Liste only read this shared state, so a name learned through Nom shows up in them afterwards.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PaysMusiqueFacile;

/// <summary>
/// Les noms de pays de l'interface : une table de codes ISO, plus quelques
/// codes anciens ou spéciaux.
/// </summary>
internal static class Pays
{
    /// <summary>
    /// Mapped from code XU in the constructor, so it counts as a country folder name but is left
    /// out of Liste.
    /// </summary>
    public const string Inconnu = "Pays inconnu";

    // Le pays à coller à un dossier qui n'est pas un artiste : le Rangeur le
    // laisse en place.
    public const string NePasDeplacer = "(ne pas déplacer)";

    /// <summary>
    /// Each entry is CODE:Name and entries are separated by "|"; the last lines add codes that no
    /// longer exist so older music still gets a name.
    /// </summary>
    private const string Table =
        "AD:Andorre|AE:Émirats arabes unis|AF:Afghanistan|AG:Antigua-et-Barbuda|AI:Anguilla|AL:Albanie|" +
        "AM:Arménie|AO:Angola|AQ:Antarctique|AR:Argentine|AS:Samoa américaines|AT:Autriche|AU:Australie|" +
        "AW:Aruba|AX:Îles Åland|AZ:Azerbaïdjan|BA:Bosnie-Herzégovine|BB:Barbade|BD:Bangladesh|BE:Belgique|" +
        "BF:Burkina Faso|BG:Bulgarie|BH:Bahreïn|BI:Burundi|BJ:Bénin|BM:Bermudes|BN:Brunei|BO:Bolivie|" +
        "BR:Brésil|BS:Bahamas|BT:Bhoutan|BW:Botswana|BY:Biélorussie|BZ:Belize|CA:Canada|CD:Congo (RDC)|" +
        "CF:Centrafrique|CG:Congo|CH:Suisse|CI:Côte d'Ivoire|CK:Îles Cook|CL:Chili|CM:Cameroun|CN:Chine|CO:Colombie|" +
        "CR:Costa Rica|CU:Cuba|CV:Cap-Vert|CW:Curaçao|CY:Chypre|CZ:Tchéquie|DE:Allemagne|DJ:Djibouti|DK:Danemark|" +
        "DM:Dominique|DO:République dominicaine|DZ:Algérie|EC:Équateur|EE:Estonie|EG:Égypte|ER:Érythrée|" +
        "ES:Espagne|ET:Éthiopie|FI:Finlande|FJ:Fidji|FO:Îles Féroé|FM:Micronésie|FR:France|GA:Gabon|" +
        "GB:Royaume-Uni|GD:Grenade|GE:Géorgie|GF:Guyane française|GG:Guernesey|GH:Ghana|GI:Gibraltar|" +
        "GL:Groenland|GM:Gambie|GN:Guinée|GP:Guadeloupe|GQ:Guinée équatoriale|GR:Grèce|GT:Guatemala|" +
        "GU:Guam|GW:Guinée-Bissau|GY:Guyana|HK:Hong Kong|HN:Honduras|HR:Croatie|HT:Haïti|HU:Hongrie|" +
        "ID:Indonésie|IE:Irlande|IL:Israël|IM:Île de Man|IN:Inde|IQ:Irak|IR:Iran|IS:Islande|IT:Italie|" +
        "JE:Jersey|JM:Jamaïque|JO:Jordanie|JP:Japon|KE:Kenya|KG:Kirghizistan|KH:Cambodge|KI:Kiribati|" +
        "KM:Comores|KN:Saint-Christophe-et-Niévès|KP:Corée du Nord|KR:Corée du Sud|KW:Koweït|KY:Îles Caïmans|" +
        "KZ:Kazakhstan|LA:Laos|LB:Liban|LC:Sainte-Lucie|LI:Liechtenstein|LK:Sri Lanka|LR:Liberia|LS:Lesotho|" +
        "LT:Lituanie|LU:Luxembourg|LV:Lettonie|LY:Libye|MA:Maroc|MC:Monaco|MD:Moldavie|ME:Monténégro|" +
        "MG:Madagascar|MH:Îles Marshall|MK:Macédoine du Nord|ML:Mali|MM:Birmanie|MN:Mongolie|MO:Macao|" +
        "MQ:Martinique|MR:Mauritanie|MT:Malte|MU:Maurice|MV:Maldives|MW:Malawi|MX:Mexique|MY:Malaisie|" +
        "MZ:Mozambique|NA:Namibie|NC:Nouvelle-Calédonie|NE:Niger|NG:Nigeria|NI:Nicaragua|NL:Pays-Bas|" +
        "NO:Norvège|NP:Népal|NR:Nauru|NZ:Nouvelle-Zélande|OM:Oman|PA:Panama|PE:Pérou|PF:Polynésie française|" +
        "PG:Papouasie-Nouvelle-Guinée|PH:Philippines|PK:Pakistan|PL:Pologne|PM:Saint-Pierre-et-Miquelon|" +
        "PR:Porto Rico|PS:Palestine|PT:Portugal|PW:Palaos|PY:Paraguay|QA:Qatar|RE:La Réunion|RO:Roumanie|" +
        "RS:Serbie|RU:Russie|RW:Rwanda|SA:Arabie saoudite|SB:Îles Salomon|SC:Seychelles|SD:Soudan|SE:Suède|" +
        "SG:Singapour|SI:Slovénie|SK:Slovaquie|SL:Sierra Leone|SM:Saint-Marin|SN:Sénégal|SO:Somalie|SR:Suriname|" +
        "SS:Soudan du Sud|ST:Sao Tomé-et-Principe|SV:Salvador|SX:Saint-Martin|SY:Syrie|SZ:Eswatini|" +
        "TC:Îles Turques-et-Caïques|TD:Tchad|TG:Togo|TH:Thaïlande|TJ:Tadjikistan|TL:Timor oriental|" +
        "TM:Turkménistan|TN:Tunisie|TO:Tonga|TR:Turquie|TT:Trinité-et-Tobago|TV:Tuvalu|TW:Taïwan|TZ:Tanzanie|" +
        "UA:Ukraine|UG:Ouganda|US:États-Unis|UY:Uruguay|UZ:Ouzbékistan|VA:Vatican|VC:Saint-Vincent-et-les-Grenadines|" +
        "VE:Venezuela|VG:Îles Vierges britanniques|VI:Îles Vierges des États-Unis|VN:Viêt Nam|VU:Vanuatu|WS:Samoa|" +
        "XK:Kosovo|YE:Yémen|YT:Mayotte|ZA:Afrique du Sud|ZM:Zambie|ZW:Zimbabwe|XW:International|XE:Europe (plusieurs pays)|" +
        // les codes qui n'existent plus : musique ancienne, de l'époque de l'URSS, etc.
        "SU:URSS|YU:Yougoslavie|CS:Serbie-et-Monténégro|XG:Allemagne de l'Est|DD:Allemagne de l'Est|XC:Tchécoslovaquie";

    private static readonly Dictionary<string, string> parCode = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds every name once; the two East Germany codes share one name, so it is stored a single
    /// time here.
    /// </summary>
    private static readonly HashSet<string> noms = new(StringComparer.OrdinalIgnoreCase);

    static Pays()
    {
        foreach (var paire in Table.Split('|'))
        {
            var i = paire.IndexOf(':');
            // Splits at the first colon, e.g. "CI:Côte d'Ivoire" gives CI → Côte d'Ivoire; a code
            // that comes again overwrites the earlier name instead of throwing.
            parCode[paire[..i]] = paire[(i + 1)..];
        }

        parCode["XU"] = Inconnu;   // « code non déterminé » = Pays inconnu
        // Filled after XU is added, so "Pays inconnu" is recognised as a country folder too.
        foreach (var n in parCode.Values) noms.Add(n);
    }

    /// <summary>
    /// Returns null for a null, blank or unresolvable code; lookups ignore case and surrounding
    /// spaces.
    /// </summary>
    public static string? Nom(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        code = code.Trim();

        if (parCode.TryGetValue(code, out var nom)) return nom;

        // un code ISO que la table ne connaît pas : .NET le connaît peut-être
        if (code.Length == 2)
        {
            // RegionInfo throws for a code it doesn't know; the empty catch turns that into the
            // null return below.
            try
            {
                // This fallback gives the English name, unlike the French names in the table.
                var n = new System.Globalization.RegionInfo(code).EnglishName;
                // The name becomes a folder name under the music folder, so every character not
                // allowed in a file name becomes a space and the ends are trimmed.
                foreach (var c in Path.GetInvalidFileNameChars()) n = n.Replace(c, ' ');   // il peut y avoir des « / »
                // Cached, so the next lookup of this code is found directly in parCode.
                parCode[code] = n.Trim();
                noms.Add(n.Trim());
                // Without this reset, Liste would keep returning the older list without the new
                // name.
                liste = null;                  // à recalculer la prochaine fois
                return n.Trim();
            }
            catch { }
        }

        return null;
    }

    /// <summary>
    /// Used to skip folders that are already countries, so an exact name match, ignoring case, is
    /// enough.
    /// </summary>
    public static bool EstDossierPays(string nom) => noms.Contains(nom);

    private static List<string>? liste;

    /// <summary>
    /// Built on first read and reused until Nom clears it. The French comparison ignores accents
    /// and case, so "Équateur" sorts among the E names next to "Espagne" rather than after
    /// "Zimbabwe".
    /// </summary>
    public static IReadOnlyList<string> Liste => liste ??=
        // trié en français, sans tenir compte des accents ni des majuscules
        noms.Where(n => n != Inconnu)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, Comparer<string>.Create((a, b) => string.Compare(a, b, System.Globalization.CultureInfo.GetCultureInfo("fr-CA"),
                System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace)))
            .ToList();
}
