/*
 * Brings an installed copy up to the release described by SetupPayload by fetching only the
 * content-addressed chunks it does not already have. Apply downloads the new file list and checks
 * its hash, then loads the installed version's list. It maps each chunk hash to a place where that
 * chunk already sits on disk and downloads the rest with four threads into a cache folder. Each
 * changed file is then assembled into a .maj file and checked against its SHA-256 before the
 * originals are swapped out, with a rollback path. DownloadedBytes is a shared counter that Apply
 * resets and every Fetch raises.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Minovel
{
    // Mise a jour par difference: on ne retelecharge que les morceaux modifies depuis
    // la version installee, sans toucher au reste. Repli sur le paquet complet si la
    // liste de la version installee est introuvable. Les fichiers changes sont
    // reconstruits a cote puis remplaces (jamais en place), verifies SHA-256.
    internal static class Delta
    {
        /// <summary>
        /// Counts raw bytes received by Fetch, at their compressed size, across all threads through
        /// Interlocked. Apply resets it and uses it for the speed figure and the final summary.
        /// </summary>
        public static long DownloadedBytes;

        /// <summary>
        /// Chunk and list URLs hang off this base. An override wins, with trailing slashes removed.
        /// Otherwise the base is everything before the last slash of DataUrl, so a package URL
        /// ending in /x/pkg.data gives .../x.
        /// </summary>
        public static string BaseUrl()
        {
            // Le depot des morceaux cote serveur est le dossier du paquet.
            if (!string.IsNullOrEmpty(Setup.BaseOverride))
                return Setup.BaseOverride.TrimEnd('/');
            const string d = SetupPayload.DataUrl;
            return d.Substring(0, d.LastIndexOf('/'));
        }

        internal static void CheckUrl(string url)
        {
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Adresse refusée : " + url);
        }

        /// <summary>
        /// Downloads a whole response into memory. The TLS 1.2 and 1.3 flags are added to the
        /// process-wide setting rather than replacing it. Cancellation is polled after every block
        /// of up to 64 KiB, so an abort can land mid-transfer.
        /// </summary>
        private static byte[] Get(string url, int timeoutMs)
        {
            CheckUrl(url);
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "MinovelPilote-Setup/1.4";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            // Les morceaux sont deja compresses (deflate par morceau): pas de double compression.
            req.AutomaticDecompression = DecompressionMethods.None;
            using (var resp = req.GetResponse())
            using (var s = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                var buf = new byte[64 * 1024];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    if (Setup.CancelRequested) throw new OperationCanceledException();
                    ms.Write(buf, 0, n);
                }
                return ms.ToArray();
            }
        }

        // ------------------------------------------------------------------
        // Listes de versions

        private class Chunk { public string Hash; public int Len; public bool Compressed; }
        /// <summary>
        /// One file of a version list: relative path, expected byte size, SHA-256 of the whole
        /// file, and its chunks in file order. Chunk offsets are found by summing the lengths of
        /// the chunks before them.
        /// </summary>
        private class Entry
        {
            public string Path;
            public long Size;
            public string Hash;
            public List<Chunk> Chunks = new List<Chunk>();
        }
        /// <summary>
        /// A place where a chunk's bytes already sit: an installed file and the byte offset at
        /// which that chunk starts.
        /// </summary>
        private class Source { public string File; public long Offset; } // morceau connu sur disque

        /// <summary>
        /// Produces lowercase hex with no separators. Every hash comparison in this class is an
        /// ordinal string compare against this form, so list hashes must be lowercase to match.
        /// </summary>
        internal static string Hex(byte[] h)
        {
            return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
        }

        private static string Sha(byte[] b, int off, int len)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(b, off, len));
        }

        /// <summary>
        /// Reads a version list shaped as
        /// {"files":[{"p":path,"s":size,"h":hash,"c":[[hash,len,flag],...]}]}, where a non-zero
        /// flag marks a deflate-compressed chunk. A missing key or a wrong type throws rather than
        /// yielding a partial list.
        /// </summary>
        private static List<Entry> Parse(byte[] json)
        {
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 16 };
            var root = ser.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(json));
            var files = (System.Collections.ArrayList)root["files"];
            var list = new List<Entry>();
            foreach (var rawFile in files)
            {
                var f = (Dictionary<string, object>)rawFile;
                var e = new Entry
                {
                    Path = (string)f["p"],
                    Size = Convert.ToInt64(f["s"]),
                    Hash = (string)f["h"]
                };
                foreach (var rawC in (System.Collections.ArrayList)f["c"])
                {
                    var c = (System.Collections.ArrayList)rawC;
                    e.Chunks.Add(new Chunk
                    {
                        Hash = (string)c[0],
                        Len = Convert.ToInt32(c[1]),
                        Compressed = Convert.ToInt32(c[2]) != 0
                    });
                }
                list.Add(e);
            }
            return list;
        }

        // Chemin local sur: empeche un chemin de la liste de sortir du dossier d'installation.
        private static string Local(string dir, string rel)
        {
            // The trailing separator stops a sibling such as "App2" from passing the prefix test
            // for "App".
            string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Forward slashes from the list become local separators, and GetFullPath resolves any
            // "..". With root C:\App\, a list path "../x.dll" becomes C:\x.dll and fails the test
            // below.
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Chemin refusé dans la liste : " + rel);
            return full;
        }

        private static string ChunkUrl(Chunk c)
        {
            // Chunks are stored by hash, with the first two hex characters as a subfolder and .z
            // added when compressed. A chunk hashed 3f9a... becomes base/chunks/3f/3f9a....z.
            return BaseUrl() + "/chunks/" + c.Hash.Substring(0, 2) + "/" + c.Hash + (c.Compressed ? ".z" : "");
        }

        /// <summary>
        /// Downloads, inflates and verifies one chunk, retrying every failure except cancellation.
        /// The waits run 1, 2, 4, 8 and 16 s, then are capped at 30 s. A failure on attempt 8, the
        /// ninth try, rethrows its error.
        /// </summary>
        private static byte[] Fetch(Chunk c)
        {
            for (int attempt = 0; ; attempt++)
            {
                if (Setup.CancelRequested) throw new OperationCanceledException();
                try
                {
                    byte[] raw = Get(ChunkUrl(c), 60 * 1000); // morceau compresse, pas le `size` complet
                    Interlocked.Add(ref DownloadedBytes, raw.Length);
                    byte[] data = raw;
                    if (c.Compressed)
                        using (var ds = new DeflateStream(new MemoryStream(raw), CompressionMode.Decompress))
                        using (var ms = new MemoryStream(c.Len))
                        { ds.CopyTo(ms); data = ms.ToArray(); }
                    // Both the inflated length and the SHA-256 must match the list entry. A
                    // mismatch counts as a failure and triggers another download.
                    if (data.Length != c.Len || Sha(data, 0, data.Length) != c.Hash)
                        throw new IOException("morceau altéré " + c.Hash.Substring(0, 12));
                    return data;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception)
                {
                    if (attempt >= 8)
                        throw;
                    Thread.Sleep(Math.Min(30000, 1000 << attempt));
                }
            }
        }

        /// <summary>
        /// Returns false when a diff update cannot start: no list name, no installed version, or
        /// the installed list cannot be fetched. Returns true once every changed file is in place;
        /// other errors throw. Progress runs 1 for the scan, 2-70 for downloads, 70-92 for assembly
        /// and 93-94 for replacement.
        /// </summary>
        public static bool Apply(string dir, string installed, Setup.Progress progress)
        {
            if (string.IsNullOrEmpty(SetupPayload.FilesName) || string.IsNullOrEmpty(installed))
                return false;
            DownloadedBytes = 0;
            progress(1, "Recherche des changements depuis la version " + installed + "…");

            byte[] newListRaw = Get(BaseUrl() + "/" + SetupPayload.FilesName, 60000);
            // The new list is checked against the hash compiled into SetupPayload before anything
            // is parsed. The old list gets no such check, but any chunk borrowed from installed
            // files is hashed again when read.
            if (Sha(newListRaw, 0, newListRaw.Length) != SetupPayload.FilesSha256)
                throw new IOException("liste de la nouvelle version altérée");
            byte[] oldListRaw;
            try { oldListRaw = Get(BaseUrl() + "/files_" + installed + ".json", 60000); }
            catch (WebException) { return false; } // liste de la version installee introuvable: repli paquet complet

            var newFiles = Parse(newListRaw);
            var oldFiles = Parse(oldListRaw);

            // Source de chaque morceau: premier emplacement connu dans les fichiers
            // installes encore intacts (taille attendue).
            var sources = new Dictionary<string, Source>();
            var oldByPath = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in oldFiles)
            {
                oldByPath[e.Path] = e;
                string p = Local(dir, e.Path);
                // A file whose size differs from the old list is treated as altered and offers no
                // chunks. A matching size is no proof of content, which is why each borrowed chunk
                // is verified again when used.
                if (!File.Exists(p) || new FileInfo(p).Length != e.Size) continue;
                long off = 0;
                foreach (var c in e.Chunks)
                {
                    // Only the first occurrence of a hash is kept. Offsets accumulate chunk
                    // lengths, so chunks of 4, 2 and 4 bytes start at 0, 4 and 6.
                    if (!sources.ContainsKey(c.Hash)) sources[c.Hash] = new Source { File = p, Offset = off };
                    off += c.Len;
                }
            }

            // Fichiers a reconstruire + morceaux a telecharger (dedupliques, jamais le meme deux fois)
            var changed = new List<Entry>();
            var missing = new Dictionary<string, Chunk>();
            long changedBytes = 0;
            long missingBytes = 0;
            foreach (var e in newFiles)
            {
                string dest = Local(dir, e.Path);
                Entry o;
                // A file is skipped only when the old list had the same path with the same
                // whole-file hash and the file on disk has the new size. A file absent from the
                // old list always counts as changed.
                bool unchanged = oldByPath.TryGetValue(e.Path, out o) && o.Hash == e.Hash &&
                                 File.Exists(dest) && new FileInfo(dest).Length == e.Size;
                if (unchanged) continue;
                changed.Add(e);
                changedBytes += e.Size;
                foreach (var c in e.Chunks)
                {
                    // A chunk already on disk or already queued is not counted again. A chunk
                    // shared by several changed files is therefore downloaded once, and
                    // missingBytes holds only unique bytes.
                    if (sources.ContainsKey(c.Hash) || missing.ContainsKey(c.Hash)) continue;
                    missing[c.Hash] = c;
                    missingBytes += c.Len;
                }
            }

            string cache = Path.Combine(dir, ".maj_morceaux");

            // Place: les nouveaux fichiers se construisent a cote de la cible
            // + morceaux a telecharger + marge.
            try
            {
                // If DriveInfo rejects the root, the ArgumentException is swallowed and the space
                // check is skipped.
                var dinfo = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir)));
                // Room is needed for full copies of every changed file, since they are built
                // beside the originals, plus the uncompressed missing chunks in the cache, plus
                // 256 MiB of margin. For example, 1 GB changed with 200 MB missing needs about
                // 1.45 GB.
                long need = changedBytes + missingBytes + 256L * 1024 * 1024;
                if (need > dinfo.AvailableFreeSpace)
                    throw new IOException(string.Format(
                        "Espace disque insuffisant sur {0} : il faut {1:0.0} Go pour la mise à jour, il reste {2:0.0} Go.",
                        dinfo.Name, need / 1073741824.0, dinfo.AvailableFreeSpace / 1073741824.0));
            }
            catch (ArgumentException) { }
            Directory.CreateDirectory(cache);

            // Telechargement des morceaux manquants: 4 connexions simultanees, chaque
            // morceau est verifie puis garde dans le cache pour une reprise eventuelle.
            var queue = new List<Chunk>(missing.Values);
            long doneBytes = 0;
            // Starts at -1 so the first Interlocked.Increment hands out index 0. Each increment
            // gives one thread a unique queue slot.
            int next = -1;
            Exception failure = null;
            var t0 = DateTime.Now;
            DateTime lastUi = DateTime.MinValue;
            var uiLock = new object();
            // Raised to at least 8 so the four workers can keep their connections to the same host
            // open at the same time.
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 8);
            ThreadStart work = delegate
            {
                try
                {
                    while (true)
                    {
                        int idx = Interlocked.Increment(ref next);
                        if (idx >= queue.Count) break;
                        // Once a worker records a failure or cancellation is requested, the others
                        // stop taking new chunks.
                        if (failure != null || Setup.CancelRequested) break;
                        Chunk c = queue[idx];
                        string cf = Path.Combine(cache, c.Hash);
                        bool inCache = false;
                        // A cache file named by the chunk hash is used only when its length and
                        // hash both match. Chunks kept from an interrupted run are thus reused
                        // instead of downloaded again.
                        if (File.Exists(cf) && new FileInfo(cf).Length == c.Len)
                        {
                            byte[] cb = File.ReadAllBytes(cf);
                            inCache = Sha(cb, 0, cb.Length) == c.Hash;
                        }
                        if (!inCache)
                        {
                            byte[] cb = Fetch(c);
                            // Writing to .part and then renaming means a chunk under its final
                            // name was fully written. A stale file with that name is deleted first
                            // because File.Move does not overwrite.
                            File.WriteAllBytes(cf + ".part", cb);
                            if (File.Exists(cf)) File.Delete(cf);
                            File.Move(cf + ".part", cf);
                        }
                        long now = Interlocked.Add(ref doneBytes, c.Len);
                        // Progress is reported at most every 200 ms, under the lock. Downloads map
                        // to 2-70, so half of missingBytes done shows 2 + 34 = 36. Speed is shown
                        // only after the first second and above 10 KiB/s.
                        lock (uiLock)
                        {
                            if ((DateTime.Now - lastUi).TotalMilliseconds > 200)
                            {
                                lastUi = DateTime.Now;
                                double sec = (DateTime.Now - t0).TotalSeconds;
                                double speed = sec > 1 ? Interlocked.Read(ref DownloadedBytes) / sec : 0;
                                progress(2 + (int)(now * 68 / Math.Max(1, missingBytes)),
                                    string.Format("Téléchargement des changements : {0:0} / {1:0} Mo{2}",
                                        now / 1048576.0, missingBytes / 1048576.0,
                                        speed > 10 * 1024 ? string.Format(" · {0:0.0} Mo/s", speed / 1048576.0) : ""));
                            }
                        }
                    }
                }
                catch (Exception ex) { if (failure == null) failure = ex; }
            };
            var workers = new List<Thread>();
            // Join waits for all four workers, so the cache is complete, or a failure is known,
            // before any file is assembled.
            for (int i = 0; i < 4; i++) { var th = new Thread(work) { IsBackground = true }; th.Start(); workers.Add(th); }
            foreach (var th in workers) th.Join();
            if (Setup.CancelRequested) throw new OperationCanceledException();
            // Chunks already written to the cache stay there, so the next run's cache check skips
            // them.
            if (failure != null) throw new IOException("Téléchargement interrompu (" + failure.Message + "). Relancez la mise à jour : elle reprendra où elle s'était arrêtée.", failure);

            // Reconstruction + verification de chaque fichier change (fichier *.maj)
            var inputs = new Dictionary<string, FileStream>(StringComparer.OrdinalIgnoreCase);
            var temps = new List<string>();
            long done = 0;
            try
            {
                var buf = new byte[1024 * 1024];
                foreach (var e in changed)
                {
                    string dest = Local(dir, e.Path);
                    string tmp = dest + ".maj";
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Each file is written to dest.maj while its SHA-256 is computed over the same
                    // bytes in the same order.
                    using (var sha = SHA256.Create())
                    using (var w = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
                    {
                        foreach (var c in e.Chunks)
                        {
                            if (Setup.CancelRequested) throw new OperationCanceledException();
                            byte[] bytes = null;
                            int len = c.Len;
                            Source s;
                            // Borrowed chunks are read from installed files kept open in inputs,
                            // one stream per file. The bytes are hashed again because the file may
                            // have changed since the size check.
                            if (sources.TryGetValue(c.Hash, out s))
                            {
                                FileStream r;
                                if (!inputs.TryGetValue(s.File, out r))
                                    inputs[s.File] = r = new FileStream(s.File, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
                                // buf grows to fit the largest chunk, so bytes may point at a
                                // buffer longer than the chunk. That is why the writes below use
                                // len rather than bytes.Length.
                                if (buf.Length < len) buf = new byte[len];
                                r.Position = s.Offset;
                                int got = 0, k;
                                while (got < len && (k = r.Read(buf, got, len - got)) > 0) got += k;
                                if (got == len && Sha(buf, 0, len) == c.Hash) bytes = buf;
                            }
                            // Fallback order is the cache first, then a fresh download through
                            // Fetch.
                            if (bytes == null)
                            {
                                string cf = Path.Combine(cache, c.Hash);
                                if (File.Exists(cf))
                                {
                                    byte[] cb = File.ReadAllBytes(cf);
                                    if (cb.Length != len || Sha(cb, 0, len) != c.Hash) cb = null;
                                    bytes = cb;
                                }
                                if (bytes == null) bytes = Fetch(c);
                            }
                            w.Write(bytes, 0, len);
                            sha.TransformBlock(bytes, 0, len, null, 0);
                            done += len;
                            // Assembly maps to 70-92 by bytes written across all changed files.
                            // For example, 1 of 4 GB done shows 70 + 5 = 75 and 25 %.
                            progress(70 + (int)(done * 22 / Math.Max(1, changedBytes)),
                                string.Format("Application des changements ({0} %) : {1}", done * 100 / Math.Max(1, changedBytes), Path.GetFileName(dest)));
                        }
                        // The empty final block closes the hash; buf is passed only with zero
                        // length.
                        sha.TransformFinalBlock(buf, 0, 0);
                        // A mismatch aborts the whole update before any installed file has been
                        // touched.
                        if (Hex(sha.Hash) != e.Hash) throw new IOException("fichier reconstruit différent de la version publiée : " + e.Path);
                    }
                    temps.Add(e.Path);
                }
            }
            catch
            {
                // On any failure during assembly, the readers are closed and every .maj from this
                // run is removed before the error is rethrown. Installed files are still untouched
                // at that point.
                foreach (var r in inputs.Values) r.Dispose();
                foreach (var p in temps) TryDelete(Local(dir, p) + ".maj");
                foreach (var e in changed) TryDelete(Local(dir, e.Path) + ".maj");
                throw;
            }
            // Readers on installed files are closed before the swap, since an open handle would
            // stop those files from being renamed.
            foreach (var r in inputs.Values) r.Dispose();

            // Remplacement: l'ancien fichier passe en .ancien et le nouveau prend sa place.
            // Si une etape echoue en plein remplacement, l'installation est remise a l'identique.
            progress(93, "Remplacement des fichiers…");
            var replaced = new List<string>();
            try
            {
                foreach (var e in changed)
                {
                    string dest = Local(dir, e.Path);
                    string tmp = dest + ".maj";
                    // A changed file that did not exist before is simply moved in, with no .ancien
                    // copy.
                    bool hadOld = File.Exists(dest);
                    if (hadOld)
                    {
                        // A leftover .ancien from an earlier run is cleared first because
                        // File.Move will not overwrite it.
                        TryDelete(dest + ".ancien");
                        File.SetAttributes(dest, FileAttributes.Normal);
                        File.Move(dest, dest + ".ancien");
                    }
                    File.Move(tmp, dest);
                    replaced.Add(dest);
                }
            }
            catch
            {
                // Rollback deletes each file already swapped and restores its .ancien. Errors are
                // ignored so the loop reaches every file.
                foreach (var dest in replaced)
                {
                    try
                    {
                        File.Delete(dest);
                        if (File.Exists(dest + ".ancien")) File.Move(dest + ".ancien", dest);
                    }
                    catch { }
                }
                // This second pass catches a file whose original was moved to .ancien but whose
                // .maj move then failed. It also removes any remaining .maj files.
                foreach (var e in changed)
                {
                    string dest = Local(dir, e.Path);
                    if (!File.Exists(dest) && File.Exists(dest + ".ancien"))
                    {
                        try { File.Move(dest + ".ancien", dest); } catch { }
                    }
                    TryDelete(dest + ".maj");
                }
                throw;
            }
            // The .ancien copies are removed only after every swap has succeeded.
            foreach (var dest in replaced) TryDelete(dest + ".ancien");

            // Fichiers retires de la nouvelle version
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in newFiles) keep.Add(e.Path);
            // Paths listed in the old version but absent from the new one are deleted, compared
            // case-insensitively. Failures to delete are ignored.
            foreach (var e in oldFiles)
                if (!keep.Contains(e.Path)) TryDelete(Local(dir, e.Path));

            // The chunk cache is removed only on success, so a failed run leaves it for the next
            // attempt.
            try { Directory.Delete(cache, true); } catch { }
            progress(94, string.Format("Mise à jour appliquée : {0} fichier(s) changé(s), {1:0} Mo téléchargés.",
                changed.Count, DownloadedBytes / 1048576.0));
            return true;
        }

        /// <summary>
        /// Clears attributes such as read-only before deleting and swallows any error, so cleanup
        /// never masks the exception being handled.
        /// </summary>
        private static void TryDelete(string f)
        {
            try { if (File.Exists(f)) { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } } catch { }
        }
    }
}
