/*
 * Runs the ticket page and the admin sections beside it, all inside one window whose parts are
 * found by name with FindName. Wire attaches the click handlers. OnShow and MostraTab then choose
 * a section from the admin flag in the stored session, and each section loads its data in the same
 * way: it reads the hub and token on the UI thread, calls an HTTP client inside Task.Run, and
 * draws the result through Dispatcher.BeginInvoke. The static fields hold the shared state: the
 * loaded ticket list, the open ticket and its messages, three filters, the active tab and the
 * message being edited. Disegna rebuilds the grouped ticket cards from the list and the filters.
 * Callbacks compare their captured ticket id with the open ticket, so they can drop replies that
 * come back after the user has left that ticket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GarsaZo.Core.Http;
using GarsaZo.Core.IO;

namespace GarsaZo.App
{
    /// <summary>
    /// Una sola pagina utenti: admin vede la coda; il resto e' uguale.
    /// </summary>
    internal static class AdminUiActions
    {
        /// <summary>
        /// Last list received by CaricaAsync. A null Items value is stored as an empty array, so
        /// Disegna and the board counters can read Length without a null check.
        /// </summary>
        private static ReportItem[] _elenco = new ReportItem[0];
        /// <summary>
        /// Ticket shown in the detail panel, or null while the list is shown. Async callbacks
        /// compare their captured id with _sel.Id to drop stale replies. When a detail or message
        /// reply carries a Report, the server's copy replaces this one.
        /// </summary>
        private static ReportItem _sel;
        /// <summary>
        /// Messages of the open ticket as last drawn. Each successful detail load or send replaces
        /// the whole array with the server's list.
        /// </summary>
        private static ReportMessage[] _messaggi = new ReportMessage[0];
        // Vuoto = tutti. Valori: coda | in_progress | done | ignored; gioco = game id (lowercase).
        private static string _filtroStato = "coda";
        /// <summary>
        /// Stored already normalised through NormTipo. Any unrecognised type maps to "error", and
        /// the board also offers a "glossary" value besides the two listed here.
        /// </summary>
        private static string _filtroTipo = "";   // error | broken | (vuoto = tutti)
        /// <summary>
        /// Lowercased game id, or "" for every game. The value "_" selects tickets that have no
        /// game id, because PassaFiltro maps an empty id to "_".
        /// </summary>
        private static string _filtroGioco = "";
        // Sezioni dell'admin: segnalazioni (default) | visibilita.
        private static string _tab = "segnalazioni";
        // Messaggio in modifica nel ticket (0 = nessuno).
        private static int _editMsgId;

        /// <summary>
        /// Each += adds another handler, so calling Wire twice on the same window makes every click
        /// run its action twice. Any button the window does not contain is skipped without error.
        /// </summary>
        public static void Wire(Window win)
        {
            if (win.FindName("BtnRicaricaSegnalazioni") is Button bRefresh)
                bRefresh.Click += (s, e) => CaricaAsync(win);
            if (win.FindName("BtnSegnalaIndietro") is Button bBack)
                bBack.Click += (s, e) => MostraLista(win);
            if (win.FindName("BtnEliminaSegnalazione") is Button bDel)
                bDel.Click += (s, e) => EliminaAsync(win);
            if (win.FindName("BtnInviaRispostaTicket") is Button bReply)
                bReply.Click += (s, e) => InviaMessaggioAsync(win);
            if (win.FindName("BtnAnnullaModificaTicket") is Button bCancelEdit)
                bCancelEdit.Click += (s, e) => AnnullaModifica(win);
            // Each status string is sent to the server as it is. "open" is a ticket status, not
            // the "coda" list filter, which covers both open and in_progress.
            WireStatus(win, "BtnStatoAperta", "open");
            WireStatus(win, "BtnStatoCorso", "in_progress");
            WireStatus(win, "BtnStatoSistemata", "done");
            WireStatus(win, "BtnStatoIgnorata", "ignored");
            if (win.FindName("BtnRicaricaVisibilita") is Button bVis)
                bVis.Click += (s, e) => CaricaVisibilitaAsync(win);
            if (win.FindName("AdminTabSegnalazioni") is Button tS)
                tS.Click += (s, e) => MostraTab(win, "segnalazioni");
            if (win.FindName("AdminTabVisibilita") is Button tV)
                tV.Click += (s, e) => MostraTab(win, "visibilita");
            if (win.FindName("AdminTabRoadmap") is Button tR)
                tR.Click += (s, e) => MostraTab(win, "roadmap");
            if (win.FindName("AdminTabGlossario") is Button tG)
                tG.Click += (s, e) => MostraTab(win, "glossario");
            if (win.FindName("BtnAdminGlossarioRicarica") is Button bG)
                bG.Click += (s, e) => CaricaGlossarioAdminAsync(win);
            if (win.FindName("AdminTabBeta") is Button tB)
                tB.Click += (s, e) => MostraTab(win, "beta");
            if (win.FindName("AdminTabEvent") is Button tE)
                tE.Click += (s, e) => MostraTab(win, "events");
            if (win.FindName("AdminTabGuardian") is Button tG2)
                tG2.Click += (s, e) => MostraTab(win, "guardian");
        }

        /// <summary>
        /// Each button's lambda captures its own status string, so the four calls above give four
        /// independent handlers.
        /// </summary>
        private static void WireStatus(Window win, string btnName, string status)
        {
            if (win.FindName(btnName) is Button b)
                b.Click += (s, e) => ImpostaStatoAsync(win, status);
        }

        /// <summary>
        /// SyncUi runs first so that the title, the texts and the visible tab boxes match the
        /// current role before MostraTab draws anything. _tab may still name an admin section from
        /// an earlier session, so a non-admin session is sent back to the reports.
        /// </summary>
        public static void OnShow(Window win)
        {
            SyncUi(win);
            // Visibilita': solo admin. Se in sessione non lo sei, restiamo sulle segnalazioni.
            if (!ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Admin) _tab = "segnalazioni";
            MostraTab(win, _tab);
        }

        // ── Tabs interni admin: Segnalazioni | Visibilita' ─────────────────
        private static void MostraTab(Window win, string tab)
        {
            // The session is read again on every switch, so a logout or a change of role takes
            // effect the next time a tab is chosen.
            bool admin = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Admin;
            // Every admin-only tab falls back to the reports tab when the session is not admin.
            // For example, a non-admin "beta" request ends up drawing the ticket list.
            if ((tab == "visibilita" || tab == "roadmap" || tab == "glossario" || tab == "beta" || tab == "events" || tab == "guardian") && !admin) tab = "segnalazioni";
            _tab = tab;
            bool vis = tab == "visibilita";
            bool roa = tab == "roadmap";
            bool glos = tab == "glossario";
            bool beta = tab == "beta";
            bool ev = tab == "events";
            bool gu = tab == "guardian";
            // The reports tab is the fallback. Any name other than the six admin tabs, including
            // "segnalazioni" or an unknown string, shows the ticket list.
            bool seg = !vis && !roa && !glos && !beta && !ev && !gu;
            if (win.FindName("AdminListaPannello") is FrameworkElement fLst) fLst.Visibility = seg ? Visibility.Visible : Visibility.Collapsed;
            // Here the detail panel is only ever hidden, never shown. Leaving the reports tab
            // collapses it, and coming back goes through MostraLista, so the list returns instead
            // of the ticket that was open.
            if (win.FindName("AdminDettaglioPannello") is FrameworkElement fDet && !seg) fDet.Visibility = Visibility.Collapsed;
            if (win.FindName("AdminVisibilitaPannello") is FrameworkElement fVis) fVis.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
            if (win.FindName("AdminRoadmapPannello") is FrameworkElement fRoa) fRoa.Visibility = roa ? Visibility.Visible : Visibility.Collapsed;
            if (win.FindName("AdminGlossarioPannello") is FrameworkElement fGlos) fGlos.Visibility = glos ? Visibility.Visible : Visibility.Collapsed;
            if (win.FindName("AdminBetaPannello") is FrameworkElement fBeta) fBeta.Visibility = beta ? Visibility.Visible : Visibility.Collapsed;
            if (win.FindName("AdminEventPannello") is FrameworkElement fEv) fEv.Visibility = ev ? Visibility.Visible : Visibility.Collapsed;
            if (win.FindName("AdminGuardianPannello") is FrameworkElement fGu) fGu.Visibility = gu ? Visibility.Visible : Visibility.Collapsed;
            StyleTab(win, "AdminTabSegnalazioni", "AdminTabSegnalazioniLinea", seg);
            StyleTab(win, "AdminTabVisibilita", "AdminTabVisibilitaLinea", vis);
            StyleTab(win, "AdminTabRoadmap", "AdminTabRoadmapLinea", roa);
            StyleTab(win, "AdminTabGlossario", "AdminTabGlossarioLinea", glos);
            StyleTab(win, "AdminTabBeta", "AdminTabBetaLinea", beta);
            StyleTab(win, "AdminTabEvent", "AdminTabEventLinea", ev);
            StyleTab(win, "AdminTabGuardian", "AdminTabGuardianLinea", gu);
            // Every tab switch reloads that section from the server. The reports branch also calls
            // MostraLista, which clears _sel, so any reply still pending for the previously open
            // ticket is discarded.
            if (vis) CaricaVisibilitaAsync(win);
            else if (roa) RoadmapUiActions.OnShowAdmin(win);
            else if (glos) CaricaGlossarioAdminAsync(win);
            else if (beta) BetaUiActions.CaricaAdminAsync(win);
            else if (ev) EventUiActions.CaricaAdminAsync(win);
            else if (gu) GuardianUiActions.CaricaAdminAsync(win);
            else { MostraLista(win); CaricaAsync(win); }
        }

        /// <summary>
        /// The active tab gets the light text colour and a coloured underline. The other tabs get
        /// the muted text and an underline brush that differs only in that string.
        /// </summary>
        private static void StyleTab(Window win, string btnName, string lineName, bool active)
        {
            if (win.FindName(btnName) is Button b) b.Foreground = Brush(active ? "#EFE9DD" : "#B8A57A");
            if (win.FindName(lineName) is Border ln) ln.Background = Brush(active ? "#E6C27A" : "#00000000");
        }

        /// <summary>In modalita' admin la pagina e' la coda vera: via i tab "Le mie".</summary>
        public static void SyncUi(Window win)
        {
            // The session is read on every call, so the labels follow whatever role is stored at
            // the moment. Non-admin users get texts about their own submissions, and the status,
            // board and delete controls are hidden.
            bool admin = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Admin;
            if (win.FindName("AdminTitolo") is TextBlock t) t.Text = admin ? "Coda segnalazioni" : "Le mie segnalazioni";
            if (win.FindName("AdminSotto") is TextBlock su)
                su.Text = admin
                    ? "Ticket divisi per gioco. Filtra per stato e tipo, poi apri quello da sistemare."
                    : "Qui vedi le segnalazioni che hai inviato e a che punto sono.";
            if (win.FindName("AdminStatoModifica") is FrameworkElement sm) sm.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
            if (win.FindName("AdminBacheca") is FrameworkElement ba) ba.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
            if (win.FindName("BtnEliminaSegnalazione") is FrameworkElement bd) bd.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
            if (win.FindName("AdminSegnalaVuoto") is TextBlock vv) vv.Text = admin ? "Nessun ticket." : "Non hai ancora inviato ticket.";
            if (win.FindName("AdminTabVisibilitaBox") is FrameworkElement tb) tb.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
            if (win.FindName("AdminTabRoadmapBox") is FrameworkElement tr) tr.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
            if (win.FindName("AdminTabGlossarioBox") is FrameworkElement tg) tg.Visibility = Visibility.Collapsed;
            if (win.FindName("AdminTabBetaBox") is FrameworkElement tbt) tbt.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
            if (win.FindName("AdminTabEventBox") is FrameworkElement te) te.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
            if (win.FindName("AdminTabGuardianBox") is FrameworkElement tgu) tgu.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        }

        // ── Glossario (admin) ──────────────────────────────────────────────
        private static void CaricaGlossarioAdminAsync(Window win)
        {
            // The hub and the token are read on the UI thread before Task.Run, so the worker never
            // touches the window. Only proposals in the "PROPOSED" state are requested, and the
            // result is always drawn, with no check for a newer request.
            if (win.FindName("AdminGlossarioEsito") is TextBlock e) e.Text = "Caricamento...";
            string hub = AccountUiActions.GetHub();
            string token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            Task.Run(() =>
            {
                GlossaryProposalAdminItem[] items = LabClient.ListGlossaryProposalsAdmin(hub, token, "PROPOSED");
                win.Dispatcher.BeginInvoke(new Action(() => DisegnaGlossarioAdmin(win, items)));
            });
        }

        /// <summary>
        /// Rebuilds the glossary queue from scratch on every call. Each card shows the term pair
        /// and the author line, plus approve and reject buttons bound to that proposal's id.
        /// </summary>
        private static void DisegnaGlossarioAdmin(Window win, GlossaryProposalAdminItem[] items)
        {
            if (!(win.FindName("ListaAdminGlossario") is Panel p)) return;
            p.Children.Clear();
            // A null result is drawn as an empty queue. For example, three items give the status
            // text "3 proposte da revisionare." and hide the empty placeholder.
            items = items ?? new GlossaryProposalAdminItem[0];
            if (win.FindName("AdminGlossarioVuoto") is FrameworkElement vuoto) vuoto.Visibility = items.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (win.FindName("AdminGlossarioEsito") is TextBlock es) es.Text = items.Length == 0 ? "Coda vuota." : items.Length + " proposte da revisionare.";
            foreach (GlossaryProposalAdminItem it in items)
            {
                Border c = new Border
                {
                    CornerRadius = new CornerRadius(10), Background = Brush("#99141218"),
                    BorderBrush = Brush("#14FFFFFF"), BorderThickness = new Thickness(1),
                    Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 0, 8)
                };
                StackPanel sp = new StackPanel();
                sp.Children.Add(new TextBlock { Text = it.SourceTerm + " → " + it.ItalianTerm, Foreground = Brush("#EFE9DD"), FontSize = 15, FontWeight = FontWeights.SemiBold });
                sp.Children.Add(new TextBlock { Text = it.GameId + " · " + it.Nickname + (string.IsNullOrEmpty(it.Notes) ? "" : " · " + it.Notes), Foreground = Brush("#E6C27A"), FontSize = 11, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });
                StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
                // Copied into a local so that both button lambdas capture this card's proposal id.
                int id = it.Id;
                Button bOk = new Button { Style = win.TryFindResource("Oro") as Style, Content = "Approva", Width = 100, Height = 30, FontSize = 11, FontWeight = FontWeights.Bold, Cursor = Cursors.Hand, Foreground = Brush("#241703"), Margin = new Thickness(0, 0, 8, 0) };
                bOk.Click += (s, e) => ReviewGlossarioAsync(win, id, true);
                Button bNo = new Button { Style = win.TryFindResource("Rosso") as Style, Content = "Rifiuta", Width = 100, Height = 30, FontSize = 11, Cursor = Cursors.Hand };
                bNo.Click += (s, e) => ReviewGlossarioAsync(win, id, false);
                row.Children.Add(bOk); row.Children.Add(bNo);
                sp.Children.Add(row);
                c.Child = sp;
                p.Children.Add(c);
            }
        }

        /// <summary>
        /// Sends the decision with an empty note. On success it reloads the whole queue, so the
        /// reviewed proposal disappears because it is no longer "PROPOSED". On failure the list
        /// stays as it is and the server's error text is shown.
        /// </summary>
        private static void ReviewGlossarioAsync(Window win, int id, bool approve)
        {
            TextBlock esito = win.FindName("AdminGlossarioEsito") as TextBlock;
            if (esito != null) esito.Text = approve ? "Approvo..." : "Rifiuto...";
            string hub = AccountUiActions.GetHub();
            string token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            Task.Run(() =>
            {
                LabMutateResult r = LabClient.ReviewGlossary(hub, token, id, approve, "");
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!r.Ok) { if (esito != null) esito.Text = r.Error ?? "Operazione non riuscita."; return; }
                    if (esito != null) esito.Text = approve ? "Termine approvato." : "Proposta rifiutata.";
                    CaricaGlossarioAdminAsync(win);
                }));
            });
        }

        /// <summary>Contatore "nuove segnalazioni" sul tab Admin (numero ticket non letti).</summary>
        public static void RefreshBadge(Window win)
        {
            // When the session is not admin or has no token, the badge is hidden without any
            // network call.
            AccountSession s = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            if (!s.Admin || string.IsNullOrWhiteSpace(s.Token)) { SetBadge(win, 0); return; }
            string hub = AccountUiActions.GetHub();
            string token = s.Token;
            Task.Run(() =>
            {
                // The network count runs off the UI thread. Only SetBadge goes back to the
                // dispatcher, because it touches the window.
                int n = ReportsClient.UnreadCount(hub, token);
                win.Dispatcher.BeginInvoke(new Action(() => SetBadge(win, n)));
            });
        }

        /// <summary>
        /// Zero or less hides the badge. The number is capped for display, so 7 shows "7" and 150
        /// shows "99+".
        /// </summary>
        private static void SetBadge(Window win, int n)
        {
            if (win.FindName("BadgeSegnalazioniNuove") is FrameworkElement fe)
                fe.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (win.FindName("BadgeSegnalazioniNuoveN") is TextBlock tb)
                tb.Text = n > 99 ? "99+" : n.ToString();
        }

        /// <summary>
        /// Setting _sel to null makes every pending detail, send and status callback discard its
        /// reply, because each of them checks _sel first.
        /// </summary>
        private static void MostraLista(Window win)
        {
            if (win.FindName("AdminListaPannello") is FrameworkElement lst) lst.Visibility = Visibility.Visible;
            if (win.FindName("AdminDettaglioPannello") is FrameworkElement det) det.Visibility = Visibility.Collapsed;
            _sel = null;
        }

        /// <summary>
        /// Fills the header at once from the list item, then fetches the full detail and, when
        /// flagged, the screenshot in one background task. Edit mode is reset before
        /// SyncBottoneRisposta, so the send button opens as "Invia risposta".
        /// </summary>
        private static void MostraDettaglio(Window win, ReportItem item)
        {
            _sel = item;
            _editMsgId = 0;
            SyncBottoneRisposta(win);
            if (win.FindName("AdminListaPannello") is FrameworkElement lst) lst.Visibility = Visibility.Collapsed;
            if (win.FindName("AdminDettaglioPannello") is FrameworkElement det) det.Visibility = Visibility.Visible;

            if (win.FindName("AdminDettaglioTitolo") is TextBlock tt)
                tt.Text = !string.IsNullOrEmpty(item.GameName) ? item.GameName : (item.GameId ?? "Ticket");
            if (win.FindName("AdminDettaglioMeta") is TextBlock meta)
                meta.Text = (item.Type ?? "error") + " · " + (item.Status ?? "open")
                            + (string.IsNullOrEmpty(item.PatchVersion) ? "" : " · patch " + item.PatchVersion)
                            + (string.IsNullOrEmpty(item.CreatedAt) ? "" : " · " + item.CreatedAt);
            if (win.FindName("AdminDettaglioChi") is TextBlock tc)
                tc.Text = string.IsNullOrEmpty(item.Nickname) ? "" : "da " + item.Nickname;
            if (win.FindName("AdminDettaglioTesto") is TextBlock tx) tx.Text = item.Note ?? "";
            TextBlock esito = win.FindName("AdminDettaglioEsito") as TextBlock;
            if (esito != null) esito.Text = "Apertura...";

            // The previous ticket's image is cleared so that it does not show while this one
            // loads. The photo box is shown at once from HasScreenshot, and ImpostaFoto settles
            // the final state.
            if (win.FindName("AdminDettaglioFoto") is Image imgFoto) imgFoto.Source = null;
            if (win.FindName("AdminDettaglioNoFoto") is FrameworkElement noFoto) noFoto.Visibility = item.HasScreenshot ? Visibility.Collapsed : Visibility.Visible;
            if (win.FindName("AdminDettaglioFotoBox") is FrameworkElement fotoBox) fotoBox.Visibility = item.HasScreenshot ? Visibility.Visible : Visibility.Collapsed;

            // The admin flag goes to both GetDetail and GetScreenshot. The token is read from the
            // session again here rather than reused.
            bool admin = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Admin;
            SyncUi(win);
            string hub = AccountUiActions.GetHub();
            string token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            // The id and the screenshot flag are copied so that the worker never reads _sel, which
            // the UI thread may change while the request runs.
            int id = item.Id;
            bool hasShot = item.HasScreenshot;
            Task.Run(() =>
            {
                ReportDetailResult r = ReportsClient.GetDetail(hub, token, id, admin);
                // The screenshot is requested only when the list item is flagged, and only after
                // the detail call has returned, in the same task.
                byte[] shot = hasShot ? ReportsClient.GetScreenshot(hub, token, id, admin) : null;
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A reply for a ticket that is no longer open, after back or another ticket,
                    // is dropped.
                    if (_sel == null || _sel.Id != id) return;
                    // On failure only the error text changes. The message list and the image are
                    // not redrawn.
                    if (!r.Ok)
                    {
                        if (esito != null) esito.Text = r.Error ?? "Non riesco ad aprire la segnalazione.";
                        return;
                    }
                    if (r.Report != null)
                    {
                        // The server's copy becomes _sel, so later status changes and sends use
                        // it. The meta line is rebuilt from its type and status only.
                        _sel = r.Report;
                        if (win.FindName("AdminDettaglioTesto") is TextBlock txr) txr.Text = r.Report.Note ?? "";
                        if (win.FindName("AdminDettaglioMeta") is TextBlock mm)
                            mm.Text = (r.Report.Type ?? "error") + " · " + (r.Report.Status ?? "open");
                    }
                    _messaggi = r.Messages ?? new ReportMessage[0];
                    CompilaMessaggi(win, _messaggi);
                    ImpostaFoto(win, shot);
                    if (esito != null) esito.Text = "";
                    // Refreshed after the detail load so that the badge reflects the unread count
                    // the server reports once this ticket has been fetched.
                    RefreshBadge(win);
                }));
            });
        }

        /// <summary>
        /// A null or empty byte array and a decoding failure both end the same way: no image
        /// source, the photo box collapsed and the "no photo" placeholder shown.
        /// </summary>
        private static void ImpostaFoto(Window win, byte[] bytes)
        {
            if (!(win.FindName("AdminDettaglioFoto") is Image img)) return;
            if (bytes == null || bytes.Length == 0)
            {
                img.Source = null;
                if (win.FindName("AdminDettaglioFotoBox") is FrameworkElement boxVuoto) boxVuoto.Visibility = Visibility.Collapsed;
                if (win.FindName("AdminDettaglioNoFoto") is FrameworkElement noFotoVuoto) noFotoVuoto.Visibility = Visibility.Visible;
                return;
            }
            try
            {
                BitmapImage bmp = new BitmapImage();
                using (MemoryStream ms = new MemoryStream(bytes))
                {
                    bmp.BeginInit();
                    // OnLoad makes EndInit decode the whole image while the stream is still open.
                    // The MemoryStream can then be disposed at the end of the using block. Freeze
                    // makes the bitmap immutable, so it can be shared with the zoom window.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    bmp.Freeze();
                }
                img.Source = bmp;
                if (win.FindName("AdminDettaglioFotoBox") is FrameworkElement fotoBox)
                {
                    fotoBox.Visibility = Visibility.Visible;
                    fotoBox.Cursor = Cursors.Hand;
                    // Click per ingrandire: un solo handler agganciato al riquadro.
                    fotoBox.MouseLeftButtonUp -= FotoClick;
                    fotoBox.MouseLeftButtonUp += FotoClick;
                }
                if (win.FindName("AdminDettaglioNoFoto") is FrameworkElement noFoto) noFoto.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // Any exception from decoding or from setting the source falls back to the
                // placeholder state instead of propagating out of the dispatcher callback.
                img.Source = null;
                if (win.FindName("AdminDettaglioFotoBox") is FrameworkElement fotoBox) fotoBox.Visibility = Visibility.Collapsed;
                if (win.FindName("AdminDettaglioNoFoto") is FrameworkElement noFoto) noFoto.Visibility = Visibility.Visible;
            }
        }

        // ── Carosello ticket: messaggi (tipo Discord) ──────────────────────

        /// <summary>Screenshot grande in overlay: click o Escape per chiudere.</summary>
        private static void FotoClick(object sender, MouseButtonEventArgs e)
        {
            // Marks the click handled so it goes no further. It reads the image from the named
            // Image at click time rather than from a captured value, so it shows whichever
            // screenshot is loaded now and does nothing when there is none.
            e.Handled = true;
            Window owner = Window.GetWindow(sender as FrameworkElement);
            Image src = owner != null ? owner.FindName("AdminDettaglioFoto") as Image : null;
            if (src == null || src.Source == null) return;
            Window zoom = new Window
            {
                Owner = owner, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                WindowState = WindowState.Maximized, Background = Brush("#FA0A090B"),
                ShowInTaskbar = false, Cursor = Cursors.Hand, Title = "Project ItaPatch",
                Content = new Image { Source = src.Source, Stretch = Stretch.Uniform, Margin = new Thickness(40) }
            };
            // The window is maximized, borderless and owned by the launcher. Either a left click
            // or Escape closes it.
            zoom.MouseLeftButtonUp += (s2, e2) => zoom.Close();
            zoom.KeyDown += (s2, e2) => { if (e2.Key == Key.Escape) zoom.Close(); };
            // ShowDialog blocks until the overlay closes, so the launcher takes no input in the
            // meantime.
            zoom.ShowDialog();
        }

        /// <summary>
        /// Clears the host and rebuilds one card per message. The role is read once, and it decides
        /// whether edit buttons are added.
        /// </summary>
        private static void CompilaMessaggi(Window win, ReportMessage[] msgs)
        {
            if (!(win.FindName("ListaMessaggiTicket") is Panel host)) return;
            host.Children.Clear();
            ReportMessage[] lista = msgs ?? new ReportMessage[0];
            if (win.FindName("TicketMessaggiVuoto") is FrameworkElement vuoto) vuoto.Visibility = lista.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            bool isAdmin = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Admin;
            foreach (ReportMessage m in lista)
            {
                Border card = new Border
                {
                    CornerRadius = new CornerRadius(10), Background = Brush("#B31A1922"),
                    BorderBrush = Brush("#1AFFFFFF"), BorderThickness = new Thickness(1),
                    Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 8)
                };
                StackPanel p = new StackPanel();
                Grid head = new Grid();
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Admin messages are labelled "Admin" whatever their nickname. Other messages
                // without a nickname show "Utente". The date is appended only when present.
                string who = m.IsAdmin ? "Admin" : (m.Nickname ?? "Utente");
                if (!string.IsNullOrEmpty(m.CreatedAt)) who += " · " + m.CreatedAt;
                TextBlock ha = new TextBlock { Text = who, Foreground = Brush("#E6C27A"), FontSize = 11, FontWeight = FontWeights.SemiBold };
                Grid.SetColumn(ha, 0);
                head.Children.Add(ha);
                // Modifica: solo amministratore, e solo sui propri messaggi (server fa fede).
                if (isAdmin && m.Id > 0)
                {
                    // Messages without a positive id get no button, because 0 means "not editing"
                    // in _editMsgId.
                    Button bEd = new Button { Content = "Modifica", FontSize = 11, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(8, 0, 0, 0), Cursor = Cursors.Hand, Tag = m.Id };
                    // FindResource throws when the key is missing, and the empty catch keeps the
                    // default button style in that case.
                    try { bEd.Style = win.FindResource("Link") as Style; } catch { }
                    bEd.Foreground = Brush("#E6C27A");
                    // The id and the body are copied per message, so each button loads its own
                    // text into the reply box.
                    int mid = m.Id;
                    string corpo = m.Body ?? "";
                    bEd.Click += (s, e) =>
                    {
                        // Entering edit mode overwrites whatever was typed in the reply box. It
                        // also switches the send button to its save label and shows the cancel
                        // button.
                        e.Handled = true;
                        _editMsgId = mid;
                        if (win.FindName("TicketRispostaTesto") is TextBox tb) { tb.Text = corpo; tb.Focus(); }
                        SyncBottoneRisposta(win);
                        if (win.FindName("AdminDettaglioEsito") is TextBlock es) es.Text = "Modifica il testo e premi Salva modifica.";
                    };
                    Grid.SetColumn(bEd, 1);
                    head.Children.Add(bEd);
                }
                p.Children.Add(head);
                p.Children.Add(new TextBlock
                {
                    Text = m.Body ?? "", Foreground = Brush("#EFE9DD"),
                    FontSize = 13, TextWrapping = TextWrapping.Wrap, LineHeight = 20,
                    Margin = new Thickness(0, 4, 0, 0)
                });
                card.Child = p;
                host.Children.Add(card);
            }
        }

        /// <summary>
        /// The button's label and the cancel button's visibility both follow _editMsgId alone, so
        /// every change to that field must be followed by this call.
        /// </summary>
        private static void SyncBottoneRisposta(Window win)
        {
            bool edit = _editMsgId > 0;
            if (win.FindName("BtnInviaRispostaTicket") is Button btn) btn.Content = edit ? "Salva modifica" : "Invia risposta";
            if (win.FindName("BtnAnnullaModificaTicket") is FrameworkElement cancel) cancel.Visibility = edit ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Leaving edit mode also empties the reply box, so the loaded message text and any changes
        /// made to it are discarded.
        /// </summary>
        private static void AnnullaModifica(Window win)
        {
            _editMsgId = 0;
            if (win.FindName("TicketRispostaTesto") is TextBox tb) tb.Text = "";
            SyncBottoneRisposta(win);
            if (win.FindName("AdminDettaglioEsito") is TextBlock es) es.Text = "";
        }

        /// <summary>
        /// Without a token in the session, the account page radio button is checked and nothing is
        /// sent.
        /// </summary>
        private static void InviaMessaggioAsync(Window win)
        {
            if (_sel == null) return;
            AccountSession session = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            if (string.IsNullOrWhiteSpace(session.Token))
            {
                if (win.FindName("VoceAccount") is RadioButton acc) acc.IsChecked = true;
                return;
            }
            TextBox tb = win.FindName("TicketRispostaTesto") as TextBox;
            string testo = tb != null ? tb.Text.Trim() : "";
            TextBlock esito = win.FindName("AdminDettaglioEsito") as TextBlock;
            // The length is checked after Trim. For example, " a " becomes "a", length 1, and is
            // rejected, while "ok" passes.
            if (testo.Length < 2)
            {
                if (esito != null) esito.Text = "Scrivi almeno un paio di caratteri.";
                return;
            }
            if (esito != null) esito.Text = _editMsgId > 0 ? "Salvo la modifica..." : "Invio risposta...";
            Button btn = win.FindName("BtnInviaRispostaTicket") as Button;
            // Disabled until the reply arrives so that a second click cannot send the same text
            // twice.
            if (btn != null) btn.IsEnabled = false;
            string hub = AccountUiActions.GetHub();
            string token = session.Token;
            // Ticket id, edit id and role are copied now because _sel and _editMsgId can change
            // while the request runs. The request uses only the copies, and the callback drops a
            // reply for a ticket that is no longer open.
            int rid = _sel.Id;
            int editId = _editMsgId;
            bool admin = session.Admin;
            Task.Run(() =>
            {
                // Stessa risposta di POST/PATCH: niente GET in coda.
                ReportDetailResult r = editId > 0
                    ? ReportsClient.PatchMessage(hub, token, rid, editId, testo)
                    : ReportsClient.PostMessage(hub, token, rid, testo, admin);
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Re-enabled before any other check, so the button works again even when the
                    // reply is dropped or the session has expired.
                    if (btn != null) btn.IsEnabled = true;
                    // A 401 clears the stored session and resyncs the account UI. The typed text
                    // and the edit state are kept.
                    if (r.Status == 401)
                    {
                        AuthClient.ClearSession(LauncherPaths.ConfigFile);
                        AccountUiActions.Sync(win);
                        return;
                    }
                    // A reply for a ticket that is no longer open is not drawn over the one shown.
                    if (_sel == null || _sel.Id != rid) return;
                    if (!r.Ok) { if (esito != null) esito.Text = r.Error ?? "Risposta non inviata."; return; }
                    // Edit mode ends and the box is cleared only on success. After a failure the
                    // text and the edit target remain, ready for a retry.
                    _editMsgId = 0;
                    SyncBottoneRisposta(win);
                    if (tb != null) tb.Text = "";
                    // The reply to the POST or PATCH already carries the message list, so it is
                    // redrawn without a separate GET.
                    _messaggi = r.Messages ?? new ReportMessage[0];
                    if (r.Report != null) _sel = r.Report;
                    CompilaMessaggi(win, _messaggi);
                    if (esito != null) esito.Text = editId > 0 ? "Messaggio aggiornato." : "Risposta inviata.";
                    RefreshBadge(win);
                }));
            });
        }

        /// <summary>
        /// Loads the ticket list for the current role. The role is captured once, and it picks both
        /// the endpoint and whether the badge is updated. There is no stale check, so whichever
        /// list reply arrives last is the one drawn.
        /// </summary>
        private static void CaricaAsync(Window win)
        {
            SyncUi(win);
            TextBlock esito = win.FindName("AdminSegnalaEsito") as TextBlock;
            if (esito != null) esito.Text = "Caricamento...";
            AccountSession s = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            string hub = AccountUiActions.GetHub();
            string token = s.Token;
            bool admin = s.Admin;
            Task.Run(() =>
            {
                ReportsListResult r = admin ? ReportsClient.ListAdmin(hub, token) : ReportsClient.ListMine(hub, token);
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!r.Ok) { if (esito != null) esito.Text = r.Error ?? "Segnalazioni non raggiungibili."; return; }
                    _elenco = r.Items ?? new ReportItem[0];
                    if (esito != null) esito.Text = _elenco.Length == 1 ? "1 ticket." : _elenco.Length + " ticket.";
                    // For admins, the badge uses the unread count returned with the list, with no
                    // extra request.
                    if (admin) SetBadge(win, r.Unread);
                    Disegna(win);
                }));
            });
        }

        /// <summary>Disegna elenco + riepilogo + bacheca docente applicando i filtri.</summary>
        private static void Disegna(Window win)
        {
            // A non-admin session ignores the stored filters and shows every ticket. Filters
            // chosen while admin stay in the fields but are not applied.
            bool admin = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Admin;
            string filtro = admin ? NormStato(_filtroStato) : "tutti";
            string tipo = admin ? NormTipo(_filtroTipo) : "";
            string gioco = admin ? NormGioco(_filtroGioco) : "";
            // Bacheca: conta TUTTI i ticket (non solo il subset filtrato)
            if (admin) CompilaBacheca(win, _elenco, filtro, tipo, gioco);
            // Subset visibile
            List<ReportItem> visibili = new List<ReportItem>();
            foreach (ReportItem r in _elenco ?? new ReportItem[0])
                if (PassaFiltro(r, gioco, filtro, tipo)) visibili.Add(r);

            Panel p = win.FindName("ListaAdminSegnalazioni") as Panel;
            TextBlock esito = win.FindName("AdminSegnalaEsito") as TextBlock;
            TextBlock vuoto = win.FindName("AdminSegnalaVuoto") as TextBlock;
            if (p == null) return;
            p.Children.Clear();

            string testoVuoto = null;
            // An empty list and a list with no matches give different messages. For example, 5
            // tickets with none passing the filters show "Nessun ticket con questi filtri."
            if (_elenco.Length == 0)
                testoVuoto = admin ? "Nessun ticket." : "Non hai ancora inviato ticket.";
            else if (visibili.Count == 0)
                testoVuoto = "Nessun ticket con questi filtri.";
            if (vuoto != null)
            {
                vuoto.Text = testoVuoto ?? "";
                vuoto.Visibility = visibili.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            if (esito != null)
            {
                if (!admin) esito.Text = visibili.Count == 1 ? "1 ticket." : visibili.Count + " ticket.";
                else
                {
                    // "In coda" counts open plus in_progress tickets over the full list. For
                    // example, 3 open, 2 in_progress and 4 done with the "done" filter give "4
                    // visibili · 5 in coda · 9 totali."
                    int coda = Conta(_elenco, "coda");
                    esito.Text = visibili.Count + " visibili · " + coda + " in coda · " + _elenco.Length + " totali.";
                }
            }

            // Each group gets a header with the game's display name, followed by its ticket cards
            // in the order the server returned them.
            foreach (KeyValuePair<string, List<ReportItem>> grp in Raggruppa(visibili))
            {
                p.Children.Add(new TextBlock
                {
                    Text = grp.Key, Foreground = Brush("#E6C27A"), FontSize = 12, FontWeight = FontWeights.Bold,
                    Margin = new Thickness(2, 0, 2, 10)
                });
                foreach (ReportItem it in grp.Value)
                    p.Children.Add(CreaCardTicket(win, it));
            }
        }

        // ── Card ticket (lista) ───────────────────────────────────────────────

        /// <summary>Card compatta: gioco + tipo, estratto messaggio, stato + autore.</summary>
        private static Border CreaCardTicket(Window win, ReportItem it)
        {
            Border card = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = Brush("#99141218"),
                BorderBrush = it.Unread ? Brush("#88E6C27A") : Brush("#14FFFFFF"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 8),
                Cursor = Cursors.Hand
            };
            StackPanel inner = new StackPanel();
            inner.Children.Add(new TextBlock
            {
                Text = (string.IsNullOrEmpty(it.GameName) ? it.GameId : it.GameName) + (string.IsNullOrEmpty(it.Type) ? "" : " · " + it.Type),
                Foreground = Brush("#EFE9DD"), FontSize = 14, FontWeight = FontWeights.SemiBold
            });
            string estratto = it.Note ?? "";
            // Notes longer than 120 characters are cut to their first 120 characters plus "...".
            // For example, a 200-character note shows as 123 characters.
            if (estratto.Length > 120) estratto = estratto.Substring(0, 120) + "...";
            inner.Children.Add(new TextBlock
            {
                Text = estratto, Foreground = Brush("#9C9382"), FontSize = 12,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0)
            });
            inner.Children.Add(new TextBlock
            {
                Text = (it.Status ?? "open") + (string.IsNullOrEmpty(it.Nickname) ? "" : " · " + it.Nickname),
                Foreground = Brush("#E6C27A"), FontSize = 11, Margin = new Thickness(0, 6, 0, 0)
            });
            card.Child = inner;
            // Opens the detail from the list item. MostraDettaglio then replaces it with the
            // server's copy once that loads.
            card.MouseLeftButtonUp += (s, e) => { e.Handled = true; MostraDettaglio(win, it); };
            return card;
        }

        // ── Bacheca docente ──────────────────────────────────────────────────

        private static void CompilaBacheca(Window win, ReportItem[] all, string stato, string tipo, string gioco)
        {
            // Rebuilds the board on every Disegna call. Each tile and button carries a field and a
            // value that ImpostaFiltro applies when clicked. The "Tutte" count is the full list
            // length, so it also includes ignored tickets.
            if (win.FindName("AdminRiepilogo") is Panel mosaico)
            {
                mosaico.Children.Clear();
                mosaico.Children.Add(SchedaConto(win, "Da fare", Conta(all, "coda"), "stato", "coda", stato == "coda", "#E6C27A"));
                mosaico.Children.Add(SchedaConto(win, "In corso", Conta(all, "in_progress"), "stato", "in_progress", stato == "in_progress", "#6BA3D6"));
                mosaico.Children.Add(SchedaConto(win, "Sistemate", Conta(all, "done"), "stato", "done", stato == "done", "#57B96B"));
                mosaico.Children.Add(SchedaConto(win, "Tutte", (all != null ? all.Length : 0), "stato", "tutti", stato == "tutti", "#D8CFBC"));
            }

            if (win.FindName("AdminFiltriTipo") is Panel pTipo)
            {
                pTipo.Children.Clear();
                pTipo.Children.Add(BottoneFiltro(win, "Tutti i tipi", "tipo", "", tipo == ""));
                // Type counts go through NormTipo, so tickets with unknown types count as errors.
                // These counts ignore the status and game filters.
                pTipo.Children.Add(BottoneFiltro(win, "Errori nei testi · " + ContaTipo(all, "error"), "tipo", "error", tipo == "error"));
                pTipo.Children.Add(BottoneFiltro(win, "Non funziona · " + ContaTipo(all, "broken"), "tipo", "broken", tipo == "broken"));
                pTipo.Children.Add(BottoneFiltro(win, "Glossario · " + ContaTipo(all, "glossary"), "tipo", "glossary", tipo == "glossary"));
            }

            if (win.FindName("AdminFiltriGioco") is Panel pGioco)
            {
                pGioco.Children.Clear();
                pGioco.Children.Add(BottoneFiltro(win, "Tutti i giochi", "gioco", "", gioco == ""));
                // Game counts include only tickets that pass the current status and type filters,
                // but not the game filter. Each number is therefore what choosing that game would
                // show.
                foreach (OpzioneGioco og in OpzioniGioco(all, stato, tipo))
                    pGioco.Children.Add(BottoneFiltro(win, og.Nome + " · " + og.N, "gioco", og.Id, gioco == og.Id));
            }
        }

        /// <summary>
        /// The active tile is filled with its own colour and has no border. Inactive tiles are
        /// outlined and show their number in that colour.
        /// </summary>
        private static Border SchedaConto(Window win, string etichetta, int n, string campo, string valore, bool attivo, string colore)
        {
            Border b = new Border
            {
                CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 8, 12, 8),
                MinWidth = 88, Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 8, 8),
                Tag = campo + "|" + valore
            };
            b.Background = attivo ? Brush(colore) : Brush("#22141318");
            b.BorderBrush = attivo ? null : Brush("#22FFFFFF");
            b.BorderThickness = attivo ? new Thickness(0) : new Thickness(1);
            StackPanel inner = new StackPanel();
            inner.Children.Add(new TextBlock
            {
                Text = n.ToString(), FontSize = 18, FontWeight = FontWeights.Bold,
                Foreground = Brush(attivo ? "#14110C" : colore)
            });
            inner.Children.Add(new TextBlock
            {
                Text = etichetta, FontSize = 10, FontWeight = FontWeights.Bold,
                Foreground = Brush(attivo ? "#241703" : "#9C9382"), Margin = new Thickness(0, 2, 0, 0)
            });
            b.Child = inner;
            b.MouseLeftButtonUp += (s, e) => { e.Handled = true; ImpostaFiltro(win, campo, valore); };
            return b;
        }

        private static Border BottoneFiltro(Window win, string etichetta, string campo, string valore, bool attivo)
        {
            Border b = new Border
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 5, 10, 5),
                Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 8, 6),
                Tag = campo + "|" + valore
            };
            b.Background = attivo ? Brush("#E6C27A") : Brush("#221A1922");
            b.BorderBrush = attivo ? null : Brush("#33FFFFFF");
            b.BorderThickness = attivo ? new Thickness(0) : new Thickness(1);
            b.Child = new TextBlock
            {
                Text = etichetta, FontSize = 11, FontWeight = FontWeights.Bold,
                Foreground = Brush(attivo ? "#241703" : "#D8CFBC")
            };
            b.MouseLeftButtonUp += (s, e) => { e.Handled = true; ImpostaFiltro(win, campo, valore); };
            return b;
        }

        /// <summary>
        /// The value is normalised before it is stored. An unknown field changes nothing but still
        /// redraws. The redraw works on _elenco, with no network call.
        /// </summary>
        private static void ImpostaFiltro(Window win, string campo, string valore)
        {
            switch ((campo ?? "").Trim().ToLowerInvariant())
            {
                case "stato": _filtroStato = NormStato(valore); break;
                case "tipo": _filtroTipo = NormTipo(valore); break;
                case "gioco": _filtroGioco = NormGioco(valore); break;
            }
            Disegna(win);
        }

        /// <summary>Filtro combinato: stato, tipo e gioco.</summary>
        private static bool PassaFiltro(ReportItem v, string gioco, string stato, string tipo)
        {
            // The checks run in order: game, then type, then status. For example, a ticket with a
            // null GameId and an empty Status passes gioco "_" with stato "coda", because it maps
            // to "_" and to "open".
            if (v == null) return false;
            string g = NormGioco(v.GameId);
            if (g.Length == 0) g = "_";
            if (!string.IsNullOrEmpty(gioco) && g != gioco) return false;
            // The tipo argument is already normalised, and the ticket's raw type is normalised
            // here, so "rotta" matches the "broken" filter.
            if (!string.IsNullOrEmpty(tipo) && NormTipo(v.Type) != tipo) return false;
            string f = NormStato(stato);
            if (f == "tutti") return true;
            string s = NormStatoItem(v.Status);
            // "coda" means open or in_progress. Every other status filter, including "open",
            // matches only that exact normalised status.
            if (f == "coda") return s == "open" || s == "in_progress";
            return s == f;
        }

        private static int Conta(ReportItem[] all, string chiave)
        {
            int n = 0;
            if (all == null) return 0;
            foreach (ReportItem v in all)
            {
                // Null items and unknown statuses count as "open", in the same way PassaFiltro
                // treats them.
                string s = NormStatoItem(v != null ? v.Status : null);
                if (chiave == "coda") { if (s == "open" || s == "in_progress") n++; }
                else if (s == chiave) n++;
            }
            return n;
        }

        private static int ContaTipo(ReportItem[] all, string tipo)
        {
            int n = 0;
            if (all == null) return 0;
            foreach (ReportItem v in all) { if (NormTipo(v != null ? v.Type : null) == tipo) n++; }
            return n;
        }

        /// <summary>
        /// Builds the game filter options. Keys are compared case-insensitively, and tickets with
        /// no game id share the "_" entry, labelled "Altri giochi".
        /// </summary>
        private static OpzioneGioco[] OpzioniGioco(ReportItem[] all, string stato, string tipo)
        {
            Dictionary<string, OpzioneGioco> mappa = new Dictionary<string, OpzioneGioco>(StringComparer.OrdinalIgnoreCase);
            if (all == null) return new OpzioneGioco[0];
            foreach (ReportItem v in all)
            {
                if (!PassaFiltro(v, "", stato, tipo)) continue;
                string id = NormGioco(v.GameId);
                if (string.IsNullOrEmpty(id)) id = "_";
                OpzioneGioco og;
                if (!mappa.TryGetValue(id, out og))
                {
                    // The display name comes from the first ticket seen for that game, and each
                    // later ticket only raises the count.
                    og = new OpzioneGioco { Id = id, Nome = string.IsNullOrEmpty(v.GameName) ? (id == "_" ? "Altri giochi" : id) : v.GameName };
                    mappa[id] = og;
                }
                og.N++;
            }
            List<OpzioneGioco> ordinati = new List<OpzioneGioco>();
            // The ids in this array come first, in this fixed order. The remaining games follow,
            // sorted by id rather than by display name.
            string[] ordine = new string[] { "aniimo", "farever", "dragonsword", "dimraeth" };
            foreach (string id in ordine)
            {
                OpzioneGioco og;
                if (mappa.TryGetValue(id, out og)) { ordinati.Add(og); mappa.Remove(id); }
            }
            List<string> restanti = new List<string>(mappa.Keys);
            restanti.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string id in restanti) ordinati.Add(mappa[id]);
            return ordinati.ToArray();
        }

        /// <summary>
        /// Uses the same key, fallback and ordering rules as OpzioniGioco, so the list groups
        /// appear in the same order as the game buttons.
        /// </summary>
        private static List<KeyValuePair<string, List<ReportItem>>> Raggruppa(List<ReportItem> visibili)
        {
            Dictionary<string, List<ReportItem>> gruppi = new Dictionary<string, List<ReportItem>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> nomi = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ReportItem it in visibili)
            {
                string key = NormGioco(it.GameId);
                if (string.IsNullOrEmpty(key)) key = "_";
                List<ReportItem> lst;
                if (!gruppi.TryGetValue(key, out lst))
                {
                    lst = new List<ReportItem>();
                    gruppi[key] = lst;
                    nomi[key] = string.IsNullOrEmpty(it.GameName) ? (key == "_" ? "Altri giochi" : key) : it.GameName;
                }
                lst.Add(it);
            }
            List<KeyValuePair<string, List<ReportItem>>> ordinati = new List<KeyValuePair<string, List<ReportItem>>>();
            string[] ordine = new string[] { "aniimo", "farever", "dragonsword", "dimraeth" };
            foreach (string id in ordine)
            {
                List<ReportItem> lst;
                if (gruppi.TryGetValue(id, out lst)) { ordinati.Add(new KeyValuePair<string, List<ReportItem>>(nomi[id], lst)); gruppi.Remove(id); }
            }
            List<string> restanti = new List<string>(gruppi.Keys);
            restanti.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string k in restanti) ordinati.Add(new KeyValuePair<string, List<ReportItem>>(nomi[k], gruppi[k]));
            return ordinati;
        }

        /// <summary>
        /// Values outside the known set collapse to "tutti". For example, "Done " gives "done",
        /// while "closed" gives "tutti" and so shows everything.
        /// </summary>
        private static string NormStato(string s)
        {
            string v = (s ?? "").Trim().ToLowerInvariant();
            if (v == "" || v == "tutti" || v == "all" || v == "*") return "tutti";
            if (v == "coda" || v == "in_progress" || v == "done" || v == "ignored" || v == "open") return v;
            return "tutti";
        }

        /// <summary>
        /// Anything other than the three listed statuses, including null and "coda", is treated as
        /// "open".
        /// </summary>
        private static string NormStatoItem(string s)
        {
            string v = (s ?? "").Trim().ToLowerInvariant();
            if (v == "in_progress" || v == "done" || v == "ignored") return v;
            return "open";
        }

        /// <summary>
        /// The fallback is "error", so "typo" maps to "error", while "suggerimento" maps to
        /// "glossary". Only empty and the words for "all" give "", meaning no filter.
        /// </summary>
        private static string NormTipo(string s)
        {
            string v = (s ?? "").Trim().ToLowerInvariant();
            if (v == "" || v == "tutti" || v == "all") return "";
            if (v == "broken" || v == "rotta" || v == "broken_translation") return "broken";
            if (v == "glossary" || v == "glossario" || v == "suggestion" || v == "suggerimento") return "glossary";
            return "error";
        }

        private static string NormGioco(string s)
        {
            return (s ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// The admin check happens on the client before any request. The id is captured so that the
        /// callback can tell whether the ticket is still open.
        /// </summary>
        private static void ImpostaStatoAsync(Window win, string status)
        {
            if (_sel == null) return;
            if (!ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Admin)
            {
                if (win.FindName("AdminDettaglioEsito") is TextBlock esito) esito.Text = "Solo l'amministratore puo' cambiare lo stato.";
                return;
            }
            string hub = AccountUiActions.GetHub();
            string token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            int id = _sel.Id;
            TextBlock esito2 = win.FindName("AdminDettaglioEsito") as TextBlock;
            if (esito2 != null) esito2.Text = "Aggiorno...";
            Task.Run(() =>
            {
                ReportMutateResult r = ReportsClient.SetStatus(hub, token, id, status);
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // When the ticket is no longer open, after back or another ticket, only the
                    // list is reloaded after a change.
                    if (_sel == null || _sel.Id != id) { if (r.Ok) CaricaAsync(win); return; }
                    // On failure only the error text changes, and the list is not reloaded.
                    if (!r.Ok)
                    {
                        if (esito2 != null) esito2.Text = r.Error ?? "Aggiornamento non riuscito.";
                        return;
                    }
                    // The local copy is updated at once. The reload that follows refreshes the
                    // list counts and cards from the server.
                    _sel.Status = status;
                    if (esito2 != null) esito2.Text = "Stato aggiornato: " + status;
                    CaricaAsync(win);
                }));
            });
        }

        /// <summary>
        /// Asks for confirmation, and anything but Yes cancels. On success it always returns to the
        /// list and reloads, whichever ticket is open by then. On failure the error goes to the
        /// detail status line.
        /// </summary>
        private static void EliminaAsync(Window win)
        {
            if (_sel == null) return;
            if (!ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Admin)
            {
                AppDialog.Show(win, "Solo l'amministratore puo' eliminare i ticket.", "Project ItaPatch", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (AppDialog.Show(win, "Eliminare questo ticket?", "Project ItaPatch", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            string hub = AccountUiActions.GetHub();
            string token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            int id = _sel.Id;
            Task.Run(() =>
            {
                ReportMutateResult r = ReportsClient.Delete(hub, token, id);
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!r.Ok)
                    {
                        TextBlock esito = win.FindName("AdminDettaglioEsito") as TextBlock;
                        if (esito != null) esito.Text = r.Error ?? "Eliminazione non riuscita.";
                        return;
                    }
                    MostraLista(win);
                    CaricaAsync(win);
                }));
            });
        }

        /// <summary>
        /// Fetches the admin game list in the background and draws it with no stale check. A later
        /// call's result can replace an earlier one.
        /// </summary>
        private static void CaricaVisibilitaAsync(Window win)
        {
            if (win.FindName("AdminVisEsito") is TextBlock esito) esito.Text = "Caricamento...";
            string hub = AccountUiActions.GetHub();
            string token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            Task.Run(() =>
            {
                AdminGamesResult r = AdminGamesClient.List(hub, token);
                win.Dispatcher.BeginInvoke(new Action(() => DisegnaVisibilita(win, r)));
            });
        }

        /// <summary>
        /// Clears the list first. On failure the empty placeholder is shown beside the error text,
        /// and no cards are drawn.
        /// </summary>
        private static void DisegnaVisibilita(Window win, AdminGamesResult r)
        {
            Panel p = win.FindName("ListaAdminVisibilita") as Panel;
            FrameworkElement vuoto = win.FindName("AdminVisVuoto") as FrameworkElement;
            TextBlock esito = win.FindName("AdminVisEsito") as TextBlock;
            if (p == null) return;
            p.Children.Clear();
            if (!r.Ok)
            {
                if (esito != null) esito.Text = r.Error ?? "Visibilita' non raggiungibile.";
                if (vuoto != null) vuoto.Visibility = Visibility.Visible;   // mostra il vuoto col messaggio d'errore
                return;
            }
            AdminGameItem[] items = r.Games ?? new AdminGameItem[0];
            if (esito != null) esito.Text = items.Length + " giochi.";
            if (vuoto != null) vuoto.Visibility = items.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (AdminGameItem item in items)
            {
                Border card = new Border
                {
                    CornerRadius = new CornerRadius(10), Background = Brush("#99141218"),
                    BorderBrush = Brush("#14FFFFFF"), BorderThickness = new Thickness(1),
                    Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 0, 8)
                };
                Grid grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                StackPanel info = new StackPanel();
                info.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(item.Nome) ? item.Id : item.Nome, Foreground = Brush("#EFE9DD"), FontSize = 14, FontWeight = FontWeights.SemiBold });
                info.Children.Add(new TextBlock { Text = item.Id, Foreground = Brush("#877E6D"), FontSize = 11, Margin = new Thickness(0, 4, 0, 0) });
                Grid.SetColumn(info, 0);
                grid.Children.Add(info);
                // Starts with the red style. Public games switch to the gold style when that
                // resource exists, together with a dark foreground.
                Button toggle = new Button
                {
                    Style = win.TryFindResource("Rosso") as Style,
                    Content = item.Pubblico ? "Pubblico" : "Nascosto",
                    Width = 110, Height = 32, FontSize = 11, Cursor = Cursors.Hand, Tag = item,
                    Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
                };
                if (item.Pubblico)
                {
                    Style gold = win.TryFindResource("Oro") as Style;
                    if (gold != null) toggle.Style = gold;
                    toggle.Foreground = Brush("#241703");
                }
                // The lambda reads item.Pubblico at click time and sends its negation. The item
                // itself is not changed here, and the reload after a successful save redraws the
                // cards with fresh values.
                toggle.Click += (s, e) => ToggleVisibilitaAsync(win, item, !item.Pubblico);
                Grid.SetColumn(toggle, 1);
                grid.Children.Add(toggle);
                card.Child = grid;
                p.Children.Add(card);
            }
        }

        /// <summary>
        /// An item without an id is ignored. On success the list is reloaded, and the catalog's
        /// visibility is reloaded too, so the change shows outside the admin page.
        /// </summary>
        private static void ToggleVisibilitaAsync(Window win, AdminGameItem item, bool pubblico)
        {
            if (item == null || string.IsNullOrEmpty(item.Id)) return;
            TextBlock esito = win.FindName("AdminVisEsito") as TextBlock;
            if (esito != null) esito.Text = "Salvo...";
            string hub = AccountUiActions.GetHub();
            string token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            string id = item.Id;
            Task.Run(() =>
            {
                AdminGameMutateResult r = AdminGamesClient.SetPublic(hub, token, id, pubblico);
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!r.Ok)
                    {
                        if (esito != null) esito.Text = r.Error ?? "Aggiornamento non riuscito.";
                        return;
                    }
                    if (esito != null) esito.Text = (pubblico ? "Pubblico: " : "Nascosto: ") + id;
                    CaricaVisibilitaAsync(win);
                    UiShell.ReloadCatalogVisibility(win);
                }));
            });
        }

        /// <summary>
        /// Builds a new brush on every call from the colour string. An invalid string makes
        /// ConvertFromString throw.
        /// </summary>
        private static Brush Brush(string hex)
        {
            return (Brush)new BrushConverter().ConvertFromString(hex);
        }
        /// <summary>
        /// A class, so the instance stored in the dictionary is incremented in place through N++
        /// without being stored again.
        /// </summary>
        private sealed class OpzioneGioco
        {
            public string Id;
            public string Nome;
            public int N;
        }
    }
}
