/*
 * Reads an embedded tab-separated manifest and a per-file key cache kept under the runtime folder.
 * The manifest starts with a header holding two hashes, followed by rows sorted into local and
 * shared items by their first field. NeedInstallation and VerifyInstalled compare local items on
 * disk with the manifest and store a key for each file that matches. Commit writes a key for every
 * local item, so each one needs an entry, either from the loaded cache or from those two methods.
 * RetireOldMirrors deletes runtime copies of shared items when the game folder already holds a
 * matching file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal sealed class CompactLayout {
    /// <summary>
    /// Relative is resolved against the runtime or game root, Size is in bytes, and Digest is
    /// compared with the lowercase hex output of Digest.
    /// </summary>
    internal sealed class Item { internal string Relative; internal long Size; internal string Digest; }
    private readonly string game, runtime, stamp;
    internal readonly string PayloadHash, ContentsHash;
    private readonly List<Item> installed = new List<Item>(), shared = new List<Item>();
    private readonly Dictionary<string, string> known = new Dictionary<string, string>(StringComparer.Ordinal);

    internal CompactLayout(string gameRoot, string runtimeRoot) {
        game = gameRoot; runtime = runtimeRoot; stamp = Path.Combine(runtime, ".chs-cache", "compact-v2.tsv");
        using (StreamReader r = new StreamReader(typeof(CompactLayout).Assembly.GetManifestResourceStream("layout.tsv"), Encoding.UTF8)) {
            // Rows are kind, path, size and digest, and any kind other than "local" counts as
            // shared.
            string[] header = r.ReadLine().Split('\t'); PayloadHash = header[0]; ContentsHash = header[1];
            string line;
            while ((line = r.ReadLine()) != null) {
                string[] parts = line.Split('\t');
                Item item = new Item { Relative = parts[1], Size = long.Parse(parts[2], CultureInfo.InvariantCulture), Digest = parts[3] };
                (parts[0] == "local" ? installed : shared).Add(item);
            }
        }
        if (File.Exists(stamp))
            foreach (string record in File.ReadAllLines(stamp)) {
                string[] parts = record.Split('\t');
                // Lines without exactly one tab are ignored, and a repeated path keeps its last
                // value.
                if (parts.Length == 2) known[parts[0]] = parts[1];
            }
    }

    private static string Key(Item item, FileInfo file) {
        // A cached key stops matching when the manifest digest, the file length or the last-write
        // time changes.
        return item.Digest + " " + file.Length.ToString(CultureInfo.InvariantCulture) + " " + file.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
    }

    internal static string Digest(string path) {
        using (FileStream input = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }

    internal List<Item> NeedInstallation(bool verifyBytes) {
        List<Item> pending = new List<Item>();
        foreach (Item item in installed) {
            FileInfo file = new FileInfo(Path.Combine(runtime, item.Relative));
            string value;
            if (file.Exists && file.Length == item.Size &&
                ((!verifyBytes && known.TryGetValue(item.Relative, out value) && value == Key(item, file)) || Digest(file.FullName) == item.Digest)) {
                // The key is refreshed, so a file that passed by hash is matched by key next time.
                known[item.Relative] = Key(item, file);
                continue;
            }
            pending.Add(item);
        }
        return pending;
    }

    internal void VerifyInstalled(Item item) {
        FileInfo file = new FileInfo(Path.Combine(runtime, item.Relative));
        // The file is always hashed here and the cache is ignored.
        if (!file.Exists || file.Length != item.Size || Digest(file.FullName) != item.Digest)
            throw new InvalidDataException("中文资源校验失败：" + item.Relative + "。请重新解压完整补丁。");
        known[item.Relative] = Key(item, file);
    }

    internal void Commit() {
        StringBuilder records = new StringBuilder();
        foreach (Item item in installed) records.AppendLine(item.Relative + "\t" + known[item.Relative]);
        string content = records.ToString();
        // Unchanged content is not rewritten.
        if (File.Exists(stamp) && File.ReadAllText(stamp) == content) return;
        Directory.CreateDirectory(Path.GetDirectoryName(stamp));
        // The content is written to a uniquely named file beside the stamp and handed to Publish,
        // and any leftover staging file is deleted afterwards.
        string staging = stamp + "." + Guid.NewGuid().ToString("N");
        try {
            File.WriteAllText(staging, content, new UTF8Encoding(false));
            ChineseGame.Publish(staging, stamp);
        } finally { if (File.Exists(staging)) File.Delete(staging); }
    }

    internal static bool RegularDirectory(string path) {
        // Symlinks and junctions carry the reparse-point attribute, so they are not treated as
        // regular directories.
        return Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
    }

    internal void RetireOldMirrors() {
        string legacy = Path.Combine(runtime, "Archive");
        // Nothing is deleted unless all three folders are regular directories.
        if (!RegularDirectory(Path.Combine(game, "chs")) || !RegularDirectory(runtime) || !RegularDirectory(legacy)) return;
        foreach (Item item in shared) {
            string runtimeFile = Path.Combine(runtime, item.Relative);
            FileInfo file = new FileInfo(runtimeFile);
            if (!file.Exists || file.Length != item.Size || (file.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            // The runtime copy is kept when a folder between runtime and the file is a reparse point.
            string folder = Path.GetDirectoryName(runtimeFile);
            while (folder.Length > runtime.Length && RegularDirectory(folder)) folder = Path.GetDirectoryName(folder);
            if (folder.Length > runtime.Length) continue;
            string gameFile = Path.Combine(game, item.Relative);
            // A deletion requires the game copy to exist and either pass SameFile or have both
            // copies hash to the manifest digest.
            if (File.Exists(gameFile) && (ChineseGame.SameFile(gameFile, runtimeFile) || (Digest(runtimeFile) == item.Digest && Digest(gameFile) == item.Digest)))
                File.Delete(runtimeFile);
        }
    }
}
