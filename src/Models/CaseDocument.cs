namespace TowBill.Models;

public sealed class CaseDocument
{
    public long Id { get; set; }
    public long CaseId { get; set; }
    public string FileName { get; set; } = "";
    /// <summary>
    /// The copy kept under the case's documents folder.
    /// </summary>
    public string StoredPath { get; set; } = "";
    public DocumentKind Kind { get; set; }
    public DateTime AddedUtc { get; set; }
    public long SizeBytes { get; set; }
}
