/*
 * Drives the account page of a WPF window: it finds named controls with FindName, hooks their
 * Click handlers, and shows either a guest box or a signed-in box depending on whether the session
 * stored in the config file holds a token. Every server call follows one pattern: read inputs on
 * the UI thread, run the blocking client call inside Task.Run, then post the result back with
 * Dispatcher.BeginInvoke before touching any control. The stored session is the shared state:
 * login and profile loads save it, while logout, account deletion and a 401 reply clear it, and
 * Sync re-reads it to redraw. The two static fields, form mode and hub URL, are copied into locals
 * before each background call, so the worker uses the values from the moment of the click.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using GarsaZo.Core.Http;
using GarsaZo.Core.IO;

namespace GarsaZo.App
{
    /// <summary>
    /// Keeps no per-window state apart from the two static fields, so every method takes the window
    /// and looks its controls up by name each time. Every lookup is null-checked, so a named
    /// control that is absent is skipped instead of throwing.
    /// </summary>
    internal static class AccountUiActions
    {
        /// <summary>
        /// Current form mode, either "login" or "register"; ImpostaModo turns any other value into
        /// "login", and AccediAsync reads it to choose between the register and login calls and the
        /// confirm-password check.
        /// </summary>
        private static string _modo = "login";

        /// <summary>
        /// Base URL of the hub, passed to every client call made from this class; SetHub replaces
        /// it.
        /// </summary>
        private static string _hub = "https://hub.example";

        /// <summary>
        /// Null, empty or whitespace input is ignored, so the previous hub stays in use. Otherwise
        /// surrounding spaces are trimmed and every trailing slash is removed, so a value ending in
        /// "//" loses both slashes.
        /// </summary>
        public static void SetHub(string hub)
        {
            if (!string.IsNullOrWhiteSpace(hub))
            {
                _hub = hub.Trim().TrimEnd('/');
            }
        }

        /// <summary>
        /// Returns the hub as stored, either the initial value or the last one normalized by
        /// SetHub.
        /// </summary>
        public static string GetHub()
        {
            return _hub;
        }

        // ---------------------------------------------------------------- wiring

        public static void Wire(Window win)
        {
            // Each call adds one more Click handler to every button it finds, so calling it twice
            // on the same window would run each action twice per click.
            Button entra = win.FindName("BtnModoAccedi") as Button;
            Button crea = win.FindName("BtnModoRegistrati") as Button;
            Button invia = win.FindName("BtnInviaAccount") as Button;
            Button esci = win.FindName("BtnEsciAccount") as Button;
            Button dimenticata = win.FindName("BtnPasswordDimenticata") as Button;
            Button cambiaPwd = win.FindName("BtnCambiaPassword") as Button;
            Button recuperaPwd = win.FindName("BtnRecuperaPassword") as Button;
            Button elimina = win.FindName("BtnEliminaAccount") as Button;
            Button cambiaAvatar = win.FindName("BtnCambiaAvatar") as Button;
            Button toglieAvatar = win.FindName("BtnToglieAvatar") as Button;

            // The handlers only start the work: the called methods return once their background
            // task is queued, and they report progress and results later through the AccountEsito
            // status line.
            if (entra != null) entra.Click += delegate { ImpostaModo(win, "login"); };
            if (crea != null) crea.Click += delegate { ImpostaModo(win, "register"); };
            if (invia != null) invia.Click += delegate { AccediAsync(win); };
            if (esci != null) esci.Click += delegate { Esci(win); };
            if (dimenticata != null) dimenticata.Click += delegate { PasswordDimenticataAsync(win); };
            if (cambiaPwd != null) cambiaPwd.Click += delegate { CambiaPasswordAsync(win); };
            if (recuperaPwd != null) recuperaPwd.Click += delegate { RecuperaPasswordProfiloAsync(win); };
            if (elimina != null) elimina.Click += delegate { EliminaAccountAsync(win); };
            if (cambiaAvatar != null) cambiaAvatar.Click += delegate { CambiaAvatarAsync(win); };
            if (toglieAvatar != null) toglieAvatar.Click += delegate { TogliAvatarAsync(win); };

            // Starts in login mode and draws the guest or signed-in boxes from the stored session,
            // so the page is consistent before the first click.
            ImpostaModo(win, "login");
            Sync(win);

            // The admin note is collapsed here once; Sync does not touch it again.
            TextBlock nota = win.FindName("AccountNotaAdmin") as TextBlock;
            if (nota != null) nota.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Redraws at once from the stored session, then fetches the profile in the background; the
        /// fetch returns immediately when no token is stored.
        /// </summary>
        public static void OnShow(Window win)
        {
            Sync(win);
            CaricaProfiloAsync(win);
        }

        /// <summary>
        /// Reads the session from the config file on every call instead of caching it. After
        /// SaveSession or ClearSession, calling Sync is what brings the controls in line. A null,
        /// empty or whitespace token counts as signed out.
        /// </summary>
        public static void Sync(Window win)
        {
            AccountSession s = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            bool dentro = !string.IsNullOrWhiteSpace(s.Token);

            FrameworkElement ospite = win.FindName("BoxAccountOspite") as FrameworkElement;
            FrameworkElement perUtente = win.FindName("BoxAccountDentro") as FrameworkElement;
            if (ospite != null) ospite.Visibility = dentro ? Visibility.Collapsed : Visibility.Visible;
            if (perUtente != null) perUtente.Visibility = dentro ? Visibility.Visible : Visibility.Collapsed;

            if (dentro)
            {
                // The nickname falls back to "Utente" when it is null or empty, and a null email
                // is shown as an empty text.
                TextBlock nick = win.FindName("AccountNicknameDentro") as TextBlock;
                TextBlock email = win.FindName("AccountEmailDentro") as TextBlock;
                TextBlock ruolo = win.FindName("AccountRuoloDentro") as TextBlock;
                if (nick != null) nick.Text = string.IsNullOrEmpty(s.Nickname) ? "Utente" : s.Nickname;
                if (email != null) email.Text = s.Email ?? "";
                if (ruolo != null)
                {
                    ruolo.Text = s.Admin
                        ? "Amministratore · gestisci segnalazioni e visibilità giochi da Amministrazione"
                        : "Collaboratore · segnala errori e vota le richieste di traduzione";
                }
            }

            // VoceAdmin: per gli admin diventa la sezione "Amministrazione"
            // (gestisci coda + visibilità). Per gli utenti normali resta la storia
            // delle proprie segnalazioni e cessa di essere amministrazione.
            FrameworkElement voceAdmin = win.FindName("VoceAdmin") as FrameworkElement;
            FrameworkElement voceUtenti = win.FindName("VoceUtenti") as FrameworkElement;
            if (voceAdmin != null)
            {
                // The reports entry appears for any signed-in user, while its label depends on the
                // role.
                voceAdmin.Visibility = dentro ? Visibility.Visible : Visibility.Collapsed;
                // Sostituisci il contenuto del radio per riflettere il ruolo.
                if (voceAdmin is RadioButton rbAdmin)
                {
                    rbAdmin.Content = (dentro && s.Admin) ? "Amministrazione" : "Segnalazioni inviate";
                }
            }
            // The users entry is shown only to a signed-in admin; signing out or losing the admin
            // flag collapses it.
            if (voceUtenti != null)
            {
                voceUtenti.Visibility = (dentro && s.Admin) ? Visibility.Visible : Visibility.Collapsed;
            }

            // Runs last, after the account boxes and menu entries already reflect the session.
            AdminUiActions.SyncUi(win);
        }

        // ---------------------------------------------------------- profilo pubblico

        private static void CaricaProfiloAsync(Window win)
        {
            // Does nothing without a token. The hub and token are copied into locals, so the
            // background request keeps using the values of this moment even if SetHub or a new
            // login happens meanwhile.
            AccountSession s = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            if (string.IsNullOrWhiteSpace(s.Token)) return;

            string hub = _hub;
            string token = s.Token;

            Task.Run(() =>
            {
                // GetProfile blocks, so it runs on a pool thread. All work after it that touches
                // controls or the session is posted to the window's dispatcher.
                MeProfileResult r = MeClient.GetProfile(hub, token);
                win.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // A reply for a session that was ended or replaced meanwhile, e.g. by logout,
                    // is dropped.
                    if (ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token != token) return;
                    // A 401 reply means the server no longer accepts the token. The local session
                    // is cleared, and Sync switches the page back to the guest box.
                    if (r.Status == 401)
                    {
                        AuthClient.ClearSession(LauncherPaths.ConfigFile);
                        Sync(win);
                        return;
                    }
                    // Any other failure shows the server's error text, or a fixed message when the
                    // reply carries none, and leaves the session and the drawn lists as they were.
                    if (!r.Ok)
                    {
                        SetEsito(win, r.Error ?? "Non riesco a leggere il profilo.");
                        return;
                    }
                    // Tiene allineata la sessione locale col profilo (admin/nick cambiati altrove).
                    if (!string.IsNullOrEmpty(r.Email) || !string.IsNullOrEmpty(r.Nickname))
                    {
                        // Rewrites the stored session with the same token. Where the reply leaves
                        // email or nickname empty, the stored value is kept. IsAdmin always comes
                        // from the reply, so a role change made elsewhere shows on the next load.
                        // If both email and nickname are empty, the session is not rewritten at
                        // all.
                        AuthClient.SaveSession(LauncherPaths.ConfigFile, new AuthResult
                        {
                            Ok = true, Token = token,
                            Email = string.IsNullOrEmpty(r.Email) ? s.Email : r.Email,
                            Nickname = string.IsNullOrEmpty(r.Nickname) ? s.Nickname : r.Nickname,
                            IsAdmin = r.IsAdmin
                        });
                    }
                    // Sync runs after the save, so the header shows the refreshed nickname and
                    // role before stats and lists are drawn.
                    Sync(win);
                    ApplicaStats(win, r.Stats);
                    DisegnaSegnalazioni(win, r.Segnalazioni);
                    DisegnaRichieste(win, r.Richieste);
                    // The community profile is a second request. It starts only after the main
                    // profile succeeded for the current token, and it is drawn on its own when it
                    // returns.
                    CaricaCommunityAsync(win, hub, token);
                }));
            });
        }

        /// <summary>
        /// Runs CommunityClient.GetMe on a pool thread and hands whatever comes back, success or
        /// failure, to ApplicaCommunity on the UI thread.
        /// </summary>
        private static void CaricaCommunityAsync(Window win, string hub, string token)
        {
            Task.Run(() =>
            {
                CommunityProfileResult r = CommunityClient.GetMe(hub, token);
                win.Dispatcher.BeginInvoke((Action)(() => ApplicaCommunity(win, r)));
            });
        }

        private static void ApplicaCommunity(Window win, CommunityProfileResult r)
        {
            // A null, failed or profile-less reply resets the level and reputation texts to
            // placeholders, blanks the specializations and empties the badge panel, then stops.
            if (r == null || !r.Ok || r.Profile == null)
            {
                SetText(win, "AccountLivelloTesto", "Livello —");
                SetText(win, "AccountReputazioneTesto", "Reputazione non disponibile.");
                SetText(win, "AccountSpecsTesto", "");
                Panel b0 = win.FindName("ListaAccountBadge") as Panel;
                if (b0 != null) b0.Children.Clear();
                return;
            }

            CommunityProfile p = r.Profile;
            CommunityLevelInfo lv = p.Level;
            CommunityStageInfo st = p.Stage;
            // The public name prefers a non-empty stage name and falls back to the level name. For
            // example, level 3 named "Alfa" with no stage gives "Livello 3 — Alfa"; with no level
            // at all the text is "Livello —" whatever the stage.
            string pubblico = st != null && !string.IsNullOrEmpty(st.Name)
                ? st.Name
                : (lv != null ? lv.Name : "");
            string livelloTxt = lv != null
                ? ("Livello " + lv.Level + " — " + pubblico)
                : "Livello —";
            SetText(win, "AccountLivelloTesto", livelloTxt);

            // Sblocco contenuti = prossima soglia di fiducia (non nome fantasy astratto).
            string unlock = st != null ? (st.NextUnlock ?? "") : "";
            // When both progress numbers are present, they are appended to the unlock text. For
            // example, unlock "A", 4 of 10 and label "voti" give "A · 4/10 voti"; with no unlock
            // text it is just "4/10 voti". With only one number present, the unlock text stays
            // alone.
            if (st != null && st.ProgressCurrent.HasValue && st.ProgressTarget.HasValue)
            {
                string prefisso = string.IsNullOrEmpty(unlock) ? "" : unlock + " · ";
                unlock = prefisso + st.ProgressCurrent.Value + "/" + st.ProgressTarget.Value +
                         (string.IsNullOrEmpty(st.ProgressLabel) ? "" : " " + st.ProgressLabel);
            }
            // Written even when empty, which clears text left from an earlier load.
            SetText(win, "AccountStageUnlock", unlock);
            SetText(win, "AccountReputazioneTesto",
                p.Reputation != null && !string.IsNullOrEmpty(p.Reputation.Label)
                    ? p.Reputation.Label
                    : "Reputazione: in costruzione");

            // Stays empty when the array is null or has no items, which again clears an earlier
            // value.
            string specs = "";
            if (p.Specializations != null && p.Specializations.Length > 0)
                specs = "Specializzazioni: " + string.Join(", ", p.Specializations);
            SetText(win, "AccountSpecsTesto", specs);

            Panel listaId = win.FindName("ListaAccountIdentity") as Panel;
            if (listaId != null)
            {
                listaId.Children.Clear();
                // A null array counts as empty. With two lines or fewer nothing is added; five
                // lines, for example, add only the last three.
                string[] linee = p.IdentityLines ?? new string[0];
                // La prima riga è già mostrata come AccountLivelloTesto, la seconda come reputazione.
                for (int i = 2; i < linee.Length; i++)
                {
                    listaId.Children.Add(new TextBlock
                    {
                        Text = linee[i],
                        Foreground = Brush("#D8CFBC"),
                        FontSize = 12,
                        Margin = new Thickness(0, 2, 0, 0)
                    });
                }
            }

            Panel custodie = win.FindName("ListaAccountGuardianShowcase") as Panel;
            if (custodie != null)
            {
                custodie.Children.Clear();
                // Adds one card per guardianship, and a null array adds none. Without a title, the
                // header is built from the game id in upper case, using an empty id when that too
                // is null.
                foreach (CommunityGuardianShowcase g in p.Guardianships ?? new CommunityGuardianShowcase[0])
                {
                    Border card = new Border
                    {
                        CornerRadius = new CornerRadius(10),
                        Background = Brush("#B31A1922"),
                        BorderBrush = Brush("#66E6C27A"),
                        BorderThickness = new Thickness(1),
                        Padding = new Thickness(12, 10, 12, 10),
                        Margin = new Thickness(0, 0, 0, 8)
                    };
                    StackPanel sp = new StackPanel();
                    sp.Children.Add(new TextBlock
                    {
                        Text = string.IsNullOrEmpty(g.Title) ? "COMMUNITY GUARDIAN — " + (g.GameId ?? "").ToUpperInvariant() : g.Title,
                        Foreground = Brush("#E6C27A"),
                        FontSize = 11,
                        FontWeight = FontWeights.Bold
                    });
                    // The contribution count is appended only when it is above zero.
                    sp.Children.Add(new TextBlock
                    {
                        Text = p.Nickname + " · " + g.ReputationLabel + (g.AcceptedOnGame > 0 ? " · " + g.AcceptedOnGame + " contributi" : ""),
                        Foreground = Brush("#EFE9DD"),
                        FontSize = 12,
                        Margin = new Thickness(0, 4, 0, 0)
                    });
                    sp.Children.Add(new TextBlock
                    {
                        Text = "Aiuta a mantenere qualità e coerenza della traduzione.",
                        Foreground = Brush("#9C9382"),
                        FontSize = 11,
                        Margin = new Thickness(0, 4, 0, 0),
                        TextWrapping = TextWrapping.Wrap
                    });
                    card.Child = sp;
                    custodie.Children.Add(card);
                }
            }

            Panel lista = win.FindName("ListaAccountBadge") as Panel;
            FrameworkElement vuoto = win.FindName("AccountBadgeVuoto") as FrameworkElement;
            // Without the badge panel the method stops here, leaving the empty-state element as it
            // was.
            if (lista == null) return;
            lista.Children.Clear();

            CommunityBadgeItem[] badge = p.Badges ?? new CommunityBadgeItem[0];
            // The empty-state element is visible only when the badge array is null or has no
            // items.
            if (vuoto != null) vuoto.Visibility = badge.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (CommunityBadgeItem b in badge)
            {
                // The tooltip prefers the description and falls back to the title; the chip label
                // prefers the title and falls back to the code.
                Border chip = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Background = Brush("#B31A1922"),
                    BorderBrush = Brush("#33E6C27A"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 8, 8),
                    ToolTip = string.IsNullOrEmpty(b.Description) ? b.Title : b.Description
                };
                chip.Child = new TextBlock
                {
                    Text = string.IsNullOrEmpty(b.Title) ? b.Code : b.Title,
                    Foreground = Brush("#EFE9DD"),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold
                };
                lista.Children.Add(chip);
            }
        }

        private static void ApplicaStats(Window win, MeProfileStats st)
        {
            // A null stats object, as passed on logout and account deletion, is replaced by a new
            // instance, so every stat text is still rewritten from that instance's values.
            if (st == null) st = new MeProfileStats();
            SetText(win, "AccountStatPunti", st.Punti.ToString());
            SetText(win, "AccountStatSegnalazioni", st.Segnalazioni.ToString());
            SetText(win, "AccountStatSistemate", st.Sistemate.ToString());
            SetText(win, "AccountStatVoti", st.VotiDati.ToString());
            SetText(win, "AccountStatDettaglio",
                "Aperte " + st.Aperte + " · in corso " + st.InCorso + " · richieste tue " + st.RichiesteMie);
        }

        private static void DisegnaSegnalazioni(Window win, MeProfileReport[] elenco)
        {
            // Rebuilds the list from scratch on each call. Null is drawn as an empty list, which
            // is how logout and deletion clear it.
            Panel lista = win.FindName("ListaAccountSegnalazioni") as Panel;
            FrameworkElement vuoto = win.FindName("AccountSegnalazioniVuoto") as FrameworkElement;
            if (lista == null) return;
            lista.Children.Clear();

            MeProfileReport[] qui = elenco ?? new MeProfileReport[0];
            // The empty-state element shows only when there are no reports.
            if (vuoto != null) vuoto.Visibility = qui.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

            foreach (MeProfileReport r in qui)
            {
                string stato = EtichettaStato(r.Status);
                string tipo = EtichettaTipo(r.Type);
                string colore = ColoreStato(r.Status);
                // Reports without a game id are labelled with the generic "Gioco".
                string gioco = string.IsNullOrEmpty(r.GameId) ? "Gioco" : r.GameId;
                string nota = r.Note ?? "";
                // Notes longer than 90 characters are cut to their first 87 characters plus "...",
                // so the shown note never exceeds 90. For example, a 100-character note becomes 87
                // characters and the ellipsis.
                if (nota.Length > 90) nota = nota.Substring(0, 87) + "...";

                Border card = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Background = Brush("#99141218"),
                    BorderBrush = Brush("#14FFFFFF"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(12, 10, 12, 10),
                    Margin = new Thickness(0, 0, 0, 6)
                };

                // Three columns: the status pill at auto width, the text taking the remaining
                // space, and the id at auto width on the right.
                Grid riga = new Grid();
                riga.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                riga.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                riga.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // The pill color and its label are both derived from the same raw status string,
                // so they always agree.
                Border pill = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Background = Brush(colore),
                    Padding = new Thickness(8, 3, 8, 3),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = stato,
                        Foreground = Brush("#14110C"),
                        FontSize = 10,
                        FontWeight = FontWeights.Bold
                    }
                };
                Grid.SetColumn(pill, 0);
                riga.Children.Add(pill);

                StackPanel info = new StackPanel { Margin = new Thickness(10, 0, 10, 0) };
                info.Children.Add(new TextBlock
                {
                    Text = gioco + " · " + tipo,
                    Foreground = Brush("#D8CFBC"),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold
                });
                info.Children.Add(new TextBlock
                {
                    Text = nota,
                    Foreground = Brush("#877E6D"),
                    FontSize = 10,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0)
                });
                Grid.SetColumn(info, 1);
                riga.Children.Add(info);

                // An id of zero or less shows no number at all.
                TextBlock numero = new TextBlock
                {
                    Text = r.Id > 0 ? "#" + r.Id : "",
                    Foreground = Brush("#6E6656"),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(numero, 2);
                riga.Children.Add(numero);

                card.Child = riga;
                lista.Children.Add(card);
            }
        }

        private static void DisegnaRichieste(Window win, MeProfileRequest[] elenco)
        {
            // Same rebuild rules as the reports list: null draws as empty, and the empty-state
            // element shows only when there are no items.
            Panel lista = win.FindName("ListaAccountRichieste") as Panel;
            FrameworkElement vuoto = win.FindName("AccountRichiesteVuoto") as FrameworkElement;
            if (lista == null) return;
            lista.Children.Clear();

            MeProfileRequest[] qui = elenco ?? new MeProfileRequest[0];
            if (vuoto != null) vuoto.Visibility = qui.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

            foreach (MeProfileRequest r in qui)
            {
                // A request of your own is tagged "TUA" even if you also voted on it. Otherwise a
                // voted one is tagged "VOTATA", and any other request gets no tag or brackets.
                string stato = r.Mine ? "TUA" : (r.Voted ? "VOTATA" : "");
                Border card = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Background = Brush("#99141218"),
                    BorderBrush = Brush("#14FFFFFF"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(12, 10, 12, 10),
                    Margin = new Thickness(0, 0, 0, 6)
                };
                DockPanel riga = new DockPanel();
                TextBlock voti = new TextBlock
                {
                    Text = r.Votes + " voti · " + r.Platform,
                    Foreground = Brush("#6E6656"),
                    FontSize = 10,
                    VerticalAlignment = VerticalAlignment.Center
                };
                DockPanel.SetDock(voti, Dock.Right);
                TextBlock titolo = new TextBlock
                {
                    Text = (string.IsNullOrEmpty(stato) ? "" : "[" + stato + "] ") + r.Title,
                    Foreground = Brush("#EFE9DD"),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // The right-docked vote text is added before the title, so the title is the
                // DockPanel's last child. It fills the remaining width and trims with an ellipsis
                // when too long.
                riga.Children.Add(voti);
                riga.Children.Add(titolo);
                card.Child = riga;
                lista.Children.Add(card);
            }
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces. Any unlisted value, including null or
        /// empty, is shown as open ("Aperta").
        /// </summary>
        private static string EtichettaStato(string s)
        {
            string v = (s ?? "").Trim().ToLowerInvariant();
            if (v == "in_progress") return "In corso";
            if (v == "done") return "Sistemata";
            if (v == "ignored") return "Ignorata";
            return "Aperta";
        }

        private static string EtichettaTipo(string t)
        {
            // Both spellings of glossary map to "Glossario", "broken" maps to "Rotta", and any
            // other value, null included, becomes "Errore".
            string v = (t ?? "").Trim().ToLowerInvariant();
            if (v == "glossary" || v == "glossario") return "Glossario";
            if (v == "broken") return "Rotta";
            return "Errore";
        }

        private static string ColoreStato(string s)
        {
            // Uses the same state keys as EtichettaStato, so an unknown state gets the same pill
            // color as an open one.
            string v = (s ?? "").Trim().ToLowerInvariant();
            if (v == "in_progress") return "#6BA3D6";
            if (v == "done") return "#57B96B";
            if (v == "ignored") return "#877E6D";
            return "#E6C27A";
        }

        // ------------------------------------------------------ login / registrazione

        private static void ImpostaModo(Window win, string modo)
        {
            // Any value other than "register" becomes "login". Register mode shows the
            // registration and confirm-password boxes and hides the forgot-password button; login
            // mode does the reverse. The status text is cleared on every switch.
            _modo = modo == "register" ? "register" : "login";
            bool register = _modo == "register";

            FrameworkElement boxReg = win.FindName("BoxAccountRegistrazione") as FrameworkElement;
            FrameworkElement boxPwd2 = win.FindName("BoxAccountConfermaPassword") as FrameworkElement;
            FrameworkElement dimenticata = win.FindName("BtnPasswordDimenticata") as FrameworkElement;
            TextBlock etichetta = win.FindName("AccountModoEtichetta") as TextBlock;
            Button invia = win.FindName("BtnInviaAccount") as Button;

            if (boxReg != null) boxReg.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
            if (boxPwd2 != null) boxPwd2.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
            if (dimenticata != null) dimenticata.Visibility = register ? Visibility.Collapsed : Visibility.Visible;
            if (etichetta != null)
            {
                etichetta.Text = register
                    ? "Nuovo account: nickname, password robusta e conferma."
                    : "Hai già un account: inserisci email e password.";
            }
            if (invia != null) invia.Content = register ? "CREA L'ACCOUNT" : "ENTRA";
            SetEsito(win, "");
        }

        private static void AccediAsync(Window win)
        {
            // All fields are read on the UI thread, because WPF controls cannot be read from the
            // worker. A missing field counts as an empty string.
            TextBox emailBox = win.FindName("AccountEmail") as TextBox;
            TextBox nickBox = win.FindName("AccountNickname") as TextBox;
            PasswordBox pwdBox = win.FindName("AccountPassword") as PasswordBox;
            PasswordBox pwd2Box = win.FindName("AccountPasswordConferma") as PasswordBox;

            string email = emailBox != null ? emailBox.Text : "";
            string nick = nickBox != null ? nickBox.Text : "";
            string pass = pwdBox != null ? pwdBox.Password : "";
            string conferma = pwd2Box != null ? pwd2Box.Password : "";

            // Match dei due campi lato client (UX immediata, prima della chiamata al server).
            if (_modo == "register" && !string.Equals(pass, conferma, StringComparison.Ordinal))
            {
                SetEsito(win, "La conferma password non coincide.");
                return;
            }

            // The status line is set before the request starts, so the user sees progress while
            // the worker waits.
            SetEsito(win, _modo == "register" ? "Registrazione in corso..." : "Accesso in corso...");

            // The mode is frozen here, so switching mode while the request runs does not change
            // which call is made.
            string modo = _modo;
            string hub = _hub;

            Task.Run(() =>
            {
                AuthResult r = modo == "register"
                    ? AuthClient.Register(hub, email, pass, nick)
                    : AuthClient.Login(hub, email, pass);

                win.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // On success the session is saved before Sync, so Sync finds the new token and
                    // shows the signed-in box. Both password boxes are emptied, then the profile
                    // load and the admin badge refresh start.
                    if (r.Ok)
                    {
                        AuthClient.SaveSession(LauncherPaths.ConfigFile, r);
                        if (pwdBox != null) pwdBox.Password = "";
                        if (pwd2Box != null) pwd2Box.Password = "";
                        Sync(win);
                        SetEsito(win, r.IsAdmin
                            ? "Sei l'amministratore. Da Segnalazioni vedi gli avvisi degli altri."
                            : "Accesso riuscito. Ora puoi segnalare errori e traduzioni che non funzionano.");
                        CaricaProfiloAsync(win);
                        AdminUiActions.RefreshBadge(win);
                        // Hidden games appear for an admin session.
                        UiShell.ReloadCatalogVisibility(win);
                    }
                    else
                    {
                        // On failure the session is left untouched, and the server's error text is
                        // shown when present.
                        SetEsito(win, r.Error ?? "Accesso non riuscito.");
                    }
                }));
            });
        }

        private static void Esci(Window win)
        {
            // The token is copied before the session is cleared below, so the background logout
            // request still has it.
            AccountSession s = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            string token = s.Token;
            string hub = _hub;

            Task.Run(() =>
            {
                try
                {
                    AuthClient.Logout(hub, token);
                }
                catch
                {
                    // Logout best-effort: se l'hub non risponde, la sessione locale è comunque sparita.
                }
            });

            // The session is cleared immediately, without waiting for the server. Sync then shows
            // the guest box, and the three lists are redrawn from null to empty them.
            AuthClient.ClearSession(LauncherPaths.ConfigFile);
            ImpostaModo(win, "login");
            Sync(win);
            ApplicaStats(win, null);
            DisegnaSegnalazioni(win, null);
            DisegnaRichieste(win, null);
            SetEsito(win, "Sei uscito.");
            AdminUiActions.RefreshBadge(win);
            // Hidden games vanish with the admin session.
            UiShell.ReloadCatalogVisibility(win);
        }

        // ---------- gestione account ----------

        private static void PasswordDimenticataAsync(Window win)
        {
            // Sends whatever is in the login email field, with no local check. Success is reported
            // with a conditional message that does not say whether the address is registered.
            TextBox emailBox = win.FindName("AccountEmail") as TextBox;
            string email = emailBox != null ? emailBox.Text : "";
            SetEsito(win, "Invio richiesta...");
            string hub = _hub;
            Task.Run(() =>
            {
                AuthResult r = AuthClient.ForgotPassword(hub, email);
                win.Dispatcher.BeginInvoke((Action)(() =>
                    SetEsito(win, r.Ok ? "Se l'email e' registrata riceverai il link per reimpostare la password."
                                       : (r.Error ?? "Richiesta non riuscita."))));
            });
        }

        // Recupero password per l'utente GIÀ loggato: manda il link all'email salvata nella sessione
        // (se manca, usa quella del campo login).
        private static void RecuperaPasswordProfiloAsync(Window win)
        {
            AccountSession s = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            string email = s.Email ?? "";
            if (string.IsNullOrWhiteSpace(email))
            {
                TextBox eb = win.FindName("AccountEmail") as TextBox;
                email = eb != null ? eb.Text : "";
            }
            SetEsito(win, "Invio istruzioni...");
            string hub = _hub;
            Task.Run(() =>
            {
                // Same request as the guest flow; only the source of the address and the message
                // wording differ.
                AuthResult r = AuthClient.ForgotPassword(hub, email);
                win.Dispatcher.BeginInvoke((Action)(() =>
                    SetEsito(win, r.Ok
                        ? "Se l'email e' registrata riceverai le istruzioni per reimpostare la password."
                        : (r.Error ?? "Invio non riuscito."))));
            });
        }

        private static void CambiaPasswordAsync(Window win)
        {
            // Returns silently without a token. Locally the current password must be non-empty,
            // and the new one must match its confirmation exactly with an ordinal, case-sensitive
            // comparison. An empty new password that matches an empty confirmation is not rejected
            // here.
            AccountSession s = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            if (string.IsNullOrWhiteSpace(s.Token)) return;
            PasswordBox attuale = win.FindName("AccountPwdAttuale") as PasswordBox;
            PasswordBox nuova = win.FindName("AccountPwdNuova") as PasswordBox;
            PasswordBox conf = win.FindName("AccountPwdNuovaConferma") as PasswordBox;
            string a = attuale != null ? attuale.Password : "";
            string n = nuova != null ? nuova.Password : "";
            string c = conf != null ? conf.Password : "";
            if (string.IsNullOrEmpty(a)) { SetEsito(win, "Inserisci la password attuale."); return; }
            if (!string.Equals(n, c, StringComparison.Ordinal)) { SetEsito(win, "La conferma password non coincide."); return; }
            SetEsito(win, "Aggiornamento password...");
            string hub = _hub;
            string token = s.Token;
            Task.Run(() =>
            {
                MeMutateResult r = MeClient.ChangePassword(hub, token, a, n);
                win.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // A 401 reply clears the session and shows the guest box. The three password
                    // boxes are emptied only after success, so a failed attempt keeps what was
                    // typed.
                    if (r.Status == 401) { AuthClient.ClearSession(LauncherPaths.ConfigFile); Sync(win); return; }
                    if (!r.Ok) { SetEsito(win, r.Error ?? "Cambio password non riuscito."); return; }
                    if (attuale != null) attuale.Password = "";
                    if (nuova != null) nuova.Password = "";
                    if (conf != null) conf.Password = "";
                    SetEsito(win, "Password aggiornata.");
                }));
            });
        }

        private static void EliminaAccountAsync(Window win)
        {
            AccountSession s = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            if (string.IsNullOrWhiteSpace(s.Token)) return;
            // Deletion needs three things in order: a stored token, OK on the warning dialog, and
            // a non-empty password from the prompt.
            if (AppDialog.Show(win,
                    "Vuoi eliminare definitivamente il tuo account?\n\nSpariscono avatar, punti, richieste e voti. Le segnalazioni restano anonime nella coda admin.\n\nQuesta azione non si puo' annullare.",
                    "Elimina account", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            string pass = ChiediPassword(win);
            // A null password means the prompt was cancelled or closed, and the method ends
            // without a message. An empty string means ELIMINA was pressed with no text, and a
            // message asks for the password.
            if (pass == null) return;
            if (string.IsNullOrEmpty(pass)) { SetEsito(win, "Per eliminare l'account serve la password."); return; }
            SetEsito(win, "Eliminazione in corso...");
            string hub = _hub;
            string token = s.Token;
            Task.Run(() =>
            {
                MeMutateResult r = MeClient.DeleteAccount(hub, token, pass);
                win.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // On failure the session stays as it was. On success the session is cleared
                    // and the page is reset to the empty login state, as after logging out.
                    if (!r.Ok) { SetEsito(win, r.Error ?? "Eliminazione non riuscita."); return; }
                    AuthClient.ClearSession(LauncherPaths.ConfigFile);
                    ImpostaModo(win, "login");
                    Sync(win);
                    ApplicaStats(win, null);
                    DisegnaSegnalazioni(win, null);
                    DisegnaRichieste(win, null);
                    SetEsito(win, "Account eliminato.");
                }));
            });
        }

        /// <summary>
        /// Builds a small modal dialog in code and blocks in ShowDialog until it closes. It returns
        /// the typed password only when ELIMINA was clicked. ANNULLA or closing the window returns
        /// null, and ELIMINA with an empty box returns an empty string.
        /// </summary>
        private static string ChiediPassword(Window owner)
        {
            Window dlg = new Window
            {
                Owner = owner,
                Title = "Password",
                Width = 420,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = Brush("#0A0A0C")
            };
            StackPanel panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
            panel.Children.Add(new TextBlock
            {
                Text = "Conferma con la password",
                FontFamily = new FontFamily("Palatino Linotype"),
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = Brush("#EFE9DD")
            });
            panel.Children.Add(new TextBlock
            {
                Text = "Serve per eliminare l'account in modo definitivo.",
                Foreground = Brush("#9C9382"),
                FontSize = 11,
                Margin = new Thickness(0, 8, 0, 14),
                TextWrapping = TextWrapping.Wrap
            });
            PasswordBox pwd = new PasswordBox
            {
                Height = 38,
                Padding = new Thickness(11, 0, 11, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = Brush("#14FFFFFF"),
                Foreground = Brush("#EFE9DD"),
                BorderBrush = Brush("#22FFFFFF")
            };
            panel.Children.Add(pwd);
            StackPanel bottoni = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };
            // These locals are set by the ELIMINA handler before Close, so they already hold their
            // final values when ShowDialog returns.
            string result = null;
            bool ok = false;
            Button annulla = new Button { Content = "ANNULLA", Width = 100, Height = 34, Margin = new Thickness(0, 0, 10, 0) };
            Button conferma = new Button { Content = "ELIMINA", Width = 110, Height = 34, FontWeight = FontWeights.Bold, Background = Brush("#C8452F"), Foreground = Brush("#EFE9DD"), BorderThickness = new Thickness(0) };
            annulla.Click += delegate { dlg.Close(); };
            conferma.Click += delegate { result = pwd.Password; ok = true; dlg.Close(); };
            bottoni.Children.Add(annulla);
            bottoni.Children.Add(conferma);
            panel.Children.Add(bottoni);
            dlg.Content = panel;
            dlg.ShowDialog();
            return ok ? result : null;
        }

        private static void CambiaAvatarAsync(Window win)
        {
            AccountSession s = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            // Returns quietly without a token.
            if (string.IsNullOrWhiteSpace(s.Token)) return;
            OpenFileDialog d = new OpenFileDialog
            {
                Filter = "Immagini|*.png;*.jpg;*.jpeg|Tutti|*.*",
                Title = "Scegli il tuo avatar"
            };
            // ShowDialog returns a nullable bool; anything other than true, including null, counts
            // as cancel.
            if (d.ShowDialog() != true) return;
            byte[] bytes;
            // The whole file is read on the UI thread before any request. A read error shows a
            // message and stops, so only bytes already in memory reach the worker.
            try { bytes = File.ReadAllBytes(d.FileName); }
            catch { SetEsito(win, "Non riesco a leggere l'immagine."); return; }
            SetEsito(win, "Caricamento avatar...");
            string hub = _hub;
            string token = s.Token;
            // Only the file name, without its folders, is sent along with the bytes.
            string name = Path.GetFileName(d.FileName);
            Task.Run(() =>
            {
                MeMutateResult r = MeClient.UploadAvatar(hub, token, bytes, name);
                win.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // A 401 reply clears the session. The preview is updated only on success, and
                    // it is built from the local bytes just uploaded, not from a copy fetched from
                    // the server.
                    if (r.Status == 401) { AuthClient.ClearSession(LauncherPaths.ConfigFile); Sync(win); return; }
                    if (!r.Ok) { SetEsito(win, r.Error ?? "Upload avatar non riuscito."); return; }
                    ImpostaAnteprimaAvatar(win, bytes);
                    SetEsito(win, "Avatar aggiornato.");
                }));
            });
        }

        private static void TogliAvatarAsync(Window win)
        {
            AccountSession s = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            // Returns quietly without a token.
            if (string.IsNullOrWhiteSpace(s.Token)) return;
            SetEsito(win, "Rimozione avatar...");
            string hub = _hub;
            string token = s.Token;
            Task.Run(() =>
            {
                MeMutateResult r = MeClient.DeleteAvatar(hub, token);
                win.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // A 401 reply clears the session. On success the preview image is emptied; on
                    // any other failure it keeps the current picture.
                    if (r.Status == 401) { AuthClient.ClearSession(LauncherPaths.ConfigFile); Sync(win); return; }
                    if (!r.Ok) { SetEsito(win, r.Error ?? "Non riesco a togliere l'avatar."); return; }
                    Image img = win.FindName("AccountAvatarAnteprima") as Image;
                    if (img != null) img.Source = null;
                    SetEsito(win, "Avatar rimosso.");
                }));
            });
        }

        private static void ImpostaAnteprimaAvatar(Window win, byte[] bytes)
        {
            Image img = win.FindName("AccountAvatarAnteprima") as Image;
            // Returns without change when the preview image is missing or no bytes were given.
            if (img == null || bytes == null) return;
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                using (MemoryStream ms = new MemoryStream(bytes))
                {
                    bmp.BeginInit();
                    // OnLoad makes the bitmap decode fully during EndInit, so the MemoryStream can
                    // be disposed when the using block ends. Freeze makes the bitmap read-only and
                    // usable from any thread. Bytes that cannot be decoded throw before Source is
                    // set, and the empty catch keeps the previous preview.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    bmp.Freeze();
                }
                img.Source = bmp;
            }
            catch { }
        }

        // ---------------------------------------------------------------- util UI

        private static void SetText(Window win, string name, string text)
        {
            // A null text is written as empty, and a name that does not resolve to a TextBlock is
            // ignored.
            TextBlock t = win.FindName(name) as TextBlock;
            if (t != null) t.Text = text ?? "";
        }

        private static void SetEsito(Window win, string text)
        {
            // Every action reports through this single status line, so each new message replaces
            // the last one.
            TextBlock esito = win.FindName("AccountEsito") as TextBlock;
            if (esito != null) esito.Text = text ?? "";
        }

        private static Brush Brush(string hex)
        {
            // Creates a new brush from a color string on each call. ConvertFromString accepts both
            // six-digit and eight-digit hex forms, and the eight-digit values in this class
            // include an alpha channel.
            return (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
        }
    }
}
