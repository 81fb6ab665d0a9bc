// A small stand-in for the QuestPDF API used by PrintService, drawing with PdfSharpCore.
namespace QuestPDF.Helpers;

/// <summary>Named colours as "#RRGGBB" strings.</summary>
public static class Colors
{
    public static class Grey
    {
        public const string Medium = "#9E9E9E";
        public const string Darken2 = "#616161";
    }
}
