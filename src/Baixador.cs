/*
 * Brings a local game folder in line with a JSON list of entries, each giving a relative path, a
 * size and a SHA-256. Each entry is checked by size and then by hash. CacheHashes, loaded from
 * pelsalio-hashes.json in that folder and saved in finally blocks, skips rehashing files whose
 * size and last-write time are unchanged. A missing or differing file is fetched by its hash under
 * "arq/", resumed from a .part file, verified and moved into place. A file that can't replace its
 * target is left as .novo, and AplicaNovos later swaps it in through a .velho backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Pelsalio
{
    /// <summary>
    /// One list entry: caminho uses '/' separators and is relative to the game folder, tamanho is
    /// in bytes, and sha256 is hex compared case-insensitively.
    /// </summary>
    class ArquivoDoJogo
    {
        public string caminho;
        public long tamanho;
        public string sha256;
    }

    class ListaDoJogo
    {
        public string versao;
        public List<ArquivoDoJogo> arquivos;

        /// <summary>
        /// Sums every entry's size, which serves as the progress total; arquivos must be non-null
        /// and hold no null entries.
        /// </summary>
        public long Total()
        {
            long total = 0;
            foreach (ArquivoDoJogo arquivo in arquivos) total += arquivo.tamanho;
            return total;
        }
    }

    /// <summary>
    /// The size and last-write UTC ticks a file had when its hash was taken; the hash is reused
    /// only while both still match.
    /// </summary>
    class EntradaHash
    {
        public long tamanho;
        public long data;
        public string sha256;
    }

    class CacheHashes
    {
        public const string NomeArquivo = "pelsalio-hashes.json";

        /// <summary>
        /// Keyed by the output of Chave: the path relative to pasta, with '/' separators,
        /// lowercased.
        /// </summary>
        private Dictionary<string, EntradaHash> itens = new Dictionary<string, EntradaHash>();
        private string pasta = "";
        /// <summary>
        /// Set whenever an entry is added or replaced and cleared by Gravar; SalvaCache writes only
        /// when it is true.
        /// </summary>
        public bool Alterado;

        /// <summary>
        /// Never throws for a bad cache file: entries without a sha256 are dropped, and any read or
        /// parse error leaves the cache empty, so every file is hashed again.
        /// </summary>
        public static CacheHashes Ler(string arquivo)
        {
            CacheHashes cache = new CacheHashes();
            cache.pasta = Path.GetDirectoryName(Path.GetFullPath(arquivo));
            try
            {
                if (File.Exists(arquivo))
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    // Lifts the serializer's default length limit, which a large cache file could
                    // exceed.
                    js.MaxJsonLength = int.MaxValue;
                    Dictionary<string, EntradaHash> lido = js.Deserialize<Dictionary<string, EntradaHash>>(File.ReadAllText(arquivo));
                    if (lido != null)
                        foreach (KeyValuePair<string, EntradaHash> par in lido)
                            if (par.Value != null && par.Value.sha256 != null) cache.itens[par.Key] = par.Value;
                }
            }
            catch (Exception)
            {
                cache.itens.Clear();
            }
            return cache;
        }

        /// <summary>
        /// Writes to a .tmp file first and then replaces the target, so a failed serialize or write
        /// leaves the previous cache intact; errors propagate to the caller.
        /// </summary>
        public void Gravar(string arquivo)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            js.MaxJsonLength = int.MaxValue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(arquivo)));
            string temp = arquivo + ".tmp";
            File.WriteAllText(temp, js.Serialize(itens));
            if (File.Exists(arquivo)) File.Delete(arquivo);
            File.Move(temp, arquivo);
            Alterado = false;
        }

        /// <summary>
        /// Example: with pasta C:\Jogo, C:\Jogo\Dados\A.PAK becomes "dados/a.pak"; a path outside
        /// pasta keeps its full form, lowercased with '/'.
        /// </summary>
        private string Chave(string caminhoLocal)
        {
            string relativo = Path.GetFullPath(caminhoLocal);
            string raiz = pasta.TrimEnd('\\') + "\\";
            if (relativo.StartsWith(raiz, StringComparison.OrdinalIgnoreCase)) relativo = relativo.Substring(raiz.Length);
            return relativo.Replace('\\', '/').ToLowerInvariant();
        }

        /// <summary>
        /// Returns the cached hash when the size and last-write ticks match; otherwise it reads the
        /// whole file and records the new hash.
        /// </summary>
        public string HashDe(string caminhoLocal)
        {
            FileInfo info = new FileInfo(caminhoLocal);
            string chave = Chave(caminhoLocal);
            EntradaHash antes;
            if (itens.TryGetValue(chave, out antes) && antes.tamanho == info.Length && antes.data == info.LastWriteTimeUtc.Ticks)
                return antes.sha256;
            string hash = Baixador.Sha256(caminhoLocal);
            itens[chave] = new EntradaHash { tamanho = info.Length, data = info.LastWriteTimeUtc.Ticks, sha256 = hash };
            Alterado = true;
            return hash;
        }

        /// <summary>
        /// Records a hash already verified during download without rereading the file; it must run
        /// once the file is at its final path, because size and time are read from there.
        /// </summary>
        public void Registrar(string caminhoLocal, string sha)
        {
            FileInfo info = new FileInfo(caminhoLocal);
            itens[Chave(caminhoLocal)] = new EntradaHash { tamanho = info.Length, data = info.LastWriteTimeUtc.Ticks, sha256 = sha };
            Alterado = true;
        }
    }

    class Baixador
    {
        /// <summary>
        /// Used only by BaixarUm; the static BaixarLista overloads take their own base.
        /// </summary>
        public string BaseUrl = Base;
        public const string Base = "https://download.jogo.example/jogo/";

        /// <summary>
        /// Tentativas counts all attempts, the first included; the wait grows linearly, so the
        /// defaults sleep 3000, 6000, 9000 and 12000 ms before the fifth failure is thrown.
        /// </summary>
        public int Tentativas = 5;
        public int EsperaMs = 3000;

        /// <summary>
        /// Path of the entry that Atualizar always downloads to .novo instead of its target.
        /// </summary>
        public string ArquivoProprio;
        /// <summary>
        /// Entries whose verified copy waits in .novo for AplicaNovos; Falhas holds "path: message"
        /// for each entry that failed.
        /// </summary>
        public List<ArquivoDoJogo> Pendentes = new List<ArquivoDoJogo>();
        public List<string> Falhas = new List<string>();

        /// <summary>
        /// Hashes compared case-insensitively; Atualizar only reads this set, and a differing local
        /// file whose expected hash is in it goes to Ignorados instead of being downloaded.
        /// </summary>
        public HashSet<string> JaTrocados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public List<ArquivoDoJogo> Ignorados = new List<ArquivoDoJogo>();

        /// <summary>
        /// Minimum seconds between intermediate cache saves during Atualizar's check pass.
        /// </summary>
        public int IntervaloSalvarSeg = 15;

        /// <summary>
        /// Both callbacks get (bytes done, bytes total, path); Cancelado is polled, and true aborts
        /// with OperationCanceledException.
        /// </summary>
        public Action<long, long, string> Progresso;

        public Action<long, long, string> Verificando;
        public Func<bool> Cancelado;

        private void ChecaCancelado()
        {
            if (Cancelado != null && Cancelado()) throw new OperationCanceledException("Download pausado.");
        }

        /// <summary>
        /// Throws on malformed JSON.
        /// </summary>
        public static ListaDoJogo LerLista(string json)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            js.MaxJsonLength = int.MaxValue;
            return js.Deserialize<ListaDoJogo>(json);
        }

        public static ListaDoJogo BaixarLista()
        {
            return BaixarLista(Base);
        }

        /// <summary>
        /// Null or empty falls back to Base, and a trailing '/' is added so "lista.json" and "arq/"
        /// append as folder children.
        /// </summary>
        public static string NormalizaBase(string baseUrl)
        {
            if (string.IsNullOrEmpty(baseUrl)) return Base;
            if (!baseUrl.EndsWith("/")) return baseUrl + "/";
            return baseUrl;
        }

        public static ListaDoJogo BaixarLista(string baseUrl)
        {
            using (WebClient web = new WebClient())
            {
                web.Encoding = System.Text.Encoding.UTF8;
                web.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                // The ticks query value and the no-cache header make intermediate caches return a
                // fresh list.
                return LerLista(web.DownloadString(NormalizaBase(baseUrl) + "lista.json?v=" + DateTime.UtcNow.Ticks));
            }
        }

        /// <summary>
        /// Rejects empty paths, rooted paths, any ':' and any "..", including names like "a..b", so
        /// an entry can't point outside pasta; "dados/a.pak" becomes pasta\dados\a.pak.
        /// </summary>
        public static string Destino(string pasta, string caminho)
        {
            if (string.IsNullOrEmpty(caminho) || caminho.Contains("..") || Path.IsPathRooted(caminho) || caminho.Contains(":"))
                throw new InvalidDataException("Caminho invalido na lista: " + caminho);
            return Path.Combine(pasta, caminho.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Checks size only, not content.
        /// </summary>
        public static bool JaEsta(string arquivo, long tamanho)
        {
            FileInfo info = new FileInfo(arquivo);
            return info.Exists && info.Length == tamanho;
        }

        public static string Sha256(string arquivo)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(arquivo))
            {
                byte[] hash = sha.ComputeHash(stream);
                // Gives 64 lowercase hex characters.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Checks existence and size first and hashes only when the size matches; with a null cache
        /// the file is always rehashed.
        /// </summary>
        public static bool PrecisaBaixar(string destino, ArquivoDoJogo arquivo, CacheHashes cache)
        {
            FileInfo info = new FileInfo(destino);
            if (!info.Exists || info.Length != arquivo.tamanho) return true;
            string hash = cache != null ? cache.HashDe(destino) : Sha256(destino);
            return !string.Equals(hash, arquivo.sha256, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Handles entries in list order and stops at the first entry that still fails after
        /// retries, or on cancel. Skipped files still count toward progress. permiteNovo is false
        /// here, so a locked target throws.
        /// </summary>
        public void Baixar(ListaDoJogo lista, string pasta)
        {
            string arquivoCache = Path.Combine(pasta, CacheHashes.NomeArquivo);
            CacheHashes cache = CacheHashes.Ler(arquivoCache);
            long total = lista.Total();
            long prontos = 0;
            try
            {
                foreach (ArquivoDoJogo arquivo in lista.arquivos)
                {
                    ChecaCancelado();
                    string destino = Destino(pasta, arquivo.caminho);
                    if (!PrecisaBaixar(destino, arquivo, cache))
                    {
                        prontos += arquivo.tamanho;
                        Avisa(prontos, total, arquivo.caminho);
                        continue;
                    }
                    BaixaComTentativas(arquivo, destino, prontos, total, cache, false);
                    prontos += arquivo.tamanho;
                    Avisa(prontos, total, arquivo.caminho);
                }
            }
            finally
            {
                // Saving in finally keeps hashes computed before a failure or pause.
                SalvaCache(cache, arquivoCache);
            }
        }

        /// <summary>
        /// Runs two passes: a check pass that sorts entries into Pendentes, Ignorados and the
        /// download list, then a download pass. Errors on one entry go to Falhas without stopping
        /// either pass. Returns the number of entries downloaded, counting those left as .novo. The
        /// caller owns the cache.
        /// </summary>
        public int Atualizar(ListaDoJogo lista, string pasta, CacheHashes cache)
        {
            string arquivoCache = Path.Combine(pasta, CacheHashes.NomeArquivo);
            // The lists are cleared so they describe only this run.
            Pendentes.Clear();
            Falhas.Clear();
            Ignorados.Clear();
            int atualizados = 0;
            try
            {
                List<ArquivoDoJogo> baixar = new List<ArquivoDoJogo>();
                long conferido = 0;
                long totalLista = lista.Total();
                DateTime ultimoSalvar = DateTime.UtcNow;

                foreach (ArquivoDoJogo arquivo in lista.arquivos)
                {
                    try
                    {
                        if (Verificando != null) Verificando(conferido, totalLista, arquivo.caminho);
                        string destino = Destino(pasta, arquivo.caminho);
                        string novo = destino + ".novo";
                        // A .velho left by an earlier AplicaNovos is removed; Apaga ignores
                        // errors.
                        Apaga(destino + ".velho");
                        if (PrecisaBaixar(destino, arquivo, cache))
                        {
                            // A verified .novo already on disk is queued as pending instead of
                            // being downloaded again; when the target is current, any stale .novo
                            // is deleted.
                            if (File.Exists(novo) && !PrecisaBaixar(novo, arquivo, cache)) Pendentes.Add(arquivo);
                            else if (JaTrocados.Contains(arquivo.sha256)) Ignorados.Add(arquivo);
                            else baixar.Add(arquivo);
                        }
                        else Apaga(novo);
                    }
                    catch (Exception ex)
                    {
                        Falhas.Add(arquivo.caminho + ": " + ex.Message);
                    }
                    finally
                    {
                        // In finally, so progress and the periodic save advance even for entries
                        // that threw.
                        conferido += arquivo.tamanho;
                        if (cache.Alterado && (DateTime.UtcNow - ultimoSalvar).TotalSeconds >= IntervaloSalvarSeg)
                        {
                            SalvaCache(cache, arquivoCache);
                            ultimoSalvar = DateTime.UtcNow;
                        }
                    }
                }
                // A final call with equal counts and an empty path marks the end of the check
                // pass.
                if (Verificando != null) Verificando(totalLista, totalLista, "");

                // Download progress is measured against only the bytes to download, not the list
                // total.
                long pendente = 0;
                long prontos = 0;
                foreach (ArquivoDoJogo arquivo in baixar) pendente += arquivo.tamanho;
                foreach (ArquivoDoJogo arquivo in baixar)
                {
                    try
                    {
                        string destino = Destino(pasta, arquivo.caminho);
                        bool proprio = EhProprio(arquivo);
                        // The ArquivoProprio entry is written straight to .novo with no fallback;
                        // other entries go to their target and fall back to .novo only when the
                        // move fails, in which case BaixarUm returns true.
                        bool ficouNovo = BaixaComTentativas(arquivo, proprio ? destino + ".novo" : destino, prontos, pendente, cache, !proprio);
                        if (proprio || ficouNovo) Pendentes.Add(arquivo);
                        atualizados++;
                    }
                    catch (Exception ex)
                    {
                        Falhas.Add(arquivo.caminho + ": " + ex.Message);
                    }
                    // Advances even on failure, so progress still reaches pendente.
                    prontos += arquivo.tamanho;
                    Avisa(prontos, pendente, arquivo.caminho);
                }
                return atualizados;
            }
            finally
            {
                SalvaCache(cache, arquivoCache);
            }
        }

        /// <summary>
        /// Moves each pending .novo over its target and returns the entries applied. Entries
        /// without a .novo are skipped, and errors on one entry are swallowed. The entry matching
        /// proprio is applied last.
        /// </summary>
        public static List<ArquivoDoJogo> AplicaNovos(string pasta, List<ArquivoDoJogo> pendentes, string proprio, CacheHashes cache)
        {
            List<ArquivoDoJogo> feitos = new List<ArquivoDoJogo>();
            List<ArquivoDoJogo> ordem = new List<ArquivoDoJogo>();
            ArquivoDoJogo depois = null;
            foreach (ArquivoDoJogo arquivo in pendentes)
            {
                if (!string.IsNullOrEmpty(proprio) && string.Equals(arquivo.caminho, proprio, StringComparison.OrdinalIgnoreCase)) depois = arquivo;
                else ordem.Add(arquivo);
            }
            if (depois != null) ordem.Add(depois);
            foreach (ArquivoDoJogo arquivo in ordem)
            {
                try
                {
                    string destino = Destino(pasta, arquivo.caminho);
                    string novo = destino + ".novo";
                    string velho = destino + ".velho";
                    if (!File.Exists(novo)) continue;
                    Apaga(velho);
                    bool tinhaVelho = File.Exists(destino);
                    // The current file is renamed to .velho so it can be restored; after success
                    // it stays on disk until the next Atualizar deletes it.
                    if (tinhaVelho) File.Move(destino, velho);
                    try
                    {
                        File.Move(novo, destino);
                    }
                    catch (Exception)
                    {
                        // Puts the old file back and rethrows to the outer catch, which leaves the
                        // entry out of feitos.
                        if (tinhaVelho) File.Move(velho, destino);
                        throw;
                    }
                    // Registered after the move, so the size and time of the final file are
                    // recorded.
                    if (cache != null) cache.Registrar(destino, arquivo.sha256);
                    feitos.Add(arquivo);
                }
                catch (Exception)
                {
                }
            }
            return feitos;
        }

        private static void Apaga(string arquivo)
        {
            try { if (File.Exists(arquivo)) File.Delete(arquivo); }
            catch (Exception) { }
        }

        private bool EhProprio(ArquivoDoJogo arquivo)
        {
            return !string.IsNullOrEmpty(ArquivoProprio) && string.Equals(arquivo.caminho, ArquivoProprio, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Save errors are swallowed, so a failing save inside a finally block can't replace the
        /// exception already in flight.
        /// </summary>
        private static void SalvaCache(CacheHashes cache, string arq)
        {
            try { if (cache.Alterado) cache.Gravar(arq); }
            catch (Exception) { }
        }

        /// <summary>
        /// Creates the target folder, then retries BaixarUm. Cancellation is rethrown at once;
        /// other errors are retried until Tentativas is reached or Cancelado returns true. With
        /// Tentativas at 1 or less there is no retry.
        /// </summary>
        private bool BaixaComTentativas(ArquivoDoJogo arquivo, string destino, long prontos, long total, CacheHashes cache, bool permiteNovo)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            int tentativa = 1;
            while (true)
            {
                try
                {
                    return BaixarUm(arquivo, destino, prontos, total, cache, permiteNovo);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    if (tentativa >= Tentativas || (Cancelado != null && Cancelado())) throw;
                    System.Threading.Thread.Sleep(EsperaMs * tentativa);
                    tentativa++;
                }
            }
        }

        private bool BaixarUm(ArquivoDoJogo arquivo, string destino, long prontos, long total, CacheHashes cache, bool permiteNovo)
        {
            string temp = destino + ".part";
            // An existing .part lets the download resume; one longer than the entry can't be valid
            // and is discarded.
            long ja = File.Exists(temp) ? new FileInfo(temp).Length : 0;
            if (ja > arquivo.tamanho)
            {
                File.Delete(temp);
                ja = 0;
            }

            // A .part already at full size skips the request and goes straight to verification.
            if (ja < arquivo.tamanho)
            {
                // The file is requested by its hash, not its path.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(NormalizaBase(BaseUrl) + "arq/" + arquivo.sha256);
                req.Timeout = 30000;
                req.ReadWriteTimeout = 60000;
                if (ja > 0) req.AddRange(ja);

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    // A server that ignores the range answers 200 with the whole body, so ja is
                    // reset to 0 and FileMode.Create truncates the .part.
                    if (ja > 0 && resp.StatusCode != HttpStatusCode.PartialContent) ja = 0;
                    using (Stream input = resp.GetResponseStream())
                    using (FileStream output = new FileStream(temp, ja > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                    {
                        byte[] buffer = new byte[1048576];
                        int lidos;
                        // MinValue makes the first chunk always report progress.
                        DateTime ultimo = DateTime.MinValue;
                        while ((lidos = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, lidos);
                            ja += lidos;
                            // Checked after each chunk is written, so a pause keeps the data for
                            // resuming.
                            ChecaCancelado();
                            if ((DateTime.UtcNow - ultimo).TotalMilliseconds > 250)
                            {
                                ultimo = DateTime.UtcNow;
                                Avisa(prontos + ja, total, arquivo.caminho);
                            }
                        }
                    }
                }
            }

            // An entry of size zero downloads nothing, so its empty .part is made here.
            if (!File.Exists(temp)) File.Create(temp).Dispose();

            // A .part with the wrong size or hash is deleted so the next attempt starts clean; the
            // thrown InvalidDataException is retried by BaixaComTentativas.
            if (new FileInfo(temp).Length != arquivo.tamanho || !string.Equals(Sha256(temp), arquivo.sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(temp);
                throw new InvalidDataException("Arquivo veio com defeito: " + arquivo.caminho);
            }

            try
            {
                if (File.Exists(destino)) File.Delete(destino);
                File.Move(temp, destino);
            }
            catch (Exception ex)
            {
                // The fallback applies only when permiteNovo is set and the error is an
                // IOException or UnauthorizedAccessException. The verified .part becomes .novo,
                // and true tells Atualizar to queue it.
                if (!permiteNovo || !(ex is IOException || ex is UnauthorizedAccessException)) throw;
                string novo = destino + ".novo";
                if (File.Exists(novo)) File.Delete(novo);
                File.Move(temp, novo);
                if (cache != null) cache.Registrar(novo, arquivo.sha256);
                return true;
            }
            if (cache != null) cache.Registrar(destino, arquivo.sha256);
            return false;
        }

        private void Avisa(long prontos, long total, string arquivo)
        {
            if (Progresso != null) Progresso(prontos, total, arquivo);
        }
    }
}
