/*
 * Tests installation against throwaway game folders made by Sample. Install runs the whole chain:
 * CompactLayout's list of missing items, the LanguagePack's checks, a rebuild and verification of
 * each item, then Commit and mirror retirement. The tests then inspect the runtime folder it
 * leaves. Others check that a later start relies on the committed cache and that a pack is matched
 * by its entries rather than its zip bytes. They also check that refused archives leave no output
 * and that retiring mirrors deletes only files that are the game's own copy.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class InstallTests {
    /// <summary>Joins the program's classes in the order and with the arguments that Prepare
    /// uses once the game's program has passed the version check.</summary>
    private static void Install(string game) {
        string runtime = Path.Combine(game, "chs", "runtime");
        CompactLayout layout = new CompactLayout(game, runtime);
        // The sample's existing data01000.arc mirror is not among the missing items; the order
        // here is the order the loop below handles them.
        List<CompactLayout.Item> missing = layout.NeedInstallation(true);
        Assert.Equal(new[] { "chsfont.arc", "OneNightAfter.chs.exe", "Archive/data01560.arc", "system.arc" }, missing.Select(i => i.Relative));
        using (LanguagePack language = new LanguagePack(Path.Combine(game, "chs", "Chinese.dat"))) {
            // The sample pack is built from this game folder, so its revision must equal the
            // layout's payload hash before any file is validated.
            Assert.Equal(layout.PayloadHash, language.Revision);
            language.ValidateFiles(game);
            CompactLayout.Item font = missing.Find(i => i.Relative == "chsfont.arc");
            // The font comes straight out of the pack, so it is verified and removed from the list
            // first, leaving the loop only the items that need building.
            language.MountFont(runtime); layout.VerifyInstalled(font); missing.Remove(font);
            foreach (CompactLayout.Item entry in missing) {
                string output = Path.Combine(runtime, entry.Relative);
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                // The program is written from Sample.Program, the in-memory patched image, instead
                // of from a game file; every other item is rebuilt from the game's original, and
                // PrepareArchive must report true.
                if (entry.Relative == "OneNightAfter.chs.exe") LanguagePack.PrepareEngine(Sample.Program(), output);
                else Assert.True(language.PrepareArchive(entry.Relative, Path.Combine(game, entry.Relative), output));
                // Each output is verified right after it is written, so Commit is reached only
                // once every item has passed.
                layout.VerifyInstalled(entry);
            }
            layout.Commit();
        }
        layout.RetireOldMirrors();
    }

    [Fact]
    public void InstallBuildsTheRuntimeFromThePack() {
        string game = Sample.Game();
        Install(game);
        string runtime = Path.Combine(game, "chs", "runtime");
        byte[] rebuilt = File.ReadAllBytes(Path.Combine(runtime, "Archive", "data01560.arc"));
        // The rebuilt archive keeps the original entry order: the translated entry now holds the
        // pack's text and kept.txt is byte-for-byte unchanged.
        Assert.Equal(Sample.Arc((Sample.Translated, Sample.TranslatedText), ("kept.txt", Sample.KeptText)), rebuilt);
        Assert.True(File.Exists(Path.Combine(runtime, ".chs-cache", "compact-v2.tsv")));
        // Install removes the runtime mirror that matched the game's data01000.arc, but the game's
        // own copy stays.
        Assert.False(File.Exists(Path.Combine(runtime, "Archive", "data01000.arc")));
        Assert.True(File.Exists(Path.Combine(game, "Archive", "data01000.arc")));
    }

    [Fact]
    public void LaterStartWithoutThePackTrustsTheCache() {
        string game = Sample.Game();
        Install(game);
        string runtime = Path.Combine(game, "chs", "runtime");
        // Without the pack, a committed install needs nothing; appending one byte to system.arc
        // changes it, so exactly that item is listed again.
        Assert.Empty(new CompactLayout(game, runtime).NeedInstallation(false));
        File.AppendAllText(Path.Combine(runtime, "system.arc"), "x");
        Assert.Equal("system.arc", Assert.Single(new CompactLayout(game, runtime).NeedInstallation(false)).Relative);
    }

    [Fact]
    public void PackIsCheckedByFormatAndAcceptedByContents() {
        string game = Sample.Game(), pack = Path.Combine(game, "chs", "Chinese.dat");
        CompactLayout layout = new CompactLayout(game, Path.Combine(game, "chs", "runtime"));
        File.Delete(pack);
        // Same entries, but the manifest's first line differs from Sample.Format, so the pack is
        // refused as soon as it is opened.
        Sample.Zip(pack, Sample.Entries(game, "OneNightAfter CHS 2", Sample.Translated));
        Assert.Throws<InvalidDataException>(() => new LanguagePack(pack).Dispose());
        File.Delete(pack);
        // Mono's ZipArchive ignores the compression level, so the same entries are repacked in
        // another order instead.
        Sample.Zip(pack, Enumerable.Reverse(Sample.Entries(game, Sample.Format, Sample.Translated)));
        // Reordering changes the zip bytes, so the revision no longer equals PayloadHash, while
        // the digest over the entries' contents still equals ContentsHash.
        using (LanguagePack language = new LanguagePack(pack)) {
            Assert.NotEqual(layout.PayloadHash, language.Revision);
            Assert.Equal(layout.ContentsHash, language.ContentsDigest());
        }
    }

    [Fact]
    public void PrepareArchiveRefusesOtherOriginalsAndUnknownEntries() {
        string game = Sample.Game(), pack = Path.Combine(game, "chs", "Chinese.dat"), runtime = Path.Combine(game, "chs", "runtime");
        string original = Path.Combine(game, "system.arc"), output = Path.Combine(runtime, "system.arc");
        byte[] bytes = File.ReadAllBytes(original);
        // Flipping the low bit of the last byte keeps the size but breaks the digest the manifest
        // recorded, so the original is refused.
        bytes[bytes.Length - 1] ^= 1; File.WriteAllBytes(original, bytes);
        using (LanguagePack language = new LanguagePack(pack))
            Assert.Throws<InvalidDataException>(() => language.PrepareArchive("system.arc", original, output));
        File.Delete(pack);
        // This pack replaces an entry name that data01560.arc does not contain, which is refused
        // too.
        Sample.Zip(pack, Sample.Entries(game, Sample.Format, "ナイ"));
        using (LanguagePack language = new LanguagePack(pack))
            Assert.Throws<InvalidDataException>(() => language.PrepareArchive("Archive/data01560.arc", Path.Combine(game, "Archive", "data01560.arc"), Path.Combine(runtime, "data01560.arc")));
        // Neither refusal leaves a file behind; only the sample's Archive folder remains in the
        // runtime folder.
        Assert.Equal(new[] { "Archive" }, Directory.GetFileSystemEntries(runtime).Select(Path.GetFileName));
    }

    [Fact]
    public void RetireOldMirrorsRemovesOnlyCopiesOfTheGamesFile() {
        string game = Sample.Game(), runtime = Path.Combine(game, "chs", "runtime");
        string gameFile = Path.Combine(game, "Archive", "data01000.arc"), mirror = Path.Combine(runtime, "Archive", "data01000.arc");
        byte[] other = File.ReadAllBytes(gameFile);
        // A mirror whose last byte differs from the game's file is not a copy of it and must
        // survive.
        other[other.Length - 1] ^= 1; File.WriteAllBytes(mirror, other);
        new CompactLayout(game, runtime).RetireOldMirrors();
        Assert.True(File.Exists(mirror));
        File.Delete(mirror); File.WriteAllBytes(gameFile, other);
        // Now the mirror is a hard link to the game's file, so retiring removes it.
        Assert.Equal(0, link(gameFile, mirror));
        new CompactLayout(game, runtime).RetireOldMirrors();
        Assert.False(File.Exists(mirror));
        // A folder inside the mirror that links to the game's own folder reaches the game's copy.
        string folder = Path.Combine(game, "Archive", "old");
        Directory.CreateDirectory(folder); File.Copy(gameFile, Path.Combine(folder, "data01000.arc"));
        Assert.Equal(0, symlink(folder, Path.Combine(runtime, "Archive", "old")));
        // Retiring must not delete through the folder link, so the game's file in that folder
        // stays.
        new CompactLayout(game, runtime).RetireOldMirrors();
        Assert.True(File.Exists(Path.Combine(folder, "data01000.arc")));
    }

    /// <summary>
    /// libc link and symlink create a hard or symbolic link named by the second argument and return
    /// 0 on success.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern int link(string existing, string created);
    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern int symlink(string existing, string created);
}
