namespace PaysMusiqueFacile;

/// <summary>
/// Ce que .NET 6 et plus génèrent pour un projet Windows Forms ; net48 ne le génère pas.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
