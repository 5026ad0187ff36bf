/*
 * Drives the report tab. Wire hooks the buttons to handlers that keep one pending screenshot in
 * static fields, and InviaAsync sends that image with the typed note for the game returned by the
 * stored callback. InviaRottaAsync sends a separate broken-translation alert that can go once per
 * patch version. SyncBrokenButton reflects a local sent-flag store and, once per token and game,
 * fills that store from the server's list of the user's reports. Network calls run on a pool
 * thread, and every UI update goes back through the window dispatcher.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using GarsaZo.Core.Catalog;
using GarsaZo.Core.Http;
using GarsaZo.Core.IO;
using GarsaZo.Core.Patching;

namespace GarsaZo.App
{
    /// <summary>
    /// Tab "Segnala": incolli la schermata con gli errori e invii
    /// titolo, tua nota e immagine in un solo passaggio.
    /// Nessun gruppo dedicato al programma: gioco = catalogo selezionato.
    /// </summary>
    internal static class SegnalaUiActions
    {
        /// <summary>
        /// Pending screenshot bytes, either PNG re-encoded from the clipboard or the chosen file as
        /// read; null means no image, and the value is shared by every window because the class is
        /// static.
        /// </summary>
        private static byte[] _img;
        /// <summary>
        /// File name sent with the image; ImpostaImg replaces it, while TogliImg does not reset it.
        /// </summary>
        private static string _imgName = "schermata.png";
        /// <summary>
        /// Returns the game selected in the catalog; it is read again at send time and after each
        /// server reply, so results apply to the game shown at that moment.
        /// </summary>
        private static Func<CatalogGame> _getGame;

        /// <summary>
        /// Each button is looked up by name and skipped without error when absent; calling Wire
        /// twice would attach every handler a second time.
        /// </summary>
        public static void Wire(Window win, Func<CatalogGame> getGame)
        {
            _getGame = getGame;
            var incolla = win.FindName("BtnIncolla") as Button;
            var scegli = win.FindName("BtnScegliImg") as Button;
            var toglie = win.FindName("BtnToglieImg") as Button;
            var invia = win.FindName("BtnInvia") as Button;

            if (incolla != null) incolla.Click += (s, e) => Incolla(win);
            if (scegli != null) scegli.Click += (s, e) => ScegliFile(win);
            if (toglie != null) toglie.Click += (s, e) => TogliImg(win);
            // The handler returns at once; the network work is started inside it on a pool thread.
            if (invia != null) invia.Click += (s, e) => InviaAsync(win);

            var segnala = win.FindName("BtnTraduzioneRotta") as Button;
            if (segnala != null) segnala.Click += (s, e) => InviaRottaAsync(win);
        }

        /// <summary>
        /// Refreshes the labels from the saved session and the given game; with a null game the
        /// subtitle is emptied but the install-state line keeps its previous text.
        /// </summary>
        public static void Sync(Window win, CatalogGame game)
        {
            // The session is reread from the config file on each call, so a login or logout
            // elsewhere shows up on the next sync.
            AccountSession sess = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);

            var nick = win.FindName("SegnalaNickname") as TextBlock;
            if (nick != null) nick.Text = string.IsNullOrEmpty(sess.Nickname) ? "(accedi)" : sess.Nickname;

            var sotto = win.FindName("SegnalaSotto") as TextBlock;
            // Falls back to the id when the catalog name is null.
            if (sotto != null) sotto.Text = game != null ? (game.Nome ?? game.Id) : "";

            var ctx = win.FindName("SegnalaContesto") as TextBlock;
            if (ctx != null && game != null)
            {
                bool installata = InstallStateStore.Exists(LauncherPaths.StatoDir, game.Id);
                ctx.Text = installata ? "Traduzione installata" : "Traduzione non installata";
            }

            SyncBrokenButton(win, game);
        }

        /// <summary>
        /// Pulsante unico: segnala che la traduzione ha smesso di funzionare.
        /// </summary>
        public static void SyncBrokenButton(Window win, CatalogGame game)
        {
            if (win == null) return;
            var btn = win.FindName("BtnTraduzioneRotta") as Button;
            if (btn == null) return;

            // An empty id stands for no game, which forces giaInviata to false so the button stays
            // enabled.
            string gid = game != null ? (game.Id ?? "") : "";
            // The sent flag is keyed by game id and the first language's version, so a new patch
            // version re-enables the button; with no languages the key uses an empty version.
            string ver = FirstVer(game);

            AccountSession sess = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            bool haAccount = !string.IsNullOrWhiteSpace(sess.Token);

            // Without a token the local flag is ignored, so a logged-out user sees the enabled
            // button and is sent to the account section on click.
            bool giaInviata = haAccount && !string.IsNullOrEmpty(gid)
                && BrokenAlertLocalStore.IsSent(LauncherPaths.ConfigFile, gid, ver);

            btn.Content = giaInviata ? "Avviso gia inviato" : "Segnala che non funziona";
            btn.ToolTip = giaInviata
                ? "Hai gia avvisato per questa versione della patch. Il pulsante si riattiva quando esce un aggiornamento."
                : "Invia un avviso che questa traduzione ha smesso di funzionare. Serve un account. Si puo segnalare una sola volta per versione.";
            btn.IsEnabled = !giaInviata;
            btn.Opacity = giaInviata ? 0.55 : 1.0;

            // The server is asked only when the button would be enabled, since a flag already set
            // locally needs no check.
            if (haAccount && game != null && !giaInviata)
                MaybeHydrateFromServer(win, game, sess);
        }

        /// <summary>
        /// Token and game id of the last server check; being static, it is shared across windows
        /// and changes only when a different token or game comes in.
        /// </summary>
        private static string _hydratedTag;

        private static void MaybeHydrateFromServer(Window win, CatalogGame game, AccountSession sess)
        {
            // Example: token abc and game g1 give the tag abc|g1, and a second sync for the same
            // pair returns here. Because the tag is set before the request, each pair is queried
            // at most once per run, whatever the result.
            string tag = sess.Token + "|" + game.Id;
            if (_hydratedTag == tag) return;
            _hydratedTag = tag;

            // Copied to locals so the background work uses the values from this moment.
            string hub = AccountUiActions.GetHub();
            string token = sess.Token;
            string gid = game.Id;
            System.Threading.Tasks.Task.Run(delegate ()
            {
                // Runs off the UI thread; on failure or a null list nothing changes.
                ReportsListResult r = ReportsClient.ListMine(hub, token);
                if (!r.Ok || r.Items == null) return;
                bool trovata = false;
                foreach (ReportItem it in r.Items)
                {
                    if (it == null) continue;
                    string tipo = (it.Type ?? "").Trim().ToLowerInvariant();
                    // Three type spellings count as a broken alert, compared after trimming and
                    // lowercasing.
                    if (tipo != "broken" && tipo != "rotta" && tipo != "broken_translation") continue;
                    if (!string.Equals(it.GameId, gid, StringComparison.OrdinalIgnoreCase)) continue;
                    // Each matching report marks its own version, so older versions are recorded
                    // too; a missing version is stored as empty.
                    BrokenAlertLocalStore.MarkSent(LauncherPaths.ConfigFile, it.GameId, it.PatchVersion ?? "");
                    trovata = true;
                }
                if (!trovata) return;
                // The button is refreshed on the UI thread for whichever game is selected when
                // this runs, which can be a different game from the one queried.
                win.Dispatcher.BeginInvoke(new Action(delegate ()
                {
                    CatalogGame gAttuale = _getGame != null ? _getGame() : null;
                    SyncBrokenButton(win, gAttuale);
                }));
            });
        }

        // -------- immagine --------------------------------------------------

        private static void Incolla(Window win)
        {
            // Any exception from the clipboard, the encoding or the preview ends in the catch
            // below with a single message.
            try
            {
                if (!System.Windows.Clipboard.ContainsImage())
                {
                    SetEsito(win, "Negli appunti non c'e' un'immagine. Premi Stamp in gioco e riprova.");
                    return;
                }
                BitmapSource bmp = System.Windows.Clipboard.GetImage();
                if (bmp == null) return;
                // The clipboard bitmap is re-encoded as PNG so the stored bytes are a file-format
                // image, named appunti.png.
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using (var ms = new MemoryStream())
                {
                    enc.Save(ms);
                    ImpostaImg(win, ms.ToArray(), "appunti.png");
                }
            }
            catch
            {
                SetEsito(win, "Non riesco a leggere l'immagine dagli appunti.");
            }
        }

        /// <summary>
        /// The filter's last entry allows any file; a file that cannot be read, or whose preview
        /// fails to decode inside ImpostaImg, ends in the catch.
        /// </summary>
        private static void ScegliFile(Window win)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Immagini|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Tutti|*.*",
                Title = "Scegli una schermata"
            };
            // ShowDialog returns a nullable bool, so cancelling and closing the dialog both land
            // here as not true.
            if (dlg.ShowDialog() != true) return;
            try
            {
                byte[] bytes = File.ReadAllBytes(dlg.FileName);
                ImpostaImg(win, bytes, Path.GetFileName(dlg.FileName));
            }
            catch { SetEsito(win, "File immagine non leggibile."); }
        }

        /// <summary>
        /// Drops the pending image, shows the empty placeholder again and clears the status; it
        /// also runs after a successful send.
        /// </summary>
        private static void TogliImg(Window win)
        {
            _img = null;
            var anteprima = win.FindName("SegnalaAnteprima") as Image;
            var vuoto = win.FindName("SegnalaVuoto") as FrameworkElement;
            if (anteprima != null) anteprima.Source = null;
            if (vuoto != null) vuoto.Visibility = Visibility.Visible;
            SetEsito(win, "");
        }

        private static void ImpostaImg(Window win, byte[] bytes, string name)
        {
            var anteprima = win.FindName("SegnalaAnteprima") as Image;
            var vuoto = win.FindName("SegnalaVuoto") as FrameworkElement;

            if (anteprima != null)
            {
                var bi = new BitmapImage();
                using (var ms = new MemoryStream(bytes))
                {
                    bi.BeginInit();
                    // OnLoad reads the whole stream during EndInit, which allows the MemoryStream
                    // to be disposed right after; Freeze makes the preview immutable.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.StreamSource = ms;
                    bi.EndInit();
                    bi.Freeze();
                }
                anteprima.Source = bi;
            }
            // Kept only once the bytes decode, so a file that is not an image is never attached.
            _img = bytes;
            // A null name falls back to the default.
            _imgName = name ?? "schermata.png";
            if (vuoto != null) vuoto.Visibility = Visibility.Collapsed;
            SetEsito(win, "");
        }

        // -------- invio -----------------------------------------------------

        private static void InviaAsync(Window win)
        {
            // With no game selected, only an info dialog appears.
            CatalogGame game = _getGame != null ? _getGame() : null;
            if (game == null)
            {
                AppDialog.Show(win, "Apri prima un gioco dal catalogo.",
                    "Project ItaPatch", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            AccountSession sess = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            // A blank token opens the account section instead of sending.
            if (string.IsNullOrWhiteSpace(sess.Token))
            {
                ChiediAccount(win);
                return;
            }

            var noteBox = win.FindName("SegnalaNote") as TextBox;
            string note = noteBox != null ? noteBox.Text.Trim() : "";
            // The length rule lives in ApiPaths.IsReportTextValid; the message shown states an
            // 8-character minimum.
            if (!ApiPaths.IsReportTextValid(note))
            {
                SetEsito(win, "La segnalazione deve almeno avere 8 caratteri.");
                return;
            }

            // Only the confirmation preview is cut: for a 450-character note it shows the first
            // 300 plus "...", while the full note is sent.
            string anteprima = note.Length > 300 ? note.Substring(0, 300) + "..." : note;
            // The size uses integer division, so a 1500-byte image shows as 1 KB and anything
            // under 1024 bytes as 0 KB.
            string riepilogo =
                "Sto per inviare la segnalazione a Project ItaPatch.\n\n" +
                "- testo:\n  " + anteprima + "\n" +
                (_img != null ? "- schermata allegata (" + (_img.Length / 1024) + " KB)\n" : "- nessuna schermata\n") +
                "- gioco: " + (game.Nome ?? game.Id) + "\n\n" +
                "Invio?";
            if (AppDialog.Show(win, riepilogo, "Project ItaPatch",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                SetEsito(win, "Invio annullato.");
                return;
            }

            var btn = win.FindName("BtnInvia") as Button;
            // Disabled while the request runs and re-enabled on every reply, so a second send
            // cannot start in between.
            if (btn != null) btn.IsEnabled = false;
            SetEsito(win, "Invio in corso...");

            // Every input, including the image array and its name, is captured in locals here, so
            // reassigning the fields during the request does not change what is sent.
            string hub = AccountUiActions.GetHub();
            string token = sess.Token;
            string nick = sess.Nickname;
            string gid = game.Id;
            string gname = game.Nome;
            string ver = FirstVer(game);
            string lang = FirstLang(game);
            // The install state is sampled now, not when the request runs.
            string stato = InstallStateStore.Exists(LauncherPaths.StatoDir, gid) ? "installata" : "non installata";
            byte[] img = _img;
            string imgName = _imgName;

            System.Threading.Tasks.Task.Run(delegate ()
            {
                // Sent with type error, the first language's version and code, and the captured
                // image, which may be null.
                ReportMutateResult r = ReportsClient.Submit(hub, token, gid, gname,
                    note, "error", ver, lang, stato, nick, img, imgName);

                win.Dispatcher.BeginInvoke(new Action(delegate ()
                {
                    if (btn != null) btn.IsEnabled = true;
                    // A 401 drops the saved session, refreshes the account view and asks the user
                    // to log in; the note and image stay in place so they can be sent again.
                    if (r.Status == (int)HttpStatusCode.Unauthorized)
                    {
                        AuthClient.ClearSession(LauncherPaths.ConfigFile);
                        AccountUiActions.Sync(win);
                        ChiediAccount(win);
                        return;
                    }
                    // On other failures the form is kept, and the error appears both in the status
                    // line and in a dialog.
                    if (!r.Ok)
                    {
                        SetEsito(win, r.Error ?? "Invio non riuscito.");
                        AppDialog.Show(win, r.Error ?? "Invio non riuscito.", "Project ItaPatch",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // Only a success clears the note and image; TogliImg also blanks the status,
                    // so the success message has to be set after it.
                    if (noteBox != null) noteBox.Text = "";
                    TogliImg(win);
                    SetEsito(win, "Segnalazione inviata. Grazie: la leggo e la correggo nella versione successiva.");
                    AppDialog.Show(win, "Segnalazione inviata.", "Project ItaPatch",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    AdminUiActions.RefreshBadge(win);
                }));
            });
        }

        /// <summary>
        /// Sends the broken-translation alert with a generated note and no image; a null game
        /// returns without any message.
        /// </summary>
        private static void InviaRottaAsync(Window win)
        {
            CatalogGame game = _getGame != null ? _getGame() : null;
            if (game == null) return;
            AccountSession sess = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            if (string.IsNullOrWhiteSpace(sess.Token))
            {
                ChiediAccount(win);
                return;
            }

            string ver = FirstVer(game);
            string nomeGioco = game.Nome ?? game.Id;

            // The local flag is checked before asking for confirmation, and the button is resynced
            // in case its state was stale.
            if (BrokenAlertLocalStore.IsSent(LauncherPaths.ConfigFile, game.Id, ver))
            {
                SyncBrokenButton(win, game);
                AppDialog.Show(win,
                    "Hai gia' segnalato che questa traduzione non funziona.\n\n" +
                    "Potrai segnalarlo di nuovo quando esce una patch aggiornata.",
                    "Project ItaPatch",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string conferma =
                "Avviso Project ItaPatch che la traduzione di " + nomeGioco + " non funziona piu'.\n\n" +
                "Si puo' inviare una sola volta per questa versione della patch.\n\n" +
                "Invio?";
            if (AppDialog.Show(win, conferma, "Project ItaPatch",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            var btn = win.FindName("BtnTraduzioneRotta") as Button;
            // The button is not re-enabled directly; SyncBrokenButton sets its state on every
            // reply, for the game shown by then.
            if (btn != null) btn.IsEnabled = false;

            string hub = AccountUiActions.GetHub();
            // Example: game X with version 1.2 gives "La traduzione di X non funziona (patch
            // 1.2)."; with no version the sentence ends with a plain period.
            string note = "La traduzione di " + nomeGioco + " non funziona" +
                (string.IsNullOrEmpty(ver) ? "." : " (patch " + ver + ").");
            string lang = FirstLang(game);
            string stato = InstallStateStore.Exists(LauncherPaths.StatoDir, game.Id)
                ? "installata" : "non installata";
            string gid = game.Id;

            System.Threading.Tasks.Task.Run(delegate ()
            {
                // Unlike InviaAsync, the session object itself is captured and its token and
                // nickname are read on the pool thread.
                ReportMutateResult r = ReportsClient.SubmitBrokenJson(hub, sess.Token,
                    gid, note, ver, lang, stato, sess.Nickname);

                win.Dispatcher.BeginInvoke(new Action(delegate ()
                {
                    if (r.Status == (int)HttpStatusCode.Unauthorized)
                    {
                        AuthClient.ClearSession(LauncherPaths.ConfigFile);
                        AccountUiActions.Sync(win);
                        SyncBrokenButton(win, _getGame());
                        ChiediAccount(win);
                        return;
                    }
                    // A 409 is handled like success as already reported: the game and version are
                    // marked sent locally, and the server's message or a default is shown.
                    if (r.Status == 409 || r.Ok)
                    {
                        BrokenAlertLocalStore.MarkSent(LauncherPaths.ConfigFile, gid, ver);
                        SyncBrokenButton(win, _getGame());
                        AppDialog.Show(win,
                            !r.Ok ? (r.Error ?? "Hai gia' segnalato questa versione.") : "Avviso inviato. Grazie.",
                            "Project ItaPatch",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        AdminUiActions.RefreshBadge(win);
                        return;
                    }
                    // On any other failure nothing is marked locally, so the alert can be tried
                    // again.
                    SyncBrokenButton(win, _getGame());
                    AppDialog.Show(win, r.Error ?? "L'avviso non e' partito.", "Project ItaPatch",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }));
            });
        }

        // -------- helper ----------------------------------------------------

        private static string FirstVer(CatalogGame g)
        {
            // Only the first language entry is used; a null game, a null or empty list, or a null
            // version each give an empty string.
            if (g == null || g.Lingue == null || g.Lingue.Length == 0) return "";
            return g.Lingue[0].Versione ?? "";
        }

        private static string FirstLang(CatalogGame g)
        {
            // Same rule as FirstVer, applied to the language code.
            if (g == null || g.Lingue == null || g.Lingue.Length == 0) return "";
            return g.Lingue[0].Codice ?? "";
        }

        private static void ChiediAccount(Window win)
        {
            // Checking the account radio button is what opens the account section; the hint goes
            // into that section's status text.
            var voce = win.FindName("VoceAccount") as RadioButton;
            if (voce != null) voce.IsChecked = true;
            var esito = win.FindName("AccountEsito") as TextBlock;
            if (esito != null) esito.Text = "Accedi o registrati per segnalare un errore.";
        }

        private static void SetEsito(Window win, string t)
        {
            var tb = win.FindName("SegnalaEsito") as TextBlock;
            // A null text clears the status line.
            if (tb != null) tb.Text = t ?? "";
        }
    }
}
