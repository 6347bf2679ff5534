// Stand-in for the WebView2 control (Microsoft.Web.WebView2.WinForms and .Core). The real control
// needs Edge's WebView2 Runtime, a Windows renderer that these machines lack; Windows builds use
// the real NuGet package instead. This one renders no HTML: it shows a read-only log of each
// navigation and of each message the program posts, and a one-line box whose text, on Enter,
// reaches the program as a message from the page. Only the members TelaWebInstalador calls are here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// CoreWebView2 holds the folder mappings and the events, and the WebView2 control owns it
    /// together with the log. The control creates it in EnsureCoreWebView2Async and hands each line
    /// typed with Enter to Recebe, which raises WebMessageReceived.
    /// </summary>
    public enum CoreWebView2HostResourceAccessKind { Allow = 1 }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// All arguments are ignored and this never fails, while the real CreateAsync throws when
        /// the WebView2 Runtime is missing.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 dono;
        private readonly Dictionary<string, string> pastas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal CoreWebView2(WinForms.WebView2 dono)
        {
            this.dono = dono;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }

        // No page here opens a window, so this one is never raised.
#pragma warning disable 67
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore 67
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            pastas[hostName] = folderPath;
        }

        /// <summary>
        /// Raises NavigationStarting before returning and then only logs the mapped file, where the
        /// real control loads the page.
        /// </summary>
        public void Navigate(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, args);
            if (args.Cancel) dono.Registra("navegacao cancelada: " + uri);
            else dono.Registra("navegacao: " + uri + " -> " + ArquivoLocal(uri));
        }

        /// <summary>The local file that the folder mapping gives the URL, or why there is none.</summary>
        private string ArquivoLocal(string uri)
        {
            Uri endereco;
            string pasta;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out endereco) || !pastas.TryGetValue(endereco.Host, out pasta))
                return "(sem pasta mapeada)";
            string arquivo = Path.Combine(pasta, Uri.UnescapeDataString(endereco.AbsolutePath).TrimStart('/')
                .Replace('/', Path.DirectorySeparatorChar));
            return File.Exists(arquivo) ? arquivo : arquivo + " (arquivo nao existe)";
        }

        /// <summary>
        /// Only logs the JSON, where the real method delivers it to the page's script.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            dono.Registra("janela -> pagina: " + webMessageAsJson);
        }

        internal void Recebe(string json)
        {
            dono.Registra("pagina -> janela: " + json);
            if (WebMessageReceived != null)
                WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private readonly TextBox log = new TextBox { Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
        private readonly TextBox caixa = new TextBox { Dock = DockStyle.Bottom };

        public WebView2()
        {
            Controls.Add(log);
            Controls.Add(caixa);
            caixa.KeyDown += (o, e) =>
            {
                if (e.KeyCode != Keys.Enter || CoreWebView2 == null) return;
                e.SuppressKeyPress = true;
                string texto = caixa.Text;
                caixa.Clear();
                CoreWebView2.Recebe(texto);
            };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor { get; set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        internal void Registra(string linha)
        {
            log.AppendText(linha + Environment.NewLine);
        }
    }
}
