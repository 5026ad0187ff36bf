/*
 * Drives the game sheet. Refresh resets the labels and the realign, warnings and manual buttons,
 * evaluates the patch state on a pool thread and posts the result back through the window's
 * dispatcher. WireLingue lists the catalog languages and marks the one that
 * PatchStatusEvaluator.FirstLingua picks; ConfirmAllinea and TestoManuale use that same language.
 * ConfirmAllinea asks first, runs AniimoRealignService.TryLocal off the UI thread with progress
 * posted back, and ends with Refresh so the sheet shows the state after the realign. The static
 * _mostrato is the only shared state, and Refresh touches controls directly, so it must be called
 * on the UI thread.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarsaZo.Core.Catalog;
using GarsaZo.Core.IO;
using GarsaZo.Core.Patching;

namespace GarsaZo.App
{
    /// <summary>
    /// The game sheet beside the folder and install buttons: the patch state, the languages, the
    /// realign action and the warnings and manual dialogs.
    /// </summary>
    internal static class SchedaUiActions
    {
        /// <summary>
        /// The game of the latest Refresh. A state that arrives for an earlier game is dropped.
        /// </summary>
        private static CatalogGame _mostrato;

        public static void Refresh(Window win, CatalogGame game)
        {
            // A null game returns before anything changes, so the sheet keeps showing the previous
            // game and _mostrato does not move.
            if (game == null) return;
            // This is set before the background work starts, so a later Refresh for another game
            // makes this call's pending result fail the check in the callback. Example: open A,
            // then B before A's evaluation ends; A's result arrives while _mostrato is B and is
            // dropped.
            _mostrato = game;
            GameUiActions.RefreshPathUi(win, game);
            // Each control is looked up by name and may be missing. Every use below checks for
            // null, so a window without one of them still updates the rest.
            TextBlock stato = win.FindName("SchedaStato") as TextBlock;
            TextBlock dett = win.FindName("SchedaDettaglio") as TextBlock;
            Button allinea = win.FindName("BtnAllineaGioco") as Button;
            Button avvertenze = win.FindName("BtnAvvertenze") as Button;
            Button manuale = win.FindName("BtnManuale") as Button;
            // This placeholder stays until the background result arrives. The detail line is
            // cleared so text from the previous game does not linger.
            if (stato != null) stato.Text = "Controllo i file della traduzione...";
            if (dett != null) dett.Text = "";
            if (allinea != null) allinea.Visibility = Visibility.Collapsed;
            // These two buttons depend only on catalog text, so they are set at once. They use the
            // same helpers as the dialogs, so a button shows exactly when its dialog would have
            // more than the fallback text.
            if (avvertenze != null) avvertenze.Visibility = TestoAvvertenze(game).Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (manuale != null) manuale.Visibility = TestoManuale(game).Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Evaluate hashes the installed files and may search the disks for the game, so it
            // runs off the UI thread and only its result comes back.
            Task.Run(() =>
            {
                PatchStatusInfo info;
                try
                {
                    info = PatchStatusEvaluator.Evaluate(game, null);
                }
                catch (Exception ex)
                {
                    // A thrown evaluation becomes the state "errore". Etichetta does not list it,
                    // so it shows the default label, and the exception message goes to the detail
                    // line.
                    info = new PatchStatusInfo { Stato = "errore", Dettaglio = ex.Message };
                }
                // The lambda captures the controls found before Task.Run, and BeginInvoke updates
                // those same controls on the UI thread.
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_mostrato != game) return;
                    // A null Dettaglio is shown as empty.
                    if (stato != null) stato.Text = Etichetta(info.Stato);
                    if (dett != null) dett.Text = info.Dettaglio ?? "";
                    // Realigning is offered only for the state that TryLocal can mend.
                    if (allinea != null) allinea.Visibility = info.Stato == "allineabile" ? Visibility.Visible : Visibility.Collapsed;
                }));
            });
        }

        /// <summary>
        /// Rebuilt on every game open; the rows carry no handlers. Install always uses the first
        /// language, which is drawn in gold.
        /// </summary>
        public static void WireLingue(Window win, CatalogGame game)
        {
            StackPanel lista = win.FindName("ListaLingue") as StackPanel;
            if (lista == null) return;
            // The list is cleared first because the rows are rebuilt each time; otherwise a second
            // game's languages would be appended under the first game's.
            lista.Children.Clear();
            // This is the same pick that install and TestoManuale make, so the gold row is the
            // language that will be installed.
            CatalogLingua prima = PatchStatusEvaluator.FirstLingua(game);
            // With no first language, the list gets a single placeholder row and the loop never
            // runs.
            if (prima == null)
            {
                lista.Children.Add(Riga("Nessuna lingua nel catalogo per questo gioco.", "#9C9382"));
                return;
            }
            foreach (CatalogLingua l in game.Lingue)
            {
                // Null entries in the catalog array are skipped, not drawn.
                if (l == null) continue;
                // The label falls back from Nome to Codice to an empty string, and the version
                // suffix appears only when Versione is set. Example: Nome empty, Codice "it",
                // Versione "2" gives "it · versione 2".
                string nome = string.IsNullOrEmpty(l.Nome) ? (l.Codice ?? "") : l.Nome;
                string versione = string.IsNullOrEmpty(l.Versione) ? "" : " · versione " + l.Versione;
                // This is a reference comparison, so only the exact object FirstLingua returned is
                // drawn gold, even if another entry has the same fields.
                lista.Children.Add(Riga(nome + versione, l == prima ? "#E6C27A" : "#9C9382"));
            }
        }

        public static void ConfirmAllinea(Window win, CatalogGame game)
        {
            if (game == null) return;
            string domanda = "Riallineo la traduzione di «" + (game.Nome ?? game.Id) + "» alla versione attuale del gioco?";
            // A running game only adds a warning to the question. It does not block the realign;
            // the user can still answer Yes.
            if (AniimoRealignService.IsGameRunning(game))
                domanda += "\n\nIl gioco o il suo launcher risultano aperti: chiudili prima di continuare.";
            // Any answer other than Yes leaves everything as it was.
            if (AppDialog.Show(win, domanda, "Project ItaPatch", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // The language is taken on the UI thread before the task starts, so the realign uses
            // the same language WireLingue marks.
            CatalogLingua lingua = PatchStatusEvaluator.FirstLingua(game);
            Button allinea = win.FindName("BtnAllineaGioco") as Button;
            // Hidden while the realign runs; the Refresh at the end decides whether it returns.
            if (allinea != null) allinea.Visibility = Visibility.Collapsed;
            // The busy state is set before the work and cleared only in the callback below, on
            // success and on failure alike.
            GameUiActions.SetBusy(win, true, "Allineamento...");
            Task.Run(() =>
            {
                RealignResult r;
                try
                {
                    // Resolving the root happens inside the try, so a failure here is reported
                    // like a failed realign instead of escaping the task.
                    string radice = PatchInstaller.ResolveGameRoot(game, LauncherPaths.ConfigFile);
                    // Each progress report is posted to the UI thread with BeginInvoke, so the
                    // realign thread never waits for the UI.
                    r = AniimoRealignService.TryLocal(game, lingua, radice, (p, t) =>
                        win.Dispatcher.BeginInvoke(new Action(() => GameUiActions.SetProgress(win, p, t))));
                }
                catch (Exception ex)
                {
                    // The exception becomes a result carrying its message, so the same dialog and
                    // Refresh follow as for any other outcome.
                    r = new RealignResult { Messaggio = ex.Message };
                }
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Busy is cleared before the modal dialog opens, so the status already reads
                    // "Fatto." or "Errore." while the dialog is up.
                    GameUiActions.SetBusy(win, false, r.Ok ? "Fatto." : "Errore.");
                    // A result with no message still gets a fixed fallback text.
                    AppDialog.Show(win, r.Messaggio ?? "Allineamento non riuscito.", "Project ItaPatch", MessageBoxButton.OK,
                        r.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
                    // This re-evaluates the state, moves _mostrato to this game, and decides
                    // whether the realign button shows again.
                    Refresh(win, game);
                }));
            });
        }

        public static void ShowAvvertenze(Window win, CatalogGame game)
        {
            if (game == null) return;
            // The text is rebuilt on every click. When it is empty, a fixed message takes its
            // place, although Refresh normally hides the button in that case.
            string testo = TestoAvvertenze(game);
            AppDialog.Show(win, testo.Length > 0 ? testo : "Nessuna avvertenza per questo gioco.",
                "Avvertenze · " + (game.Nome ?? game.Id), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public static void ShowManuale(Window win, CatalogGame game)
        {
            if (game == null) return;
            string testo = TestoManuale(game);
            AppDialog.Show(win, testo.Length > 0 ? testo : "Nessuna istruzione per questo gioco.",
                "Manuale · " + (game.Nome ?? game.Id), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// The catalog's risk note, then one bullet per warning. Empty when the game has neither.
        /// </summary>
        private static string TestoAvvertenze(CatalogGame game)
        {
            StringBuilder sb = new StringBuilder();
            // Blank risk text is skipped. Otherwise it is trimmed and followed by a blank line
            // before the bullets.
            if (!string.IsNullOrWhiteSpace(game.Rischio)) sb.Append("Rischio: ").Append(game.Rischio.Trim()).Append("\n\n");
            if (game.Avvertenze != null)
            {
                foreach (string a in game.Avvertenze)
                {
                    // Null and whitespace-only warnings are skipped.
                    if (!string.IsNullOrWhiteSpace(a)) sb.Append("• ").Append(a.Trim()).Append('\n');
                }
            }
            // The final Trim drops the trailing newlines. Example: Rischio " x " with Avvertenze
            // {"a", " "} gives "Rischio: x\n\n• a", and a risk note alone ends without the blank
            // line.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// How the translation works, then the numbered steps of the first language, the one
        /// install uses. Empty when the game has neither.
        /// </summary>
        private static string TestoManuale(CatalogGame game)
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(game.ComeFunziona)) sb.Append(game.ComeFunziona.Trim()).Append("\n\n");
            CatalogLingua lingua = PatchStatusEvaluator.FirstLingua(game);
            // Steps come only from the first language; the other languages' steps never appear.
            if (lingua != null && lingua.Passi != null)
            {
                int n = 0;
                foreach (string p in lingua.Passi)
                {
                    // n grows only for non-blank steps, so the numbering has no gaps: steps {"a",
                    // "", "b"} give "1. a" and "2. b".
                    if (!string.IsNullOrWhiteSpace(p)) sb.Append(++n).Append(". ").Append(p.Trim()).Append('\n');
                }
            }
            return sb.ToString().Trim();
        }

        private static string Etichetta(string stato)
        {
            // Unknown codes fall to the default label, including "errore" from Refresh and a null
            // state.
            switch (stato)
            {
                case "assente": return "Traduzione non installata";
                case "attiva": return "Traduzione attiva";
                case "aggiornabile": return "Aggiornamento disponibile";
                case "scaduta": return "Traduzione scaduta";
                case "danneggiata": return "Traduzione danneggiata";
                case "allineabile": return "Da riallineare al gioco";
                default: return "Stato non leggibile";
            }
        }

        private static TextBlock Riga(string testo, string colore)
        {
            // A new brush is parsed from the colour string for every row.
            return new TextBlock
            {
                Text = testo,
                Foreground = (Brush)new BrushConverter().ConvertFromString(colore),
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 4),
                TextWrapping = TextWrapping.Wrap
            };
        }
    }
}
