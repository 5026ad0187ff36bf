using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GarsaZo.Core.Catalog;
using GarsaZo.Core.Http;
using GarsaZo.Core.IO;
using GarsaZo.Core.Security;

namespace GarsaZo.App
{
    /// <summary>
    /// The launcher update: the invite when the catalog names a newer launcher, the download of
    /// the verified package and the hand-over to risorse\GarsaZoUpdate.exe, which replaces the
    /// files once this process has ended and starts the launcher again.
    /// </summary>
    internal static class UpdateUiActions
    {
        /// <summary>
        /// The signed type of a launcher release, with the game id "launcher"; the hub stub signs
        /// its /api/v2/launcher/latest manifest with the same two values.
        /// </summary>
        public const string ReleaseType = "launcher-release";
        public const string ReleaseId = "launcher";

        private static Func<CatalogDocument> _getDoc;
        private static Action _reloadCatalog;
        private static string _hub;
        private static bool _inCorso;

        /// <summary>
        /// Called once at start-up. The delegates read UiShell's current catalog and reload it.
        /// </summary>
        public static void Wire(Window win, Func<CatalogDocument> getDoc, Action reloadCatalog)
        {
            _getDoc = getDoc;
            _reloadCatalog = reloadCatalog;
            if (win.FindName("BtnAggiornaBarra") is Button barra)
                barra.Click += (s, e) => Aggiorna(win);
            if (win.FindName("BtnAggiornaInvito") is Button invito)
                invito.Click += (s, e) => Aggiorna(win);
        }

        /// <summary>
        /// Runs on every catalog apply. The popup is deferred so the apply finishes first.
        /// </summary>
        public static void SyncInviteUi(Window win, string local, string remote, bool outdated, string hub, bool suggestPopup)
        {
            _hub = hub;
            if (win.FindName("AggiornaInvito") is Border box)
                box.Visibility = outdated ? Visibility.Visible : Visibility.Collapsed;
            if (outdated && !_inCorso && win.FindName("AggiornaInvitoTesto") is TextBlock testo)
                testo.Text = "È disponibile il launcher " + remote + " (hai la " + local + ").";
            if (!suggestPopup || _inCorso) return;
            win.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (AppDialog.Show(win, "È disponibile il launcher " + remote + " (hai la " + local + ").\n\nVuoi aggiornarlo adesso?",
                        "Project ItaPatch", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    Aggiorna(win);
            }));
        }

        private static void Aggiorna(Window win)
        {
            if (_inCorso) return;
            _inCorso = true;
            CatalogDocument doc = _getDoc != null ? _getDoc() : null;
            string hub = _hub;
            TextBlock testo = win.FindName("AggiornaInvitoTesto") as TextBlock;
            if (testo != null) testo.Text = "Preparo l'aggiornamento...";
            Task.Run(() =>
            {
                string pacchetto = null;
                string errore = null;
                try
                {
                    pacchetto = ScaricaPacchetto(hub, doc, (p, t) =>
                        win.Dispatcher.BeginInvoke(new Action(() => { if (testo != null) testo.Text = t; })));
                }
                catch (Exception ex)
                {
                    errore = ex.Message;
                }
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _inCorso = false;
                    try
                    {
                        if (errore == null)
                        {
                            AvviaUpdater(pacchetto);
                            win.Close();
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        errore = ex.Message;
                    }
                    if (testo != null) testo.Text = "Aggiornamento non riuscito.";
                    AppDialog.Show(win, errore, "Project ItaPatch", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // The catalog may have changed since it named this package: the next attempt
                    // uses a fresh one.
                    if (_reloadCatalog != null) _reloadCatalog();
                }));
            });
        }

        /// <summary>
        /// Finds the package in the hub's signed launcher manifest or, when the hub has none, in
        /// the catalog's launcher fields, checks its signature, downloads it into the cache and
        /// checks its SHA-256. Returns the package path; throws with the message to show.
        /// </summary>
        internal static string ScaricaPacchetto(string hub, CatalogDocument doc, Action<int, string> report)
        {
            SignedManifestApiResult signed = null;
            try
            {
                signed = SignedManifestApi.FetchLauncherLatest(hub);
            }
            catch
            {
                // Hub unreachable or no manifest there: the catalog's fields are used.
            }
            SignedReleaseInfo info;
            if (signed != null && signed.Info != null && !string.IsNullOrWhiteSpace(signed.Info.DownloadUrl))
            {
                SignedManifestApi.RequireValid(signed);
                info = signed.Info;
                // The signature covers the type, so a validly signed release of another kind is
                // refused here.
                if (info.Type != ReleaseType)
                    throw new InvalidOperationException(SignedReleaseVerifier.UserMessage);
            }
            else
            {
                if (doc == null || string.IsNullOrWhiteSpace(doc.LauncherUrl))
                    throw new InvalidOperationException("Nel catalogo non trovo l'indirizzo del nuovo launcher.");
                info = new SignedReleaseInfo
                {
                    Type = ReleaseType,
                    GameId = ReleaseId,
                    Version = doc.LauncherVersione,
                    SizeBytes = doc.LauncherSizeBytes,
                    Sha256 = doc.LauncherSha256,
                    DownloadUrl = doc.LauncherUrl.Trim(),
                    CreatedAt = doc.LauncherCreatedAt,
                    KeyId = doc.LauncherKeyId,
                    Signature = doc.LauncherSignature
                };
                SignedReleaseVerifier.RequireValidIfSigned(info);
            }
            string zip = Path.Combine(LauncherPaths.CacheDir, "launcher", "GarsaZo-update.zip");
            RemoteFileDownloader.DownloadToFile(info.DownloadUrl, zip, report);
            // An empty SHA-256 fails too: the package replaces the launcher's own files.
            if (!ReleaseIntegrity.VerifySha256File(zip, info.Sha256))
            {
                try { File.Delete(zip); } catch { }
                throw new InvalidOperationException("Il file scaricato non corrisponde alla firma pubblicata. Aggiornamento annullato.");
            }
            return zip;
        }

        /// <summary>
        /// The updater runs from a copy in the cache, so the package may replace
        /// risorse\GarsaZoUpdate.exe too. It gets this process id, the package, the launcher folder
        /// and this launcher's arguments to start it again with.
        /// </summary>
        private static void AvviaUpdater(string pacchetto)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string copia = Path.Combine(LauncherPaths.CacheDir, "GarsaZoUpdate.exe");
            File.Copy(Path.Combine(baseDir, "risorse", "GarsaZoUpdate.exe"), copia, true);
            StringBuilder args = new StringBuilder();
            args.Append(Process.GetCurrentProcess().Id).Append(' ').Append(Quote(pacchetto)).Append(' ').Append(Quote(baseDir));
            string[] mine = Environment.GetCommandLineArgs();
            for (int i = 1; i < mine.Length; i++) args.Append(' ').Append(Quote(mine[i]));
            Process.Start(new ProcessStartInfo(copia, args.ToString()) { UseShellExecute = false, WorkingDirectory = LauncherPaths.CacheDir });
        }

        /// <summary>
        /// Backslashes before the closing quote are doubled so they stay literal: "C:\x\" would
        /// otherwise escape the quote.
        /// </summary>
        private static string Quote(string a)
        {
            return "\"" + a + new string('\\', a.Length - a.TrimEnd('\\').Length) + "\"";
        }
    }
}
