/*
 * Produces throwaway game folders under the temp directory. Game writes the archives with Arc
 * first and only then builds the pack through Entries and Zip. That order matters because the
 * manifest records each archive's size and CompactLayout.Digest as they are on disk at that
 * moment. Altering an archive afterwards leaves it out of step with the manifest, which the
 * refusal tests rely on. Program and Private read private static fields of ChineseGame by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;

/// <summary>
/// Builds the sample patch that src/layout.tsv describes: a stand-in game folder with its
/// archives, an old mirror in chs/runtime, and the pack chs/Chinese.dat.
/// </summary>
internal static class Sample {
    /// <summary>
    /// First line of the manifest; tests swap it to get a pack in another format.
    /// </summary>
    internal const string Format = "OneNightAfter CHS 1";
    /// <summary>
    /// Name of the one entry in data01560.arc that the pack replaces.
    /// </summary>
    internal const string Translated = "シナリオ";
    internal static readonly byte[] TranslatedText = Encoding.UTF8.GetBytes("一夜之后的台词");
    internal static readonly byte[] KeptText = Encoding.ASCII.GetBytes("kept as it is");
    /// <summary>
    /// A fixed entry time keeps timestamps from varying between zips built from the same entries.
    /// </summary>
    private static readonly DateTimeOffset Stamp = new DateTimeOffset(2026, 8, 1, 0, 0, 0, TimeSpan.Zero);

    internal static string Game() {
        // A fresh GUID in "N" form (32 hex digits) gives each call its own folder.
        string game = Path.Combine(Path.GetTempPath(), "chs-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(game, "chs", "runtime", "Archive"));
        Directory.CreateDirectory(Path.Combine(game, "Archive"));
        // The original text is encoded in code page 932, whereas TranslatedText is UTF-8.
        File.WriteAllBytes(Path.Combine(game, "Archive", "data01560.arc"), Arc((Translated, Encoding.GetEncoding(932).GetBytes("夜の後の台詞")), ("kept.txt", KeptText)));
        File.WriteAllBytes(Path.Combine(game, "system.arc"), Arc(("ipl._bp", Encoding.ASCII.GetBytes("original ipl")), ("sysgrp._bp", KeptText)));
        byte[] shared = Arc(("shared.txt", Encoding.ASCII.GetBytes("shared with the game")));
        File.WriteAllBytes(Path.Combine(game, "Archive", "data01000.arc"), shared);
        // The mirror is a separate file holding the same bytes as the game's data01000.arc.
        File.WriteAllBytes(Path.Combine(game, "chs", "runtime", "Archive", "data01000.arc"), shared);
        Zip(Path.Combine(game, "chs", "Chinese.dat"), Entries(game, Format, Translated));
        return game;
    }

    internal static List<KeyValuePair<string, byte[]>> Entries(string game, string format, string translated) {
        // The manifest is the format line, then one line per archive: relative path, byte length
        // and digest separated by tabs, each ending in a newline.
        StringBuilder manifest = new StringBuilder(format + "\n");
        foreach (string archive in new[] { "Archive/data01560.arc", "system.arc" }) {
            string path = Path.Combine(game, archive);
            manifest.Append(archive + "\t" + new FileInfo(path).Length + "\t" + CompactLayout.Digest(path) + "\n");
        }
        return new List<KeyValuePair<string, byte[]>> {
            new KeyValuePair<string, byte[]>("archives.tsv", Encoding.UTF8.GetBytes(manifest.ToString())),
            new KeyValuePair<string, byte[]>("entries/Archive/data01560.arc/" + translated, TranslatedText),
            new KeyValuePair<string, byte[]>("entries/system.arc/ipl._bp", new byte[0]),
            new KeyValuePair<string, byte[]>("files/chsfont.arc", FontArc()),
        };
    }

    internal static void Zip(string path, IEnumerable<KeyValuePair<string, byte[]>> entries) {
        using (ZipArchive zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            foreach (KeyValuePair<string, byte[]> pair in entries) {
                // Entries are stored uncompressed.
                ZipArchiveEntry entry = zip.CreateEntry(pair.Key, CompressionLevel.NoCompression);
                entry.LastWriteTime = Stamp;
                using (Stream content = entry.Open()) content.Write(pair.Value, 0, pair.Value.Length);
            }
    }

    internal static byte[] FontArc() {
        // Reads a system font from a fixed path, so that file must exist on the test machine.
        return Arc(("DejaVuSans.ttf", File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf")));
    }

    /// <summary>An ARC20 archive as LanguagePack.Rebuild describes it.</summary>
    internal static byte[] Arc(params (string Name, byte[] Data)[] entries) {
        using (MemoryStream output = new MemoryStream()) {
            // Header: 12 ASCII bytes, then the entry count as 4 bytes in the machine's byte order.
            output.Write(Encoding.ASCII.GetBytes("BURIKO ARC20"), 0, 12);
            output.Write(BitConverter.GetBytes(entries.Length), 0, 4);
            int offset = 0;
            foreach ((string Name, byte[] Data) entry in entries) {
                // Each entry gets a 128-byte record: its code-page-932 name from byte 0, its data
                // offset at 96 and its size at 100.
                byte[] record = new byte[128];
                byte[] name = Encoding.GetEncoding(932).GetBytes(entry.Name);
                Buffer.BlockCopy(name, 0, record, 0, name.Length);
                Buffer.BlockCopy(BitConverter.GetBytes(offset), 0, record, 96, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(entry.Data.Length), 0, record, 100, 4);
                output.Write(record, 0, record.Length);
                // Offsets count from the first data byte after the table: entries of 5 and 3 bytes
                // get offsets 0 and 5, and data begins at 16 + 2 × 128 = 272.
                offset += entry.Data.Length;
            }
            foreach ((string Name, byte[] Data) entry in entries) output.Write(entry.Data, 0, entry.Data.Length);
            return output.ToArray();
        }
    }

    /// <summary>The game's program as Prepare holds it once its original instruction at the
    /// encoding offset has been patched in memory.</summary>
    internal static byte[] Program() {
        int offset = (int)Private("EncodingOffset");
        byte[] patched = (byte[])Private("Utf8Instruction");
        // All bytes but the instruction stay zero: with offset 10 and a 4-byte instruction the
        // image is 14 bytes long, with bytes 10 to 13 set.
        byte[] exe = new byte[offset + patched.Length];
        Array.Copy(patched, 0, exe, offset, patched.Length);
        return exe;
    }

    internal static object Private(string name) {
        return typeof(ChineseGame).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }
}
