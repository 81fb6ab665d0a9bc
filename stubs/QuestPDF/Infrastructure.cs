// A small stand-in for the QuestPDF API used by PrintService, drawing with PdfSharpCore.
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

public enum LicenseType
{
    Community,
}

/// <summary>A slot that takes one element; the Fluent extension methods fill it.</summary>
public interface IContainer
{
}

public interface IDocumentContainer
{
    void Page(Action<PageDescriptor> handler);
}

/// <summary>Text settings; unset values fall back to the page's default style.</summary>
public sealed class TextStyle
{
    internal float? Size { get; set; }
    internal bool? Bold { get; set; }
    internal string? Color { get; set; }

    public TextStyle FontSize(float value) => new() { Size = value, Bold = Bold, Color = Color };

    /// <summary>This style with every unset value taken from <paramref name="parent"/>.</summary>
    internal TextStyle Over(TextStyle parent) =>
        new() { Size = Size ?? parent.Size, Bold = Bold ?? parent.Bold, Color = Color ?? parent.Color };
}
