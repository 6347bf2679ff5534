/*
 * Tests the language switch in two ways. The first test drives the running window with page
 * messages through ProgramaAberto. The others call Idioma272.Aplica directly on temporary game
 * folders. Both English and Portuguese copies live under idiomas/en and idiomas/pt, mirroring the
 * game's layout.
 */
using System.IO;
using Xunit;

namespace Pelsalio.Tests
{
    /// <summary>The language choice: the window's commands, then Idioma272's rules.</summary>
    public class IdiomaTestes
    {
        static string Le(string pasta, string caminho) { return File.ReadAllText(Path.Combine(pasta, caminho)); }

        [Fact]
        public void EscolherPtDepoisEnTrocaOsArquivosOIniEOIdiomaSalvo()
        {
            string jogo = ProgramaAberto.PastaTemporaria();
            ProgramaAberto.Escreve(jogo, "dados/textos.txt", "textos en");
            ProgramaAberto.Escreve(jogo, "pelsalio272_pt.tsv", Idioma272.TSV_EN_PADRAO);
            ProgramaAberto.Escreve(jogo, "pelsalio_ui/interfaces.ini", "[geral]\nidioma=en\n");
            ProgramaAberto.Escreve(jogo, "idiomas/en/dados/textos.txt", "textos en");
            ProgramaAberto.Escreve(jogo, "idiomas/pt/dados/textos.txt", "textos pt");
            ProgramaAberto.Escreve(jogo, "idiomas/pt/pelsalio272_pt.tsv", "id\tpt\n1\tola\n");
            using (var programa = new ProgramaAberto())
            {
                // The saved choice is expected under PELSALIO272 in the program's data folder.
                string dados = Path.Combine(programa.Dados, "PELSALIO272");
                programa.Usa(jogo, "");
                programa.Digita("{\"tipo\":\"idioma-pt\"}");
                // Waiting for the estado message EscolheIdioma sends at its end means the files
                // are read only after the switch is done.
                programa.EsperaNoLog("{\"tipo\":\"estado\",\"idioma\":\"pt\",\"pacotePt\":true,\"ocupado\":false}");
                Assert.Equal("textos pt", Le(jogo, "dados/textos.txt"));
                Assert.Equal("id\tpt\n1\tola\n", Le(jogo, "pelsalio272_pt.tsv"));
                Assert.Equal("[geral]\nidioma=pt\n", Le(jogo, "pelsalio_ui/interfaces.ini"));

                programa.Digita("{\"tipo\":\"idioma-en\"}");
                programa.EsperaNoLog("{\"tipo\":\"estado\",\"idioma\":\"en\",\"pacotePt\":true,\"ocupado\":false}");
                Assert.Equal("textos en", Le(jogo, "dados/textos.txt"));
                // With no English TSV under idiomas/en, switching back writes
                // Idioma272.TSV_EN_PADRAO.
                Assert.Equal(Idioma272.TSV_EN_PADRAO, Le(jogo, "pelsalio272_pt.tsv"));
                Assert.Equal("[geral]\nidioma=en\n", Le(jogo, "pelsalio_ui/interfaces.ini"));
                // The choice is expected in two places: the data folder and a mirror in the game
                // folder.
                Assert.Equal("en", Le(dados, "idioma.txt"));
                Assert.Equal("en", Le(jogo, "idioma.txt"));
            }
        }

        [Fact]
        public void IniPerdeOsAjustesDeTesteETemAChaveIdiomaTrocadaOuAcrescentada()
        {
            string jogo = ProgramaAberto.PastaTemporaria();
            // The keys cano and sempre and the [teste] section are expected to disappear. idiomaX
            // is kept. The spaced " idioma = en" is rewritten in place as idioma=pt, and the root
            // interfaces.ini, which has no idioma key, gets one added at the end of [geral].
            ProgramaAberto.Escreve(jogo, "pelsalio_ui/interfaces.ini",
                "[geral]\ncano=1\nidiomaX=1\n idioma = en\nsempre=1\nvolume=5\n[teste]\nmodo=1\n[video]\nlargura=800\n");
            ProgramaAberto.Escreve(jogo, "interfaces.ini", "[geral]\nvolume=5\n");

            Idioma272.Aplica(jogo, "pt");

            Assert.Equal("[geral]\nidiomaX=1\nidioma=pt\nvolume=5\n[video]\nlargura=800\n", Le(jogo, "pelsalio_ui/interfaces.ini"));
            Assert.Equal("[geral]\nvolume=5\nidioma=pt\n", Le(jogo, "interfaces.ini"));
            // After Aplica has cleaned the file, LimpaAjustesDeTeste is expected to return false
            // for it.
            Assert.False(Idioma272.LimpaAjustesDeTeste(Path.Combine(jogo, "pelsalio_ui", "interfaces.ini")));
        }

        [Fact]
        public void PortuguesGuardaACopiaInglesaAntesDeSobrescrever()
        {
            string jogo = ProgramaAberto.PastaTemporaria();
            ProgramaAberto.Escreve(jogo, "dados/textos.txt", "textos en");
            ProgramaAberto.Escreve(jogo, "pelsalio_ui/informativo.txt", "informativo en");
            ProgramaAberto.Escreve(jogo, "idiomas/pt/dados/textos.txt", "textos pt");
            ProgramaAberto.Escreve(jogo, "idiomas/pt/informativo.txt", "informativo pt");

            // Two files are copied. The pack's root informativo.txt lands in pelsalio_ui, and each
            // English file is first saved under idiomas/en at its game path.
            Assert.Equal(2, Idioma272.Aplica(jogo, "pt"));

            Assert.Equal("textos pt", Le(jogo, "dados/textos.txt"));
            Assert.Equal("informativo pt", Le(jogo, "pelsalio_ui/informativo.txt"));
            Assert.Equal("textos en", Le(jogo, "idiomas/en/dados/textos.txt"));
            Assert.Equal("informativo en", Le(jogo, "idiomas/en/pelsalio_ui/informativo.txt"));
        }

        [Fact]
        public void TsvDoPacoteInglesNaoEhTrocadoPeloPadrao()
        {
            // When idiomas/en holds its own TSV, switching to English uses that copy rather than
            // the default.
            string jogo = ProgramaAberto.PastaTemporaria();
            ProgramaAberto.Escreve(jogo, "pelsalio272_pt.tsv", "id\tpt\n1\tola\n");
            ProgramaAberto.Escreve(jogo, "idiomas/en/pelsalio272_pt.tsv", "id\tpt\n1\thello\n");

            Idioma272.Aplica(jogo, "en");

            Assert.Equal("id\tpt\n1\thello\n", Le(jogo, "pelsalio272_pt.tsv"));
        }
    }
}
