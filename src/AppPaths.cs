namespace TowBill;

/// <summary>
/// Where the program keeps its data: the database, license.json and each case's documents.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// The data folder under the user's local application data. Tests point it at a fresh folder.
    /// </summary>
    public static string Root { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TowBill");

    public static string DocumentsRoot => Path.Combine(Root, "Documents");

    public static void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(DocumentsRoot);
    }

    /// <summary>
    /// Creates the case's own folder under DocumentsRoot when missing and returns it;
    /// CaseRepository.Delete removes it with the case.
    /// </summary>
    public static string CaseDocumentsFolder(long caseId)
    {
        var folder = Path.Combine(DocumentsRoot, caseId.ToString());
        Directory.CreateDirectory(folder);
        return folder;
    }
}
