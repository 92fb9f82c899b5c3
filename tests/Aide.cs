using System.Diagnostics;
using PaysMusiqueFacile;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PaysMusiqueFacile.Tests;

/// <summary>Ce qu'il faut aux essais : des dossiers jetables, le programme lancé comme par un utilisateur, la fenêtre.</summary>
static class Aide
{
    public static string Temporaire()
    {
        var d = Path.Combine(Path.GetTempPath(), "pmf-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Un dossier de musique : un dossier par artiste, et dedans ses albums.</summary>
    public static string Musique(params string[] artistesEtAlbums)
    {
        var d = Temporaire();
        foreach (var chemin in artistesEtAlbums) Directory.CreateDirectory(Path.Combine(d, chemin));
        return d;
    }

    /// <summary>mono PaysMusiqueFacile.exe …, avec PAYS_APPLI et les autres variables données.</summary>
    public static void Lancer(IDictionary<string, string> variables, params string[] args)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "PaysMusiqueFacile.exe");
        var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
        { UseShellExecute = false };
        foreach (var v in variables) psi.EnvironmentVariables[v.Key] = v.Value;
        using var p = Process.Start(psi)!;
        Assert.True(p.WaitForExit(300_000), "le programme ne s'est pas terminé");
        Assert.Equal(0, p.ExitCode);
    }

    /// <summary>
    /// Ouvre la vraie fenêtre (PAYS_APPLI déjà posé), fait les étapes une fois affichée, puis la ferme.
    /// Les messages (MessageBox) sont fermés dès qu'ils paraissent.
    /// </summary>
    public static void Fenetre(Func<FenetrePrincipale, Task> etapes)
    {
        Exception? erreur = null;
        var t = new Thread(() =>
        {
            var f = new FenetrePrincipale();
            var minuterie = new System.Windows.Forms.Timer { Interval = 200 };
            minuterie.Tick += (_, _) =>
            {
                foreach (var m in Application.OpenForms.Cast<Form>().Where(x => x != f).ToList()) m.Close();
            };
            f.Shown += async (_, _) =>
            {
                minuterie.Start();
                try { await etapes(f); }
                catch (Exception e) { erreur = e; }
                f.Close();
            };
            Application.Run(f);
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        if (erreur != null) throw new Exception("dans la fenêtre", erreur);
    }

    public static T Controle<T>(Form f, string nom) where T : Control => (T)f.Controls.Find(nom, true)[0];
}
