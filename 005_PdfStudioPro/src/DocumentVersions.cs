/*
 * Keeps archived copies of a document's earlier contents whenever a save replaces it, with one
 * folder per document, and prunes them by count or by age as set in a small JSON settings file.
 * Save writes the new content to a temporary file beside the target, then takes the lock. It
 * compares hashes, copies the old bytes into the archive under an id that sorts by commit time,
 * replaces the target and prunes. Most operations hold a named mutex from Enter, so threads and
 * processes sharing a root take turns. Writes go through a temporary file and a move, and reparse
 * points are skipped or rejected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PdfStudioPro;

/// <summary>
/// Maintains one per-document revision history under LocalAppData.
/// Revision identifiers combine their UTC commit tick with a random suffix.
/// </summary>
internal sealed partial class DocumentVersions
{
    /// <summary>
    /// Signals that the stored history settings cannot be read.
    /// </summary>
    internal sealed class InvalidOptionsException : IOException
    {
        /// <summary>
        /// Creates an invalid options exception.
        /// </summary>
        public InvalidOptionsException()
            : base(UiText.Get("Le impostazioni della cronologia non sono leggibili. Salvale di nuovo da Impostazioni cronologia."))
        {
        }
    }

    /// <summary>
    /// Limit counts versions when ByDays is false and days when it is true, and ValidLimit checks
    /// it against the matching maximum.
    /// </summary>
    internal sealed record Options(bool Enabled = true, bool ByDays = false, int Limit = 10,
        bool NoticeSeen = false);

    /// <summary>
    /// SavedAt comes from the commit ticks encoded in Id, not from the file's timestamps.
    /// </summary>
    internal sealed record Entry(string Id, DateTimeOffset SavedAt, long Size);

    /// <summary>
    /// CleanupIncomplete is set when any deletion or enumeration failed, so Bytes may include files
    /// that should have gone.
    /// </summary>
    internal readonly record struct Summary(long Bytes, bool CleanupIncomplete);

    private readonly string root;
    private readonly string documents;
    private readonly string settings;
    /// <summary>
    /// Supplies the commit ticks and the age cutoff, and can be replaced by another TimeProvider.
    /// </summary>
    private readonly TimeProvider clock;

    internal DocumentVersions(string? directory = null,
        TimeProvider? clock = null)
    {
        root = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RG-Tech", "PdfStudioPro", "VersionHistory");
        documents = Path.Combine(root, "documents");
        settings = Path.Combine(root, "settings.json");
        this.clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// For example, 3650 is accepted with byDays true but 1000 is refused with byDays false, and
    /// zero or negative values always fail.
    /// </summary>
    internal static bool ValidLimit(bool byDays, int limit) => limit >= 1 && limit <= (byDays ? MaximumDays : MaximumVersions);

    internal const int MaximumDays = 3650, MaximumVersions = 999;

    internal Options ReadOptions()
    {
        // A missing file or folder yields defaults, while a file over 4096 bytes, malformed JSON,
        // null or an out-of-range limit all become InvalidOptionsException.
        try
        {
            using var input = File.Open(settings, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            var value = input.Length <= 4096
                ? JsonSerializer.Deserialize<Options>(input)
                : throw new JsonException();
            return value is not null && ValidLimit(value.ByDays, value.Limit) ? value : throw new JsonException();
        }
        catch (FileNotFoundException)
        {
            return new Options();
        }
        catch (DirectoryNotFoundException)
        {
            return new Options();
        }
        catch (JsonException)
        {
            throw new InvalidOptionsException();
        }
    }

    /// <summary>
    /// Can throw InvalidOptionsException before any pruning happens.
    /// </summary>
    internal (Options Options, Summary Summary) Maintain()
    {
        using var _ = Enter();
        var options = ReadOptions();
        return (options, CleanAll(options));
    }

    internal Summary SetOptions(Options options)
    {
        // Validation happens before taking the lock, and the new limits are applied to every
        // document at once.
        if (!ValidLimit(options.ByDays, options.Limit)) throw new ArgumentOutOfRangeException(nameof(options));
        using var _ = Enter();
        WriteOptions(options);
        return CleanAll(options);
    }

    internal void DismissNotice()
    {
        using var _ = Enter();
        // The with expression keeps every other setting, and this throws if the current settings
        // are unreadable.
        WriteOptions(ReadOptions() with { NoticeSeen = true });
    }

    /// <summary>
    /// Returns false only when pruning after archiving left files behind. expectedHash is the
    /// uppercase hex SHA-256 the caller last saw, and restoring archives the old content even when
    /// history is disabled.
    /// </summary>
    internal bool Save(string destination, Action<string> write, string? expectedHash = null, bool restoring = false)
    {
        var target = Path.GetFullPath(destination);
        var temporary = Path.Combine(Path.GetDirectoryName(target)!, $".rg-{Guid.NewGuid():N}.tmp");
        string? archived = null;
        string? versionFolder = null;
        var completed = false;
        try
        {
            // Runs outside the lock, so producing the new content does not hold up other users of
            // the store.
            write(temporary);
            using (Enter())
            {
                var options = ReadOptions();
                if (!File.Exists(target))
                {
                    if (expectedHash is not null) throw FileChanged();
                    // Without overwrite, this fails if another process created the target in the
                    // meantime.
                    File.Move(temporary, target);
                    return true;
                }
                // Kept open past hashing so the same handle can feed the archive copy.
                using var previous = File.Open(target, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                var previousHash = Convert.ToHexString(SHA256.HashData(previous));
                if (expectedHash is not null && previousHash != expectedHash) throw FileChanged();
                // When the content is identical nothing is archived, and the temporary file is
                // removed in finally.
                if (previousHash == HashFile(temporary)) return true;
                if (options.Enabled || restoring)
                {
                    previous.Position = 0;
                    versionFolder = FolderFor(target);
                    Directory.CreateDirectory(versionFolder);
                    var latestTicks = ReadEntries(versionFolder).Select(entry => entry.SavedAt.UtcTicks).DefaultIfEmpty().Max();
                    // Commit ticks always increase within a folder. If the newest entry has 1000
                    // ticks and the clock reads 900, the new entry gets 1001. An empty folder
                    // gives 0 through DefaultIfEmpty.
                    var commitTicks = Math.Max(clock.GetUtcNow().UtcTicks, latestTicks + 1);
                    // D19 zero-pads to the width of long.MaxValue, which gives TryParse its fixed
                    // layout.
                    var id = $"{commitTicks.ToString("D19", CultureInfo.InvariantCulture)}-{Guid.NewGuid():N}";
                    archived = Path.Combine(versionFolder, id + ".pdf");
                    WriteNewFile(archived, output => previous.CopyTo(output));
                }
                // Another writer changed the target after it was opened, so completed stays false
                // and finally removes the new archive.
                if (HashFile(target) != previousHash) throw FileChanged();
                // Our own handle is closed before the replace so it cannot get in the way of the
                // move.
                previous.Dispose();
                File.Move(temporary, target, true);
                completed = true;
                // No archive folder means no pruning was needed.
                return versionFolder is null || !TryClean(versionFolder, options);
            }
        }
        finally
        {
            if (!completed && archived is not null) TryDelete(archived);
            // Runs on every path. After a successful move the temporary file no longer exists, and
            // File.Delete does not throw on a missing file.
            TryDelete(temporary);
        }
    }

    internal Entry[] List(string path)
    {
        using var _ = Enter();
        var folder = FolderFor(path);
        // Pruning first makes the list match the current limits, and unreadable settings only skip
        // pruning.
        try { TryClean(folder, ReadOptions()); }
        catch (InvalidOptionsException) { }
        return ReadEntries(folder);
    }

    internal void Copy(string path, Entry entry, string destination)
    {
        using var _ = Enter();
        using var input = File.Open(EntryPath(path, entry), FileMode.Open, FileAccess.Read, FileShare.Read);
        // Without overwrite, an existing destination makes the final move fail.
        WriteNewFile(destination, output => input.CopyTo(output));
    }

    internal int Delete(string path, IReadOnlyList<Entry> entries)
    {
        using var _ = Enter();
        var failures = 0;
        // EntryPath throws for a malformed id, which stops the loop.
        foreach (var entry in entries) if (!TryDelete(EntryPath(path, entry))) failures++;
        return failures;
    }

    private Summary CleanAll(Options options)
    {
        long bytes = 0;
        var incomplete = false;
        try
        {
            if (!Directory.Exists(documents)) return new Summary(0, false);
            if (IsLink(documents)) return new Summary(0, true);
            foreach (var folder in new DirectoryInfo(documents).EnumerateDirectories())
            {
                // Only 64-hex-digit names, the form FolderFor produces, are visited, and reparse
                // points are left alone.
                if (folder.Name.Length != 64 || !folder.Name.All(Uri.IsHexDigit) ||
                    (folder.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                incomplete |= TryClean(folder.FullName, options);
                try { bytes += ReadEntries(folder.FullName).Sum(entry => entry.Size); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { incomplete = true; }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { incomplete = true; }
        return new Summary(bytes, incomplete);
    }

    private bool TryClean(string folder, Options options)
    {
        try
        {
            // Entries arrive newest first, so Skip keeps the newest Limit, and a limit of 10 with
            // 12 entries deletes the 2 oldest. By days, anything saved at or before now minus
            // Limit days goes.
            var obsolete = options.ByDays
                ? ReadEntries(folder).Where(entry => entry.SavedAt <= clock.GetUtcNow().AddDays(-options.Limit))
                : ReadEntries(folder).Skip(options.Limit);
            var incomplete = false;
            foreach (var entry in obsolete) incomplete |= !TryDelete(Path.Combine(folder, entry.Id + ".pdf"));
            return incomplete;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return true; }
    }

    private static Entry[] ReadEntries(string folder)
    {
        if (!Directory.Exists(folder)) return Array.Empty<Entry>();
        // Files whose names are not valid ids are ignored rather than reported.
        return new DirectoryInfo(folder).EnumerateFiles("*.pdf")
            .Where(file => (file.Attributes & FileAttributes.ReparsePoint) == 0)
            .Select(file => TryParse(Path.GetFileNameWithoutExtension(file.Name), out var saved) ? new Entry(Path.GetFileNameWithoutExtension(file.Name), saved, file.Length) : null)
            .OfType<Entry>()
            .OrderByDescending(entry => entry.SavedAt)
            .ToArray();
    }

    private static bool TryParse(string id, out DateTimeOffset savedAt)
    {
        savedAt = default;
        // 52 characters are 19 digits, a dash and 32 hex digits. NumberStyles.None rejects signs
        // and whitespace.
        if (id.Length != 52 || id[19] != '-' ||
            !long.TryParse(id.AsSpan(0, 19), NumberStyles.None, CultureInfo.InvariantCulture, out var ticks) ||
            ticks <= 0 || ticks > DateTimeOffset.MaxValue.UtcTicks ||
            !Guid.TryParseExact(id.AsSpan(20), "N", out _)) return false;
        savedAt = new DateTimeOffset(ticks, TimeSpan.Zero);
        return true;
    }

    private string EntryPath(string path, Entry entry)
    {
        // Requiring the id format means the file name holds only digits, a dash and hex digits.
        if (!TryParse(entry.Id, out _)) throw new ArgumentException(nameof(entry));
        var file = Path.Combine(FolderFor(path), entry.Id + ".pdf");
        if (File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException(UiText.Get("La copia archiviata non è disponibile."));
        return file;
    }

    private string FolderFor(string path)
    {
        // Upper-casing makes paths that differ only in letter case share one history.
        var document = Path.GetFullPath(path).ToUpperInvariant();
        var folder = Path.Combine(documents, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(document))));
        if ((Directory.Exists(documents) && IsLink(documents)) ||
            (Directory.Exists(folder) && IsLink(folder))) throw new IOException(UiText.Get("La cartella della cronologia non è disponibile."));
        return folder;
    }

    private static bool IsLink(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    /// <summary>
    /// Overwrite is on because the settings file replaces its predecessor.
    /// </summary>
    private void WriteOptions(Options options) => WriteNewFile(settings, output => JsonSerializer.Serialize(output, options), true);

    private static void WriteNewFile(string target, Action<FileStream> write, bool overwrite = false)
    {
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew with a fresh GUID name never reuses an existing temporary file.
            using (var output = File.Open(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(output);
                // Flushing to disk before the move keeps the target from appearing with only part
                // of its content.
                output.Flush(true);
            }
            File.Move(temporary, target, overwrite);
        }
        finally { TryDelete(temporary); }
    }

    internal static string HashFile(string path)
    {
        using var input = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        // Produces uppercase hex, the same form Save compares with expectedHash.
        return Convert.ToHexString(SHA256.HashData(input));
    }

    /// <summary>
    /// Holds the store for one read or change at a time, across threads and running copies of the
    /// app; disposing releases it. The lock is named after the store's folder.
    /// </summary>
    private IDisposable Enter()
    {
        // The Local prefix scopes the mutex to the session, and hashing the upper-cased root gives
        // every instance with the same root the same lock.
        var mutex = new Mutex(false, @"Local\RG-PdfPro-versions-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.ToUpperInvariant()))));
        // A holder that ended without releasing leaves the mutex abandoned; it is then ours.
        try { mutex.WaitOne(); }
        catch (AbandonedMutexException) { }
        return new Held(mutex);
    }

    private sealed class Held(Mutex mutex) : IDisposable
    {
        public void Dispose()
        {
            // A Mutex must be released by the thread that acquired it, so disposal belongs on the
            // thread that called Enter.
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }

    private static IOException FileChanged() => new(UiText.Get("Il file è stato modificato da un altro programma. Usa Salva con nome per salvare in un nuovo file."));

    private static bool TryDelete(string path)
    {
        // Returns false only for I/O or access errors, and other exceptions pass through.
        try { File.Delete(path); return true; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }
}
