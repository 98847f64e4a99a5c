/*
 * xUnit tests that run Setup.Main end to end against a depot served on the loopback address. Each
 * test builds a Release holding versions 1.3 and 1.4, a served depot and an installed copy of 1.3,
 * then checks exit codes and compares Tree snapshots. A matching snapshot before and after a
 * failed or cancelled run shows that the installed folder was left unchanged. CancelOn replaces
 * Console.Out to trigger cancellation from a progress text, and the static CancelRequested is
 * reset before each run that must finish.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Minovel
{
    // Une seule classe: Setup et Delta ont un etat statique.
    public class SetupTests
    {
        // Versions 1.3 et 1.4 d'un contenu fixe publiees dans un depot servi sur 127.0.0.1,
        // et un dossier installe copie de 1.3.
        private sealed class Release : IDisposable
        {
            /// <summary>
            /// A fresh random folder under the temp path for each Release; Dispose deletes it
            /// recursively.
            /// </summary>
            public readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            public readonly string Url;
            private readonly HttpListener listener;

            public Release()
            {
                // Four pieces of 65536 bytes, the depot's piece size.
                byte[] big = Bytes(2, 4 * 65536);
                Write("1.3/same.bin", Bytes(1, 100000));
                Write("1.3/big.bin", big);
                Write("1.3/old.bin", Encoding.UTF8.GetBytes("retiré en 1.4"));
                Write("1.4/same.bin", Bytes(1, 100000));
                // Byte 140000 lies in the third piece (140000 / 65536 = 2), so 1.4 shares three of
                // big.bin's four pieces with 1.3.
                big[140000] ^= 0xff; // un seul morceau change au milieu
                Write("1.4/big.bin", big);
                // 20 ASCII bytes repeated 5000 times make 100000 bytes, which gives two pieces of
                // 65536 and 34464 bytes.
                Write("1.4/data/new.bin", Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("nouveau fichier 1.4 ", 5000))));
                // Full-package bytes of exactly DataSize from seed 3, stored at the depot root
                // under SetupPayload.DataName.
                Write("depot/" + SetupPayload.DataName, Bytes(3, (int)SetupPayload.DataSize));
                Depot.Publish(Path.Combine(Root, "1.3"), "1.3", Path.Combine(Root, "depot"));
                Depot.Publish(Path.Combine(Root, "1.4"), "1.4", Path.Combine(Root, "depot"));
                // A non-recursive copy, which is enough because 1.3 has only top-level files.
                foreach (var f in Directory.GetFiles(Path.Combine(Root, "1.3")))
                    Write("inst/" + Path.GetFileName(f), File.ReadAllBytes(f));
                // Binding port 0 lets the system pick a free port, which is then released and
                // handed to Depot.Serve.
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                int port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                listener = Depot.Serve(Path.Combine(Root, "depot"), port);
                Url = "http://127.0.0.1:" + port;
                // Reset because a cancelled run in an earlier test leaves the static flag set.
                Setup.CancelRequested = false;
            }

            public string this[string rel] { get { return Path.Combine(Root, rel); } }

            public void Write(string rel, byte[] data)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(this[rel]));
                File.WriteAllBytes(this[rel], data);
            }

            public void Dispose()
            {
                listener.Close();
                Directory.Delete(Root, true);
            }
        }

        private static byte[] Bytes(int seed, int length)
        {
            var b = new byte[length];
            new Random(seed).NextBytes(b);
            return b;
        }

        // Chaque fichier du dossier et son hash, hors cache des morceaux.
        private static string Tree(string dir)
        {
            // Paths are made relative by cutting dir's prefix and sorted ordinally, so two
            // snapshots are equal only when every name and content matches.
            using (var sha = SHA256.Create())
                return string.Join("\n", Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                    .Where(f => !f.Contains(".maj_morceaux")).OrderBy(f => f, StringComparer.Ordinal)
                    .Select(f => f.Substring(dir.Length) + " " + Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(f)))));
        }

        // Annule la mise a jour des qu'une ligne de progression contient le texte donne.
        private sealed class CancelOn : StringWriter
        {
            private readonly string text;
            public CancelOn(string text) { this.text = text; }
            /// <summary>
            /// Only WriteLine(string) is overridden, the overload the progress delegate reaches.
            /// The text itself is dropped.
            /// </summary>
            public override void WriteLine(string line) { if (line.Contains(text)) Setup.CancelRequested = true; }
        }

        [Fact]
        public void UpdateByDifferenceBringsTheFolderTo14()
        {
            using (var r = new Release())
            {
                Assert.Equal(0, Setup.Main(new[] { r["inst"], "1.3", r.Url }));
                Assert.Equal(Tree(r["1.4"]), Tree(r["inst"]));
                // The bound is the total size of the three 1.4 files (100000 + 262144 + 100000),
                // so fetching the whole version fails the next assert.
                Assert.False(Directory.Exists(r["inst/.maj_morceaux"]));
                // Seuls les morceaux manquants sont venus du depot.
                Assert.True(Delta.DownloadedBytes < 100000 + 4 * 65536 + 100000);
            }
        }

        [Fact]
        public void MissingInstalledListFallsBackToTheVerifiedFullPackage()
        {
            using (var r = new Release())
            {
                string before = Tree(r["inst"]);
                byte[] package = File.ReadAllBytes(r["depot/" + SetupPayload.DataName]);
                package[100] ^= 1;
                r.Write("depot/" + SetupPayload.DataName, package);
                // No files_1.2.json was published, so version 1.2 leads to the full package. The
                // flipped byte keeps the size right, so only the SHA-256 check can refuse it.
                Assert.Equal(1, Setup.Main(new[] { r["inst"], "1.2", r.Url }));
                Assert.Equal(before, Tree(r["inst"]));

                package[100] ^= 1;
                r.Write("depot/" + SetupPayload.DataName, package);
                // With the byte restored, the package verifies and lands in inst under its own
                // name.
                Assert.Equal(0, Setup.Main(new[] { r["inst"], "1.2", r.Url }));
                Assert.Equal(package, File.ReadAllBytes(r["inst/" + SetupPayload.DataName]));
                // Removing it brings back the first snapshot, which shows that nothing else in
                // inst changed.
                File.Delete(r["inst/" + SetupPayload.DataName]);
                Assert.Equal(before, Tree(r["inst"]));
            }
        }

        [Fact]
        public void RefusedListPathOrAddressLeavesEverythingAsItWas()
        {
            using (var r = new Release())
            {
                string before = Tree(r["inst"]);
                byte[] list = File.ReadAllBytes(r["depot/files_1.4.json"]);
                // One trailing space changes the list's SHA-256, so it no longer matches
                // SetupPayload.FilesSha256 and the 1.4 list must be refused.
                r.Write("depot/files_1.4.json", list.Concat(new byte[] { 32 }).ToArray());
                Assert.Equal(1, Setup.Main(new[] { r["inst"], "1.3", r.Url }));
                Assert.Equal(before, Tree(r["inst"]));
                // Restored before the next case, so only one fault is active at a time.
                r.Write("depot/files_1.4.json", list);

                // Un chemin de la liste installee qui sort du dossier: rien n'est touche dehors.
                r.Write("dehors.bin", File.ReadAllBytes(r["inst/old.bin"]));
                string old = File.ReadAllText(r["depot/files_1.3.json"]);
                // Points old.bin's entry in the installed-version list to a path one level above
                // inst, where dehors.bin holds the same content.
                r.Write("depot/files_1.3.json", Encoding.UTF8.GetBytes(old.Replace("\"old.bin\"", "\"../dehors.bin\"")));
                Assert.Equal(1, Setup.Main(new[] { r["inst"], "1.3", r.Url }));
                Assert.True(File.Exists(r["dehors.bin"]));
                Assert.Equal(before, Tree(r["inst"]));
                r.Write("depot/files_1.3.json", Encoding.UTF8.GetBytes(old));

                // Ni https ni http://127.0.0.1 (127.1 y mene pourtant): refuse, paquet complet compris.
                string other = r.Url.Replace("127.0.0.1", "127.1");
                // 127.1 reaches the same listener but must still be refused, with an installed
                // version and then with an empty one.
                Assert.Equal(1, Setup.Main(new[] { r["inst"], "1.3", other }));
                Assert.Equal(1, Setup.Main(new[] { r["inst"], "", other }));
                Assert.Equal(before, Tree(r["inst"]));
            }
        }

        [Fact]
        public void CancelKeepsTheFilesAndTheCacheThenResumeTakesValidPiecesFromIt()
        {
            using (var r = new Release())
            {
                string before = Tree(r["inst"]);
                var output = Console.Out;
                // Cancels at the first progress line about applying the changes.
                Console.SetOut(new CancelOn("Application des changements"));
                // Console.Out is restored in finally even if the assert throws, so later output is
                // not swallowed.
                try { Assert.Equal(3, Setup.Main(new[] { r["inst"], "1.3", r.Url })); }
                finally { Console.SetOut(output); }
                Assert.Equal(before, Tree(r["inst"]));

                // Les morceaux valides ne sont plus qu'au cache; l'un d'eux y est faux.
                string[] cached = Directory.GetFiles(r["inst/.maj_morceaux"]);
                // Three pieces are expected: the changed one of big.bin and the two of new.bin.
                Assert.Equal(3, cached.Length);
                // Zeroing keeps the size but breaks the hash, so this piece has to be fetched
                // again from the depot.
                File.WriteAllBytes(cached[0], new byte[new FileInfo(cached[0]).Length]);
                // The other two are deleted from the depot, both raw and .z forms through the name
                // prefix, so the resume can only succeed by reusing them from the cache.
                foreach (var f in cached.Skip(1))
                    foreach (var d in Directory.GetFiles(r["depot/chunks"], Path.GetFileName(f) + "*", SearchOption.AllDirectories))
                        File.Delete(d);
                Setup.CancelRequested = false;
                Assert.Equal(0, Setup.Main(new[] { r["inst"], "1.3", r.Url }));
                Assert.Equal(Tree(r["1.4"]), Tree(r["inst"]));
            }
        }
    }
}
