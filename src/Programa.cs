/*
 * Startup for a per-user WinForms installer. It builds a data folder under local application data,
 * copies embedded UI files and WebView2 libraries into a subfolder, and then runs the installer
 * window. Extraction and resolver registration come before the window is created. Both the native
 * DLL search path and the managed assembly fallback point at that subfolder, so the WebView2
 * libraries must already be there when first needed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Pelsalio
{
    static class Programa
    {
        /// <summary>
        /// Both are null until Main assigns them, so extraction and the resolver only work after
        /// those first lines of Main have run.
        /// </summary>
        public static string PastaUi, PastaDados;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string dir);

        [STAThread]
        static void Main()
        {
            PastaDados = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELSALIO272");
            PastaUi = Path.Combine(PastaDados, "instalador-ui");
            ExtraiRecursos();
            RegistraResolvedor();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Process-wide setting, applied before the window starts so any HTTPS request made
            // later uses TLS 1.2.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            Application.Run(new JanelaInstalador());
        }

        /// <summary>
        /// Each entry must match a manifest resource name exactly; an entry with no embedded
        /// resource is skipped silently.
        /// </summary>
        static readonly string[] RECURSOS_UI = {
            "instalador.html", "lethe-instalador-animado.mp4", "lethe-fundo-instalador.jpg",
            "logo.png", "cinzel.woff2", "cinzel-ext.woff2", "jakarta.woff2",
            "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll",
            "WebView2Loader.dll"
        };

        static void ExtraiRecursos()
        {
            try
            {
                Directory.CreateDirectory(PastaUi);
                var asm = typeof(Programa).Assembly;
                foreach (var nome in RECURSOS_UI)
                {
                    using (var from = asm.GetManifestResourceStream(nome))
                    {
                        if (from == null) continue;
                        var para = Path.Combine(PastaUi, nome);
                        // Only the length is compared. A 2048-byte file on disk next to a
                        // 2048-byte resource is left as it is, even if the contents differ.
                        if (File.Exists(para) && new FileInfo(para).Length == from.Length) continue;
                        // A failed write, such as a file in use, is ignored and leaves any older
                        // copy in place.
                        try { using (var to = File.Create(para)) from.CopyTo(to); }
                        catch { }
                    }
                }
                // Lets the native WebView2Loader.dll be found in the UI folder rather than only
                // beside the executable.
                SetDllDirectory(PastaUi);
            }
            catch { }
        }

        static void RegistraResolvedor()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (o, a) =>
            {
                try
                {
                    // a.Name is a full display name such as "Microsoft.Web.WebView2.Core,
                    // Version=…, Culture=neutral, …", which reduces to
                    // "Microsoft.Web.WebView2.Core.dll".
                    var nome = new AssemblyName(a.Name).Name + ".dll";
                    var caminho = Path.Combine(PastaUi, nome);
                    if (File.Exists(caminho)) return Assembly.LoadFrom(caminho);
                }
                catch { }
                // Returning null lets the runtime report the load failure as it normally would.
                return null;
            };
        }
    }
}
