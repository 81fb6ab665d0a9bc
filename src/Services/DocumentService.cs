/*
 * Stores files attached to a case in that case's documents folder and records each one through the
 * case repository. AddFile copies a file from disk and AddBytes writes in-memory content. Both cap
 * size at 12 MB, prefix the stored name with a local timestamp, save the file, then insert the
 * record and return it with its new Id. Remove drops the record and then the file.
 */
using System.Diagnostics;
using TowBill.Data;
using TowBill.Models;

namespace TowBill.Services;

public sealed class DocumentService
{
    private readonly CaseRepository _cases;
    public DocumentService(CaseRepository cases) => _cases = cases;

    public CaseDocument AddFile(long caseId, string sourcePath, DocumentKind kind)
    {
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("File not found.", sourcePath);
        var info = new FileInfo(sourcePath);
        // 12 MB is 12,582,912 bytes, and a file of exactly that size is accepted.
        if (info.Length > 12 * 1024 * 1024)
            throw new InvalidOperationException("File exceeds 12 MB limit.");

        var folder = AppPaths.CaseDocumentsFolder(caseId);
        var fileName = Path.GetFileName(sourcePath);
        // The timestamp has one-second resolution. Adding two files with the same name within the
        // same second makes File.Copy throw, because overwrite is false.
        var safeName = $"{DateTime.Now:yyyyMMdd_HHmmss}_{fileName}";
        var dest = Path.Combine(folder, safeName);
        File.Copy(sourcePath, dest, overwrite: false);

        var doc = new CaseDocument
        {
            CaseId = caseId,
            FileName = fileName,
            StoredPath = dest,
            Kind = kind,
            AddedUtc = DateTime.UtcNow,
            SizeBytes = info.Length,
        };
        doc.Id = _cases.AddDocument(doc);
        return doc;
    }

    public CaseDocument AddBytes(
        long caseId,
        string fileName,
        byte[] content,
        DocumentKind kind,
        DateTime? addedUtc = null)
    {
        if (content.Length > 12 * 1024 * 1024)
            throw new InvalidOperationException("File exceeds 12 MB limit.");

        var folder = AppPaths.CaseDocumentsFolder(caseId);
        // Path.GetFileName drops any directory part so the write stays in the case folder, and a
        // blank name becomes "document.bin". Unlike AddFile, WriteAllBytes replaces an existing
        // file with the same stored name.
        var name = string.IsNullOrWhiteSpace(fileName) ? "document.bin" : Path.GetFileName(fileName);
        var safeName = $"{DateTime.Now:yyyyMMdd_HHmmss}_{name}";
        var dest = Path.Combine(folder, safeName);
        File.WriteAllBytes(dest, content);

        var doc = new CaseDocument
        {
            CaseId = caseId,
            FileName = name,
            StoredPath = dest,
            Kind = kind,
            AddedUtc = addedUtc ?? DateTime.UtcNow,
            SizeBytes = content.Length,
        };
        doc.Id = _cases.AddDocument(doc);
        return doc;
    }

    public void Remove(CaseDocument doc)
    {
        _cases.RemoveDocument(doc.Id, doc.CaseId, doc.FileName);
        // The record is removed first. A failed file delete is ignored, so the file can remain on
        // disk.
        try { if (File.Exists(doc.StoredPath)) File.Delete(doc.StoredPath); }
        catch { /* best effort */ }
    }

    public static void Open(CaseDocument doc)
    {
        if (!File.Exists(doc.StoredPath)) throw new FileNotFoundException("Document file is missing.", doc.StoredPath);
        // UseShellExecute opens the file with the application the OS associates with its
        // extension.
        Process.Start(new ProcessStartInfo { FileName = doc.StoredPath, UseShellExecute = true });
    }
}
