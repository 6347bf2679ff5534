/*
 * Stores a language choice, "pt" or "en", in idioma.txt and applies it to a game folder from packs
 * under idiomas/pt and idiomas/en. Aplica copies changed files of the chosen pack into the game.
 * When pt is applied, a game file about to be overwritten is first saved into the en pack if that
 * pack lacks it. Aplica then strips test keys and writes idioma= into interfaces.ini files.
 * PreparaListaBase redirects base-list files that a pack also supplies into idiomas/en. Most file
 * errors are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Pelsalio
{
    static class Idioma272
    {
        /// <summary>
        /// Written to pelsalio272_pt.tsv by Aplica when en is chosen and the en pack has no such
        /// file; comparison ignores line-ending style and outer whitespace.
        /// </summary>
        public const string TSV_EN_PADRAO =
            "id\tpt\r\n" +
            "15123\thttps://www.jogo.example/jogo/noticias/\r\n" +
            "20007\thttps://www.jogo.example/jogo/noticias/\r\n";

        /// <summary>
        /// Trimmed and case-insensitive: " EN " gives "en", and anything else, null and "pt-BR"
        /// included, gives "pt".
        /// </summary>
        public static string Normaliza(string valor)
        {
            if (valor != null && valor.Trim().Equals("en", StringComparison.OrdinalIgnoreCase)) return "en";
            return "pt";
        }

        /// <summary>
        /// A missing or unreadable idioma.txt gives "pt".
        /// </summary>
        public static string Ler(string pastaDados)
        {
            try
            {
                string arq = Path.Combine(pastaDados, "idioma.txt");
                if (File.Exists(arq)) return Normaliza(File.ReadAllText(arq, Encoding.UTF8));
            }
            catch { }
            return "pt";
        }

        /// <summary>
        /// Creates the folder; errors are ignored, so the caller can't tell whether the value was
        /// saved.
        /// </summary>
        public static void Salvar(string pastaDados, string valor)
        {
            string v = Normaliza(valor);
            try
            {
                Directory.CreateDirectory(pastaDados);
                File.WriteAllText(Path.Combine(pastaDados, "idioma.txt"), v, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Copia a escolha para a pasta do jogo.
        /// </summary>
        public static void SalvarEspelho(string pastaJogo, string valor)
        {
            // Writes only into a game folder that already exists; unlike Salvar it creates
            // nothing.
            if (string.IsNullOrEmpty(pastaJogo)) return;
            string v = Normaliza(valor);
            try
            {
                if (Directory.Exists(pastaJogo))
                    File.WriteAllText(Path.Combine(pastaJogo, "idioma.txt"), v, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>Remove prefixos idiomas/pt/ e idiomas/en/.</summary>
        public static string NormalizaRelativo(string caminho)
        {
            // Backslashes become '/' and leading slashes are trimmed first, so "\idiomas\EN\a.txt"
            // gives "a.txt"; only one prefix is removed, and other paths are unchanged.
            if (string.IsNullOrEmpty(caminho)) return "";
            string rel = caminho.Replace('\\', '/').TrimStart('/');
            if (rel.StartsWith("idiomas/pt/", StringComparison.OrdinalIgnoreCase))
                rel = rel.Substring("idiomas/pt/".Length);
            else if (rel.StartsWith("idiomas/en/", StringComparison.OrdinalIgnoreCase))
                rel = rel.Substring("idiomas/en/".Length);
            return rel;
        }

        public static string CaminhoDestino(string pastaJogo, string caminhoRelativo)
        {
            // "idiomas/pt/dados/x.ini" maps to pastaJogo\dados\x.ini.
            string rel = NormalizaRelativo(caminhoRelativo);
            // informativo.txt from a pack goes into pelsalio_ui rather than the game root.
            if (rel.Equals("informativo.txt", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(Path.Combine(pastaJogo, "pelsalio_ui"), "informativo.txt");
            return Path.Combine(pastaJogo, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Returns a new list of copied entries with pack prefixes removed, skipping null entries
        /// and paths that are empty or contain ".." or ":"; null input gives null.
        /// </summary>
        public static ListaDoJogo NormalizaListaPt(ListaDoJogo listaPt)
        {
            if (listaPt == null || listaPt.arquivos == null) return null;
            ListaDoJogo outra = new ListaDoJogo();
            outra.versao = listaPt.versao;
            outra.arquivos = new List<ArquivoDoJogo>();
            foreach (ArquivoDoJogo arq in listaPt.arquivos)
            {
                if (arq == null || string.IsNullOrEmpty(arq.caminho)) continue;
                string rel = NormalizaRelativo(arq.caminho);
                if (rel.Length == 0 || rel.Contains("..") || rel.Contains(":")) continue;
                outra.arquivos.Add(new ArquivoDoJogo { caminho = rel, tamanho = arq.tamanho, sha256 = arq.sha256 });
            }
            return outra;
        }

        /// <summary>
        /// Builds the set of logical paths supplied by the pt list or already present in either
        /// pack folder. With an empty set, listaBase itself is returned unchanged. Otherwise every
        /// base entry in the set is redirected to idiomas/en/&lt;path&gt;, and other entries are
        /// kept as the same instances.
        /// </summary>
        public static ListaDoJogo PreparaListaBase(string pastaJogo, ListaDoJogo listaBase, ListaDoJogo listaPt)
        {
            if (listaBase == null || listaBase.arquivos == null) return listaBase;
            HashSet<string> comuns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (listaPt != null && listaPt.arquivos != null)
            {
                foreach (ArquivoDoJogo arq in listaPt.arquivos)
                {
                    if (arq == null || string.IsNullOrEmpty(arq.caminho)) continue;
                    string rel = NormalizaRelativo(arq.caminho);
                    if (rel.Length > 0) comuns.Add(ChaveLogica(rel));
                }
            }
            // Files already on disk in either pack count as well as listed ones.
            ColetaArquivosPasta(Path.Combine(Path.Combine(pastaJogo, "idiomas"), "pt"), comuns);
            ColetaArquivosPasta(Path.Combine(Path.Combine(pastaJogo, "idiomas"), "en"), comuns);
            if (comuns.Count == 0) return listaBase;

            ListaDoJogo outra = new ListaDoJogo();
            outra.versao = listaBase.versao;
            outra.arquivos = new List<ArquivoDoJogo>();
            foreach (ArquivoDoJogo arq in listaBase.arquivos)
            {
                if (arq == null || string.IsNullOrEmpty(arq.caminho)) continue;
                string rel = arq.caminho.Replace('\\', '/').TrimStart('/');
                if (rel.Equals("pelsalio_ui/interfaces.ini", StringComparison.OrdinalIgnoreCase))
                {
                    string ini = Path.Combine(pastaJogo, rel.Replace('/', Path.DirectorySeparatorChar));
                    // An existing pelsalio_ui/interfaces.ini is left out of the list, so updating
                    // never overwrites it.
                    if (File.Exists(ini)) continue;
                }
                if (!comuns.Contains(ChaveLogica(rel)))
                {
                    outra.arquivos.Add(arq);
                    continue;
                }
                string enPath = Path.Combine(Path.Combine(Path.Combine(pastaJogo, "idiomas"), "en"),
                    rel.Replace('/', Path.DirectorySeparatorChar));
                string raizPath = Path.Combine(pastaJogo, rel.Replace('/', Path.DirectorySeparatorChar));
                try
                {
                    // When the en copy is missing and the root file matches the entry, the root
                    // file is copied into the en pack so the redirected entry is already current.
                    // Copy failures are ignored, and the entry is redirected either way.
                    if (!File.Exists(enPath) && File.Exists(raizPath))
                    {
                        FileInfo fi = new FileInfo(raizPath);
                        if (fi.Length == arq.tamanho &&
                            string.Equals(Baixador.Sha256(raizPath), arq.sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(enPath));
                            File.Copy(raizPath, enPath, false);
                        }
                    }
                }
                catch { }
                outra.arquivos.Add(new ArquivoDoJogo
                {
                    caminho = "idiomas/en/" + rel,
                    tamanho = arq.tamanho,
                    sha256 = arq.sha256
                });
            }
            return outra;
        }

        /// <summary>
        /// True when idiomas/pt holds, in any subfolder, at least one file that IgnorarArquivo
        /// doesn't filter; any error gives false.
        /// </summary>
        public static bool TemPacotePt(string pastaJogo)
        {
            try
            {
                string src = Path.Combine(Path.Combine(pastaJogo, "idiomas"), "pt");
                if (!Directory.Exists(src)) return false;
                List<string> lista = new List<string>();
                ListaArquivosValidos(src, src, lista);
                return lista.Count > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the number of files written, the TSV rewrite included.
        /// </summary>
        public static int Aplica(string pastaJogo, string idioma)
        {
            string lang = Normaliza(idioma);
            int copiados = 0;
            string pacotes = Path.Combine(pastaJogo, "idiomas");
            string srcPt = Path.Combine(pacotes, "pt");
            string srcEn = Path.Combine(pacotes, "en");
            string srcEscolhido = lang == "en" ? srcEn : srcPt;
            bool tsvProntoEn = false;
            try
            {
                if (Directory.Exists(srcEscolhido))
                {
                    List<string> arquivos = new List<string>();
                    ListaArquivosValidos(srcEscolhido, srcEscolhido, arquivos);
                    foreach (string rel in arquivos)
                    {
                        string src = Path.Combine(srcEscolhido, rel.Replace('/', Path.DirectorySeparatorChar));
                        string dst = CaminhoDestino(pastaJogo, rel);
                        // PrecisaCopiar compares size, then the hashes of both files.
                        bool precisa = PrecisaCopiar(src, dst);
                        if (lang == "pt")
                        {
                            // informativo.txt lives under pelsalio_ui in the game, so its saved en
                            // copy goes there; the pack-root location is checked too before
                            // saving.
                            string relBrasil = rel.Equals("informativo.txt", StringComparison.OrdinalIgnoreCase)
                                ? "pelsalio_ui/informativo.txt"
                                : rel;
                            string dstEn = Path.Combine(srcEn, relBrasil.Replace('/', Path.DirectorySeparatorChar));
                            string dstEnRaiz = Path.Combine(srcEn, rel.Replace('/', Path.DirectorySeparatorChar));
                            if (precisa && !File.Exists(dstEn) && !File.Exists(dstEnRaiz) && File.Exists(dst))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(dstEn));
                                File.Copy(dst, dstEn, false);
                            }
                        }
                        else if (rel.Equals("pelsalio272_pt.tsv", StringComparison.OrdinalIgnoreCase))
                        {
                            // An en pack with its own TSV suppresses the default rewrite below.
                            tsvProntoEn = true;
                        }
                        if (!precisa) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        File.Copy(src, dst, true);
                        copiados++;
                    }
                }
            }
            catch { }
            // With en and no pack TSV, an existing pelsalio272_pt.tsv that differs from
            // TSV_EN_PADRAO is overwritten as UTF-8 without BOM; a missing file is not created.
            // Any error in the copy loop above ends copying of the remaining files.
            if (lang == "en" && !tsvProntoEn)
            {
                try
                {
                    string destinoTsv = Path.Combine(pastaJogo, "pelsalio272_pt.tsv");
                    if (File.Exists(destinoTsv))
                    {
                        string atual = File.ReadAllText(destinoTsv, Encoding.UTF8);
                        if (!string.Equals(atual.Replace("\r\n", "\n").Trim(),
                                TSV_EN_PADRAO.Replace("\r\n", "\n").Trim(), StringComparison.Ordinal))
                        {
                            File.WriteAllText(destinoTsv, TSV_EN_PADRAO, new UTF8Encoding(false));
                            copiados++;
                        }
                    }
                }
                catch { }
            }
            // Test keys are removed before idioma is written, and both ini locations are updated
            // when they exist.
            LimpaAjustesDeTeste(Path.Combine(Path.Combine(pastaJogo, "pelsalio_ui"), "interfaces.ini"));
            AtualizaSeExistir(Path.Combine(Path.Combine(pastaJogo, "pelsalio_ui"), "interfaces.ini"), lang);
            AtualizaSeExistir(Path.Combine(pastaJogo, "interfaces.ini"), lang);
            return copiados;
        }

        /// <summary>
        /// Drops the whole [teste] section, header included, and the cano and sempre keys inside
        /// [geral], matching case-insensitively after trimming. The file is rewritten only when a
        /// line was removed, in the encoding the reader detected (UTF-8 without BOM by default).
        /// Returns true only when rewritten.
        /// </summary>
        public static bool LimpaAjustesDeTeste(string caminhoIni)
        {
            try
            {
                if (!File.Exists(caminhoIni)) return false;
                Encoding enc;
                List<string> linhas = new List<string>();
                using (StreamReader sr = new StreamReader(caminhoIni, new UTF8Encoding(false), true))
                {
                    string l;
                    while ((l = sr.ReadLine()) != null) linhas.Add(l);
                    enc = sr.CurrentEncoding;
                }
                List<string> saida = new List<string>();
                string secao = "";
                foreach (string linha in linhas)
                {
                    string reduzida = linha.Trim();
                    if (reduzida.StartsWith("[") && reduzida.IndexOf(']') > 0)
                        secao = reduzida.Substring(1, reduzida.IndexOf(']') - 1).Trim().ToLowerInvariant();
                    if (secao == "teste") continue;
                    int eq = reduzida.IndexOf('=');
                    string chave = eq > 0 ? reduzida.Substring(0, eq).Trim().ToLowerInvariant() : "";
                    if (secao == "geral" && (chave == "cano" || chave == "sempre")) continue;
                    saida.Add(linha);
                }
                if (saida.Count == linhas.Count) return false;
                File.WriteAllLines(caminhoIni, saida, enc);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// informativo.txt is placed under pelsalio_ui in the game folder, so both forms must map to
        /// the same key.
        /// </summary>
        private static string ChaveLogica(string rel)
        {
            // Both "informativo.txt" and "idiomas/en/informativo.txt" give
            // "pelsalio_ui/informativo.txt".
            string r = NormalizaRelativo(rel);
            if (r.Equals("informativo.txt", StringComparison.OrdinalIgnoreCase))
                return "pelsalio_ui/informativo.txt";
            return r;
        }

        /// <summary>
        /// A missing folder or a listing error leaves the set as it was.
        /// </summary>
        private static void ColetaArquivosPasta(string raiz, HashSet<string> destino)
        {
            try
            {
                if (!Directory.Exists(raiz)) return;
                List<string> lista = new List<string>();
                ListaArquivosValidos(raiz, raiz, lista);
                foreach (string rel in lista)
                    destino.Add(ChaveLogica(rel));
            }
            catch { }
        }

        /// <summary>
        /// Recurses through subfolders, collecting paths relative to raiz with '/' separators;
        /// atual must lie under raiz for the Substring to hold.
        /// </summary>
        private static void ListaArquivosValidos(string raiz, string atual, List<string> saida)
        {
            foreach (string arq in Directory.GetFiles(atual))
            {
                string nome = Path.GetFileName(arq);
                if (IgnorarArquivo(nome)) continue;
                string rel = arq.Substring(raiz.Length).TrimStart('\\', '/').Replace('\\', '/');
                saida.Add(rel);
            }
            foreach (string dir in Directory.GetDirectories(atual))
                ListaArquivosValidos(raiz, dir, saida);
        }

        /// <summary>
        /// Skips the hash cache file and the .part, .tmp, .novo and .velho work files that Baixador
        /// and CacheHashes create.
        /// </summary>
        private static bool IgnorarArquivo(string nome)
        {
            if (string.Equals(nome, "pelsalio-hashes.json", StringComparison.OrdinalIgnoreCase)) return true;
            if (nome.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) return true;
            if (nome.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return true;
            if (nome.EndsWith(".novo", StringComparison.OrdinalIgnoreCase)) return true;
            if (nome.EndsWith(".velho", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Hashes both files on every call, with no cache.
        /// </summary>
        private static bool PrecisaCopiar(string origem, string destino)
        {
            FileInfo a = new FileInfo(origem);
            FileInfo b = new FileInfo(destino);
            if (!b.Exists || a.Length != b.Length) return true;
            return !string.Equals(Baixador.Sha256(origem), Baixador.Sha256(destino), StringComparison.OrdinalIgnoreCase);
        }

        private static void AtualizaSeExistir(string caminhoIni, string lang)
        {
            try
            {
                if (File.Exists(caminhoIni)) AtualizaIni(caminhoIni, lang);
            }
            catch { }
        }

        /// <summary>
        /// Every line whose trimmed key equals idioma, in any case, becomes "idioma=&lt;lang&gt;",
        /// losing its indentation; with no match the line is appended at the end, in whatever
        /// section that is. The file is always rewritten as UTF-8 without BOM.
        /// </summary>
        private static void AtualizaIni(string caminhoIni, string lang)
        {
            string[] linhas = File.ReadAllLines(caminhoIni, Encoding.UTF8);
            bool achou = false;
            for (int i = 0; i < linhas.Length; i++)
            {
                string trimmed = linhas[i].Trim();
                // The prefix test is only a cheap filter; the exact key check below leaves
                // "idiomaX=1" alone.
                if (!trimmed.StartsWith("idioma", StringComparison.OrdinalIgnoreCase) || !trimmed.Contains("=")) continue;
                string chave = trimmed.Substring(0, trimmed.IndexOf('=')).Trim();
                if (!chave.Equals("idioma", StringComparison.OrdinalIgnoreCase)) continue;
                linhas[i] = "idioma=" + lang;
                achou = true;
            }
            if (achou)
            {
                File.WriteAllLines(caminhoIni, linhas, new UTF8Encoding(false));
                return;
            }
            List<string> novo = new List<string>(linhas);
            novo.Add("idioma=" + lang);
            File.WriteAllLines(caminhoIni, novo, new UTF8Encoding(false));
        }
    }
}
