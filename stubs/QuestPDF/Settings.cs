// A small stand-in for the QuestPDF API used by PrintService, drawing with PdfSharpCore.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    /// <summary>Must be set before a document is generated.</summary>
    public static LicenseType? License { get; set; }
}
