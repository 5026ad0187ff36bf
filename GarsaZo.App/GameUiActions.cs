/*
 * Drives a game's detail panel: it shows the resolved install folder and translation state, lets
 * the user pick the folder, launches the game, and installs or removes the translation package in
 * the background. Actions find the game folder through PatchInstaller.ResolveGameRoot with the
 * launcher config file, and install state comes from InstallStateStore in the state directory.
 * Install and uninstall disable the action buttons with SetBusy and send progress to SetProgress
 * through the Dispatcher. Both re-enable the buttons when finished or on failure, and a successful
 * run refreshes the panel through SchedaUiActions.Refresh.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GarsaZo.Core.Catalog;
using GarsaZo.Core.Games;
using GarsaZo.Core.IO;
using GarsaZo.Core.Patching;

namespace GarsaZo.App
{
    internal static class GameUiActions
    {
        /// <summary>
        /// The status text checks the stored install state first, so an installed game with no
        /// folder still shows "Traduzione installata". The install button is enabled only when both
        /// a folder and a package URL for the first language exist. Its tooltip explains the
        /// missing URL only when the folder is known.
        /// </summary>
        public static void RefreshPathUi(Window win, CatalogGame game)
        {
            if (game == null) return;
            string root = PatchInstaller.ResolveGameRoot(game, LauncherPaths.ConfigFile);
            var pathText = win.FindName("PathText") as TextBlock;
            if (pathText != null)
                pathText.Text = string.IsNullOrEmpty(root) ? "Gioco non trovato — premi Cambia." : root;
            var statusText = win.FindName("StatusText") as TextBlock;
            var statusDett = win.FindName("StatusDett") as TextBlock;
            bool installato = InstallStateStore.Exists(LauncherPaths.StatoDir, game.Id);
            if (statusText != null)
                statusText.Text = installato ? "Traduzione installata" : (string.IsNullOrEmpty(root) ? "Da configurare" : "Pronto");
            if (statusDett != null)
            {
                var st = InstallStateStore.TryRead(LauncherPaths.StatoDir, game.Id);
                // The version falls back to "?", and the game version is appended only when it is
                // recorded.
                statusDett.Text = st != null
                    ? "Versione " + (st.Versione ?? "?") + (string.IsNullOrEmpty(st.VersioneGioco) ? "" : " · gioco " + st.VersioneGioco)
                    : "Installa la traduzione italiana quando vuoi.";
            }
            var btnOn = win.FindName("BtnOn") as Button;
            if (btnOn != null)
            {
                var lingua = FirstLingua(game);
                bool haUrl = lingua != null && !string.IsNullOrEmpty(lingua.Url);
                btnOn.Content = installato ? "REINSTALLA TRADUZIONE" : "INSTALLA TRADUZIONE";
                btnOn.IsEnabled = !string.IsNullOrEmpty(root) && haUrl;
                btnOn.ToolTip = !haUrl && !string.IsNullOrEmpty(root)
                    ? "Nel catalogo locale manca l'URL del pacchetto per questo titolo." : null;
            }
        }

        /// <summary>
        /// Opens a WinForms folder picker that starts at the current folder when there is one. If
        /// the game defines Sonda, GameFinder.ResolveRootWithSonda may return a different root,
        /// which replaces the choice. Otherwise the chosen folder must directly contain a file or
        /// directory with that name, or a warning is shown and nothing is saved. Games without
        /// Sonda accept any folder.
        /// </summary>
        public static void ChoosePath(Window win, CatalogGame game)
        {
            if (game == null) return;
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Cartella di installazione di " + (game.Nome ?? game.Id);
                dlg.ShowNewFolderButton = false;
                string current = PatchInstaller.ResolveGameRoot(game, LauncherPaths.ConfigFile);
                if (!string.IsNullOrEmpty(current)) dlg.SelectedPath = current;
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                string chosen = dlg.SelectedPath;
                if (!string.IsNullOrEmpty(game.Sonda))
                {
                    string upper = GameFinder.ResolveRootWithSonda(chosen, game.Sonda);
                    if (!string.IsNullOrEmpty(upper)) chosen = upper;
                    else if (!System.IO.File.Exists(System.IO.Path.Combine(chosen, game.Sonda))
                             && !System.IO.Directory.Exists(System.IO.Path.Combine(chosen, game.Sonda)))
                    {
                        AppDialog.Show(win,
                            "In questa cartella non trovo «" + game.Sonda + "».\nScegli la cartella del gioco.",
                            "Project ItaPatch", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                // The path is saved under the game's id before the panel refresh, so the refresh
                // resolves the new folder.
                ConfigPathsStore.SetPercorso(LauncherPaths.ConfigFile, game.Id, chosen);
                SchedaUiActions.Refresh(win, game);
            }
        }

        /// <summary>
        /// The root may be empty here and is passed as is. A failed launch shows the out message,
        /// or a generic one when that message is null.
        /// </summary>
        public static void Launch(Window win, CatalogGame game)
        {
            string root = PatchInstaller.ResolveGameRoot(game, LauncherPaths.ConfigFile);
            string msg;
            if (!PatchInstaller.TryLaunch(game, root, out msg))
                AppDialog.Show(win, msg ?? "Avvio non riuscito.", "Project ItaPatch", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Checks run in order: a folder must be set, the first language must have a URL, and any
        /// warning about another translation or an earlier patch needs an explicit Yes. Only the
        /// first entry of Lingue is ever installed.
        /// </summary>
        public static void InstallAsync(Window win, CatalogGame game)
        {
            string root = PatchInstaller.ResolveGameRoot(game, LauncherPaths.ConfigFile);
            if (string.IsNullOrEmpty(root))
            {
                AppDialog.Show(win, "Imposta prima la cartella del gioco (Cambia).", "Project ItaPatch", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var lingua = FirstLingua(game);
            if (lingua == null || string.IsNullOrEmpty(lingua.Url))
            {
                AppDialog.Show(win, "Questo titolo non ha un pacchetto scaricabile nel catalogo attuale.", "Project ItaPatch", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string[] conflitti = PreInstallChecks.FindAltraTraduzione(game, lingua, root);
            PatchPrecedenteInfo patchPrec = PreInstallChecks.FindPatchPrecedente(game, root);
            string msgWarn = PreInstallChecks.BuildWarningMessage(conflitti, patchPrec);
            if (!string.IsNullOrEmpty(msgWarn))
            {
                if (AppDialog.Show(win, msgWarn + "\n\nVuoi continuare comunque?", "Project ItaPatch",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }
            // Buttons are disabled before the task starts, so a second click cannot start a
            // parallel install.
            SetBusy(win, true, "Installazione...");
            var req = new PatchInstallRequest
            {
                Game = game,
                Lingua = lingua,
                Radice = root,
                StatoDir = LauncherPaths.StatoDir,
                CacheDir = LauncherPaths.CacheDir,
                ConfigPath = LauncherPaths.ConfigFile
            };
            Task.Run(() =>
            {
                try
                {
                    // The callback takes a percent and a text and may be called on the worker
                    // thread, so each call is queued to the Dispatcher rather than touching the
                    // bar directly.
                    PatchInstaller.Install(req, (p, t) =>
                        win.Dispatcher.BeginInvoke(new Action(() => SetProgress(win, p, t))));
                    // Queued after all progress updates at the same priority, so the final
                    // "Fatto." state follows the last progress value.
                    win.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SetBusy(win, false, "Fatto.");
                        SchedaUiActions.Refresh(win, game);
                        AppDialog.Show(win, "Traduzione installata.", "Project ItaPatch", MessageBoxButton.OK, MessageBoxImage.Information);
                    }));
                }
                catch (Exception ex)
                {
                    // Any exception from Install ends here. The buttons are re-enabled and the
                    // message is shown, with no panel refresh.
                    win.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SetBusy(win, false, "Errore.");
                        AppDialog.Show(win, ex.Message, "Project ItaPatch", MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                }
            });
        }

        /// <summary>
        /// Requires a stored install state before asking for confirmation. The root may be empty
        /// and is passed to Uninstall anyway. Success refreshes the panel without a dialog.
        /// </summary>
        public static void UninstallAsync(Window win, CatalogGame game)
        {
            if (!InstallStateStore.Exists(LauncherPaths.StatoDir, game.Id))
            {
                AppDialog.Show(win, "Non c'e' una traduzione installata da rimuovere.", "Project ItaPatch", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var r = AppDialog.Show(win,
                "Rimuovere la traduzione di «" + (game.Nome ?? game.Id) + "»?",
                "Project ItaPatch", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) return;
            string radice = PatchInstaller.ResolveGameRoot(game, LauncherPaths.ConfigFile);
            SetBusy(win, true, "Rimozione...");
            Task.Run(() =>
            {
                try
                {
                    PatchInstaller.Uninstall(game, LauncherPaths.StatoDir, radice, (p, t) =>
                        win.Dispatcher.BeginInvoke(new Action(() => SetProgress(win, p, t))));
                    win.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SetBusy(win, false, "Rimossa.");
                        SchedaUiActions.Refresh(win, game);
                    }));
                }
                catch (Exception ex)
                {
                    win.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SetBusy(win, false, "Errore.");
                        AppDialog.Show(win, ex.Message, "Project ItaPatch", MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                }
            });
        }

        /// <summary>
        /// Returns null for a null game or for null or empty Lingue, and callers treat that the
        /// same as a missing URL.
        /// </summary>
        private static CatalogLingua FirstLingua(CatalogGame game)
        {
            if (game == null || game.Lingue == null || game.Lingue.Length == 0) return null;
            return game.Lingue[0];
        }

        /// <summary>
        /// Busy sets the bar to 5 so it visibly starts with "5%", and idle sets 0, which hides the
        /// percent text and the done mark. It toggles the four action buttons together. After
        /// success, the Refresh that follows recomputes BtnOn's enabled state.
        /// </summary>
        internal static void SetBusy(Window win, bool busy, string text)
        {
            SetProgress(win, busy ? 5 : 0, text);
            foreach (string n in new[] { "BtnOn", "BtnOff", "BtnAvvia", "BtnPath" })
            {
                var b = win.FindName(n) as Button;
                if (b != null) b.IsEnabled = !busy;
            }
        }

        /// <summary>
        /// The bar value is clamped to 0–100, but the label checks use the raw pct. For example, 42
        /// shows "42%", while 100 or more hides the percent and shows the done mark, and 0 or less
        /// hides both.
        /// </summary>
        internal static void SetProgress(Window win, int pct, string text)
        {
            var bar = win.FindName("Prog") as System.Windows.Controls.ProgressBar;
            var lbl = win.FindName("ProgText") as TextBlock;
            var perc = win.FindName("ProgPerc") as TextBlock;
            var ok = win.FindName("ProgOk") as TextBlock;
            if (bar != null) bar.Value = Math.Max(0, Math.Min(100, pct));
            if (lbl != null) lbl.Text = text ?? "";
            if (perc != null)
            {
                perc.Text = (pct > 0 && pct < 100) ? pct + "%" : "";
                perc.Visibility = (pct > 0 && pct < 100) ? Visibility.Visible : Visibility.Collapsed;
            }
            if (ok != null) ok.Visibility = pct >= 100 ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
