/*
 * Runs the window's whole install as the page would, with ProgramaAberto typing page messages and
 * waiting for log lines. The three tests end in the three ways a run can finish: fim, pausado
 * followed by a resumed fim, and erro.
 */
using System;
using System.IO;
using Xunit;

namespace Pelsalio.Tests
{
    /// <summary>The window's install run, driven as the page drives it, against stubs/ServidorJogo.</summary>
    public class InstalacaoTestes
    {
        [Fact]
        public void InstalarBaixaOJogoEOPacotePtEAvisaOFim()
        {
            string servidor = ProgramaAberto.PastaTemporaria(), servidorPt = ProgramaAberto.PastaTemporaria();
            string jogo = ProgramaAberto.PastaTemporaria();
            ProgramaAberto.Escreve(servidor, "Jogo.exe", "jogo");
            ProgramaAberto.Escreve(servidor, "dados/textos.txt", "textos en");
            ProgramaAberto.Escreve(servidorPt, "dados/textos.txt", "textos pt");
            // The empty vazio.cfg checks that a zero-byte entry is still created.
            ProgramaAberto.Escreve(servidor, "vazio.cfg", "");
            string url = ProgramaAberto.IniciaServidor(servidor, servidorPt);
            using (var programa = new ProgramaAberto())
            {
                programa.Usa(jogo, url);
                programa.Digita("{\"tipo\":\"instalar\"}");
                string fim = programa.EsperaNoLog("{\"tipo\":\"fim\"");
                // Three base files are updated, and copiados is 1 because the pt textos.txt is
                // applied to the root.
                Assert.Contains("\"atualizados\":3,\"aplicados\":0,\"ignorados\":0,\"copiados\":1,\"falhas\":[]}", fim);
                // The total of 13 is the base list's bytes: 4 for Jogo.exe, 9 for textos.txt and 0
                // for vazio.cfg. Jogo.exe is checked first because the server sorts paths
                // ordinally, and 'J' sorts before 'd' and 'v'.
                Assert.Contains("{\"tipo\":\"verificando\",\"prontos\":0,\"total\":13,\"arquivo\":\"Jogo.exe\"}", programa.Log);
                Assert.Contains("{\"tipo\":\"progresso\",\"prontos\":13,\"total\":13,", programa.Log);
            }
            Assert.Equal("jogo", File.ReadAllText(Path.Combine(jogo, "Jogo.exe")));
            Assert.Equal("", File.ReadAllText(Path.Combine(jogo, "vazio.cfg")));
            Assert.Equal("textos en", File.ReadAllText(Path.Combine(jogo, "idiomas", "en", "dados", "textos.txt")));
            Assert.Equal("textos pt", File.ReadAllText(Path.Combine(jogo, "idiomas", "pt", "dados", "textos.txt")));
            // Portuguese is the language chosen until the user picks another, so its pack is applied.
            Assert.Equal("textos pt", File.ReadAllText(Path.Combine(jogo, "dados", "textos.txt")));
        }

        [Fact]
        public void PausarTerminaEmPausadoEOutroInstalarRetoma()
        {
            string servidor = ProgramaAberto.PastaTemporaria(), jogo = ProgramaAberto.PastaTemporaria();
            // 32 MiB of random bytes make the download long enough for the pause to arrive before
            // it ends. The pt folder passed to the server is an empty temporary folder.
            byte[] grande = new byte[32 << 20];
            new Random(7).NextBytes(grande);
            ProgramaAberto.Escreve(servidor, "dados/grande.pak", grande);
            string url = ProgramaAberto.IniciaServidor(servidor, ProgramaAberto.PastaTemporaria());
            using (var programa = new ProgramaAberto())
            {
                programa.Usa(jogo, url);
                // instalar and pausar are typed back to back, so the pause reaches a run that is
                // already under way.
                programa.Digita("{\"tipo\":\"instalar\"}", "{\"tipo\":\"pausar\"}");
                programa.EsperaNoLog("{\"tipo\":\"pausado\"}");
                Assert.DoesNotContain("\"tipo\":\"fim\"", programa.Log);
                programa.Digita("{\"tipo\":\"instalar\"}");
                programa.EsperaNoLog("{\"tipo\":\"fim\"");
            }
            // The run resumed after the pause has to end with the whole file.
            Assert.Equal(grande, File.ReadAllBytes(Path.Combine(jogo, "dados", "grande.pak")));
        }

        [Fact]
        public void ServidorForaDoArTerminaEmErro()
        {
            using (var programa = new ProgramaAberto())
            {
                // No server listens on the free port, so the list request fails and the run ends
                // with erro and the exception's message.
                programa.Usa(ProgramaAberto.PastaTemporaria(), "http://127.0.0.1:" + ProgramaAberto.PortaLivre() + "/");
                programa.Digita("{\"tipo\":\"instalar\"}");
                programa.EsperaNoLog("{\"tipo\":\"erro\",\"mensagem\":");
            }
        }
    }
}
