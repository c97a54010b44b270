/*
 * Builds a translated copy of the game in chs/runtime and launches it from there, returning the
 * game's exit code. Main holds a named mutex for the install folder while Prepare runs and while
 * the engine runs. Prepare checks the original executable and archives against fixed hashes and
 * asks CompactLayout which runtime files to produce. LanguagePack then rebuilds each archive by
 * splicing zip entries into the original layout, or rebuilds the engine from an embedded delta
 * applied to the executable bytes. Each output goes to a temporary file first and is moved into
 * place by Publish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using Microsoft.Win32.SafeHandles;

internal static class ChineseGame
{
    /// <summary>
    /// This is the launcher's own directory, so the launcher only works when it sits in the game
    /// folder.
    /// </summary>
    private static readonly string GameRoot = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string PatchRoot = Path.Combine(GameRoot, "chs");
    private static readonly string Runtime = Path.Combine(PatchRoot, "runtime");
    private const string OriginalExe = "ワンナイトアフター.exe";
    private const string EngineExe = "OneNightAfter.chs.exe";
    /// <summary>
    /// This is the lowercase hex SHA-256 of the only accepted executable, in the same format that
    /// Hash produces.
    /// </summary>
    private const string ExpectedHash = "b551011f4a8af1b79dc281babd4278ffd1a88f3ae3bc891e8cdfce2eeb14a127";
    /// <summary>
    /// The bytes at this offset are checked against OriginalInstruction and then overwritten with
    /// Utf8Instruction.
    /// </summary>
    private const int EncodingOffset = 1016368;
    private static readonly byte[] OriginalInstruction = new byte[] { 0x8B, 0x05, 0x8E, 0x86, 0x0D, 0x00, 0xC3 };
    /// <summary>
    /// This has the same length as OriginalInstruction, so the copy replaces exactly the bytes that
    /// were checked.
    /// </summary>
    private static readonly byte[] Utf8Instruction = new byte[] { 0xB8, 0xE9, 0xFD, 0x00, 0x00, 0x90, 0xC3 };

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string source, string destination, int flags);
    /// <summary>
    /// Fields are marshalled by position, so their order must stay as declared; idHigh and idLow
    /// together form the file index that SameFile compares.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileDetails { public uint attributes; public System.Runtime.InteropServices.ComTypes.FILETIME created; public System.Runtime.InteropServices.ComTypes.FILETIME accessed; public System.Runtime.InteropServices.ComTypes.FILETIME modified; public uint volume; public uint sizeHigh; public uint sizeLow; public uint links; public uint idHigh; public uint idLow; }
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileDetails details);

    [STAThread]
    public static int Main(string[] arguments)
    {
        try {
            // The upper-cased full path is hashed and cut to 24 hex characters, so each install
            // folder gets its own mutex name and differences in letter case map to the same one.
            string id = Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(GameRoot).ToUpperInvariant())).Substring(0, 24);
            using (Mutex startup = new Mutex(false, "Local\\OneNightAfter_CHS_" + id)) {
                // A zero timeout means a second launcher for the same folder returns 0 at once. An
                // abandoned mutex is still acquired by this thread, so the launcher carries on.
                try { if (!startup.WaitOne(0)) return 0; }
                catch (AbandonedMutexException) { }
                try {
                    // Quiet mode runs Prepare with no window or credit screen and exits with 0
                    // without starting the game.
                    bool quiet = arguments.Length == 1 && arguments[0] == "--prepare";
                    if (!quiet) Application.EnableVisualStyles();
                    Prepare(quiet);
                    if (quiet) return 0;
                    using (Process p = Process.Start(new ProcessStartInfo(Path.Combine(Runtime, EngineExe)) { WorkingDirectory = Runtime, UseShellExecute = false })) {
                        // Waiting here keeps the mutex held while the game runs, so no other
                        // launcher can rewrite the runtime files during play.
                        p.WaitForExit(); return p.ExitCode;
                    }
                } finally { startup.ReleaseMutex(); }
            }
        }
        catch (Exception e) {
            // Errors go to standard error when the first argument is --prepare, and to a message
            // box otherwise.
            if (arguments.Length > 0 && arguments[0] == "--prepare") Console.Error.WriteLine(e.Message);
            else MessageBox.Show(e.Message, "一夜之后 · 简体中文版", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return 1;
        }
    }

    private static string Hash(byte[] data)
    {
        // The result is 64 lowercase hex characters with no dashes.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Validation runs first: the executable, then the encoding bytes, then the archive folder.
    /// Only after that are missing runtime items produced. The pack file is deleted only once
    /// everything has succeeded.
    /// </summary>
    private static void Prepare(bool quiet)
    {
        string original = Path.Combine(GameRoot, OriginalExe);
        if (!File.Exists(original)) throw new IOException("请将补丁解压到ワンナイトアフター.exe所在的正式版游戏目录。");
        byte[] exe = File.ReadAllBytes(original);
        if (Hash(exe) != ExpectedHash) throw new IOException("游戏程序版本不匹配。请使用本补丁对应的日文正式版。");
        for (int i = 0; i < OriginalInstruction.Length; i++) if (exe[EncodingOffset + i] != OriginalInstruction[i]) throw new InvalidDataException("游戏程序的文字编码版本不匹配。");
        // The patch is applied only to the in-memory copy, which later serves as the source bytes
        // for the engine delta. The original file on disk is not changed.
        Array.Copy(Utf8Instruction, 0, exe, EncodingOffset, Utf8Instruction.Length);
        Directory.CreateDirectory(Runtime);
        string archive = Path.Combine(GameRoot, "Archive");
        if (!Directory.Exists(archive) || !File.Exists(Path.Combine(archive, "data01560.arc"))) throw new IOException("缺少正式版剧情资源，请确认解压位置和游戏版本。");

        string patchFile = Path.Combine(PatchRoot, "Chinese.dat");
        // The pack may be gone after an earlier successful run, because the end of Prepare deletes
        // it. Without it, every runtime item must already be in place.
        bool hasPatch = File.Exists(patchFile);
        string revision = null;
        CompactLayout layout = new CompactLayout(GameRoot, Runtime);
        List<CompactLayout.Item> missing = layout.NeedInstallation(hasPatch);
        if (missing.Count != 0 && !hasPatch) throw new IOException("缺少或损坏的中文资源：" + missing[0].Relative + "。请将完整补丁中的 chs 文件夹和中文入口重新解压到游戏目录。");
        // language is null when there is no pack. Every later use of it happens only when missing
        // is non-empty, and that implies hasPatch because of the throw above.
        using (LanguagePack language = hasPatch ? new LanguagePack(patchFile) : null) {
            if (hasPatch) {
                // The pack is accepted when either its whole-file hash or its contents digest
                // matches. A re-zipped pack with identical entries therefore still passes.
                if (language.Revision != layout.PayloadHash && language.ContentsDigest() != layout.ContentsHash) throw new IOException("中文入口与安装资源版本不匹配。请解压同一份完整补丁。");
                revision = language.Revision;
                language.ValidateFiles(GameRoot);
            }
            CompactLayout.Item font = missing.Find(delegate (CompactLayout.Item i) { return i.Relative == "chsfont.arc"; });
            // The font is installed before the progress loop because ShowCredit reads the credit
            // font from chsfont.arc in the runtime folder.
            if (font != null) { language.MountFont(Runtime); layout.VerifyInstalled(font); missing.Remove(font); }
            // The progress callback gets a 1-based item number and the total before each item is
            // built. Commit runs only after every item has passed VerifyInstalled.
            Action<Action<int, int>> prepare = delegate (Action<int, int> progress) {
                for (int n = 0; n < missing.Count; n++) {
                    CompactLayout.Item entry = missing[n];
                    string output = Path.Combine(Runtime, entry.Relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                    progress(n + 1, missing.Count);
                    if (entry.Relative == EngineExe) LanguagePack.PrepareEngine(exe, output);
                    else if (!language.PrepareArchive(entry.Relative, Path.Combine(GameRoot, entry.Relative), output)) throw new InvalidDataException("中文资源包缺少：" + entry.Relative);
                    layout.VerifyInstalled(entry);
                }
                layout.Commit();
            };
            string shown = Path.Combine(Runtime, "credit.shown");
            // The credit screen is shown only once. The marker file is written only after
            // ShowCredit returns without throwing.
            if (quiet || File.Exists(shown)) prepare(delegate(int current,int total){}); else { ShowCredit(prepare); File.WriteAllText(shown, "1"); }
        }
        if (hasPatch) {
            layout.RetireOldMirrors();
            // The pack is deleted only if chs is a regular directory, the pack itself is not a
            // reparse point, and its digest still equals the revision read when it was opened.
            if (CompactLayout.RegularDirectory(PatchRoot) && (File.GetAttributes(patchFile) & FileAttributes.ReparsePoint) == 0 && CompactLayout.Digest(patchFile) == revision) File.Delete(patchFile);
        }
    }

    internal static void Publish(string temporary, string target)
    {
        // The flags are MOVEFILE_REPLACE_EXISTING and MOVEFILE_WRITE_THROUGH, so an existing
        // target is replaced and the call returns only after the move is flushed. The Win32 error
        // is kept as the inner exception.
        if (!MoveFileEx(temporary, target, 0x1 | 0x8)) throw new IOException("无法更新中文游戏文件，请先退出游戏。", Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error()));
    }

    /// <summary>
    /// Returns true only when both handles report the same volume serial and the same 64-bit file
    /// index, for example the same path or a hard link. A zero index counts as unknown and gives
    /// false.
    /// </summary>
    internal static bool SameFile(string source, string target)
    {
        if (!File.Exists(target)) return false;
        using (FileStream a = File.Open(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (FileStream b = File.Open(target, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
            FileDetails da, db;
            return GetFileInformationByHandle(a.SafeFileHandle, out da) && GetFileInformationByHandle(b.SafeFileHandle, out db)
                    && (da.idLow != 0 || da.idHigh != 0) && da.volume == db.volume && da.idLow == db.idLow && da.idHigh == db.idHigh;
        }
    }

    /// <summary>
    /// The font archive must hold exactly one entry. Its record starts at 16, so its offset is at
    /// 16+96=112 and its size at 16+100=116. Data begins after 16+128=144. Checked casts turn
    /// oversized values into exceptions instead of negative numbers.
    /// </summary>
    private static byte[] ReadCreditFont()
    {
        byte[] arc = File.ReadAllBytes(Path.Combine(Runtime, "chsfont.arc"));
        if (arc.Length < 144 || BitConverter.ToUInt32(arc, 12) != 1) throw new InvalidDataException("启动署名字体不完整。");
        int start = checked(144 + (int)BitConverter.ToUInt32(arc, 112));
        int length = checked((int)BitConverter.ToUInt32(arc, 116));
        byte[] font = new byte[length];
        Buffer.BlockCopy(arc, start, font, 0, length);
        return font;
    }

    private static void ShowCredit(Action<Action<int, int>> prepare)
    {
        byte[] font = ReadCreditFont();
        // The array is pinned because AddMemoryFont keeps a pointer to this memory. It is freed
        // only after the font collection has been disposed.
        GCHandle pinned = GCHandle.Alloc(font, GCHandleType.Pinned);
        try {
        using (PrivateFontCollection collection = new PrivateFontCollection()) using (Form splash = new Form()) using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer()) {
            collection.AddMemoryFont(pinned.AddrOfPinnedObject(), font.Length);
            using (Font typeface = new Font(collection.Families[0], 15)) {
                splash.FormBorderStyle = FormBorderStyle.None;
                splash.StartPosition = FormStartPosition.CenterScreen;
                splash.ClientSize = new Size(590, 148);
                splash.BackColor = Color.FromArgb(31, 42, 63);
                splash.ShowInTaskbar = false;
                Label label = new Label();
                label.UseCompatibleTextRendering = true;
                label.Dock = DockStyle.Fill;
                label.TextAlign = ContentAlignment.MiddleCenter;
                label.ForeColor = Color.White;
                label.Font = typeface;
                label.Text = "简体中文翻译与校对\nOpenAI Codex · Sakura-GalTransl · Qwen3";
                splash.Controls.Add(label);
                using (ManualResetEvent ready = new ManualResetEvent(false)) {
                    Exception failure = null;
                    int current = 0, total = 0;
                    Stopwatch visible = new Stopwatch();
                    // Closing is cancelled until the work signals ready, so the user cannot
                    // dismiss the dialog while files are being written.
                    splash.FormClosing += delegate (object sender, FormClosingEventArgs e) { if (!ready.WaitOne(0)) e.Cancel = true; };
                    timer.Interval = 140;
                    // Every 140 ms the timer closes the dialog once work is done and at least 1600
                    // ms have passed. If work is still running after 1800 ms, it shows a progress
                    // count instead.
                    timer.Tick += delegate { if (ready.WaitOne(0) && visible.ElapsedMilliseconds >= 1600) { timer.Stop(); splash.Close(); } else if (visible.ElapsedMilliseconds >= 1800) label.Text = "简体中文翻译与校对\nOpenAI Codex · Sakura-GalTransl · Qwen3\n正在准备游戏资源  " + Volatile.Read(ref current) + " / " + Volatile.Read(ref total); };
                    splash.Shown += delegate {
                        visible.Start(); timer.Start();
                        // The work runs on the thread pool so the dialog keeps pumping messages.
                        // The finally block sets ready even after a failure, which lets the dialog
                        // close.
                        ThreadPool.QueueUserWorkItem(delegate {
                            try { prepare(delegate(int i,int n){Volatile.Write(ref current,i);Volatile.Write(ref total,n);}); }
                            catch (Exception e) { failure = e; }
                            finally { ready.Set(); }
                        });
                    };
                    splash.ShowDialog();
                    // failure is assigned before ready is set, so a worker exception is seen here
                    // and rethrown on the UI thread.
                    if (failure != null) throw new IOException(failure.Message, failure);
                }
            }
        }
        } finally { pinned.Free(); }
    }
}

/// <summary>
/// The pack is a zip holding archives.tsv (a format line, then one line per archive with its path,
/// byte size and SHA-256), replacement entries under entries/&lt;archive&gt;/&lt;name&gt;, and
/// files/chsfont.arc. originals maps each archive path to its manifest fields, and changed maps it
/// to its replacement entries by inner name.
/// </summary>
internal sealed class LanguagePack : IDisposable
{
    private const string PackFormat = "OneNightAfter CHS 1";
    private readonly FileStream file;
    private readonly ZipArchive zip;
    private readonly Dictionary<string, string[]> originals = new Dictionary<string, string[]>(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, ZipArchiveEntry>> changed = new Dictionary<string, Dictionary<string, ZipArchiveEntry>>(StringComparer.Ordinal);
    public readonly string Revision;
    /// <summary>
    /// Copy shares this buffer, so one instance must not rebuild two archives at the same time.
    /// </summary>
    private readonly byte[] buffer = new byte[512 * 1024];

    public LanguagePack(string fileName)
    {
        if (!File.Exists(fileName)) throw new FileNotFoundException("缺少中文资源包，请将压缩包中的 chs 文件夹和中文入口一起解压到游戏目录。");
        file = File.OpenRead(fileName);
        // The catch below disposes the stream when construction fails, because a throwing
        // constructor leaves no object to dispose.
        try {
            // Hashing reads the stream to its end, so it is rewound before the zip reader uses it.
            Revision = Hash(file); file.Position = 0;
            zip = new ZipArchive(file, ZipArchiveMode.Read);
            ZipArchiveEntry manifest = zip.GetEntry("archives.tsv");
            if (manifest == null) throw new InvalidDataException("中文资源包缺少目录。");
            using (StreamReader reader = new StreamReader(manifest.Open(), Encoding.UTF8)) {
                if (reader.ReadLine() != PackFormat) throw new InvalidDataException("中文资源包版本不匹配。");
                string line;
                while ((line = reader.ReadLine()) != null) {
                    string[] parts = line.Split('\t');
                    if (parts.Length != 3) throw new InvalidDataException("中文资源目录损坏。");
                    // A duplicate archive path in the manifest makes Dictionary.Add throw.
                    string archive = parts[0]; originals.Add(archive, parts); changed.Add(archive, new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal));
                }
            }
            foreach (ZipArchiveEntry entry in zip.Entries) if (entry.FullName.StartsWith("entries/", StringComparison.Ordinal)) {
                // Removing the 8-character prefix and splitting at the last slash turns
                // entries/system.arc/ipl._bp into archive system.arc and inner name ipl._bp.
                // Archive paths may therefore contain slashes.
                string name = entry.FullName.Substring(8); int slash = name.LastIndexOf('/');
                if (slash <= 0 || !changed.ContainsKey(name.Substring(0, slash))) throw new InvalidDataException("中文条目缺少对应的原版资源。");
                changed[name.Substring(0, slash)].Add(name.Substring(slash + 1), entry);
            }
        }
        catch { file.Dispose(); throw; }
    }

    public void Dispose() { zip.Dispose(); file.Dispose(); }

    private static string Hash(Stream stream)
    {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    public void ValidateFiles(string gameRoot)
    {
        foreach (string name in originals.Keys) if (!File.Exists(Path.Combine(gameRoot, name.Replace('/', Path.DirectorySeparatorChar)))) throw new FileNotFoundException("游戏目录缺少资源文件 " + name + "。");
    }

    public bool PrepareArchive(string relative, string input, string destination)
    {
        // Paths are normalised to forward slashes to match the manifest keys. An unknown archive
        // returns false, which the caller turns into a missing-resource error.
        relative = relative.Replace('\\', '/'); if (!originals.ContainsKey(relative)) return false;
        FileInfo source = new FileInfo(input);
        using (FileStream stream = source.OpenRead())
        {
            string[] expected = originals[relative];
            // The length is compared as an invariant decimal string against the manifest, then the
            // content hash is checked. The stream is rewound after hashing.
            if (source.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) != expected[1] || Hash(stream) != expected[2]) throw new InvalidDataException("游戏资源版本不匹配：" + relative + "。请使用本补丁对应的日文正式版。");
            stream.Position = 0;
            // The temporary file sits beside the destination, so the move stays on one volume.
            // CreateNew refuses an existing name, and the finally block removes the temporary file
            // if it is still there after a failure.
            string temporary = destination + "." + Guid.NewGuid().ToString("N");
            try {
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) Rebuild(stream, output, changed[relative]);
                ChineseGame.Publish(temporary, destination);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        return true;
    }

    /// <summary>
    /// The delta starts with the final size as a uint32, followed by operations. A positive count
    /// plus an int32 offset copies that many program bytes, so count 5 at offset 100 copies bytes
    /// 100 to 104. A negative count is followed by that many literal bytes. Zero counts, overruns
    /// and trailing data are rejected.
    /// </summary>
    public static void PrepareEngine(byte[] program, string path)
    {
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".exe";
        try {
            using (BinaryReader delta = new BinaryReader(typeof(LanguagePack).Assembly.GetManifestResourceStream("engine.delta")))
            using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                long size = delta.ReadUInt32();
                while (output.Position < size) {
                    int count = delta.ReadInt32();
                    if (count == 0 || Math.Abs((long)count) > size - output.Position) throw new InvalidDataException("中文入口的程序资源不完整。");
                    if (count > 0) {
                        int source = delta.ReadInt32();
                        // Comparing against program.Length - count avoids the overflow that source
                        // + count could produce.
                        if (source < 0 || source > program.Length - count) throw new InvalidDataException();
                        output.Write(program, source, count);
                    } else {
                        byte[] added = delta.ReadBytes(-count); if (added.Length != -count) throw new EndOfStreamException();
                        output.Write(added, 0, added.Length);
                    }
                }
                if (delta.BaseStream.Position != delta.BaseStream.Length) throw new InvalidDataException();
            }
            ChineseGame.Publish(temporary, path);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Sorted entry names are each written as UTF-8 plus a zero byte and the SHA-256 of the entry's
    /// contents, and the whole sequence is hashed. The result ignores compression and entry order
    /// in the zip.
    /// </summary>
    public string ContentsDigest()
    {
        List<string> names = new List<string>();
        foreach (ZipArchiveEntry entry in zip.Entries) names.Add(entry.FullName);
        names.Sort(StringComparer.Ordinal);
        using (MemoryStream joined = new MemoryStream())
        using (SHA256 sha = SHA256.Create()) {
            foreach (string name in names) {
                byte[] utf8 = Encoding.UTF8.GetBytes(name); joined.Write(utf8, 0, utf8.Length); joined.WriteByte(0);
                using (Stream content = zip.GetEntry(name).Open()) { byte[] hash = sha.ComputeHash(content); joined.Write(hash, 0, hash.Length); }
            }
            joined.Position = 0; return Hash(joined);
        }
    }

    public void MountFont(string runtime)
    {
        ZipArchiveEntry entry = zip.GetEntry("files/chsfont.arc"); if (entry == null) throw new InvalidDataException("中文资源包缺少字体。");
        string output = Path.Combine(runtime, "chsfont.arc"), temporary = output + "." + Guid.NewGuid().ToString("N");
        try { using (FileStream font = File.Create(temporary)) using (Stream content = entry.Open()) content.CopyTo(font); ChineseGame.Publish(temporary, output); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static void ReadFully(Stream stream, byte[] data)
    {
        int offset = 0;
        // Read may return fewer bytes than requested, so the loop continues until the array is
        // full. A read of zero means the data ended early.
        while (offset < data.Length) { int count = stream.Read(data, offset, data.Length - offset); if (count <= 0) throw new EndOfStreamException("游戏资源目录不完整。"); offset += count; }
    }

    private void Copy(Stream input, Stream dest, long size)
    {
        while (size > 0) { int count = input.Read(buffer, 0, (int)Math.Min(buffer.Length, size)); if (count == 0) throw new EndOfStreamException("游戏资源不完整。"); dest.Write(buffer, 0, count); size -= count; }
    }

    /// <summary>
    /// The archive has a 16-byte header (a 12-byte tag and a uint32 count), then 128-byte records
    /// with a NUL-terminated code-page-932 name within the first 96 bytes, a data offset at 96 and
    /// a size at 100. Entry 2, for example, keeps its offset at bytes 352 to 355. Data is appended
    /// in index order, and the updated index is rewritten at the end, so the output must be
    /// seekable.
    /// </summary>
    private void Rebuild(Stream input, Stream output, Dictionary<string, ZipArchiveEntry> patch)
    {
        byte[] header = new byte[16]; ReadFully(input, header);
        if (Encoding.ASCII.GetString(header, 0, 12) != "BURIKO ARC20") throw new InvalidDataException("无法读取游戏资源目录。");
        uint entries = BitConverter.ToUInt32(header, 12);
        // Counts too large for an int make the checked conversion throw.
        byte[] index = new byte[checked((int)entries * 128)]; ReadFully(input, index);
        long dataStart = input.Position;
        output.Write(header, 0, header.Length); output.Write(index, 0, index.Length);
        int replaced = 0; Encoding shiftJis = Encoding.GetEncoding(932);
        for (int i = 0; i < entries; i++) {
            int record = i * 128, terminator = Array.IndexOf(index, (byte)0, record, 96); if (terminator < 0) throw new InvalidDataException("游戏资源名称损坏。");
            string name = shiftJis.GetString(index, record, terminator - record);
            uint oldOffset = BitConverter.ToUInt32(index, record + 96), size = BitConverter.ToUInt32(index, record + 100);
            // The header and index have the same length in both files, so offsets measured from
            // the data start are valid in the output.
            uint newOffset = checked((uint)(output.Position - dataStart));
            ZipArchiveEntry translated;
            if (patch.TryGetValue(name, out translated)) {
                // For these two entries the data comes from the launcher's embedded resource named
                // after the inner name. The zip entry only selects them for replacement.
                bool added = translated.FullName == "entries/system.arc/ipl._bp" || translated.FullName == "entries/sysprg.arc/anmdef._bp";
                using (Stream content = added ? typeof(LanguagePack).Assembly.GetManifestResourceStream(name) : translated.Open()) {
                    if (content == null) throw new InvalidDataException("中文入口缺少资源索引。");
                    // size becomes the translated entry's size, written back to the index below.
                    long length = added ? content.Length : translated.Length; Copy(content, output, length); size = checked((uint)length);
                }
                replaced++;
            } else {
                // An original entry whose range runs past the end of the input file is rejected
                // before copying.
                if (dataStart + oldOffset + size > input.Length) throw new InvalidDataException("原版资源目录中的位置损坏。");
                input.Position = dataStart + oldOffset; Copy(input, output, size);
            }
            Buffer.BlockCopy(BitConverter.GetBytes(newOffset), 0, index, record + 96, 4); Buffer.BlockCopy(BitConverter.GetBytes(size), 0, index, record + 100, 4);
        }
        // Every replacement entry must have matched a name in the archive index.
        if (replaced != patch.Count) throw new InvalidDataException("游戏资源的条目与中文版不匹配。");
        output.Position = header.Length; output.Write(index, 0, index.Length);
    }
}
