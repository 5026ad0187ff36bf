/*
 * Drives the laboratory screen through three panels found by name in the window passed in: a game
 * grid, a string list and a proposal detail. Wire attaches the button handlers, and OnShow stores
 * the game array and redraws the grid. Picking a card opens that game on the review tab, which
 * lists community strings. The patch tab instead reads phrases from an online package, with local
 * search and paging. Static fields hold the shared state: the open game, the selected string, the
 * active tab, package readiness and one busy flag shared by both list loads. Network calls run on
 * Task.Run, and their results are applied back on the window's Dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GarsaZo.Core.Catalog;
using GarsaZo.Core.Http;
using GarsaZo.Core.IO;
using GarsaZo.Core.Lab;

namespace GarsaZo.App
{
    /// <summary>Laboratorio — griglia giochi (come la home) → lista stringhe → dettaglio proposte.</summary>
    internal static class LabUiActions
    {
        /// <summary>
        /// Id of the game open in the lab, or null while the grid is shown. Background loads
        /// capture it and compare their copy against it, ignoring case, to decide whether a result
        /// is still wanted.
        /// </summary>
        private static string _gameId;
        private static string _gameName;
        /// <summary>
        /// String whose detail panel is open. The proposals callback compares it by reference, and
        /// votes, proposals and highlights reopen it to redraw the detail.
        /// </summary>
        private static LabStringItem _sel;
        /// <summary>
        /// One flag guards both the strings load and the package load. While either is running, a
        /// request for the other is refused rather than queued. It is set on the UI thread and
        /// cleared only in the completion callbacks.
        /// </summary>
        private static bool _busy;
        /// <summary>
        /// True while the patch tab is active. Only ImpostaTabPatch sets it; ImpostaTabRevisione
        /// and MostraGiochi clear it.
        /// </summary>
        private static bool _vistaPatch;
        /// <summary>
        /// True only after EnsurePublished succeeded for _patchGameId. Search and paging draw
        /// nothing while it is false.
        /// </summary>
        private static bool _patchPronto;
        private static string _patchGameId;
        /// <summary>
        /// Offset of the first result on the current patch page. The buttons move it by PatchTake,
        /// so it starts at zero and stays a multiple of PatchTake.
        /// </summary>
        private static int _patchSkip;
        private const int PatchTake = 40;

        /// <summary>
        /// Handlers are attached with +=, so each call adds another set. Buttons not found in the
        /// window are skipped without error.
        /// </summary>
        public static void Wire(Window win, Func<CatalogGame[]> getGames)
        {
            var btnTorna = win.FindName("BtnLabTornaGiochi") as Button;
            var btnIndietro = win.FindName("BtnLabIndietro") as Button;
            var btnInvia = win.FindName("BtnInviaPropostaLab") as Button;
            var tabRevisione = win.FindName("LabTabRevisione") as Button;
            var tabPatch = win.FindName("LabTabPatch") as Button;
            var btnPatchCerca = win.FindName("BtnLabPatchCerca") as Button;
            var btnPatchRiprova = win.FindName("BtnLabPatchRiprova") as Button;
            var btnPatchPrev = win.FindName("BtnLabPatchPrev") as Button;
            var btnPatchNext = win.FindName("BtnLabPatchNext") as Button;

            // Returns to the grid and resets state without redrawing the cards. The grid keeps the
            // cards built by the last OnShow.
            if (btnTorna != null) btnTorna.Click += delegate { MostraGiochi(win); };
            if (btnIndietro != null)
                btnIndietro.Click += delegate
                {
                    // Going back from the detail reloads whichever tab is active. The patch tab
                    // passes forceEnsure false, so a package already ready for this game is only
                    // redrawn and not downloaded again.
                    MostraLista(win);
                    if (_vistaPatch) CaricaPatchAsync(win, false);
                    else if (!string.IsNullOrEmpty(_gameId)) CaricaStringheAsync(win);
                };
            if (btnInvia != null) btnInvia.Click += delegate { InviaPropostaAsync(win); };
            // If a package load is still running, the strings load is dropped by _busy. The
            // package load's completion then sees _vistaPatch false and starts the strings load
            // itself.
            if (tabRevisione != null)
                tabRevisione.Click += delegate
                {
                    ImpostaTabRevisione(win);
                    if (!string.IsNullOrEmpty(_gameId)) CaricaStringheAsync(win);
                };
            if (tabPatch != null)
                tabPatch.Click += delegate
                {
                    // Passing forceEnsure true always runs EnsurePublished again, even when the
                    // package for this game is already marked ready.
                    ImpostaTabPatch(win);
                    CaricaPatchAsync(win, true);
                };
            if (btnPatchCerca != null)
                btnPatchCerca.Click += delegate { _patchSkip = 0; DisegnaPatchPage(win); };
            if (btnPatchRiprova != null)
                btnPatchRiprova.Click += delegate { CaricaPatchAsync(win, true); };
            if (btnPatchPrev != null)
                btnPatchPrev.Click += delegate
                {
                    // Clamped at zero: an offset of 40 goes back to 0, and 0 stays 0.
                    _patchSkip = Math.Max(0, _patchSkip - PatchTake);
                    DisegnaPatchPage(win);
                };
            if (btnPatchNext != null)
                btnPatchNext.Click += delegate
                {
                    // There is no bound here. DisegnaPatchPage disables this button once the next
                    // page would start past the total, so with 95 results the offset goes 0, 40,
                    // 80 and stops.
                    _patchSkip += PatchTake;
                    DisegnaPatchPage(win);
                };
        }

        public static void OnShow(Window win, CatalogGame[] games)
        {
            // A null array is treated as empty. State is reset by MostraGiochi before the grid is
            // drawn.
            _games = games ?? new CatalogGame[0];
            MostraGiochi(win);
            DisegnaGiochi(win);
        }

        /// <summary>
        /// Clears the game, the selection and the patch flags, but leaves _busy alone. A load still
        /// in flight finishes, finds _gameId null, and its retry returns at once.
        /// </summary>
        private static void MostraGiochi(Window win)
        {
            SetVis(win, "LabGiochiPannello", true);
            SetVis(win, "LabListaPannello", false);
            SetVis(win, "LabDettaglioPannello", false);
            SetVis(win, "LabFormStringaPannello", false);
            _gameId = null;
            _sel = null;
            _vistaPatch = false;
            _patchPronto = false;
        }

        /// <summary>
        /// Only toggles panels; the tab flags and the underlines stay as they were.
        /// </summary>
        private static void MostraLista(Window win)
        {
            SetVis(win, "LabGiochiPannello", false);
            SetVis(win, "LabListaPannello", true);
            SetVis(win, "LabDettaglioPannello", false);
            SetVis(win, "LabFormStringaPannello", false);
        }

        private static void MostraDettaglio(Window win)
        {
            SetVis(win, "LabGiochiPannello", false);
            SetVis(win, "LabListaPannello", false);
            SetVis(win, "LabDettaglioPannello", true);
            SetVis(win, "LabFormStringaPannello", false);
        }

        /// <summary>
        /// Switches the list area to community strings. The empty box is hidden until
        /// DisegnaStringhe decides whether it is needed.
        /// </summary>
        private static void ImpostaTabRevisione(Window win)
        {
            _vistaPatch = false;
            var hint = win.FindName("LabTabHint") as TextBlock;
            if (hint != null) hint.Text = "Proposte e voti degli utenti";
            var l1 = win.FindName("LabTabRevisioneLinea") as Border;
            var l2 = win.FindName("LabTabPatchLinea") as Border;
            if (l1 != null) l1.Background = Brush("#E6C27A");
            if (l2 != null) l2.Background = Brushes.Transparent;
            // Every patch element is hidden, including its empty state and paging, so nothing from
            // the package tab shows under the strings.
            SetVis(win, "LabPatchFiltri", false);
            SetVis(win, "ListaLabPatch", false);
            SetVis(win, "LabPatchVuotoBox", false);
            SetVis(win, "LabPatchPaginazione", false);
            SetVis(win, "ListaLabStringhe", true);
            SetVis(win, "LabVuotoBox", false);
        }

        /// <summary>
        /// Leaves LabPatchVuotoBox and the paging row as they are. CaricaPatchAsync and
        /// DisegnaPatchPage set them once a result is known.
        /// </summary>
        private static void ImpostaTabPatch(Window win)
        {
            _vistaPatch = true;
            var hint = win.FindName("LabTabHint") as TextBlock;
            if (hint != null) hint.Text = "Frasi del gioco dal pacchetto online";
            var l1 = win.FindName("LabTabRevisioneLinea") as Border;
            var l2 = win.FindName("LabTabPatchLinea") as Border;
            if (l1 != null) l1.Background = Brushes.Transparent;
            if (l2 != null) l2.Background = Brush("#E6C27A");
            SetVis(win, "ListaLabStringhe", false);
            SetVis(win, "LabVuotoBox", false);
            SetVis(win, "LabPatchFiltri", true);
            SetVis(win, "ListaLabPatch", true);
        }

        /// <summary>
        /// Two passes use the same skip rule, null entries or entries without an id, so the shown
        /// count always equals the number of cards built. For example, three valid games give "3
        /// titoli pronti…"; one gives the singular text.
        /// </summary>
        private static void DisegnaGiochi(Window win)
        {
            var panel = win.FindName("ListaLabGiochi") as Panel;
            var vuoto = win.FindName("LabGiochiVuoto") as FrameworkElement;
            var esito = win.FindName("LabGiochiEsito") as TextBlock;
            var count = win.FindName("LabGiochiCount") as TextBlock;
            if (panel == null) return;
            panel.Children.Clear();
            int n = 0;
            foreach (var g in _games) if (g != null && !string.IsNullOrEmpty(g.Id)) n++;
            if (count != null) count.Text = n.ToString();
            if (n == 0)
            {
                if (vuoto != null) vuoto.Visibility = Visibility.Visible;
                if (esito != null) esito.Text = "Carica il catalogo per vedere i giochi.";
                return;
            }
            if (vuoto != null) vuoto.Visibility = Visibility.Collapsed;
            if (esito != null)
                esito.Text = n == 1
                    ? "1 titolo pronto: clicca per entrare nel lab."
                    : n + " titoli pronti: clicca una card per entrare nel lab.";
            foreach (var g in _games)
            {
                if (g == null || string.IsNullOrEmpty(g.Id)) continue;
                // A game without a name is labelled with its id.
                string name = string.IsNullOrEmpty(g.Nome) ? g.Id : g.Nome;
                string support = SupportLabel(g.Id);
                // The card's click delegate captures these per-card copies, so each card opens its
                // own game.
                string gid = g.Id, gname = name;
                panel.Children.Add(UiGameCoverCard.Create(name, support, g.Sfondo, "Apri il laboratorio di " + name,
                    delegate { ApriGioco(win, gid, gname); }));
            }
        }

        /// <summary>
        /// The three package kinds share one label, and "non_ancora" means community only. Any
        /// other kind, including "sconosciuto", shows as in preparation.
        /// </summary>
        private static string SupportLabel(string gameId)
        {
            switch (LabPatchService.SupportKind(gameId))
            {
                case "aniimo_cache":
                case "farever_xml":
                case "dimraeth_json":
                    return "Pacchetto online";
                case "non_ancora":
                    return "Solo community";
                default:
                    return "In preparazione";
            }
        }

        /// <summary>
        /// Readiness and paging are reset so a package loaded for the previous game is never drawn
        /// for this one. A game always opens on the review tab, and the strings load may be dropped
        /// if another load holds _busy.
        /// </summary>
        private static void ApriGioco(Window win, string gameId, string gameName)
        {
            _gameId = gameId;
            _gameName = gameName;
            _patchPronto = false;
            _patchSkip = 0;
            var titolo = win.FindName("LabListaTitolo") as TextBlock;
            if (titolo != null) titolo.Text = gameName;
            MostraLista(win);
            ImpostaTabRevisione(win);
            CaricaStringheAsync(win);
        }

        /// <summary>
        /// Linear search with case-insensitive id comparison. Returns null for an empty id or when
        /// no game matches.
        /// </summary>
        private static CatalogGame FindGame(string id)
        {
            if (string.IsNullOrEmpty(id) || _games == null) return null;
            foreach (var g in _games)
                if (g != null && string.Equals(g.Id, id, StringComparison.OrdinalIgnoreCase)) return g;
            return null;
        }

        private static void CaricaStringheAsync(Window win)
        {
            // A load requested while another is running is dropped here, not queued. The running
            // load starts it on completion when the game or tab changed meanwhile.
            if (string.IsNullOrEmpty(_gameId) || _busy) return;
            // The flag is set before the worker starts, so a second click is dropped. The callback
            // clears it first, so the retry below can run.
            _busy = true;
            SetBusy(win, true);
            var esito = win.FindName("LabEsito") as TextBlock;
            if (esito != null) esito.Text = "Caricamento stringhe...";

            // Hub and game id are read on the UI thread, so the worker only uses its own copies.
            string hub = AccountUiActions.GetHub();
            string gid = _gameId;
            System.Threading.Tasks.Task.Run(delegate
            {
                var r = LabClient.ListStrings(hub, gid);
                win.Dispatcher.BeginInvoke(new Action(delegate
                {
                    _busy = false;
                    SetBusy(win, false);
                    // Strings for a game or tab no longer shown are not drawn. The load dropped
                    // meanwhile runs now for what is shown.
                    if (_vistaPatch || !string.Equals(gid, _gameId, StringComparison.OrdinalIgnoreCase))
                    {
                        if (esito != null) esito.Text = "";
                        if (_vistaPatch) CaricaPatchAsync(win, true); else CaricaStringheAsync(win);
                        return;
                    }
                    // Reached only when the strings tab is still shown for the same game.
                    DisegnaStringhe(win, r);
                }));
            });
        }

        /// <summary>
        /// Runs in three stages. Unsupported kinds show a message without touching the network or
        /// _busy. A package already ready for this game is redrawn as is. Otherwise EnsurePublished
        /// runs with progress reports, then the overlay is applied, and the outcome is drawn on the
        /// UI thread.
        /// </summary>
        private static void CaricaPatchAsync(Window win, bool forceEnsure)
        {
            if (string.IsNullOrEmpty(_gameId) || _busy) return;
            string kind = LabPatchService.SupportKind(_gameId);
            // The final false hides the retry button, since retrying cannot change the support
            // kind.
            if (kind == "non_ancora" || kind == "sconosciuto")
            {
                ImpostaVuotoPatch(win, true, "Pacchetto non disponibile",
                    kind == "non_ancora"
                        ? "Per questo gioco la lettura diretta della patch arriva in una prossima versione."
                        : "Gioco non supportato nel Laboratorio.",
                    false);
                return;
            }
            // The download is skipped only when it is not forced and the ready package belongs to
            // the current game.
            if (!forceEnsure && _patchPronto && string.Equals(_patchGameId, _gameId, StringComparison.OrdinalIgnoreCase))
            {
                DisegnaPatchPage(win);
                return;
            }

            _busy = true;
            SetBusy(win, true);
            var esito = win.FindName("LabEsito") as TextBlock;
            if (esito != null) esito.Text = "Scarico l'ultima traduzione pubblicata...";

            string hub = AccountUiActions.GetHub();
            string gid = _gameId;
            // Looked up on the UI thread; it is null when the id is not in the stored array, and
            // it is passed on as is.
            CatalogGame game = FindGame(gid);
            System.Threading.Tasks.Task.Run(delegate
            {
                // Each progress report is sent to the dispatcher before the TextBlock is touched.
                // For example, pct 40 with message m shows "m (40%)".
                var r = LabPatchService.EnsurePublished(gid, game, hub, delegate(int pct, string msg)
                {
                    win.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        if (esito != null) esito.Text = msg + " (" + pct + "%)";
                    }));
                });
                // The overlay step runs only on success with a data file name. Its outcome is not
                // inspected, so the page is drawn either way.
                if (r.Ok && !string.IsNullOrEmpty(r.FileDati))
                {
                    LabPatchService.DownloadAndApplyOverlay(hub, gid, r.FileDati);
                }
                win.Dispatcher.BeginInvoke(new Action(delegate
                {
                    _busy = false;
                    SetBusy(win, false);
                    // A package for a game or tab no longer shown is not drawn. The load dropped
                    // meanwhile runs now for what is shown.
                    if (!_vistaPatch || !string.Equals(gid, _gameId, StringComparison.OrdinalIgnoreCase))
                    {
                        if (esito != null) esito.Text = "";
                        if (_vistaPatch) CaricaPatchAsync(win, true); else CaricaStringheAsync(win);
                        return;
                    }
                    // On failure the package is marked not ready and the retry button is shown.
                    // The server message is used when one is present.
                    if (!r.Ok)
                    {
                        _patchPronto = false;
                        ImpostaVuotoPatch(win, true, "Pacchetto non disponibile",
                            r.Messaggio ?? "Non riesco a scaricare le stringhe del pacchetto online.", true);
                        if (esito != null) esito.Text = r.Messaggio ?? "Traduzione online non disponibile.";
                        return;
                    }
                    // Success binds readiness to this game and returns to the first page.
                    _patchPronto = true;
                    _patchGameId = gid;
                    _patchSkip = 0;
                    ImpostaVuotoPatch(win, false, null, null, false);
                    if (esito != null)
                        esito.Text = "Traduzione online v" + r.Versione + (r.Cached ? " (cache)" : "") + ".";
                    DisegnaPatchPage(win);
                }));
            });
        }

        /// <summary>
        /// Runs synchronously on the UI thread with the current search text. It returns without
        /// clearing anything when the package is not ready or no game is open.
        /// </summary>
        private static void DisegnaPatchPage(Window win)
        {
            var panel = win.FindName("ListaLabPatch") as Panel;
            if (panel == null || string.IsNullOrEmpty(_gameId) || !_patchPronto) return;
            panel.Children.Clear();

            var cerca = win.FindName("LabPatchCerca") as TextBox;
            string q = cerca != null ? cerca.Text : "";
            LabPatchPage page = LabPatchService.Search(_gameId, q, _patchSkip, PatchTake);
            // With zero matches, the text depends on the query: a blank query means the package
            // itself has no readable strings.
            if (page.Total == 0)
            {
                ImpostaVuotoPatch(win, true, "Nessuna stringa",
                    string.IsNullOrWhiteSpace(q) ? "Nel pacchetto non ci sono stringhe leggibili." : "Nessuna stringa corrisponde alla ricerca.",
                    false);
                SetVis(win, "LabPatchPaginazione", false);
                return;
            }
            ImpostaVuotoPatch(win, false, null, null, false);
            // Shows the list again after an earlier empty state.
            SetVis(win, "ListaLabPatch", true);

            foreach (var v in page.Voci)
                panel.Children.Add(CartaPatch(win, v));

            var pag = win.FindName("LabPatchPaginazione") as FrameworkElement;
            var info = win.FindName("LabPatchPaginaInfo") as TextBlock;
            var prev = win.FindName("BtnLabPatchPrev") as Button;
            var next = win.FindName("BtnLabPatchNext") as Button;
            if (pag != null) pag.Visibility = Visibility.Visible;
            if (info != null)
                info.Text = "  " + (_patchSkip + 1) + "–" + Math.Min(_patchSkip + page.Voci.Length, page.Total) + " di " + page.Total + "  ";
            if (prev != null) prev.IsEnabled = _patchSkip > 0;
            // Next stays enabled only while another page follows: 80 + 40 = 120 is not below 95,
            // so it is disabled on that page.
            if (next != null) next.IsEnabled = _patchSkip + PatchTake < page.Total;
        }

        /// <summary>
        /// Builds one package entry: the source text and the "IT:" line in a stretching column, and
        /// a fixed-width correction button in the column on the right.
        /// </summary>
        private static Border CartaPatch(Window win, LabPatchVoce v)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = Brush("#B31A1922"),
                BorderBrush = Brush("#33E6C27A"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 10)
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = v.SourceText ?? "", Foreground = Brush("#EFE9DD"), FontSize = 13, TextWrapping = TextWrapping.Wrap });
            text.Children.Add(new TextBlock
            {
                Text = "IT: " + v.TextIt,
                Foreground = Brush("#E6C27A"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });
            Grid.SetColumn(text, 0);
            grid.Children.Add(text);

            var btn = new Button
            {
                Content = "Correggi",
                Height = 32,
                Width = 110,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // FindResource throws when the key is missing. The catch leaves the button with its
            // default style in that case.
            try { btn.Style = win.FindResource("Oro") as Style; } catch { }
            // The delegate captures this entry, so each button opens a correction for its own
            // phrase.
            btn.Click += delegate { CorrezioneDaPatchAsync(win, v); };
            Grid.SetColumn(btn, 1);
            grid.Children.Add(btn);

            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Needs a stored token, otherwise the account view is shown. The server is asked for a lab
        /// string matching the phrase's text, key and context. A 401 clears the stored session and
        /// asks for login. A success needs a positive id and then opens that string's detail.
        /// </summary>
        private static void CorrezioneDaPatchAsync(Window win, LabPatchVoce v)
        {
            AccountSession s = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            if (string.IsNullOrWhiteSpace(s.Token))
            {
                ChiediAccount(win);
                return;
            }
            var esito = win.FindName("LabEsito") as TextBlock;
            if (esito != null) esito.Text = "Apertura correzione...";

            string hub = AccountUiActions.GetHub();
            string token = s.Token;
            string gid = _gameId;
            System.Threading.Tasks.Task.Run(delegate
            {
                var r = LabClient.FromPatch(hub, token, gid, v.SourceText, v.SourceKey, v.Context);
                win.Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (r.Status == 401)
                    {
                        AuthClient.ClearSession(LauncherPaths.ConfigFile);
                        AccountUiActions.Sync(win);
                        ChiediAccount(win);
                        return;
                    }
                    if (!r.Ok || r.Id <= 0)
                    {
                        if (esito != null) esito.Text = r.Error ?? "Apertura non riuscita.";
                        return;
                    }
                    // Only the fields that ApriDettaglio reads are filled: id, source, context and
                    // key.
                    var item = new LabStringItem
                    {
                        Id = r.Id,
                        GameId = gid,
                        Source = v.SourceText,
                        Context = v.Context,
                        Key = v.SourceKey
                    };
                    ApriDettaglio(win, item);
                }));
            });
        }

        /// <summary>
        /// Hiding the empty state also hides the retry button. Showing it updates the title and
        /// body only where a non-null text is given, keeping the previous text otherwise. It sets
        /// the retry button as asked and clears any cards left in the list.
        /// </summary>
        private static void ImpostaVuotoPatch(Window win, bool visibile, string titolo, string corpo, bool riprova)
        {
            SetVis(win, "LabPatchVuotoBox", visibile);
            if (!visibile)
            {
                SetVis(win, "BtnLabPatchRiprova", false);
                return;
            }
            var t = win.FindName("LabPatchVuotoTitolo") as TextBlock;
            var v = win.FindName("LabPatchVuoto") as TextBlock;
            if (t != null && titolo != null) t.Text = titolo;
            if (v != null && corpo != null) v.Text = corpo;
            SetVis(win, "BtnLabPatchRiprova", riprova);
            var panel = win.FindName("ListaLabPatch") as Panel;
            if (panel != null) panel.Children.Clear();
        }

        /// <summary>
        /// Has three outcomes: an error shown in the empty box, an empty list with its own message,
        /// or one clickable card per string.
        /// </summary>
        private static void DisegnaStringhe(Window win, LabStringsResult r)
        {
            var panel = win.FindName("ListaLabStringhe") as Panel;
            var vuotoBox = win.FindName("LabVuotoBox") as FrameworkElement;
            var vuoto = win.FindName("LabVuoto") as TextBlock;
            var esito = win.FindName("LabEsito") as TextBlock;
            if (panel == null) return;
            panel.Children.Clear();

            if (!r.Ok)
            {
                if (vuotoBox != null) vuotoBox.Visibility = Visibility.Visible;
                if (vuoto != null) vuoto.Text = r.Error ?? "Laboratorio non raggiungibile.";
                if (esito != null) esito.Text = "";
                return;
            }
            var items = r.Items ?? new LabStringItem[0];
            // The count is written even for an empty list, giving "0 stringhe.".
            if (esito != null) esito.Text = items.Length + " stringhe.";
            if (items.Length == 0)
            {
                if (vuotoBox != null) vuotoBox.Visibility = Visibility.Visible;
                if (vuoto != null) vuoto.Text = "Nessuna proposta dalla community per questo gioco.";
                return;
            }
            if (vuotoBox != null) vuotoBox.Visibility = Visibility.Collapsed;

            foreach (var it in items)
            {
                var card = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Background = Brush("#99141218"),
                    BorderBrush = Brush("#14FFFFFF"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(14, 12, 14, 12),
                    Margin = new Thickness(0, 0, 0, 8),
                    Cursor = Cursors.Hand
                };
                var stack = new StackPanel();
                // The context appears in upper case above the source text, and only when it is
                // present.
                if (!string.IsNullOrEmpty(it.Context))
                    stack.Children.Add(new TextBlock { Text = it.Context.ToUpperInvariant(), Foreground = Brush("#877E6D"), FontSize = 10, FontWeight = FontWeights.Bold });
                stack.Children.Add(new TextBlock { Text = it.Source ?? "", Foreground = Brush("#EFE9DD"), FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
                // The proposal count line is added only when there is at least one proposal.
                if (it.Proposals > 0)
                    stack.Children.Add(new TextBlock { Text = it.Proposals + " proposte", Foreground = Brush("#E6C27A"), FontSize = 11, Margin = new Thickness(0, 6, 0, 0) });
                card.Child = stack;
                // Marks the routed event handled so it stops bubbling to parent elements, then
                // opens the detail for this card's item.
                card.MouseLeftButtonUp += delegate(object s, System.Windows.Input.MouseButtonEventArgs e) { e.Handled = true; ApriDettaglio(win, it); };
                panel.Children.Add(card);
            }
        }

        /// <summary>
        /// Sets _sel before starting the request, so the callback can tell whether this string is
        /// still open. The token is read without a sign-in check and passed as stored, so proposals
        /// are listed even without an account.
        /// </summary>
        private static void ApriDettaglio(Window win, LabStringItem item)
        {
            _sel = item;
            MostraDettaglio(win);
            var meta = win.FindName("LabDettaglioMeta") as TextBlock;
            var fonte = win.FindName("LabDettaglioFonte") as TextBlock;
            var attuale = win.FindName("LabDettaglioAttuale") as TextBlock;
            var esito = win.FindName("LabDettaglioEsito") as TextBlock;
            var testo = win.FindName("LabPropostaTesto") as TextBox;
            var nota = win.FindName("LabPropostaNota") as TextBox;
            // For example, context "menu" with key "k1" gives "menu · k1"; with no key it is just
            // "menu".
            if (meta != null) meta.Text = item.Context + (string.IsNullOrEmpty(item.Key) ? "" : " · " + item.Key);
            if (fonte != null) fonte.Text = item.Source ?? "";
            if (attuale != null) attuale.Text = "Caricamento...";
            if (esito != null) esito.Text = "Caricamento proposte...";
            // The input fields are cleared each time a detail opens. This includes reopening after
            // a vote or a highlight, which discards any text being typed.
            if (testo != null) testo.Text = "";
            if (nota != null) nota.Text = "";

            string hub = AccountUiActions.GetHub();
            string token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            string sid = item.Id.ToString();
            System.Threading.Tasks.Task.Run(delegate
            {
                LabProposalsResult r = LabClient.ListProposals(hub, sid, token);
                // Proposals are drawn only while this string is still the one open.
                win.Dispatcher.BeginInvoke(new Action(delegate { if (_sel == item) DisegnaProposte(win, r); }));
            });
        }

        /// <summary>
        /// Builds one card per proposal, with status badges, text and meta, a vote chip, its
        /// comments and a comment box. Admins and guardians of the open game also get a highlight
        /// button on pending proposals. Hub and token are read once for all the comment loads.
        /// </summary>
        private static void DisegnaProposte(Window win, LabProposalsResult r)
        {
            var panel = win.FindName("ListaLabProposte") as Panel;
            var esito = win.FindName("LabDettaglioEsito") as TextBlock;
            var attuale = win.FindName("LabDettaglioAttuale") as TextBlock;
            if (panel == null) return;
            panel.Children.Clear();
            if (!r.Ok)
            {
                if (esito != null) esito.Text = r.Error ?? "Proposte non raggiungibili.";
                if (attuale != null) attuale.Text = "—";
                return;
            }
            if (attuale != null)
                attuale.Text = string.IsNullOrWhiteSpace(r.CurrentItalian)
                    ? "Nessuna traduzione accettata ancora."
                    : r.CurrentItalian;
            var prop = r.Items ?? new LabProposalItem[0];
            // The empty-list text points the user to the proposal form below.
            if (esito != null) esito.Text = prop.Length == 0 ? "Nessuna proposta ancora. Scrivine una sotto." : prop.Length + " proposte.";

            string hub = AccountUiActions.GetHub();
            string token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;

            foreach (var pr in prop)
            {
                var c = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Background = Brush("#B31A1922"),
                    BorderBrush = Brush("#1AFFFFFF"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(12, 10, 12, 10),
                    Margin = new Thickness(0, 0, 0, 10)
                };
                var st = new StackPanel();
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var textCol = new StackPanel();
                if (pr.Highlighted)
                    textCol.Children.Add(new TextBlock { Text = "★ EVIDENZIATA", Foreground = Brush("#F4D8A0"), FontSize = 9, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
                // Any status other than "pending" is shown as an upper-case badge, and an empty
                // status shows none.
                if (!string.IsNullOrEmpty(pr.Status) && !string.Equals(pr.Status, "pending", StringComparison.OrdinalIgnoreCase))
                    textCol.Children.Add(new TextBlock { Text = pr.Status.ToUpperInvariant(), Foreground = Brush("#E6C27A"), FontSize = 9, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
                textCol.Children.Add(new TextBlock { Text = pr.Text ?? "", Foreground = Brush("#EFE9DD"), FontSize = 13, TextWrapping = TextWrapping.Wrap });
                // Parts are joined with " · " and only present parts are used. For example,
                // nickname "nick", note "n" and a screenshot give "nick · n · con screenshot";
                // with only a screenshot it is "con screenshot".
                string meta = pr.Nickname ?? "";
                if (!string.IsNullOrEmpty(pr.Note)) meta += (meta.Length > 0 ? " · " : "") + pr.Note;
                if (pr.HasScreenshot) meta += (meta.Length > 0 ? " · " : "") + "con screenshot";
                if (!string.IsNullOrEmpty(meta))
                    textCol.Children.Add(new TextBlock { Text = meta, Foreground = Brush("#9C9382"), FontSize = 11, Margin = new Thickness(0, 4, 0, 0) });
                Grid.SetColumn(textCol, 0);
                grid.Children.Add(textCol);

                // The user's own proposal gets a dimmed chip that ignores clicks, because hit
                // testing is off, and a "Tua · " prefix, for example "Tua · 3★". A proposal
                // already voted on gets a different background.
                var voto = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(12, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    Background = pr.Voted ? Brush("#33E6C27A") : Brush("#2AE6C27A"),
                    Cursor = pr.Mine ? Cursors.Arrow : Cursors.Hand,
                    IsHitTestVisible = !pr.Mine,
                    Opacity = pr.Mine ? 0.7 : 1.0,
                    Child = new TextBlock { Text = (pr.Mine ? "Tua · " : "") + pr.Votes + "★", Foreground = Brush("#E6C27A"), FontWeight = FontWeights.Bold, FontSize = 11 }
                };
                // Only other users' proposals get a vote handler.
                if (!pr.Mine)
                {
                    int pid = pr.Id;
                    voto.MouseLeftButtonUp += delegate(object s, System.Windows.Input.MouseButtonEventArgs e) { e.Handled = true; VotaPropostaAsync(win, pid); };
                }
                Grid.SetColumn(voto, 1);
                grid.Children.Add(voto);
                st.Children.Add(grid);

                var commentsHost = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
                st.Children.Add(commentsHost);
                // Each proposal starts its own background comment request, so n proposals give n
                // requests.
                CaricaCommentiInto(win, commentsHost, pr.Id, hub, token);

                var cmtRow = new Grid { Margin = new Thickness(0, 8, 0, 0) };
                cmtRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                cmtRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var cmtBox = new TextBox
                {
                    Style = win.TryFindResource("Campo") as Style,
                    Height = 32,
                    FontSize = 11,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Padding = new Thickness(10, 0, 10, 0)
                };
                // The comment box text is read at click time, not when the card is built.
                int proposalId = pr.Id;
                var cmtBtn = new Button
                {
                    Style = win.TryFindResource("Rosso") as Style,
                    Content = "Commenta",
                    Height = 32,
                    Padding = new Thickness(12, 0, 12, 0),
                    FontSize = 11,
                    Margin = new Thickness(8, 0, 0, 0),
                    Cursor = Cursors.Hand
                };
                cmtBtn.Click += delegate { InviaCommentoAsync(win, proposalId, cmtBox.Text, commentsHost, cmtBox); };
                Grid.SetColumn(cmtBox, 0);
                Grid.SetColumn(cmtBtn, 1);
                cmtRow.Children.Add(cmtBox);
                cmtRow.Children.Add(cmtBtn);
                st.Children.Add(cmtRow);

                // The session is read again for each proposal. Moderation controls require an
                // admin session or guardianship of the open game, and they appear only on pending
                // proposals.
                bool puo = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Admin || GuardianUiActions.IsGuardianOf(_gameId);
                if (puo && string.Equals(pr.Status, "pending", StringComparison.OrdinalIgnoreCase))
                {
                    var strip = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                    int pid = pr.Id;
                    bool hi = pr.Highlighted;
                    var hlBtn = new Button
                    {
                        Style = win.TryFindResource("Rosso") as Style,
                        Content = hi ? "Togli evidenza" : "Evidenzia",
                        Height = 30,
                        Padding = new Thickness(10, 0, 10, 0),
                        FontSize = 11,
                        Cursor = Cursors.Hand,
                        Margin = new Thickness(0, 0, 8, 0)
                    };
                    // The handler asks for the opposite of the state the card was drawn with.
                    hlBtn.Click += delegate { HighlightAsync(win, pid, !hi); };
                    strip.Children.Add(hlBtn);
                    st.Children.Add(strip);
                }

                c.Child = st;
                panel.Children.Add(c);
            }
        }

        /// <summary>
        /// There is no sign-in check here. A failure is shown in a message box, and in every case
        /// the open detail is reloaded so the card shows the server state.
        /// </summary>
        private static void HighlightAsync(Window win, int proposalId, bool highlighted)
        {
            string hub = AccountUiActions.GetHub();
            string token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            System.Threading.Tasks.Task.Run(delegate
            {
                LabMutateResult r = GuardianClient.Highlight(hub, token, proposalId, highlighted);
                win.Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (!r.Ok) MessageBox.Show(win, r.Error ?? "Operazione non riuscita.", "Lab", MessageBoxButton.OK, MessageBoxImage.Information);
                    if (_sel != null) ApriDettaglio(win, _sel);
                }));
            });
        }

        /// <summary>
        /// Shows a placeholder line and replaces it when the request returns. The panel to fill is
        /// captured, so the result lands in the same card it was started for.
        /// </summary>
        private static void CaricaCommentiInto(Window win, Panel host, int proposalId, string hub, string token)
        {
            if (host == null) return;
            host.Children.Clear();
            host.Children.Add(new TextBlock { Text = "Commenti…", Foreground = Brush("#6E6656"), FontSize = 10 });
            System.Threading.Tasks.Task.Run(delegate
            {
                LabCommentsResult r = LabClient.ListComments(hub, proposalId.ToString(), token);
                win.Dispatcher.BeginInvoke(new Action(delegate
                {
                    host.Children.Clear();
                    if (!r.Ok)
                    {
                        host.Children.Add(new TextBlock { Text = r.Error ?? "Commenti non disponibili.", Foreground = Brush("#877E6D"), FontSize = 10 });
                        return;
                    }
                    var items = r.Items ?? new LabCommentItem[0];
                    if (items.Length == 0)
                    {
                        host.Children.Add(new TextBlock { Text = "Nessun commento. Scrivi una nota breve (non è un forum).", Foreground = Brush("#6E6656"), FontSize = 10 });
                        return;
                    }
                    // A missing nickname is shown as "Utente".
                    foreach (var cm in items)
                    {
                        host.Children.Add(new TextBlock
                        {
                            Text = (cm.Nickname ?? "Utente") + ": " + cm.Body,
                            Foreground = Brush("#B8A57A"),
                            FontSize = 11,
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(0, 0, 0, 3)
                        });
                    }
                }));
            });
        }

        /// <summary>
        /// Needs a stored token. The body is the text taken at click time. A failure is shown in a
        /// message box and leaves the text in the box. A success clears the box and reloads only
        /// this proposal's comments.
        /// </summary>
        private static void InviaCommentoAsync(Window win, int proposalId, string body, Panel host, TextBox box)
        {
            AccountSession s = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            if (string.IsNullOrWhiteSpace(s.Token)) { ChiediAccount(win); return; }
            string hub = AccountUiActions.GetHub();
            string token = s.Token;
            System.Threading.Tasks.Task.Run(delegate
            {
                LabMutateResult r = LabClient.SendComment(hub, token, proposalId.ToString(), body);
                win.Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (!r.Ok)
                    {
                        MessageBox.Show(win, r.Error ?? "Commento non inviato.", "Laboratorio", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    if (box != null) box.Text = "";
                    CaricaCommentiInto(win, host, proposalId, hub, token);
                }));
            });
        }

        /// <summary>
        /// Sends a toggle for the proposal's vote. A 401 clears the session and asks for login, and
        /// an error goes to the detail status line. A success reopens the detail so vote counts and
        /// chip state are reloaded.
        /// </summary>
        private static void VotaPropostaAsync(Window win, int proposalId)
        {
            AccountSession s = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            if (string.IsNullOrWhiteSpace(s.Token)) { ChiediAccount(win); return; }
            string hub = AccountUiActions.GetHub();
            string token = s.Token;
            System.Threading.Tasks.Task.Run(delegate
            {
                var r = LabClient.ToggleVote(hub, token, proposalId.ToString());
                win.Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (r.Status == 401)
                    {
                        AuthClient.ClearSession(LauncherPaths.ConfigFile);
                        AccountUiActions.Sync(win);
                        ChiediAccount(win);
                        return;
                    }
                    if (!r.Ok)
                    {
                        var esito = win.FindName("LabDettaglioEsito") as TextBlock;
                        if (esito != null) esito.Text = r.Error ?? "Voto non riuscito.";
                        return;
                    }
                    if (_sel != null) ApriDettaglio(win, _sel);
                }));
            });
        }

        /// <summary>
        /// Reads the proposal and note before checking the session. The string id is taken from
        /// _sel when sending. On success both fields are cleared and the detail is reopened to show
        /// the new proposal.
        /// </summary>
        private static void InviaPropostaAsync(Window win)
        {
            if (_sel == null) return;
            var testo = win.FindName("LabPropostaTesto") as TextBox;
            var nota = win.FindName("LabPropostaNota") as TextBox;
            var esito = win.FindName("LabDettaglioEsito") as TextBlock;
            string text = testo != null ? testo.Text : "";
            string note = nota != null ? nota.Text : "";

            AccountSession s = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            if (string.IsNullOrWhiteSpace(s.Token))
            {
                ChiediAccount(win);
                return;
            }
            if (esito != null) esito.Text = "Invio...";
            string hub = AccountUiActions.GetHub();
            string token = s.Token;
            string sid = _sel.Id.ToString();
            System.Threading.Tasks.Task.Run(delegate
            {
                var r = LabClient.SendProposal(hub, token, sid, text, note);
                win.Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (r.Status == 401)
                    {
                        AuthClient.ClearSession(LauncherPaths.ConfigFile);
                        AccountUiActions.Sync(win);
                        ChiediAccount(win);
                        return;
                    }
                    if (!r.Ok)
                    {
                        if (esito != null) esito.Text = r.Error ?? "Invio non riuscito.";
                        return;
                    }
                    if (testo != null) testo.Text = "";
                    if (nota != null) nota.Text = "";
                    if (esito != null) esito.Text = "Proposta inviata.";
                    if (_sel != null) ApriDettaglio(win, _sel);
                }));
            });
        }

        /// <summary>
        /// Checks the account entry in the window's navigation and sets its message. It does not
        /// retry the action that needed the login.
        /// </summary>
        private static void ChiediAccount(Window win)
        {
            var voceAccount = win.FindName("VoceAccount") as System.Windows.Controls.RadioButton;
            if (voceAccount != null) voceAccount.IsChecked = true;
            var accEsito = win.FindName("AccountEsito") as TextBlock;
            if (accEsito != null) accEsito.Text = "Accedi o registrati per votare o proporre traduzioni.";
        }

        /// <summary>
        /// A single busy indicator on the list panel serves both the strings load and the package
        /// load.
        /// </summary>
        private static void SetBusy(Window win, bool on)
        {
            var b = win.FindName("LabListaBusy") as FrameworkElement;
            if (b != null) b.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Elements that are not found, or are not FrameworkElements, are ignored.
        /// </summary>
        private static void SetVis(Window win, string name, bool visible)
        {
            var el = win.FindName(name) as FrameworkElement;
            if (el != null) el.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Parses a colour string with BrushConverter, creating a new converter and a new brush on
        /// every call.
        /// </summary>
        private static Brush Brush(string hex) =>
            (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);

        /// <summary>
        /// Starts as an empty array, so FindGame and DisegnaGiochi can iterate before OnShow stores
        /// the real list.
        /// </summary>
        private static CatalogGame[] _games = new CatalogGame[0];
    }
}
