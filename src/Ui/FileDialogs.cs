namespace TowBill.Ui;

public static class FileDialogs
{
    private static string? _lastOpenFolder;

    /// <summary>An open dialog that starts in the folder a file was last picked from.</summary>
    public static OpenFileDialog CreateOpen(string title, string filter, bool multiselect)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = filter,
            Multiselect = multiselect,
            CheckFileExists = true
        };
        if (_lastOpenFolder is not null && Directory.Exists(_lastOpenFolder))
            dialog.InitialDirectory = _lastOpenFolder;
        return dialog;
    }

    public static void RememberOpenPath(string path)
    {
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(folder)) _lastOpenFolder = folder;
    }

    /// <summary>The chosen path, or null when the dialog is cancelled.</summary>
    public static string? PromptSavePdf(IWin32Window owner, string suggestedName, string title)
    {
        using var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = "PDF files (*.pdf)|*.pdf",
            DefaultExt = "pdf",
            AddExtension = true,
            FileName = suggestedName,
            OverwritePrompt = true
        };
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : null;
    }
}
