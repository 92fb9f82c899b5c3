using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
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
        Assert.True(p.WaitForExit(120_000), "le programme ne s'est pas terminé");
        Assert.Equal(0, p.ExitCode);
    }

    // Un seul fil pour toutes les fenêtres : sous Mono, la suite d'un await revient toujours
    // au premier fil d'interface créé dans le processus.
    private static readonly Control fil = Fil();

    private static Control Fil()
    {
        Control? c = null;
        using var pret = new ManualResetEventSlim();
        var t = new Thread(() => { c = new Control(); c.CreateControl(); pret.Set(); Application.Run(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        pret.Wait();
        return c!;
    }

    /// <summary>
    /// Ouvre la vraie fenêtre (PAYS_APPLI déjà posé), fait les étapes une fois affichée, puis la ferme.
    /// Les messages (MessageBox) sont fermés dès qu'ils paraissent.
    /// </summary>
    public static void Fenetre(Func<FenetrePrincipale, Task> etapes)
    {
        var fin = new TaskCompletionSource<bool>();
        fil.BeginInvoke((Action)(() =>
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
                Exception? erreur = null;
                try { await etapes(f); }
                catch (Exception e) { erreur = e; }
                minuterie.Dispose();
                f.Close();
                if (erreur == null) fin.SetResult(true); else fin.SetException(erreur);
            };
            f.Show();
        }));
        Assert.True(fin.Task.Wait(TimeSpan.FromMinutes(2)), "la fenêtre ne finit pas");
    }

    public static T Controle<T>(Form f, string nom) where T : Control => (T)f.Controls.Find(nom, true)[0];
}

/// <summary>Le bouchon MusicBrainz et Wikidata (stubs/), lancé sur un port libre, et ses adresses.</summary>
sealed class Bouchon : IDisposable
{
    private readonly Process serveur;
    public Dictionary<string, string> Variables { get; }

    public Bouchon()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var exe = Path.Combine(AppContext.BaseDirectory, "ServeurBouchon.exe");
        serveur = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        Assert.NotNull(serveur.StandardOutput.ReadLine());   // « prêt »
        Variables = new()
        {
            ["PAYS_MUSICBRAINZ"] = $"http://127.0.0.1:{port}/ws/2/",
            ["PAYS_WIKIDATA"] = $"http://127.0.0.1:{port}/w/api.php",
        };
    }

    public void Dispose()
    {
        serveur.Kill();
        serveur.Dispose();
    }
}
