// Bouchon des services web MusicBrainz (ws/2) et Wikidata (w/api.php), qu'on ne peut pas joindre
// ici : un petit serveur HTTP sur 127.0.0.1 qui répond aux demandes que fait Chercheur, à partir
// des quelques artistes, albums, zones et éléments de donnees.json. Ce n'est pas le vrai service.
//   mono ServeurBouchon.exe PORT
// puis PAYS_MUSICBRAINZ=http://127.0.0.1:PORT/ws/2/ et PAYS_WIKIDATA=http://127.0.0.1:PORT/w/api.php
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PaysMusiqueFacile.Bouchon;

static class ServeurBouchon
{
    private static JsonNode donnees = null!;

    static void Main(string[] args)
    {
        donnees = JsonNode.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "donnees.json")))!;
        var ecoute = new HttpListener();
        ecoute.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
        ecoute.Start();
        Console.WriteLine($"prêt : http://127.0.0.1:{args[0]}/");
        while (true)
        {
            var c = ecoute.GetContext();
            JsonNode? rep = Repondre(c.Request.Url.AbsolutePath, c.Request.QueryString);
            c.Response.StatusCode = rep == null ? 404 : 200;
            Console.WriteLine($"{c.Response.StatusCode} {c.Request.Url}");
            c.Response.ContentType = "application/json; charset=utf-8";
            var octets = Encoding.UTF8.GetBytes(rep?.ToJsonString() ?? "{\"error\":\"Not Found\"}");
            c.Response.OutputStream.Write(octets, 0, octets.Length);
            c.Response.Close();
        }
    }

    // null : rien de tel (404)
    private static JsonNode? Repondre(string chemin, NameValueCollection q)
    {
        // Here wbsearchentities only returns items whose simplified label equals the simplified
        // search term; the real Wikidata search also matches prefixes and aliases.
        if (chemin.EndsWith("/w/api.php"))
            return q["action"] switch
            {
                "wbsearchentities" => new JsonObject { ["search"] = Tableau(Liste("wikidata")
                    .Where(e => Simple((string?)e["label"]) == Simple(q["search"]))
                    .Select(e => new JsonObject
                    {
                        ["id"] = (string?)e["id"], ["label"] = (string?)e["label"], ["description"] = (string?)e["description"],
                        ["match"] = new JsonObject { ["type"] = "label", ["text"] = (string?)e["label"] },
                    })) },
                "wbgetentities" => new JsonObject { ["entities"] = new JsonObject((q["ids"] ?? "").Split('|').Select(id =>
                    new KeyValuePair<string, JsonNode?>(id, Element(id)))) },
                _ => null,
            };

        var morceaux = chemin.Substring(chemin.IndexOf("/ws/2/") + 6).Split('/');
        string requete = q["query"] ?? "";
        string nom = Simple(Phrase(requete, "artist")), titre = Simple(Phrase(requete, "releasegroup"));
        // Artist search here only matches when the simplified name, sort name or an alias equals
        // the simplified query, with a fixed score of 100. Real MusicBrainz search returns ranked
        // Lucene matches with varying scores, plus count and offset.
        return (morceaux[0], morceaux.Length > 1 ? morceaux[1] : "") switch
        {
            ("artist", "") => new JsonObject { ["artists"] = Tableau(Liste("artistes")
                .Where(a => new[] { (string?)a["name"], (string?)a["sort-name"] }
                    .Concat(Liste(a, "aliases").Select(x => (string?)x)).Any(n => Simple(n) == nom))
                .Select(a => Artiste(a, 100))) },
            ("artist", var id) => Par("artistes", id) is { } a ? Artiste(a, null) : null,
            ("release-group", "") => new JsonObject { ["release-groups"] = Tableau(Liste("albums")
                .Where(g => Simple((string?)g["titre"]) == titre)
                .Select(g =>
                {
                    var a = Par("artistes", (string?)g["artiste"])!;
                    return new JsonObject
                    {
                        ["title"] = (string?)g["titre"],
                        ["artist-credit"] = new JsonArray(new JsonObject
                        {
                            ["name"] = (string?)g["credit"] ?? (string?)a["name"],
                            ["artist"] = new JsonObject { ["id"] = (string?)a["id"], ["name"] = (string?)a["name"] },
                        }),
                    };
                })) },
            ("area", var id) => Zone(id, true),
            _ => null,
        };
    }

    private static IEnumerable<JsonNode> Liste(string nom) => Liste(donnees, nom);
    private static IEnumerable<JsonNode> Liste(JsonNode n, string nom) => (n[nom] as JsonArray ?? new JsonArray()).Select(x => x!);
    private static JsonArray Tableau(IEnumerable<JsonNode> l) => new(l.ToArray());
    private static JsonNode? Par(string liste, string? id) => Liste(liste).FirstOrDefault(x => (string?)x["id"] == id);

    // la valeur d'un champ de la recherche Lucene : champ:"valeur", guillemets échappés
    private static string Phrase(string requete, string champ)
    {
        var m = Regex.Match(requete, $@"\b{champ}:""((?:\\.|[^""\\])*)""");
        return Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1");
    }

    private static string Simple(string? s) => new((s ?? "").Normalize(NormalizationForm.FormD)
        .Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    // un artiste : ses zones et ses alias en objets, et son score s'il vient d'une recherche
    private static JsonObject Artiste(JsonNode a, int? score)
    {
        var o = (JsonObject)a.DeepClone();
        foreach (var cle in new[] { "area", "begin-area" })
            if (o[cle] is JsonValue z) o[cle] = Zone((string)z!, false);
        if (o["aliases"] is JsonArray al)
            o["aliases"] = Tableau(al.Select(x => new JsonObject { ["name"] = (string?)x }));
        if (score != null) o["score"] = score;
        return o;
    }

    // une zone : son code ISO si c'est un pays, et (area-rels) la zone dont elle fait partie
    private static JsonObject? Zone(string id, bool relations)
    {
        var z = Par("zones", id);
        if (z == null) return null;
        var o = new JsonObject { ["id"] = id, ["name"] = (string?)z["name"] };
        if (z["code"] != null) o["iso-3166-1-codes"] = new JsonArray((string?)z["code"]);
        if (relations && (string?)z["dans"] is { } parent)
            o["relations"] = new JsonArray(new JsonObject
            {
                ["type"] = "part of", ["direction"] = "backward",
                ["area"] = new JsonObject { ["id"] = parent, ["name"] = (string?)Zone(parent, false)?["name"] },
            });
        return o;
    }

    // un élément Wikidata : ses déclarations, un identifiant Q… en objet, le reste en texte
    private static JsonObject Element(string id)
    {
        var e = Par("wikidata", id);
        if (e == null) return new JsonObject { ["id"] = id, ["missing"] = "" };
        var declarations = new JsonObject();
        foreach (var p in (JsonObject)e["claims"]!)
        {
            string v = (string)p.Value!;
            // Real Wikidata item values also carry entity-type and numeric-id; this stub writes
            // only id.
            JsonNode valeur = Regex.IsMatch(v, @"^Q\d+$") ? new JsonObject { ["id"] = v } : JsonValue.Create(v)!;
            declarations[p.Key] = new JsonArray(new JsonObject
            {
                ["mainsnak"] = new JsonObject { ["datavalue"] = new JsonObject { ["value"] = valeur } },
            });
        }
        return new JsonObject { ["id"] = id, ["claims"] = declarations };
    }
}
