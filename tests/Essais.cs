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
        Assert.NotEqual(0xEF, octets[0]);                      // sans BOM
        var noms = Encoding.UTF8.GetString(octets).Split(new[] { Environment.NewLine }, StringSplitOptions.None).ToList();
        int egypte = noms.IndexOf("Égypte");
        Assert.Equal("Djibouti", noms[egypte - 2]);
        Assert.StartsWith("É", noms[egypte + 1]);
        Assert.Contains("Espagne", noms.Skip(egypte));
        Assert.DoesNotContain("Pays inconnu", noms);
        Assert.Contains("France", noms);
    }
}
