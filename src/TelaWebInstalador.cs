/*
 * Places a WebView2 control over the given form, serves the local UI folder under a private https
 * host, and passes messages both ways. Inicia must finish successfully before Manda sends
 * anything, because the pronto flag gates every send. Incoming page messages are reduced to their
 * "tipo" field and handed as a string to the callback given to the constructor. Dispose clears
 * pronto, so later sends are dropped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Pelsalio
{
    /// <summary>
    /// Tela do instalador em WebView2: ocupa a janela inteira, carrega a pagina
    /// local do instalador e troca mensagens JSON com ela.
    /// </summary>
    internal class TelaWebInstalador : IDisposable
    {
        private readonly WebView2 web = new WebView2();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// May be null, in which case page messages are read but ignored.
        /// </summary>
        private readonly Action<string> aoComando;
        /// <summary>
        /// True only between a successful Inicia and Dispose.
        /// </summary>
        private bool pronto;

        public TelaWebInstalador(Action<string> aoComando) { this.aoComando = aoComando; }

        public async Task<bool> Inicia(Form pai, string pastaUi, string pastaDados)
        {
            try
            {
                web.Dock = DockStyle.Fill;
                web.DefaultBackgroundColor = Color.FromArgb(12, 10, 22);
                // Kept hidden during setup, so a failure removes the control without it ever
                // having been shown.
                web.Visible = false;
                pai.Controls.Add(web);

                // Keeps the browser profile under the data folder. The flag lets the page's video
                // autoplay without a click.
                var ambiente = await CoreWebView2Environment.CreateAsync(null,
                    System.IO.Path.Combine(pastaDados, "WebView2-Instalador"),
                    new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
                await web.EnsureCoreWebView2Async(ambiente);

                var s = web.CoreWebView2.Settings;
                s.AreDefaultContextMenusEnabled = false;
                s.AreDevToolsEnabled = false;
                s.IsStatusBarEnabled = false;
                s.IsZoomControlEnabled = false;
                s.AreBrowserAcceleratorKeysEnabled = false;

                web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "pelsalio.instalador", pastaUi, CoreWebView2HostResourceAccessKind.Allow);
                web.CoreWebView2.NewWindowRequested += (o, a) => { a.Handled = true; };
                web.CoreWebView2.NavigationStarting += (o, a) =>
                {
                    // Any navigation outside the virtual host is cancelled, so the view can only
                    // show the local page.
                    if (!a.Uri.StartsWith("https://pelsalio.instalador/")) a.Cancel = true;
                };
                web.CoreWebView2.WebMessageReceived += (o, a) =>
                {
                    try
                    {
                        // An object message such as {"tipo": 3} passes "3" to the callback. A
                        // message that is not an object fails to deserialize and is ignored.
                        var msg = json.Deserialize<Dictionary<string, object>>(a.WebMessageAsJson);
                        object tipo;
                        if (msg != null && msg.TryGetValue("tipo", out tipo) && tipo != null && aoComando != null)
                            aoComando(tipo.ToString());
                    }
                    catch { }
                };

                // Navigation happens after the handlers are attached, so even the first load goes
                // through the filter.
                web.CoreWebView2.Navigate("https://pelsalio.instalador/instalador.html");
                web.Visible = true;
                web.BringToFront();
                pronto = true;
                return true;
            }
            catch
            {
                // Runs on any setup failure, such as a missing runtime, and returns false instead
                // of throwing.
                try { pai.Controls.Remove(web); } catch { }
                try { web.Dispose(); } catch { }
                return false;
            }
        }

        public void Manda(Dictionary<string, object> msg)
        {
            // Messages sent before setup completes or after Dispose are dropped without error.
            if (!pronto || web.IsDisposed || web.CoreWebView2 == null) return;
            try { web.CoreWebView2.PostWebMessageAsJson(json.Serialize(msg)); }
            catch { }
        }

        public void Dispose()
        {
            // Cleared first so that Manda stops using the control before it is disposed.
            pronto = false;
            try { web.Dispose(); } catch { }
        }
    }
}
