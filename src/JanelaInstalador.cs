using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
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

        /// <summary>The game folder is the folder of the running exe.</summary>
        internal string PastaJogo = Path.GetDirectoryName(typeof(JanelaInstalador).Assembly.Location);

        private volatile bool ocupado;

        public JanelaInstalador()
        {
            Text = "Pelsalio - Instalador";
            ClientSize = new Size(960, 600);
            tela = new TelaWebInstalador(AoComando);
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
            }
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
