using System.Globalization;
using System.Runtime.InteropServices;

namespace PaysMusiqueFacile;

static class Program
{
    // sert à capturer la fenêtre elle-même : Graphics.CopyFromScreen copie ce qu'il
    // y a sur l'écran, et la fenêtre peut être recouverte par une autre
    [DllImport("user32.dll")]
    private static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);

    [STAThread]
    static int Main(string[] args)
    {
        // l'interface en français
        CultureInfo fr = new("fr-CA");
        // Setting both the current thread and the default covers the UI thread and any thread
        // started later.
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = fr;

        // la liste des pays : on vérifie que ça fonctionne sans ouvrir d'interface
        if (args.Length >= 2 && args[0] == "--pays")
        {
            File.WriteAllText(args[1], string.Join(Environment.NewLine, Pays.Liste), new System.Text.UTF8Encoding(false));
            return 0;
        }

        // "ranger" and "defaire" are matched anywhere in args, including the folder and report
        // positions.
        if (args.Length >= 3 && args[0] == "--essai")
            return Essai(args[1], args[2], args.Contains("ranger"), args.Contains("defaire"));

        // une seule fenêtre à la fois
        using var unique = new Mutex(true, "PaysMusiqueFacile-une-seule-fois", out bool moi);
        if (!moi) return 0;

        ApplicationConfiguration.Initialize();
        var fenetre = new FenetrePrincipale();

        // --capture image.png : enregistre une image de la fenêtre, puis ferme
        int i = Array.IndexOf(args, "--capture");
        // --capture is ignored unless a file name follows it.
        if (i >= 0 && i + 1 < args.Length)
        {
            var image = args[i + 1];
            fenetre.Shown += async (_, _) =>
            {
                fenetre.Activate();          // met la fenêtre au premier plan
                await Task.Delay(1500);      // le temps de finir de se dessiner
                using var bmp = new Bitmap(fenetre.Width, fenetre.Height);
                using (var g = Graphics.FromImage(bmp))
                {
                    nint dc = g.GetHdc();
                    // Flag 2 asks for the full rendered content, so content drawn by composition
                    // also appears in the image.
                    PrintWindow(fenetre.Handle, dc, 2);   // 2 = PW_RENDERFULLCONTENT : demande le contenu complet de la fenêtre
                    g.ReleaseHdc(dc);
                }
                bmp.Save(image);
                fenetre.Close();
            };
        }

        Application.Run(fenetre);
        return 0;
    }

    // Le déroulement d'un essai, sans l'interface. Le rapport est écrit après
    // chaque artiste : si on fait un Ctrl-C pendant un long essai, la trace reste.
    static int Essai(string dossier, string rapport, bool ranger, bool defaire)
    {
        var l = new System.Text.StringBuilder();
        try
        {
            var memoire = Memoire.Charger();
            var artistes = Rangeur.ArtistesARanger(dossier);
            l.AppendLine($"{artistes.Count} artistes");

            using (var chercheur = new Chercheur())
            {
                // Because of the continue below, the second pass retries only the artists that the
                // first pass failed on.
                for (int tour = 0; tour < 2; tour++)      // une 2e fois pour les ratés du premier
                    foreach (var a in artistes)
                    {
                        if (memoire.Artistes.ContainsKey(a)) continue;
                        try
                        {
                            // Waits synchronously, since this path has no message loop.
                            memoire.Artistes[a] = chercheur.TrouverAsync(a,
                                Rangeur.Albums(dossier, a), CancellationToken.None).GetAwaiter().GetResult();
                            // Saved after every artist, so an interrupted run keeps what it found.
                            memoire.Enregistrer();
                        }
                        catch (Exception e) { l.AppendLine($"(tour {tour + 1}) raté : {a} : {e.Message}"); }

                        File.WriteAllText(rapport, l.ToString(), new System.Text.UTF8Encoding(false));
                    }

                foreach (var a in artistes)
                {
                    if (memoire.Artistes.TryGetValue(a, out var r))
                        l.AppendLine($"{a,-40} {r.Pays,-24} {r.Etat,-10} {r.Note}");
                    else
                        l.AppendLine($"{a,-40} (pas cherché)");
                }
            }

            if (ranger)
            {
                // Only artists that have a result are passed on. Those missing after both passes
                // are not moved.
                var choix = artistes.Where(memoire.Artistes.ContainsKey)
                    .Select(a => (a, memoire.Artistes[a].Pays)).ToList();
                var (n, pb) = Rangeur.Ranger(dossier, choix);
                l.AppendLine($"Rangés : {n}  problèmes : {pb.Count}");
                foreach (var p in pb) l.AppendLine("  " + p);
            }
            // With both flags, the undo reads the journal just written by ranger and so reverses
            // this same run.
            if (defaire)
            {
                var (n, pb) = Rangeur.Defaire();
                l.AppendLine($"Remis : {n}  problèmes : {pb.Count}");
                foreach (var p in pb) l.AppendLine("  " + p);
            }
        }
        catch (Exception e)
        {
            l.AppendLine("ERREUR " + e);
        }
        File.WriteAllText(rapport, l.ToString(), new System.Text.UTF8Encoding(false));
        return 0;
    }
}
