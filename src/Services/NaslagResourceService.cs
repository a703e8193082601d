/*
 * Manages source files attached to reference topics: imported copies live in the data directory
 * under a fixed prefix plus a GUID, while remote resources are only a URL. Open launches either
 * kind through the shell. Package embeds each imported file as base64 into a cloned export,
 * Install writes those embedded files back on import and clears the embedded data, and Cleanup
 * deletes prefixed files that are no longer referenced. Every stored file name passes
 * ValidateFileName before it is combined with the data directory.
 */
using ValvoVio.Models;
using System.IO;
using System.Diagnostics;

namespace ValvoVio.Services;

public static class NaslagResourceService
{
    private const string Prefix = "naslag-resource-";

    public static NaslagResource ImportLocal(string sourcePath, NaslagResourceKind kind)
    {
        // The stored name keeps only the source extension, so the shell still picks the right
        // program; the original name is kept for messages.
        var ext = Path.GetExtension(sourcePath);
        var storedName = $"{Prefix}{Guid.NewGuid():N}{ext}";
        File.Copy(sourcePath, Path.Combine(AppPaths.DataDir, storedName));
        return new NaslagResource
        {
            Kind = kind,
            Storage = NaslagResourceStorage.Imported,
            FileName = storedName,
            OriginalFileName = Path.GetFileName(sourcePath),
        };
    }

    public static void Open(NaslagResource resource)
    {
        string target;
        if (resource.Storage == NaslagResourceStorage.Online)
        {
            target = NaslagLink.NormalizeURL(resource.Url ?? "") ?? throw new InvalidDataException("De koppeling is niet geldig.");
        }
        else
        {
            var fileName = ValidateFileName(resource.FileName);
            target = Path.Combine(AppPaths.DataDir, fileName);
            if (!File.Exists(target)) throw new FileNotFoundException("Het lokale bronbestand ontbreekt.", target);
        }
        // UseShellExecute lets Windows open the URL or file with its default handler.
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }

    /// <summary>
    /// A single missing imported file throws and aborts the whole export.
    /// </summary>
    public static NaslagFile Package(NaslagFile source)
    {
        var package = new NaslagFile { IsPartial = source.IsPartial };
        foreach (var original in source.Books)
        {
            var book = original.Clone();
            foreach (var topic in book.Chapters.SelectMany(chapter => chapter.Topics))
            {
                var resource = topic.Resource;
                if (resource is not { Storage: NaslagResourceStorage.Imported }) continue;
                var fileName = ValidateFileName(resource.FileName);
                var path = Path.Combine(AppPaths.DataDir, fileName);
                if (!File.Exists(path)) throw new FileNotFoundException("Het lokale bronbestand ‘" + (resource.OriginalFileName ?? fileName) + "’ ontbreekt.", path);
                resource.EmbeddedData = Convert.ToBase64String(File.ReadAllBytes(path));
            }
            package.Books.Add(book);
        }
        return package;
    }

    public static void Install(NaslagFile package)
    {
        foreach (var topic in package.Books.SelectMany(book => book.Chapters).SelectMany(chapter => chapter.Topics))
        {
            var resource = topic.Resource;
            if (resource is not { Storage: NaslagResourceStorage.Imported }) continue;
            var fileName = ValidateFileName(resource.FileName);
            var target = Path.Combine(AppPaths.DataDir, fileName);
            // An existing file with the same name is kept as it is and the embedded copy is
            // dropped; only absent files need embedded data.
            if (!File.Exists(target))
            {
                if (string.IsNullOrEmpty(resource.EmbeddedData)) throw new InvalidDataException("Het lokale bronbestand ‘" + (resource.OriginalFileName ?? fileName) + "’ ontbreekt in de export.");
                File.WriteAllBytes(target, Convert.FromBase64String(resource.EmbeddedData));
            }
            // Embedded data is cleared even when the file already existed, so the bytes are not
            // carried on in the loaded books.
            resource.EmbeddedData = null;
        }
    }

    /// <summary>
    /// Any prefixed file not referenced by the given books is deleted, so the caller must pass
    /// every book still in use; names match case-insensitively, like Windows paths.
    /// </summary>
    public static void Cleanup(IEnumerable<NaslagBook> books)
    {
        var referenced = books
            .SelectMany(book => book.Chapters)
            .SelectMany(chapter => chapter.Topics)
            .Select(topic => topic.Resource)
            .Where(resource => resource?.Storage == NaslagResourceStorage.Imported)
            .Select(resource => resource!.FileName)
            .Where(fileName => !string.IsNullOrEmpty(fileName))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var path in Directory.EnumerateFiles(AppPaths.DataDir, Prefix + "*"))
        {
            if (referenced.Contains(Path.GetFileName(path))) continue;
            // A file that cannot be deleted, for example one still open, is left for a later run.
            try { File.Delete(path); } catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Requires a bare file name that starts with the resource prefix, so a stored name cannot
    /// carry a directory part or point at other files in the data directory.
    /// </summary>
    private static string ValidateFileName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName) || fileName != Path.GetFileName(fileName) || !fileName.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Ongeldige lokale bron.");
        return fileName;
    }
}
