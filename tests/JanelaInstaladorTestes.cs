/*
 * Starts the program with a fresh data folder, checks that the installer page was extracted there
 * and navigated to, then types a ready message and expects the window to reply with its state.
 */
using System.IO;
using Xunit;

namespace Pelsalio.Tests
{
    public class JanelaInstaladorTestes
    {
        [Fact]
        public void AbreAPaginaExtraidaERespondeProntoComEstado()
        {
            using (var programa = new ProgramaAberto())
            {
                string pagina = Path.Combine(programa.Dados, "PELSALIO272", "instalador-ui", "instalador.html");
                Assert.True(File.Exists(pagina));
                programa.EsperaNoLog("navegacao: https://pelsalio.instalador/instalador.html -> " + pagina + "\n");
                // This is typed only after the navigation line appears in the log.
                programa.Digita("{\"tipo\":\"pronto\"}");
                programa.EsperaNoLog("janela -> pagina: {\"tipo\":\"estado\",\"idioma\":\"pt\",\"pacotePt\":false,\"ocupado\":false}");
            }
        }
    }
}
