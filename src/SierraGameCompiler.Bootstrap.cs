/*
 * Runs an application that ships inside this executable as an embedded zip, after checking the zip
 * and its file list against the SHA-256 values in BootstrapIdentity. Main first loads and checks
 * the inventory resource. It then either runs one of three --bootstrap- commands, which verify or
 * extract and print a JSON result, or gets a verified per-user cache folder from CachedApplication
 * and starts the packaged executable there, relaying its output and exit code. Every member path
 * is checked by SafeName and resolved through Child and NoLinks. The Member array from Inventory
 * drives the archive, extraction and folder checks, so it must be loaded before any of them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// ArchiveSha256 also names the cache folder in CachedApplication, so a different archive extracts
/// into a new folder instead of reusing the old one.
/// </summary>
internal static class BootstrapIdentity {
    internal const string ProductId = "sierra-game-compiler";
    internal const string ProductName = "Sierra Game Compiler";
    internal const string Version = "2.3.17";
    internal const string Executable = "SierraGameCompiler.exe";
    internal const string ArchiveSha256 = "7dfdd98ec298e8b981759280615a56429d6714201e8341173ddef7188a692752";
    internal const string InventorySha256 = "d6c14a3338e8319f1232b619de4ad45002c5871affbdaace4bb7f64736416407";
    internal const long ArchiveBytes = 241744260L;
}

internal static class DesktopBootstrap {
    /// <summary>
    /// Shared by inventory parsing and result output; MaxJsonLength also caps the inventory
    /// resource size tested in Inventory.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 32 };
    /// <summary>
    /// One inventory entry: a forward-slash relative path, its exact uncompressed size and its
    /// SHA-256 as lowercase hex.
    /// </summary>
    internal sealed class Member { public string path; public long bytes; public string sha256; }
    /// <summary>
    /// Hashes from the stream's current position to its end and yields 64 lowercase hex characters,
    /// the form Inventory requires of each sha256, so a caller that reads the stream again must
    /// reset Position, as Inventory and Archive do.
    /// </summary>
    private static string Hash(Stream input) {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }
    private static string HashFile(string file) { using (FileStream stream = File.OpenRead(file)) return Hash(stream); }
    /// <summary>
    /// A missing resource becomes InvalidDataException so Main reports it like any other package
    /// failure.
    /// </summary>
    private static Stream Resource(string name) { Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name); if (stream == null) throw new InvalidDataException("The application package is incomplete."); return stream; }
    private static Member[] Inventory() {
        using (Stream stream = Resource("desktop-inventory.json")) {
            // The raw resource is hashed before it is parsed, so nothing is deserialized unless it
            // matches InventorySha256.
            if (stream.Length > Json.MaxJsonLength || Hash(stream) != BootstrapIdentity.InventorySha256) throw new InvalidDataException("The application inventory failed verification.");
            stream.Position = 0;
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                Member[] members = Json.Deserialize<Member[]>(reader.ReadToEnd());
                if (members == null || members.Length == 0 || members.Length > 30000) throw new InvalidDataException("The application inventory is invalid.");
                HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                long total = 0;
                foreach (Member member in members) {
                    SafeName(member.path);
                    // Paths must be unique ignoring case, each size must be 1 byte to 1 GiB, and
                    // the running total may not exceed 4 GiB; for example, four 1073741824-byte
                    // members total exactly 4294967296 and pass, while a fifth member of 1 byte
                    // throws.
                    if (!names.Add(member.path) || member.bytes <= 0 || member.bytes > 1073741824L || (total += member.bytes) > 4294967296L || !Regex.IsMatch(member.sha256 ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("The application inventory contains an invalid member.");
                }
                return members;
            }
        }
    }
    /// <summary>
    /// Accepts only relative names made of '/'-separated parts, with no backslash, colon or leading
    /// slash. Each part must be non-empty (so "a//b" or a trailing '/' fails), must not be "." or
    /// ".." and must not end in a dot or space. Reserved device names fail whether alone or
    /// followed by an extension: "docs/nul.txt" fails while "docs/nullable.txt" passes.
    /// </summary>
    private static void SafeName(string name) {
        if (string.IsNullOrEmpty(name) || name.Length > 1024 || name.IndexOf('\\') >= 0 || name.IndexOf(':') >= 0 || name.StartsWith("/", StringComparison.Ordinal)) throw new InvalidDataException("Unsafe application member.");
        foreach (string part in name.Split('/')) if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal) || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])([.]|$)", RegexOptions.IgnoreCase)) throw new InvalidDataException("Unsafe application member.");
    }
    /// <summary>
    /// Walks from the full path up to the root, where GetDirectoryName returns null, and throws if
    /// any existing component is a reparse point such as a symbolic link or junction; components
    /// that do not exist yet are skipped, which is why callers run it again after creating folders.
    /// </summary>
    private static void NoLinks(string target) {
        for (string path = Path.GetFullPath(target); path != null; path = Path.GetDirectoryName(path))
            if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Application storage cannot use linked folders or files.");
    }
    private static string Child(string folder, string relative) {
        SafeName(relative);
        // The trailing separator keeps a sibling folder such as app2 from passing the prefix test
        // against app.
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The application member escapes its folder.");
        NoLinks(path);
        return path;
    }
    /// <summary>
    /// Returns an open archive that owns the resource stream, so the caller must dispose it; every
    /// throw here disposes the archive or, through the catch, the stream. Equal counts plus
    /// distinct names that each map to a listed member with the same length mean every member
    /// appears exactly once.
    /// </summary>
    private static ZipArchive Archive(Member[] members) {
        Stream stream = Resource("desktop-payload.zip");
        try {
            if (stream.Length != BootstrapIdentity.ArchiveBytes || Hash(stream) != BootstrapIdentity.ArchiveSha256) throw new InvalidDataException("The application package failed verification.");
            stream.Position = 0;
            ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read);
            if (archive.Entries.Count != members.Length) { archive.Dispose(); throw new InvalidDataException("Unexpected application package members."); }
            // Lookup is case-exact, so an entry name must match its inventory path exactly, while
            // the seen set also rejects names that differ only by case.
            Dictionary<string, Member> byPath = new Dictionary<string, Member>(StringComparer.Ordinal);
            foreach (Member member in members) byPath.Add(member.path, member);
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ZipArchiveEntry entry in archive.Entries) {
                SafeName(entry.FullName);
                Member member;
                // For zips made on Unix, the high 16 bits of ExternalAttributes hold the mode, and
                // file type 0xA000 marks a symbolic link.
                if (!seen.Add(entry.FullName) || (((uint)entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 || !byPath.TryGetValue(entry.FullName, out member) || entry.Length != member.bytes) { archive.Dispose(); throw new InvalidDataException("Unexpected application package member."); }
            }
            return archive;
        } catch { stream.Dispose(); throw; }
    }
    private static void VerifyArchive(Member[] members) {
        // Hashes each member's decompressed content without writing anything; Archive has already
        // matched every member to an entry.
        using (ZipArchive archive = Archive(members)) foreach (Member member in members) using (Stream data = archive.GetEntry(member.path).Open()) if (Hash(data) != member.sha256) throw new InvalidDataException("An application package member failed verification: " + member.path);
    }
    /// <summary>
    /// First pass: every listed file must exist with the recorded size and hash. Second pass: a
    /// walk of the whole tree rejects links and unlisted files. Empty extra directories pass,
    /// because only files are counted.
    /// </summary>
    private static void VerifyFolder(string folder, Member[] members) {
        NoLinks(folder);
        HashSet<string> expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Member member in members) {
            string path = Child(folder, member.path);
            expected.Add(path);
            if (!File.Exists(path) || new FileInfo(path).Length != member.bytes || HashFile(path) != member.sha256) throw new InvalidDataException("An application file changed or is missing: " + member.path);
        }
        Stack<string> pending = new Stack<string>(); pending.Push(folder); int files = 0;
        while (pending.Count > 0) foreach (string entry in Directory.GetFileSystemEntries(pending.Pop())) {
            NoLinks(entry);
            if (Directory.Exists(entry)) pending.Push(entry);
            else if (!expected.Contains(Path.GetFullPath(entry))) throw new InvalidDataException("Unexpected cached application file.");
            else checked { files++; }
        }
        if (files != members.Length) throw new InvalidDataException("The cached application is incomplete.");
    }
    private static void ExtractFresh(string folder, Member[] members) {
        folder = Path.GetFullPath(folder);
        NoLinks(folder);
        // Refuses any existing folder so extracted files never mix with older ones; CreateNew
        // below likewise throws rather than overwrite a file.
        if (File.Exists(folder) || Directory.Exists(folder)) throw new IOException("Choose a new application extraction folder.");
        Directory.CreateDirectory(folder); NoLinks(folder);
        using (ZipArchive archive = Archive(members)) foreach (Member member in members) {
            string output = Child(folder, member.path);
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            // Checked after the parent folders are created, so any newly created folders are
            // tested too.
            NoLinks(output);
            using (Stream data = archive.GetEntry(member.path).Open()) using (FileStream file = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None)) data.CopyTo(file);
            // Each file is hashed as soon as it is written, and the closing VerifyFolder confirms
            // that no unlisted files sit alongside.
            if (new FileInfo(output).Length != member.bytes || HashFile(output) != member.sha256) throw new InvalidDataException("An extracted application file failed verification: " + member.path);
        }
        VerifyFolder(folder, members);
    }
    private static string CachedApplication(Member[] members) {
        string parent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalveTo Software", "Desktop Applications", BootstrapIdentity.ProductId);
        NoLinks(parent); Directory.CreateDirectory(parent); NoLinks(parent);
        string folder = Path.Combine(parent, BootstrapIdentity.ArchiveSha256);
        // An existing cache is verified again on every launch instead of being reused unchecked.
        if (Directory.Exists(folder)) { VerifyFolder(folder, members); return folder; }
        // Extracting into a uniquely named staging folder and moving it keeps a half-written cache
        // from ever appearing under the final name; a staging folder left by a failed extraction or
        // a lost race is removed.
        string staging = Path.Combine(parent, ".preparing-" + Guid.NewGuid().ToString("N"));
        try {
            ExtractFresh(staging, members);
            try { Directory.Move(staging, folder); }
            catch (IOException) { if (!Directory.Exists(folder)) throw; VerifyFolder(folder, members); }
        } finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
        // Checked once more so the returned folder is verified, whichever launch created it.
        VerifyFolder(folder, members);
        return folder;
    }
    /// <summary>
    /// Builds one quoted argument that standard Windows command-line parsing turns back into the
    /// value. Backslashes stay literal unless they come before a quote, where they are doubled and
    /// the quote is escaped; trailing backslashes are doubled before the closing quote. For example
    /// a"b\ becomes "a\"b\\" and x\y stays "x\y". An empty value becomes "" so it still counts as
    /// one argument.
    /// </summary>
    private static string Quote(string value) {
        StringBuilder result = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in value) {
            if (c == '\\') slashes++;
            else {
                result.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                result.Append(c);
                slashes = 0;
            }
        }
        result.Append('\\', slashes * 2);
        return result.Append('"').ToString();
    }
    [STAThread]
    private static int Main(string[] args) {
        // Turning these switches off lets file APIs accept paths beyond the classic length limit,
        // which deep cache paths may reach; they are set before any file access.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false); AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        // Decides how errors are reported, on the console for --bootstrap- commands or in a dialog
        // otherwise; any other --bootstrap- argument list throws at 157 instead of being passed to
        // the application.
        bool internalMode = args.Length > 0 && args[0].StartsWith("--bootstrap-", StringComparison.Ordinal);
        try {
            Member[] members = Inventory();
            // Each command prints one JSON line and returns 0; any failure goes to the catch and
            // returns 1.
            if (args.Length == 1 && args[0] == "--bootstrap-verify") { VerifyArchive(members); Console.WriteLine(Json.Serialize(new { ok = true, product = BootstrapIdentity.ProductName, version = BootstrapIdentity.Version, files = members.Length, sha256 = BootstrapIdentity.ArchiveSha256, firstRunNesting = false })); return 0; }
            if (args.Length == 2 && args[0] == "--bootstrap-extract") { ExtractFresh(args[1], members); Console.WriteLine(Json.Serialize(new { ok = true, product = BootstrapIdentity.ProductName, version = BootstrapIdentity.Version, files = members.Length, folder = Path.GetFullPath(args[1]), firstRunNesting = false })); return 0; }
            if (args.Length == 2 && args[0] == "--bootstrap-verify-folder") { VerifyFolder(args[1], members); Console.WriteLine(Json.Serialize(new { ok = true, files = members.Length, firstRunNesting = false })); return 0; }
            if (internalMode) throw new ArgumentException("Unknown application verification command.");
            string folder = CachedApplication(members);
            List<string> quoted = new List<string>();
            foreach (string arg in args) quoted.Add(Quote(arg));
            // The executable path goes through Child, so links are checked again right before
            // start. Output is redirected and relayed line by line to this process's own streams,
            // and the child's exit code becomes this process's exit code.
            using (Process child = new Process { StartInfo = new ProcessStartInfo(Child(folder, BootstrapIdentity.Executable), string.Join(" ", quoted.ToArray())) { UseShellExecute = false, WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true } }) {
                child.OutputDataReceived += (_, line) => { if (line.Data != null) Console.WriteLine(line.Data); };
                child.ErrorDataReceived += (_, line) => { if (line.Data != null) Console.Error.WriteLine(line.Data); };
                if (!child.Start()) throw new IOException("The application could not be started.");
                child.BeginOutputReadLine(); child.BeginErrorReadLine(); child.WaitForExit();
                return child.ExitCode;
            }
        } catch (Exception exception) {
            // Only the message is shown, as a single line on the console or in an error dialog.
            if (internalMode) Console.Error.WriteLine(exception.Message);
            else MessageBox.Show(exception.Message, BootstrapIdentity.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
