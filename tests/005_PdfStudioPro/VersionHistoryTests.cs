/*
 * Tests DocumentVersions against a temporary folder and a settable clock. Each save writes through
 * a staging file, and earlier contents are listed and can be copied out. A stale expected hash
 * blocks a save, and SetOptions prunes stored copies by count or by age in days.
 */
using PdfStudioPro;
using Xunit;

namespace Tests.StudioPro;

public sealed class VersionHistoryTests : IDisposable
{
    /// <summary>
    /// Gives a fixed start time that the tests move forward by hand, so stored timestamps and age
    /// pruning never depend on the real clock.
    /// </summary>
    sealed class Clock : TimeProvider
    {
        internal DateTimeOffset Now = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    readonly string folder = Directory.CreateTempSubdirectory("versions-").FullName;
    readonly Clock clock = new();

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The store hands over a staging path to write the new text into. The expected value is a hash
    /// from HashFile, and a save whose hash no longer matches the target is refused.
    /// </summary>
    bool Save(DocumentVersions store, string target, string text, string? expected = null) =>
        store.Save(target, staging => File.WriteAllText(staging, text), expected);

    [Fact]
    public void EachSaveKeepsThePreviousContentWhichCanBeCopiedBack()
    {
        var store = new DocumentVersions(Path.Combine(folder, "store"), clock);
        string target = Path.Combine(folder, "a.pdf");
        Save(store, target, "one");
        Save(store, target, "two");
        clock.Now = clock.Now.AddMinutes(1);
        Save(store, target, "three");
        Save(store, target, "three");

        var entries = store.List(target);
        Assert.Equal(2, entries.Length);
        string restored = Path.Combine(folder, "restored.pdf");
        store.Copy(target, entries[^1], restored);
        Assert.Equal("one", File.ReadAllText(restored));
        Assert.Equal("three", File.ReadAllText(target));
    }

    [Fact]
    public void AFileChangedByAnotherProgramIsNotOverwrittenAndOldCopiesArePrunedByCountAndAge()
    {
        var store = new DocumentVersions(Path.Combine(folder, "store"), clock);
        string target = Path.Combine(folder, "b.pdf");
        Save(store, target, "one");
        string opened = DocumentVersions.HashFile(target);
        File.WriteAllText(target, "changed elsewhere");
        // The file changed after it was hashed, so the save throws, leaves the other program's
        // text in place and stores no copy.
        Assert.Throws<IOException>(() => Save(store, target, "mine", opened));
        Assert.Equal("changed elsewhere", File.ReadAllText(target));
        Assert.Empty(store.List(target));

        for (int i = 0; i < 4; i++) { clock.Now = clock.Now.AddDays(1); Save(store, target, $"v{i}"); }
        store.SetOptions(new DocumentVersions.Options(Limit: 2));
        Assert.Equal(2, store.List(target).Length);
        clock.Now = clock.Now.AddDays(1.5);
        // ByDays makes Limit an age in days, so 1.5 days later only one of the two remaining
        // copies is still young enough to be kept.
        store.SetOptions(new DocumentVersions.Options(ByDays: true, Limit: 2));
        Assert.Single(store.List(target));
        Assert.Throws<ArgumentOutOfRangeException>(() => store.SetOptions(new DocumentVersions.Options(Limit: 1000)));
    }
}
