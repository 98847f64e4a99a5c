/*
 * Command-line updater that brings a folder to the SetupVersion release. It first calls
 * Delta.Apply for an update by difference, and when that returns false it downloads the complete
 * package through Download. Main turns the outcome into an exit code: 0 for success, 1 for any
 * other error, 2 for bad usage and 3 for cancellation. The static fields keep their values between
 * calls of Main in one process, and CancelRequested is also read inside Download's read loop.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace Minovel
{
    // Point d'entree: Setup.exe <dossier> [<version installee>] [<adresse du depot>].
    // Mise a jour par difference (Delta), sinon paquet complet.
    internal static class Setup
    {
        public delegate void Progress(int percent, string text);

        /// <summary>
        /// Set only from the third argument. Main never clears it, so a later call with fewer
        /// arguments keeps the earlier address.
        /// </summary>
        public static string BaseOverride;
        // Lu par les quatre telechargements de Delta.
        public static volatile bool CancelRequested;

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage : Setup.exe <dossier> [<version installée>] [<adresse du dépôt>]  (installe la version " + SetupVersion.Value + ")");
                return 2;
            }
            if (args.Length > 2) BaseOverride = args[2];
            // Ctrl+C: la mise a jour s'arrete d'elle-meme et fait son menage.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; CancelRequested = true; };
            // Each report becomes one line on Console.Out, such as "47 % Téléchargement…", so a
            // caller that replaces Console.Out can react to the text.
            Progress progress = (percent, text) => Console.WriteLine(percent + " % " + text);
            try
            {
                // A missing second argument passes null as the installed version. An empty string
                // is passed as it stands.
                if (!Delta.Apply(args[0], args.Length > 1 ? args[1] : null, progress))
                    Download(args[0], progress);
                return 0;
            }
            catch (OperationCanceledException)
            {
                Console.Error.WriteLine("Mise à jour annulée.");
                return 3;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        // Repli sur le paquet complet: telecharge dans un .part, verifie taille et SHA-256,
        // puis renomme. Il reste tel quel une fois verifie.
        private static void Download(string dir, Progress progress)
        {
            string url = Delta.BaseUrl() + "/" + SetupPayload.DataName;
            Delta.CheckUrl(url);
            Directory.CreateDirectory(dir);
            string dest = Path.Combine(dir, SetupPayload.DataName);
            string part = dest + ".part";
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "MinovelPilote-Setup/1.4";
            long done = 0;
            // -1 matches no percent, so the first block read always prints a line.
            int shown = -1;
            var buf = new byte[1024 * 1024];
            using (var sha = SHA256.Create())
            {
                using (var resp = req.GetResponse())
                using (var s = resp.GetResponseStream())
                using (var w = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
                {
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        // Checked after each read. The throw leaves the .part file on disk, and
                        // the next run's FileMode.Create truncates it.
                        if (CancelRequested) throw new OperationCanceledException();
                        w.Write(buf, 0, n);
                        sha.TransformBlock(buf, 0, n, null, 0);
                        done += n;
                        // Une ligne par point de pourcentage, de 0 a 94 comme la mise a jour.
                        int percent = (int)(done * 94 / SetupPayload.DataSize);
                        // The product is computed in long. With DataSize 50000, after 25000 bytes
                        // the result is 25000*94/50000 = 47, and later reads that still give 47
                        // print nothing.
                        if (percent == shown) continue;
                        shown = percent;
                        progress(percent, string.Format("Téléchargement du paquet complet : {0:0} / {1:0} Mo",
                            done / 1048576.0, SetupPayload.DataSize / 1048576.0));
                    }
                }
                // An empty final block completes the digest, and sha.Hash is readable only after
                // this call.
                sha.TransformFinalBlock(buf, 0, 0);
                // Both size and digest must match, so a shorter or longer stream is refused even
                // if its digest happens to compare. On failure dest is not touched, so any earlier
                // file stays.
                if (done != SetupPayload.DataSize || Delta.Hex(sha.Hash) != SetupPayload.DataSha256)
                {
                    File.Delete(part);
                    throw new IOException("paquet complet altéré : " + SetupPayload.DataName);
                }
            }
            // File.Move throws when the target exists, hence the delete first.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(part, dest);
        }
    }
}
