using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelsalio.Tests
{
    /// <summary>
    /// The program started as a user starts it: Main on its own thread, its per-user data folder
    /// (Mono's XDG_DATA_HOME) in a new temporary folder. Reads the WebView2 stand-in's log and
    /// types into its box, as a person does.
    /// </summary>
    sealed class ProgramaAberto : IDisposable
    {
        public readonly string Dados = PastaTemporaria();
        public JanelaInstalador Janela;
        private readonly Thread thread;
        private TextBox log, caixa;

        public ProgramaAberto()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dados);
            thread = new Thread(() => typeof(JanelaInstalador).Assembly.EntryPoint.Invoke(null, null));
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // Invoke runs on the window's thread only once the window's handle belongs to that thread.
            Espera(() => (Janela = Application.OpenForms.OfType<JanelaInstalador>().FirstOrDefault()) != null && Janela.InvokeRequired);
            Espera(() => Na(() =>
            {
                var caixas = Janela.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<TextBox>()).ToList();
                log = caixas.FirstOrDefault(c => c.Multiline);
                caixa = caixas.FirstOrDefault(c => !c.Multiline);
                return log != null && caixa != null;
            }));
        }

        /// <summary>Writes a file under the folder, making its folders, and returns its path.</summary>
        public static string Escreve(string pasta, string caminho, byte[] conteudo)
        {
            string arquivo = Path.Combine(pasta, caminho);
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
            File.WriteAllBytes(arquivo, conteudo);
            return arquivo;
        }

        public static string Escreve(string pasta, string caminho, string texto)
        {
            return Escreve(pasta, caminho, System.Text.Encoding.UTF8.GetBytes(texto));
        }

        /// <summary>
        /// Starts stubs/ServidorJogo on a free loopback port, serving the two folders, and returns
        /// its base URL once it answers.
        /// </summary>
        public static string IniciaServidor(string pasta, string pastaPt)
        {
            string porta = PortaLivre().ToString();
            new Thread(() => Assembly.Load("ServidorJogo").EntryPoint.Invoke(null, new object[] { new[] { porta, pasta, pastaPt } }))
                { IsBackground = true }.Start();
            string url = "http://127.0.0.1:" + porta + "/";
            Espera(() =>
            {
                try { return Baixador.BaixarLista(url) != null; }
                catch (System.Net.WebException) { return false; }
            });
            return url;
        }

        /// <summary>A loopback port that nothing listens on.</summary>
        public static int PortaLivre()
        {
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            return porta;
        }

        public static string PastaTemporaria()
        {
            string pasta = Path.Combine(Path.GetTempPath(), "pelsalio-teste-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            return pasta;
        }

        public T Na<T>(Func<T> f) { return (T)Janela.Invoke(f); }

        public void Na(Action a) { Janela.Invoke(a); }

        /// <summary>Points the window at a game folder and a server, as the exe's folder and the BaseUrl setting do.</summary>
        public void Usa(string pastaJogo, string baseUrl)
        {
            Na(() =>
            {
                Janela.PastaJogo = pastaJogo;
                Janela.BaseUrl = baseUrl;
            });
        }

        public string Log { get { return Na(() => log.Text); } }

        /// <summary>Types each text into the stand-in's box and presses Enter, all in one go.</summary>
        public void Digita(params string[] jsons)
        {
            Na(() =>
            {
                foreach (string json in jsons)
                {
                    caixa.Text = json;
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(caixa, new object[] { new KeyEventArgs(Keys.Enter) });
                }
            });
        }

        /// <summary>Waits for the text in the log and returns the log from there on.</summary>
        public string EsperaNoLog(string trecho)
        {
            string texto = null;
            if (!Espera(() => (texto = Log).Contains(trecho), false)) Assert.Fail("O log nao mostrou " + trecho + ":\n" + texto);
            return texto.Substring(texto.IndexOf(trecho));
        }

        public static bool Espera(Func<bool> condicao, bool falha = true)
        {
            var fim = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < fim)
            {
                if (condicao()) return true;
                Thread.Sleep(20);
            }
            if (falha) Assert.Fail("Tempo esgotado");
            return false;
        }

        public void Dispose()
        {
            Na(() => Janela.Close());
            thread.Join(10000);
        }
    }
}
