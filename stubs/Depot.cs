// Depot de remplacement: tient lieu du serveur de telechargement que nomme SetupPayload.DataUrl,
// injoignable ici. "publish" met une version en ligne (liste + morceaux), "serve" sert le depot
// sur http://127.0.0.1:<port>/.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Minovel
{
    internal static class Depot
    {
        private const int PieceSize = 64 * 1024;

        public static int Main(string[] args)
        {
            if (args.Length == 4 && args[0] == "publish")
            {
                Console.WriteLine(Publish(args[1], args[2], args[3]));
                return 0;
            }
            if (args.Length == 3 && args[0] == "serve")
            {
                Serve(args[1], int.Parse(args[2]));
                Console.WriteLine("Dépôt servi sur http://127.0.0.1:" + args[2] + "/ (Ctrl+C pour arrêter)");
                Thread.Sleep(Timeout.Infinite);
            }
            Console.Error.WriteLine("Usage : Depot publish <dossier de version> <version> <dépôt> | Depot serve <dépôt> <port>");
            return 2;
        }

        private static string Sha(byte[] b, int off, int len)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(b, off, len)).Replace("-", "").ToLowerInvariant();
        }

        // Ecrit files_<version>.json et chaque morceau (deflate quand c'est plus petit);
        // rend le SHA-256 de la liste, a mettre dans SetupPayload.FilesSha256.
        public static string Publish(string versionDir, string version, string depot)
        {
            string root = Path.GetFullPath(versionDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var paths = new List<string>();
            foreach (var f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                paths.Add(f.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/'));
            paths.Sort(StringComparer.Ordinal);
            var json = new StringBuilder("{\"files\":[");
            foreach (var p in paths)
            {
                byte[] data = File.ReadAllBytes(root + p);
                json.AppendFormat("{0}{{\"p\":\"{1}\",\"s\":{2},\"h\":\"{3}\",\"c\":[",
                    p == paths[0] ? "" : ",", p, data.Length, Sha(data, 0, data.Length));
                for (int off = 0; off < data.Length; off += PieceSize)
                {
                    int len = Math.Min(PieceSize, data.Length - off);
                    string h = Sha(data, off, len);
                    byte[] piece = new byte[len];
                    Buffer.BlockCopy(data, off, piece, 0, len);
                    var ms = new MemoryStream();
                    using (var ds = new DeflateStream(ms, CompressionMode.Compress))
                        ds.Write(piece, 0, len);
                    byte[] z = ms.ToArray();
                    bool packed = z.Length < len;
                    string dir = Path.Combine(depot, "chunks", h.Substring(0, 2));
                    Directory.CreateDirectory(dir);
                    File.WriteAllBytes(Path.Combine(dir, h + (packed ? ".z" : "")), packed ? z : piece);
                    json.AppendFormat("{0}[\"{1}\",{2},{3}]", off == 0 ? "" : ",", h, len, packed ? 1 : 0);
                }
                json.Append("]}");
            }
            json.Append("]}");
            byte[] list = Encoding.UTF8.GetBytes(json.ToString());
            Directory.CreateDirectory(depot);
            File.WriteAllBytes(Path.Combine(depot, "files_" + version + ".json"), list);
            return Sha(list, 0, list.Length);
        }

        // Sert les fichiers du depot, 404 pour un fichier absent, jusqu'a Close().
        public static HttpListener Serve(string depot, int port)
        {
            var listener = new HttpListener();
            // Plain http on loopback only, whereas the server named by SetupPayload.DataUrl is
            // reached over https.
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var ctx = listener.GetContext();
                        using (var resp = ctx.Response)
                        {
                            string f = Path.Combine(depot, ctx.Request.Url.AbsolutePath.TrimStart('/'));
                            if (!File.Exists(f)) { resp.StatusCode = 404; continue; }
                            using (var s = File.OpenRead(f))
                            {
                                resp.ContentLength64 = s.Length;
                                s.CopyTo(resp.OutputStream);
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }
    }
}
