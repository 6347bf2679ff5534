/*
 * Tests Baixador, CacheHashes and Idioma272.PreparaListaBase. Each test works in fresh temporary
 * folders, so no test shares state with another. Where a server is needed,
 * ProgramaAberto.IniciaServidor starts one over the test's folders, usually passing the same
 * folder for both the base list and the pt pack. Entrada builds list entries by hand, with hashes
 * that match what the server would serve for the same content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Pelsalio.Tests
{
    /// <summary>The download and update rules that the install run rests on.</summary>
    public class BaixadorTestes
    {
        /// <summary>
        /// Writes the content to a throwaway file named x and hashes it with the same
        /// Baixador.Sha256 used elsewhere. Callers can then reuse a hash the server knows, or
        /// invent one that no served file has.
        /// </summary>
        static ArquivoDoJogo Entrada(string caminho, string conteudo)
        {
            string arquivo = ProgramaAberto.Escreve(ProgramaAberto.PastaTemporaria(), "x", conteudo);
            return new ArquivoDoJogo { caminho = caminho, tamanho = conteudo.Length, sha256 = Baixador.Sha256(arquivo) };
        }

        [Fact]
        public void ParteBaixadaAntesERetomadaDeOndeParou()
        {
            // The fixed seed 3 makes every run download the same bytes.
            byte[] conteudo = new byte[3000000];
            new Random(3).NextBytes(conteudo);
            string servidor = ProgramaAberto.PastaTemporaria(), jogo = ProgramaAberto.PastaTemporaria();
            ProgramaAberto.Escreve(servidor, "grande.pak", conteudo);
            // The first 2,000,000 bytes saved as grande.pak.part imitate a download that was cut
            // off partway.
            ProgramaAberto.Escreve(jogo, "grande.pak.part", conteudo.Take(2000000).ToArray());
            string url = ProgramaAberto.IniciaServidor(servidor, servidor);
            long primeiro = -1;
            var baixador = new Baixador { BaseUrl = url };
            // Only the first report is kept, because primeiro stops being negative after it is
            // set.
            baixador.Progresso = (prontos, total, arquivo) => { if (primeiro < 0) primeiro = prontos; };

            // A single Baixar call has to finish the file from the kept part.
            baixador.Baixar(Baixador.BaixarLista(url), jogo);

            Assert.Equal(conteudo, File.ReadAllBytes(Path.Combine(jogo, "grande.pak")));
            Assert.False(File.Exists(Path.Combine(jogo, "grande.pak.part")));
            // The first report already counts the part kept from before.
            Assert.True(primeiro > 2000000, "primeiro aviso: " + primeiro);
        }

        [Fact]
        public void ArquivoAusenteOuComDefeitoFicaEmFalhasDepoisDasTentativas()
        {
            string servidor = ProgramaAberto.PastaTemporaria(), jogo = ProgramaAberto.PastaTemporaria();
            ProgramaAberto.Escreve(servidor, "a.txt", "conteudo a");
            string url = ProgramaAberto.IniciaServidor(servidor, servidor);
            // This entry has the hash of a.txt's content, so the server sends those 10 bytes. Its
            // size is set to 99, and the test expects that mismatch to be reported as a defect.
            ArquivoDoJogo ruim = Entrada("ruim.txt", "conteudo a");
            ruim.tamanho = 99;
            // The hash of "nenhum" belongs to no served file, so ausente.txt cannot be downloaded
            // at all.
            var lista = new ListaDoJogo { versao = "1", arquivos = new List<ArquivoDoJogo> { Entrada("ausente.txt", "nenhum"), ruim } };
            // Two tries with no wait keep the failure path quick.
            var baixador = new Baixador { BaseUrl = url, Tentativas = 2, EsperaMs = 0 };

            int atualizados = baixador.Atualizar(lista, jogo, CacheHashes.Ler(Path.Combine(jogo, CacheHashes.NomeArquivo)));

            // Neither file counts as updated. The failures keep the list's order, and no .part
            // file is left behind.
            Assert.Equal(0, atualizados);
            Assert.Equal(2, baixador.Falhas.Count);
            Assert.StartsWith("ausente.txt: ", baixador.Falhas[0]);
            Assert.Equal("ruim.txt: Arquivo veio com defeito: ruim.txt", baixador.Falhas[1]);
            Assert.Empty(Directory.GetFiles(jogo, "*.part"));
        }

        [Fact]
        public void CacheReusaOHashAteOArquivoMudar()
        {
            string pasta = ProgramaAberto.PastaTemporaria();
            string arquivo = ProgramaAberto.Escreve(pasta, "dados/a.pak", "aaaa");
            string arquivoCache = Path.Combine(pasta, CacheHashes.NomeArquivo);
            // The write time is pinned to a fixed UTC moment so that only the content changes in
            // the next step.
            DateTime data = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(arquivo, data);
            CacheHashes cache = CacheHashes.Ler(arquivoCache);
            string hashA = cache.HashDe(arquivo);
            cache.Gravar(arquivoCache);

            // Writing "bbbb" keeps the 4-byte length, and the time is reset to the same moment. A
            // cache read fresh from disk still returns the old hash, which shows the cached hash
            // is reused by size and time without rereading the content.
            File.WriteAllText(arquivo, "bbbb");
            File.SetLastWriteTimeUtc(arquivo, data);
            Assert.Equal(hashA, CacheHashes.Ler(arquivoCache).HashDe(arquivo));
            // Moving the time one second forward makes the cache hash the file again, giving the
            // new content's hash.
            File.SetLastWriteTimeUtc(arquivo, data.AddSeconds(1));
            Assert.Equal(Baixador.Sha256(arquivo), CacheHashes.Ler(arquivoCache).HashDe(arquivo));
            Assert.NotEqual(hashA, Baixador.Sha256(arquivo));
        }

        [Fact]
        public void ProprioArquivoFicaComoNovoEAplicaNovosOTrocaPorUltimo()
        {
            string servidor = ProgramaAberto.PastaTemporaria(), jogo = ProgramaAberto.PastaTemporaria();
            ProgramaAberto.Escreve(servidor, "Pelsalio.exe", "novo");
            ProgramaAberto.Escreve(jogo, "Pelsalio.exe", "velho");
            ProgramaAberto.Escreve(jogo, "dados/b.txt", "b velho");
            ProgramaAberto.Escreve(jogo, "dados/b.txt.novo", "b novo");
            string url = ProgramaAberto.IniciaServidor(servidor, servidor);
            var baixador = new Baixador { BaseUrl = url, ArquivoProprio = "Pelsalio.exe" };
            CacheHashes cache = CacheHashes.Ler(Path.Combine(jogo, CacheHashes.NomeArquivo));

            Assert.Equal(1, baixador.Atualizar(Baixador.BaixarLista(url), jogo, cache));
            Assert.Equal("velho", File.ReadAllText(Path.Combine(jogo, "Pelsalio.exe")));
            Assert.Equal("novo", File.ReadAllText(Path.Combine(jogo, "Pelsalio.exe.novo")));

            var pendentes = new List<ArquivoDoJogo> { baixador.Pendentes.Single(), Entrada("dados/b.txt", "b novo") };
            List<ArquivoDoJogo> feitos = Baixador.AplicaNovos(jogo, pendentes, "Pelsalio.exe", cache);

            Assert.Equal(new[] { "dados/b.txt", "Pelsalio.exe" }, feitos.Select(a => a.caminho));
            Assert.Equal("novo", File.ReadAllText(Path.Combine(jogo, "Pelsalio.exe")));
            Assert.Equal("b novo", File.ReadAllText(Path.Combine(jogo, "dados", "b.txt")));
        }

        [Fact]
        public void DestinoRecusaCaminhosForaDaPasta()
        {
            // Parent steps, rooted paths, drive-relative paths and the empty path all throw
            // InvalidDataException. A plain relative path is joined under the folder.
            foreach (string caminho in new[] { "../fora.txt", "dados/../../fora.txt", "/etc/fora.txt", "c:fora.txt", "" })
                Assert.Throws<InvalidDataException>(() => Baixador.Destino("/jogo", caminho));
            Assert.Equal(Path.Combine("/jogo", "dados", "a.txt"), Baixador.Destino("/jogo", "dados/a.txt"));
        }

        [Fact]
        public void PreparaListaBaseMandaOsArquivosDoPacoteParaIdiomasEn()
        {
            string jogo = ProgramaAberto.PastaTemporaria();
            ProgramaAberto.Escreve(jogo, "dados/textos.txt", "textos en");
            ProgramaAberto.Escreve(jogo, "pelsalio_ui/interfaces.ini", "idioma=pt");
            var lista = new ListaDoJogo { versao = "1", arquivos = new List<ArquivoDoJogo> {
                Entrada("Jogo.exe", "jogo"), Entrada("dados/textos.txt", "textos en"), Entrada("pelsalio_ui/interfaces.ini", "idioma=en") } };
            // The pt entry lives under idiomas/pt/ and shares its relative path, dados/textos.txt,
            // with a base entry.
            var listaPt = new ListaDoJogo { versao = "1", arquivos = new List<ArquivoDoJogo> { Entrada("idiomas/pt/dados/textos.txt", "textos pt") } };

            ListaDoJogo saida = Idioma272.PreparaListaBase(jogo, lista, listaPt);

            // The user's interfaces.ini is left out, and the root copy of the shared file, still the
            // English one, is kept in idiomas/en rather than downloaded again.
            Assert.Equal(new[] { "Jogo.exe", "idiomas/en/dados/textos.txt" }, saida.arquivos.Select(a => a.caminho));
            Assert.Equal("textos en", File.ReadAllText(Path.Combine(jogo, "idiomas", "en", "dados", "textos.txt")));
        }
    }
}
