/*
 * Downloads, verifies and installs game asset updates that are described by an RSA-signed JSON
 * manifest fetched from one fixed origin. Inspect fetches the envelope, checks the signature
 * against the configured public key, validates every entry and path, and refuses a manifest whose
 * sequence is lower than the recorded installed one. It returns only the files whose size or
 * SHA-256 differs on disk. Apply streams those files chunk by chunk into a per-run staging folder,
 * verifying each chunk, swaps them into place with backups and records the new sequence; on
 * failure it undoes the swaps newest first. Update chains the two calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Dalletec.Patching
{
    /// <summary>
    /// Outer manifest document: both fields are Base64 text, and the signature covers the decoded
    /// payload bytes, which hold the PatchManifest JSON.
    /// </summary>
    public sealed class SignedEnvelope
    {
        public string payload;
        public string signature;
    }

    /// <summary>
    /// One piece of a file, fetched as blobs/&lt;hash&gt;.bin; Stage writes the pieces one after
    /// another in array order to rebuild the file.
    /// </summary>
    public sealed class PatchChunk
    {
        public string hash;
        public long size;
    }

    /// <summary>
    /// hash is the SHA-256 of the whole file, and size must equal the sum of chunk sizes, so an
    /// empty file has size 0 and may carry an empty chunks array.
    /// </summary>
    public sealed class PatchFile
    {
        public string path;
        public string hash;
        public long size;
        public PatchChunk[] chunks;
    }

    /// <summary>
    /// Inspect accepts only schema 1, a sequence of at least 1, a non-empty version and 1 to 5000
    /// files; sequence is compared with installed state, while version and message are only passed
    /// on to the result.
    /// </summary>
    public sealed class PatchManifest
    {
        public int schema;
        public long sequence;
        public string version;
        public string message;
        public PatchFile[] files;
    }

    /// <summary>
    /// Written as installed.json in the state folder after a successful Apply, and read back by
    /// Inspect to refuse a manifest with a lower sequence.
    /// </summary>
    public sealed class InstalledState
    {
        public long sequence;
        public string version;
    }

    public sealed class PatchProgress
    {
        public string Text;
        public int Percent;
    }

    public sealed class PatchResult
    {
        public string Version;
        public string Message;
        public int ChangedFiles;
    }

    /// <summary>
    /// Files holds only entries that are missing or differ on disk, so an empty list means Apply
    /// downloads nothing but still rewrites the installed state.
    /// </summary>
    public sealed class PendingPatch
    {
        public PatchManifest Manifest;
        public List<PatchFile> Files;
    }

    public sealed class PatchEngine
    {
        /// <summary>
        /// Upper bound for one chunk, 8 MiB; with at most 256 chunks per file this matches the 2
        /// GiB per-file limit in Inspect (256 × 8 MiB = 2 GiB).
        /// </summary>
        public const int ChunkSize = 8388608;
        /// <summary>
        /// Extensions SafePath permits, compared without case; .ini is narrowed further to a single
        /// path.
        /// </summary>
        static readonly HashSet<string> Extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".u", ".xdat", ".dat", ".utx", ".ogg", ".usx", ".ukx", ".unr", ".htm", ".html", ".ini" };
        private readonly string root;
        private readonly Uri origin;
        private readonly string key;
        /// <summary>
        /// The length limit equals the 4 MiB byte cap used when downloading the manifest, so the
        /// decoded text of any accepted download fits within it.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 4194304 };
        /// <summary>
        /// Optional callbacks: Progress gets clamped status updates, and IsGameRunning is asked
        /// before and after downloading in Apply; when it is null, no running-game check is made.
        /// </summary>
        public Action<PatchProgress> Progress;
        public Func<bool> IsGameRunning;

        /// <summary>
        /// Plain HTTP is accepted only when localTestOnly is set and the endpoint is a loopback
        /// address; the root folder is created and its existing ancestors are checked for reparse
        /// points before any patching.
        /// </summary>
        public PatchEngine(string directory, string endpoint, string publicKey, bool localTestOnly)
        {
            // Ending the root in exactly one separator keeps SafePath's prefix test from matching
            // a sibling folder whose name merely starts with the same text.
            root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            origin = new Uri(endpoint.TrimEnd('/') + "/");
            key = publicKey;
            if (origin.Scheme != "https" && !(localTestOnly && origin.IsLoopback && origin.Scheme == "http")) throw new InvalidDataException("HTTPS is required.");
            Directory.CreateDirectory(root);
            CheckLinks(root);
        }

        private void Report(string text, int percent)
        {
            if (Progress != null) Progress(new PatchProgress { Text = text, Percent = Math.Max(0, Math.Min(100, percent)) });
        }

        public static string HashFile(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return Hex(sha.ComputeHash(stream));
        }

        public static string HashBytes(byte[] data)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(data));
        }

        /// <summary>
        /// Lowercase hex, two characters per byte, which matches the lowercase-only pattern in
        /// IsHash so string comparison with manifest hashes is exact.
        /// </summary>
        private static string Hex(byte[] data)
        {
            var b = new StringBuilder(data.Length * 2);
            foreach (byte x in data) b.Append(x.ToString("x2"));
            return b.ToString();
        }

        /// <summary>
        /// Exactly 64 lowercase hex characters, the length of a SHA-256 digest; uppercase hashes
        /// are rejected, not normalized.
        /// </summary>
        private static bool IsHash(string hash)
        {
            return hash != null && Regex.IsMatch(hash, "^[a-f0-9]{64}$");
        }

        /// <summary>
        /// Maps a manifest path to a full path under root or throws. Inspect and Apply both call
        /// it, so every install target passes these checks and the link check on the result.
        /// </summary>
        public string SafePath(string relative)
        {
            // Only forward-slash relative paths remain after this: backslashes, colons and leading
            // or trailing slashes are refused, which also excludes drive-qualified paths.
            if (string.IsNullOrEmpty(relative) || relative.Length > 210 || relative.Contains("\\") || relative.Contains(":") || relative.StartsWith("/") || relative.EndsWith("/")) throw new InvalidDataException("Invalid patch path.");
            string[] parts = relative.Split('/');
            // Each segment must be non-empty, not . or .., must not end in a dot or space, and
            // must not be a reserved device name with or without an extension (CON, con.txt). At
            // least two segments are needed, so a file directly in root is refused.
            if (parts.Length < 2 || parts.Any(delegate(string p) { return p.Length == 0 || p == "." || p == ".." || p.EndsWith(".") || p.EndsWith(" ") || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(p, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)", RegexOptions.IgnoreCase); })) throw new InvalidDataException("Invalid patch path component.");
            string[] folders = new string[] { "system", "systextures", "textures", "music", "sounds", "staticmeshes", "animations", "maps", "l2text" };
            // The first segment must be a listed top-level folder and the extension must be
            // allowed: textures/a/b.utx passes, while readme.txt in any folder fails.
            if (!folders.Contains(parts[0], StringComparer.OrdinalIgnoreCase) || !Extensions.Contains(Path.GetExtension(relative))) throw new InvalidDataException("File is outside game asset folders.");
            string name = parts[parts.Length - 1];
            if (Path.GetExtension(name).Equals(".ini", StringComparison.OrdinalIgnoreCase) && !relative.Equals("system/l2.ini", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Player preferences cannot be patched.");
            }
            // After resolving, the full path must still begin with the separator-terminated root,
            // a second guard alongside the segment checks.
            string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Patch path escaped client directory.");
            CheckLinks(full);
            return full;
        }

        /// <summary>
        /// Walks from the path up to the volume root and throws if any existing component is a
        /// reparse point, such as a symbolic link or junction. Components that do not exist yet are
        /// skipped, so it can run before folders are created; at the root GetDirectoryName returns
        /// null, which ends the loop.
        /// </summary>
        private static void CheckLinks(string path)
        {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("ไม่สามารถอัปเดตผ่านโฟลเดอร์ลิงก์ได้: " + Path.GetFileName(current));
                string parent = Path.GetDirectoryName(current);
                if (parent == current) break;
                current = parent;
            }
        }

        /// <summary>
        /// Hidden folder under root that holds installed.json, staging runs and backups; each
        /// access re-checks it for links.
        /// </summary>
        private string StatePath
        {
            get { string p = Path.Combine(root, ".dalletec-updater"); CheckLinks(p); return p; }
        }

        /// <summary>
        /// Resolves against origin and refuses any result whose scheme, host, port or path prefix
        /// differs, so a relative value resolving above the origin path is rejected. Redirects are
        /// disabled, and any status other than 200 throws after the response is disposed.
        /// </summary>
        private HttpWebResponse Request(string relative)
        {
            Uri uri = new Uri(origin, relative);
            if (uri.Scheme != origin.Scheme || uri.Host != origin.Host || uri.Port != origin.Port || !uri.AbsolutePath.StartsWith(origin.AbsolutePath, StringComparison.Ordinal)) throw new InvalidDataException("Download origin mismatch.");
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.UserAgent = "EVVAVIK-Updater/2.0";
            request.Timeout = 20000;
            request.ReadWriteTimeout = 20000;
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            var response = (HttpWebResponse)request.GetResponse();
            if (response.StatusCode != HttpStatusCode.OK) { response.Dispose(); throw new IOException("ดาวน์โหลดแพตช์ไม่สำเร็จ"); }
            return response;
        }

        /// <summary>
        /// Reads the whole body into memory, throwing as soon as the running total would pass
        /// limit, so an oversized response stops at the first buffer that crosses it.
        /// </summary>
        private byte[] DownloadSmall(string relative, int limit)
        {
            using (var response = Request(relative))
            using (var stream = response.GetResponseStream())
            using (var m = new MemoryStream())
            {
                byte[] b = new byte[32768]; int n;
                while ((n = stream.Read(b, 0, b.Length)) > 0)
                {
                    if (m.Length + n > limit) throw new InvalidDataException("Manifest is too large.");
                    m.Write(b, 0, n);
                }
                return m.ToArray();
            }
        }

        public PendingPatch Inspect()
        {
            Report("กำลังตรวจสอบแพตช์ล่าสุด…", 0);
            // The ticks value gives each request a distinct URL; the body may be at most 4 MiB.
            SignedEnvelope envelope = json.Deserialize<SignedEnvelope>(Encoding.UTF8.GetString(DownloadSmall("manifest.json?v=" + DateTime.UtcNow.Ticks, 4194304)));
            if (envelope == null || envelope.payload == null || envelope.signature == null) throw new InvalidDataException("Invalid signed manifest.");
            byte[] payload = Convert.FromBase64String(envelope.payload);
            byte[] signature = Convert.FromBase64String(envelope.signature);
            var rsa = new RSACryptoServiceProvider();
            // The signature is checked over the raw decoded payload bytes with SHA-256 and the
            // XML-form public key before the payload is parsed; the key is not persisted to a key
            // container.
            try { rsa.PersistKeyInCsp = false; rsa.FromXmlString(key); if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("ลายเซ็นแพตช์ไม่ถูกต้อง กรุณาลองใหม่หรือติดต่อแอดมิน"); }
            finally { rsa.Dispose(); }
            PatchManifest manifest = json.Deserialize<PatchManifest>(Encoding.UTF8.GetString(payload));
            if (manifest == null || manifest.schema != 1 || manifest.sequence < 1 || string.IsNullOrEmpty(manifest.version) || manifest.files == null || manifest.files.Length == 0 || manifest.files.Length > 5000) throw new InvalidDataException("Invalid patch manifest.");
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (var file in manifest.files)
            {
                if (file == null) throw new InvalidDataException("Missing file entry.");
                SafePath(file.path);
                // Duplicates are found without regard to case, so A/x.u and a/X.u count as one
                // path; a file may be 0 to 2 GiB with at most 256 chunks.
                if (!seen.Add(file.path) || !IsHash(file.hash) || file.size < 0 || file.size > 2147483648L || file.chunks == null || file.chunks.Length > 256) throw new InvalidDataException("Invalid file entry.");
                long chunkTotal = 0;
                foreach (var chunk in file.chunks)
                {
                    if (chunk == null || !IsHash(chunk.hash) || chunk.size < 1 || chunk.size > ChunkSize) throw new InvalidDataException("Invalid chunk entry.");
                    chunkTotal += chunk.size;
                }
                // Chunk sizes must add up exactly to the file size; for example, 20 MiB splits as
                // 8 + 8 + 4 MiB.
                if (chunkTotal != file.size) throw new InvalidDataException("Chunk size mismatch.");
                total += file.size;
            }
            // The sum over all files is capped at 16 GiB.
            if (total > 17179869184L) throw new InvalidDataException("Patch is too large.");
            string installedPath = Path.Combine(StatePath, "installed.json");
            CheckLinks(installedPath);
            // An equal sequence is accepted, so re-running the same manifest only re-checks files.
            // A missing state file, or one that deserializes to null, skips the check.
            if (File.Exists(installedPath))
            {
                var installed = json.Deserialize<InstalledState>(File.ReadAllText(installedPath));
                if (installed != null && installed.sequence > manifest.sequence) throw new InvalidDataException("โฮสต์ส่งแพตช์เก่ากว่าเวอร์ชันที่ติดตั้ง กรุณาตรวจสอบอีกครั้ง");
            }
            var outdated = new List<PatchFile>();
            int done = 0;
            // Second pass, run only after every entry is validated. Hashing reports progress in
            // the 0 to 15 band: file 3 of 10 gives 3*15/10 = 4. The length test avoids hashing
            // files that plainly differ.
            foreach (var file in manifest.files)
            {
                string path = SafePath(file.path);
                Report("ตรวจไฟล์ " + file.path, ++done * 15 / manifest.files.Length);
                if (!File.Exists(path) || new FileInfo(path).Length != file.size || HashFile(path) != file.hash) outdated.Add(file);
            }
            return new PendingPatch { Manifest = manifest, Files = outdated };
        }

        /// <summary>
        /// Writes one file's chunks in order into a uniquely named .ready file in the run folder
        /// and returns its path. CreateNew throws on an existing name instead of overwriting.
        /// received is shared through ref so progress spans the whole patch.
        /// </summary>
        private string Stage(PatchFile file, string runDirectory, ref long received, long total)
        {
            string staged = Path.Combine(runDirectory, file.hash + "-" + Guid.NewGuid().ToString("N") + ".ready");
            using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                foreach (var chunk in file.chunks)
                {
                    using (var response = Request("blobs/" + chunk.hash + ".bin"))
                    using (var stream = response.GetResponseStream())
                    using (var sha = SHA256.Create())
                    {
                        byte[] buffer = new byte[65536]; int n; long chunkBytes = 0;
                        while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            chunkBytes += n;
                            // Checked on each read, so a body longer than the declared size is
                            // stopped as soon as it passes the limit.
                            if (chunkBytes > chunk.size) throw new InvalidDataException("Downloaded chunk exceeds expected size.");
                            sha.TransformBlock(buffer, 0, n, null, 0);
                            output.Write(buffer, 0, n);
                            received += n;
                            // Download progress fills the 15 to 85 band: with total 100 MB and
                            // received 50 MB the value is 15 + 50*70/100 = 50.
                            Report("ดาวน์โหลด " + file.path + "  " + (received / 1048576.0).ToString("0.0") + " / " + (total / 1048576.0).ToString("0.0") + " MB", 15 + (int)(received * 70 / Math.Max(1, total)));
                        }
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        // A short body or a hash mismatch aborts the file; the partial .ready file
                        // stays in the run folder until Apply's finally deletes it.
                        if (chunkBytes != chunk.size || Hex(sha.Hash) != chunk.hash) throw new InvalidDataException("ไฟล์ดาวน์โหลดไม่ครบหรือไม่ตรงกับแพตช์ กรุณาตรวจสอบอีกครั้ง");
                    }
                }
                output.Flush(true);
            }
            // Whole-file length and SHA-256 check against the manifest, after the per-chunk
            // checks.
            if (new FileInfo(staged).Length != file.size || HashFile(staged) != file.hash) throw new InvalidDataException("File hash mismatch.");
            return staged;
        }

        /// <summary>
        /// Order: check that the game is not running, stage every file, check again, swap files in
        /// one at a time, then write the installed state. Nothing in the game folder changes until
        /// every download has succeeded.
        /// </summary>
        public PatchResult Apply(PendingPatch pending)
        {
            if (pending == null || pending.Manifest == null) throw new ArgumentNullException("pending");
            // Skipped when there is nothing to install, so an up-to-date client can record the
            // state while the game runs.
            if (pending.Files.Count > 0 && IsGameRunning != null && IsGameRunning()) throw new IOException("มีแพตช์ใหม่ กรุณาปิดเกมทุกหน้าต่าง แล้วกดตรวจสอบอีกครั้ง");
            Directory.CreateDirectory(StatePath);
            string runDir = Path.Combine(StatePath, "staging", Guid.NewGuid().ToString("N"));
            CheckLinks(runDir);
            Directory.CreateDirectory(runDir);
            string backup = Path.Combine(StatePath, "backups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            CheckLinks(backup);
            var staged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each swap is recorded in order so the catch block can undo them newest first.
            var replaced = new List<Applied>();
            try
            {
                long total = pending.Files.Sum(delegate(PatchFile f) { return f.size; });
                long received = 0;
                foreach (var file in pending.Files) staged[file.path] = Stage(file, runDir, ref received, total);
                // Re-checked because the game could have been started during the download.
                if (pending.Files.Count > 0 && IsGameRunning != null && IsGameRunning()) throw new IOException("กรุณาปิดเกมก่อนติดตั้งแพตช์ แล้วลองอีกครั้ง");
                foreach (var file in pending.Files)
                {
                    string target = SafePath(file.path);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    CheckLinks(target);
                    string backupFile = Path.Combine(backup, file.path.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(backupFile));
                    bool existed = File.Exists(target);
                    // File.Replace moves the old file to the backup path and the staged file into
                    // place; a new file is simply moved. The last argument ignores metadata merge
                    // errors.
                    if (existed) File.Replace(staged[file.path], target, backupFile, true);
                    else File.Move(staged[file.path], target);
                    // Recorded before verification, so a file that fails its hash check is still
                    // rolled back.
                    replaced.Add(new Applied { Target = target, Backup = backupFile, Existed = existed });
                    if (HashFile(target) != file.hash) throw new IOException("Installed file verification failed.");
                }
                string statePath = Path.Combine(StatePath, "installed.json");
                string stagedState = Path.Combine(runDir, "installed.json");
                CheckLinks(statePath);
                // The state is written in staging first, as UTF-8 without a BOM, then replaces the
                // old installed.json in a single call.
                File.WriteAllText(stagedState, json.Serialize(new InstalledState { sequence = pending.Manifest.sequence, version = pending.Manifest.version }), new UTF8Encoding(false));
                if (File.Exists(statePath)) File.Replace(stagedState, statePath, null); else File.Move(stagedState, statePath);
            }
            catch (Exception error)
            {
                var rollbackErrors = new List<string>();
                // Undo runs newest first: existing files are restored by copying the backup over
                // the target, and new files are deleted. Each failure is collected so the
                // remaining undos still run.
                for (int i = replaced.Count - 1; i >= 0; i--)
                {
                    try { Applied a = replaced[i]; if (a.Existed) File.Copy(a.Backup, a.Target, true); else File.Delete(a.Target); }
                    catch (Exception cleanupError) { rollbackErrors.Add(Path.GetFileName(replaced[i].Target) + ": " + cleanupError.Message); }
                }
                // If any undo failed, an IOException lists the failed names and points to the
                // backups, with the original error as inner exception; otherwise the original
                // error is rethrown unchanged.
                if (rollbackErrors.Count > 0) throw new IOException("อัปเดตไม่สำเร็จและย้อนกลับบางไฟล์ไม่ได้ สำรองอยู่ใน .dalletec-updater/backups: " + string.Join("; ", rollbackErrors), error);
                throw;
            }
            finally
            {
                // The run folder is deleted only when its full path lies under the staging folder,
                // and delete errors are swallowed so they do not replace the result or the
                // original error.
                try { if (Path.GetFullPath(runDir).StartsWith(Path.GetFullPath(Path.Combine(StatePath, "staging")) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) Directory.Delete(runDir, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            Report("พร้อมเข้าเกม • เวอร์ชัน " + pending.Manifest.version, 100);
            return new PatchResult { Version = pending.Manifest.version, Message = pending.Manifest.message, ChangedFiles = pending.Files.Count };
        }

        public PatchResult Update()
        {
            return Apply(Inspect());
        }

        /// <summary>
        /// One completed swap: Existed tells rollback whether to restore Target from Backup or
        /// delete it.
        /// </summary>
        private sealed class Applied
        {
            public string Target;
            public string Backup;
            public bool Existed;
        }
    }
}
