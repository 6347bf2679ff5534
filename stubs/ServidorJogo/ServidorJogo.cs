// Stand-in for the game's download server, which can't be had here. A console program serving,
// on http://127.0.0.1:<porta>/ only:
//   lista.json     the list of the files under <pasta>, built at each request: "versao" from the
//                  newest write time, and each file's "caminho" (with /), "tamanho" and "sha256";
//   pt/lista.json  the same for <pasta-pt>, the Portuguese pack;
//   arq/<sha256>   the bytes of the file with that hash in either folder; "Range: bytes=N-" is
//                  answered with 206 and the bytes from N on.
// Anything else is 404. Usage: ServidorJogo.exe <porta> <pasta> <pasta-pt>
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ServidorJogo
{
    /// <summary>
    /// Main takes requests one at a time from HttpListener and hands each to the thread pool, so
    /// hashes is a ConcurrentDictionary shared by concurrent requests. MandaArquivo finds a file by
    /// hashing each file in the game folder and then in the pack folder, keeping the first match,
    /// so a file present in both is served from the game folder. Sha256 reuses a hash while the
    /// file's size and write time stay the same, which keeps repeated list and file requests from
    /// rereading every file. Atende closes the response in every case, even after an error.
    /// </summary>
    static class Programa
    {
        /// <summary>Hashes by full path, reused while the size and write time stay the same.</summary>
        static readonly ConcurrentDictionary<string, Tuple<long, DateTime, string>> hashes =
            new ConcurrentDictionary<string, Tuple<long, DateTime, string>>();

        static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("uso: ServidorJogo.exe <porta> <pasta> <pasta-pt>");
                Environment.Exit(2);
            }
            string pasta = Path.GetFullPath(args[1]);
            string pastaPt = Path.GetFullPath(args[2]);
            HttpListener ouvinte = new HttpListener();
            ouvinte.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            ouvinte.Start();
            Console.WriteLine("Servindo " + pasta + " e " + pastaPt + " em http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext contexto = ouvinte.GetContext();
                ThreadPool.QueueUserWorkItem(o => Atende(contexto, pasta, pastaPt));
            }
        }

        static void Atende(HttpListenerContext contexto, string pasta, string pastaPt)
        {
            HttpListenerResponse resposta = contexto.Response;
            try
            {
                string caminho = contexto.Request.Url.AbsolutePath;
                if (caminho == "/lista.json") MandaLista(resposta, pasta);
                else if (caminho == "/pt/lista.json") MandaLista(resposta, pastaPt);
                else if (caminho.StartsWith("/arq/")) MandaArquivo(contexto, caminho.Substring(5), pasta, pastaPt);
                else resposta.StatusCode = 404;
            }
            catch (Exception ex)
            {
                // Mostly a client that closed the connection, such as a paused download.
                Console.Error.WriteLine(contexto.Request.Url + ": " + ex.Message);
            }
            finally
            {
                try { resposta.Close(); } catch { }
            }
        }

        static void MandaLista(HttpListenerResponse resposta, string pasta)
        {
            List<Dictionary<string, object>> arquivos = new List<Dictionary<string, object>>();
            DateTime maisNovo = DateTime.MinValue;
            foreach (string arquivo in Arquivos(pasta))
            {
                FileInfo info = new FileInfo(arquivo);
                if (info.LastWriteTimeUtc > maisNovo) maisNovo = info.LastWriteTimeUtc;
                arquivos.Add(new Dictionary<string, object> {
                    { "caminho", arquivo.Substring(pasta.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/') },
                    { "tamanho", info.Length },
                    { "sha256", Sha256(arquivo) } });
            }
            Dictionary<string, object> lista = new Dictionary<string, object> {
                { "versao", maisNovo.ToString("yyyyMMdd.HHmmss") }, { "arquivos", arquivos } };
            byte[] corpo = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(lista));
            resposta.ContentType = "application/json; charset=utf-8";
            resposta.ContentLength64 = corpo.Length;
            resposta.OutputStream.Write(corpo, 0, corpo.Length);
        }

        static void MandaArquivo(HttpListenerContext contexto, string sha256, string pasta, string pastaPt)
        {
            HttpListenerResponse resposta = contexto.Response;
            string achado = null;
            foreach (string raiz in new[] { pasta, pastaPt })
                foreach (string arquivo in Arquivos(raiz))
                    if (achado == null && string.Equals(Sha256(arquivo), sha256, StringComparison.OrdinalIgnoreCase)) achado = arquivo;
            if (achado == null)
            {
                resposta.StatusCode = 404;
                return;
            }
            using (FileStream entrada = File.OpenRead(achado))
            {
                long inicio = 0;
                string faixa = contexto.Request.Headers["Range"];
                if (faixa != null && faixa.StartsWith("bytes=") && faixa.EndsWith("-")
                    && long.TryParse(faixa.Substring(6, faixa.Length - 7), out inicio))
                {
                    if (inicio >= entrada.Length)
                    {
                        resposta.StatusCode = 416;
                        return;
                    }
                    resposta.StatusCode = 206;
                    resposta.AddHeader("Content-Range", "bytes " + inicio + "-" + (entrada.Length - 1) + "/" + entrada.Length);
                    entrada.Seek(inicio, SeekOrigin.Begin);
                }
                else inicio = 0;
                resposta.ContentType = "application/octet-stream";
                resposta.ContentLength64 = entrada.Length - inicio;
                entrada.CopyTo(resposta.OutputStream);
            }
        }

        static IEnumerable<string> Arquivos(string pasta)
        {
            if (!Directory.Exists(pasta)) return new string[0];
            string[] arquivos = Directory.GetFiles(pasta, "*", SearchOption.AllDirectories);
            Array.Sort(arquivos, StringComparer.Ordinal);
            return arquivos;
        }

        static string Sha256(string arquivo)
        {
            FileInfo info = new FileInfo(arquivo);
            Tuple<long, DateTime, string> antes;
            if (hashes.TryGetValue(arquivo, out antes) && antes.Item1 == info.Length && antes.Item2 == info.LastWriteTimeUtc)
                return antes.Item3;
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(arquivo))
            {
                string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                hashes[arquivo] = Tuple.Create(info.Length, info.LastWriteTimeUtc, hash);
                return hash;
            }
        }
    }
}
