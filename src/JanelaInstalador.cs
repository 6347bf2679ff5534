using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Pelsalio
{
    /// <summary>
    /// Janela do instalador: a tela web ocupa a janela inteira e cada comando da pagina chega a
    /// AoComando.
    /// </summary>
    internal class JanelaInstalador : Form
    {
        private readonly TelaWebInstalador tela;
        private readonly Baixador baixador = new Baixador();

        /// <summary>The game folder is the folder of the running exe.</summary>
        internal string PastaJogo = Path.GetDirectoryName(typeof(JanelaInstalador).Assembly.Location);

        /// <summary>The download server: the setting BaseUrl, or Baixador.Base when it is empty.</summary>
        internal string BaseUrl = ConfigurationManager.AppSettings["BaseUrl"];

        private volatile bool ocupado, pausado;

        public JanelaInstalador()
        {
            Text = "Pelsalio - Instalador";
            ClientSize = new Size(960, 600);
            tela = new TelaWebInstalador(AoComando);
            baixador.ArquivoProprio = Path.GetFileName(typeof(JanelaInstalador).Assembly.Location);
            baixador.Cancelado = () => pausado;
            baixador.Verificando = (prontos, total, arquivo) => MandaAndamento("verificando", prontos, total, arquivo);
            baixador.Progresso = (prontos, total, arquivo) => MandaAndamento("progresso", prontos, total, arquivo);
            Load += async (o, e) =>
            {
                if (await tela.Inicia(this, Programa.PastaUi, Programa.PastaDados)) return;
                MessageBox.Show(this, "Nao foi possivel abrir a tela do instalador. Instale o WebView2 Runtime " +
                    "da Microsoft e abra o instalador de novo.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            };
            FormClosed += (o, e) => tela.Dispose();
        }

        private void AoComando(string tipo)
        {
            switch (tipo)
            {
                case "pronto":
                    MandaEstado();
                    break;
                case "instalar":
                    if (ocupado) break;
                    ocupado = true;
                    pausado = false;
                    new Thread(Instala) { IsBackground = true }.Start();
                    break;
                case "pausar":
                    pausado = true;
                    break;
                case "idioma-pt":
                case "idioma-en":
                    EscolheIdioma(tipo.Substring("idioma-".Length));
                    break;
            }
        }

        /// <summary>
        /// The choice is kept at once. It is applied now unless an install is running or the
        /// Portuguese pack has not come yet; the end of the next install applies it otherwise.
        /// </summary>
        private void EscolheIdioma(string idioma)
        {
            Idioma272.Salvar(Programa.PastaDados, idioma);
            Idioma272.SalvarEspelho(PastaJogo, idioma);
            if (!ocupado && (idioma == "en" || Idioma272.TemPacotePt(PastaJogo))) Idioma272.Aplica(PastaJogo, idioma);
            MandaEstado();
        }

        /// <summary>
        /// Installs or updates the game on a worker thread. A pause is seen after the step under
        /// way, and the .part files let the next run resume.
        /// </summary>
        private void Instala()
        {
            Dictionary<string, object> fim;
            try
            {
                string baseUrl = Baixador.NormalizaBase(BaseUrl);
                baixador.BaseUrl = baseUrl;
                ListaDoJogo lista = Baixador.BaixarLista(baseUrl);
                ListaDoJogo listaPt = Baixador.BaixarLista(baseUrl + "pt/");
                if (pausado) throw new OperationCanceledException();

                lista = Idioma272.PreparaListaBase(PastaJogo, lista, listaPt);
                string arquivoCache = Path.Combine(PastaJogo, CacheHashes.NomeArquivo);
                CacheHashes cache = CacheHashes.Ler(arquivoCache);
                int atualizados = baixador.Atualizar(lista, PastaJogo, cache);
                if (pausado) throw new OperationCanceledException();

                List<ArquivoDoJogo> aplicados = Baixador.AplicaNovos(PastaJogo, baixador.Pendentes, baixador.ArquivoProprio, cache);
                foreach (ArquivoDoJogo arquivo in aplicados) baixador.JaTrocados.Add(arquivo.sha256);
                if (cache.Alterado) cache.Gravar(arquivoCache);

                ListaDoJogo pacotePt = Idioma272.NormalizaListaPt(listaPt);
                if (pacotePt != null) baixador.Baixar(pacotePt, Path.Combine(Path.Combine(PastaJogo, "idiomas"), "pt"));
                int copiados = Idioma272.Aplica(PastaJogo, Idioma272.Ler(Programa.PastaDados));
                fim = new Dictionary<string, object> {
                    { "tipo", "fim" },
                    { "versao", lista.versao },
                    { "atualizados", atualizados },
                    { "aplicados", aplicados.Count },
                    { "ignorados", baixador.Ignorados.Count },
                    { "copiados", copiados },
                    { "falhas", new List<string>(baixador.Falhas) } };
            }
            catch (OperationCanceledException)
            {
                fim = new Dictionary<string, object> { { "tipo", "pausado" } };
            }
            catch (Exception ex)
            {
                fim = new Dictionary<string, object> { { "tipo", "erro" }, { "mensagem", ex.Message } };
            }
            // Cleared before the last message, so the page may start another run as soon as it
            // sees it.
            ocupado = false;
            Manda(fim);
        }

        private void MandaAndamento(string tipo, long prontos, long total, string arquivo)
        {
            Manda(new Dictionary<string, object> {
                { "tipo", tipo }, { "prontos", prontos }, { "total", total }, { "arquivo", arquivo } });
        }

        private void MandaEstado()
        {
            Manda(new Dictionary<string, object> {
                { "tipo", "estado" },
                { "idioma", Idioma272.Ler(Programa.PastaDados) },
                { "pacotePt", Idioma272.TemPacotePt(PastaJogo) },
                { "ocupado", ocupado } });
        }

        /// <summary>
        /// The screen is only touched on the window's thread, so a worker's message goes through
        /// BeginInvoke; once the window is gone the message is dropped.
        /// </summary>
        private void Manda(Dictionary<string, object> msg)
        {
            if (!InvokeRequired)
            {
                tela.Manda(msg);
                return;
            }
            try { BeginInvoke((Action)(() => tela.Manda(msg))); }
            catch { }
        }
    }
}
