/*
 * Runs the requests page and its home-screen summary: it loads the shared list of translation
 * requests from the hub, draws it as cards with a search filter and vote buttons, and sends new
 * requests and vote toggles. Wire hooks the buttons once, OnShow and RefreshHome start a load, and
 * each load or mutation reads the hub and session token on the UI thread, calls RequestsClient on
 * a pool thread, then returns to the Dispatcher to update the UI. The static fields hold state for
 * all windows and are only written on the UI thread, either directly or inside Dispatcher
 * callbacks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarsaZo.Core.Http;
using GarsaZo.Core.IO;

namespace GarsaZo.App
{
    // La pagina Richieste chiede traduzioni di giochi al PC, e tutti gli utenti
    // votano. Propone e vota solo un utente registrato: l'identita' e' il
    // token di sessione.
    internal static class RichiesteUiActions
    {
        /// <summary>
        /// Last list received from the hub, kept so search and vote updates can redraw without a
        /// new request; a failed load leaves it unchanged.
        /// </summary>
        private static TranslationRequest[] _elenco = new TranslationRequest[0];
        /// <summary>
        /// Id of the request to highlight, set by a home row click or by a duplicate submission; 0
        /// highlights nothing because Carta also requires Id &gt; 0, and it stays set until another
        /// assignment.
        /// </summary>
        private static int _evidenzaId;
        /// <summary>
        /// True from the start of a vote call until its Dispatcher callback runs, so only one vote
        /// call is in flight at a time.
        /// </summary>
        private static bool _votoBusy;
        /// <summary>
        /// Same guard as _votoBusy for sending a new request, so repeated clicks on Invia do not
        /// send duplicates.
        /// </summary>
        private static bool _invioBusy;

        /// <summary>
        /// Call once per window, since each call subscribes the handlers again. Each control is
        /// looked up by name and skipped if it is missing from the XAML.
        /// </summary>
        public static void Wire(Window win)
        {
            var aggiungi = win.FindName("BtnNuovaRichiesta") as Button;
            var indietro = win.FindName("BtnRichiesteIndietro") as Button;
            var invia = win.FindName("BtnInviaRichiesta") as Button;
            var cerca = win.FindName("CercaRichieste") as TextBox;
            var homeBtn = win.FindName("BtnHomeRichieste") as Button;
            var homeVedi = win.FindName("BtnHomeVediRichieste") as Button;

            if (aggiungi != null) aggiungi.Click += (_, __) => MostraForm(win);
            if (indietro != null) indietro.Click += (_, __) => MostraLista(win);
            if (invia != null) invia.Click += (_, __) => InviaAsync(win);
            if (cerca != null)
            {
                // Typing redraws from the cached _elenco with no network call; the hint text shows
                // only while the box is empty or whitespace.
                cerca.TextChanged += (_, __) =>
                {
                    var sugg = win.FindName("CercaRichiesteSuggerimento") as FrameworkElement;
                    if (sugg != null)
                        sugg.Visibility = string.IsNullOrWhiteSpace(cerca.Text) ? Visibility.Visible : Visibility.Collapsed;
                    DisegnaLista(win);
                };
            }
            if (homeBtn != null)
            {
                // The home shortcut selects the requests menu entry and then opens the form, which
                // still goes through the login check in MostraForm.
                homeBtn.Click += (_, __) =>
                {
                    var voce = win.FindName("VoceRichieste") as RadioButton;
                    if (voce != null) voce.IsChecked = true;
                    MostraForm(win);
                };
            }
            if (homeVedi != null)
            {
                homeVedi.Click += (_, __) =>
                {
                    var voce = win.FindName("VoceRichieste") as RadioButton;
                    if (voce != null) voce.IsChecked = true;
                };
            }
        }

        /// <summary>
        /// Shows the list panel, then starts a visible load that also refreshes the home summary.
        /// </summary>
        public static void OnShow(Window win)
        {
            MostraLista(win);
            CaricaAsync(win, alsoHome: true);
        }

        // Senza cambio pagina, per tenere aggiornate le richieste in evidenza in home.
        public static void RefreshHome(Window win)
        {
            // silentList leaves the requests page's status text and cards alone but still replaces
            // _elenco and redraws the home rows.
            CaricaAsync(win, alsoHome: true, silentList: true);
        }

        private static void MostraLista(Window win)
        {
            var lista = win.FindName("RichiesteListaPannello") as FrameworkElement;
            var form = win.FindName("RichiesteFormPannello") as FrameworkElement;
            if (lista != null) lista.Visibility = Visibility.Visible;
            if (form != null) form.Visibility = Visibility.Collapsed;
        }

        private static void MostraForm(Window win)
        {
            // With no token the form is not opened; the user is sent to the account page with an
            // explanation instead.
            var session = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            if (string.IsNullOrWhiteSpace(session.Token))
            {
                ChiediAccount(win);
                return;
            }
            var titolo = win.FindName("RichiestaTitolo") as TextBox;
            var note = win.FindName("RichiestaNote") as TextBox;
            var piattaforma = win.FindName("RichiestaPiattaforma") as TextBlock;
            var formEsito = win.FindName("RichiestaFormEsito") as TextBlock;
            // Clears the previous draft and outcome each time, so the form always opens empty with
            // platform fixed to PC.
            if (titolo != null) titolo.Text = "";
            if (note != null) note.Text = "";
            if (piattaforma != null) piattaforma.Text = "PC";
            if (formEsito != null) formEsito.Text = "";
            var lista = win.FindName("RichiesteListaPannello") as FrameworkElement;
            var form = win.FindName("RichiesteFormPannello") as FrameworkElement;
            if (lista != null) lista.Visibility = Visibility.Collapsed;
            if (form != null) form.Visibility = Visibility.Visible;
            if (titolo != null) titolo.Focus();
        }

        /// <summary>
        /// Selects the account menu entry and writes why login is needed in that page's outcome
        /// text; used by every path that needs a token.
        /// </summary>
        private static void ChiediAccount(Window win)
        {
            var voceAccount = win.FindName("VoceAccount") as RadioButton;
            if (voceAccount != null) voceAccount.IsChecked = true;
            var esito = win.FindName("AccountEsito") as TextBlock;
            if (esito != null)
                esito.Text = "Accedi o registrati per chiedere o votare una traduzione.";
        }

        private static void CaricaAsync(Window win, bool alsoHome, bool silentList = false)
        {
            if (!silentList)
            {
                var esito = win.FindName("RichiesteEsito") as TextBlock;
                if (esito != null) esito.Text = "Caricamento...";
            }

            // Hub and token are read here on the UI thread and captured, so the background task
            // does not touch UI or config state.
            string hub = AccountUiActions.GetHub();
            string token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            // The network call runs on a pool thread; the result is marshalled back with
            // BeginInvoke because WPF elements can only be changed on their Dispatcher thread.
            System.Threading.Tasks.Task.Run(() =>
            {
                RequestsListResult r = RequestsClient.List(hub, token);
                win.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // On failure _elenco keeps its previous content; the error goes to the page
                    // only when not silent and to the home status only when alsoHome is set.
                    if (!r.Ok)
                    {
                        var esito = win.FindName("RichiesteEsito") as TextBlock;
                        if (esito != null && !silentList) esito.Text = r.Error ?? "Non riesco a leggere le richieste.";
                        var homeEsito = win.FindName("HomeRichiesteEsito") as TextBlock;
                        if (alsoHome && homeEsito != null) homeEsito.Text = r.Error ?? "Non riesco a leggere le richieste.";
                        return;
                    }
                    // A null Items array becomes empty, so later code can read Length without
                    // checks.
                    _elenco = r.Items ?? new TranslationRequest[0];
                    if (!silentList)
                    {
                        var esito = win.FindName("RichiesteEsito") as TextBlock;
                        var count = win.FindName("RichiesteCount") as TextBlock;
                        // Total count shown at once; DisegnaLista then overwrites it with the
                        // filtered count. For example 1 item gives "1 richiesta." and 0 or 3 give
                        // "0 richieste." and "3 richieste.".
                        if (count != null) count.Text = _elenco.Length.ToString();
                        if (esito != null)
                            esito.Text = _elenco.Length == 1 ? "1 richiesta." : _elenco.Length.ToString() + " richieste.";
                        DisegnaLista(win);
                    }
                    if (alsoHome) DisegnaHome(win);
                }));
            });
        }

        /// <summary>
        /// Rebuilds every card from scratch: filters _elenco by the search text, orders by votes,
        /// and replaces all children of the panel.
        /// </summary>
        private static void DisegnaLista(Window win)
        {
            var pannello = win.FindName("ListaRichieste") as Panel;
            if (pannello == null) return;
            pannello.Children.Clear();
            var cerca = win.FindName("CercaRichieste") as TextBox;
            string query = cerca != null ? cerca.Text : "";
            TranslationRequest[] visibili = RequestsClient.SortByVotes(RequestsClient.Filter(_elenco, query));
            var vuoto = win.FindName("RichiesteVuoto") as TextBlock;
            var count = win.FindName("RichiesteCount") as TextBlock;
            // The counter shows the visible cards, not the total: with 12 loaded and a query
            // matching 3 it reads 3.
            if (count != null) count.Text = visibili.Length.ToString();
            if (vuoto != null)
            {
                vuoto.Visibility = visibili.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                // The empty message tells apart no requests at all from a search that matched
                // nothing.
                if (visibili.Length == 0)
                    vuoto.Text = string.IsNullOrWhiteSpace(query)
                        ? "Nessuna richiesta. Sii il primo a chiedere un gioco."
                        : "Nessuna richiesta corrisponde alla ricerca.";
            }
            foreach (TranslationRequest v in visibili)
                pannello.Children.Add(Carta(win, v));
        }

        /// <summary>
        /// Draws up to five top-voted rows; the status line counts all of _elenco, so 12 loaded
        /// requests show five rows and "12 richieste in totale.", and an empty list clears the
        /// text.
        /// </summary>
        private static void DisegnaHome(Window win)
        {
            var pannello = win.FindName("ListaHomeRichieste") as Panel;
            if (pannello == null) return;
            pannello.Children.Clear();
            TranslationRequest[] top = RequestsClient.TopVoted(_elenco, 5);
            var vuoto = win.FindName("HomeRichiesteVuoto") as FrameworkElement;
            if (vuoto != null) vuoto.Visibility = top.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            var esito = win.FindName("HomeRichiesteEsito") as TextBlock;
            if (esito != null) esito.Text = _elenco.Length > 0 ? _elenco.Length + " richieste in totale." : "";
            foreach (TranslationRequest v in top)
                pannello.Children.Add(RigaHome(win, v));
        }

        // Riga compatta per la home: titolo + voti. Il clic porta alla pagina
        // delle richieste ed evidenzia quella giusta.
        private static Border RigaHome(Window win, TranslationRequest v)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = Brush("#99141218"),
                BorderBrush = Brush("#14FFFFFF"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 8),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var testo = new StackPanel();
            testo.Children.Add(new TextBlock
            {
                Text = v.Title ?? "",
                Foreground = Brush("#EFE9DD"),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            testo.Children.Add(new TextBlock
            {
                Text = v.Platform ?? "",
                Foreground = Brush("#9C9382"),
                FontSize = 11,
                Margin = new Thickness(0, 3, 0, 0)
            });
            Grid.SetColumn(testo, 0);

            var voti = new Border
            {
                CornerRadius = new CornerRadius(6),
                Background = Brush("#33E6C27A"),
                Padding = new Thickness(10, 4, 10, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
                Child = new TextBlock
                {
                    Text = RequestsClient.VotesText(v.Votes),
                    Foreground = Brush("#E6C27A"),
                    FontSize = 11,
                    FontWeight = FontWeights.Bold
                }
            };
            Grid.SetColumn(voti, 1);

            grid.Children.Add(testo);
            grid.Children.Add(voti);
            card.Child = grid;

            // Id copied to a local so the handler keeps this row's value.
            int id = v.Id;
            card.MouseLeftButtonUp += (_, e) =>
            {
                // Marks the event handled so it does not bubble further, then sets the highlight
                // and selects the requests page, whose cards read _evidenzaId when redrawn.
                e.Handled = true;
                _evidenzaId = id;
                var voce = win.FindName("VoceRichieste") as RadioButton;
                if (voce != null) voce.IsChecked = true;
            };
            return card;
        }

        /// <summary>
        /// Full card for the requests page: title, meta line, optional notes, and a vote box whose
        /// look and clickability depend on Mine and Voted.
        /// </summary>
        private static Border Carta(Window win, TranslationRequest v)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = Brush("#CC141318"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(16, 14, 16, 14)
            };
            // The Id > 0 test keeps the default _evidenzaId of 0 from highlighting anything.
            card.BorderBrush = (v.Id > 0 && v.Id == _evidenzaId) ? Brush("#88E6C27A") : Brush("#22FFFFFF");

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var testo = new StackPanel();
            testo.Children.Add(new TextBlock
            {
                Text = v.Title ?? "",
                Foreground = Brush("#EFE9DD"),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });

            // Meta parts join with "  ·  " and empty parts are skipped: a request with platform
            // PC, a nickname and a date gives "PC  ·  da <nickname>  ·  <date>", and one with no
            // nickname or date gives just "PC".
            string meta = v.Platform ?? "";
            if (!string.IsNullOrEmpty(v.Nickname)) meta += "  ·  da " + v.Nickname;
            string data = RequestsClient.ShortDate(v.CreatedAt);
            if (!string.IsNullOrEmpty(data)) meta += "  ·  " + data;
            testo.Children.Add(new TextBlock
            {
                Text = meta,
                Foreground = Brush("#9C9382"),
                FontSize = 11,
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            if (!string.IsNullOrEmpty(v.Notes))
            {
                testo.Children.Add(new TextBlock
                {
                    Text = v.Notes,
                    Foreground = Brush("#D8CFBC"),
                    FontSize = 12,
                    Margin = new Thickness(0, 8, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            Grid.SetColumn(testo, 0);
            grid.Children.Add(testo);

            var voto = new Border
            {
                CornerRadius = new CornerRadius(10),
                MinWidth = 88,
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(16, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1),
                Tag = v.Id
            };
            var votoPanel = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            var azione = new TextBlock
            {
                Text = RequestsClient.VoteActionText(v),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            votoPanel.Children.Add(azione);
            votoPanel.Children.Add(new TextBlock
            {
                Text = RequestsClient.VotesText(v.Votes),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
                Foreground = Brush("#EFE9DD")
            });
            voto.Child = votoPanel;

            // The user's own request gets a dimmed box with hit testing off and no handler, so it
            // cannot be clicked to vote.
            if (v.Mine)
            {
                voto.IsHitTestVisible = false;
                voto.Opacity = 0.72;
                voto.Background = Brush("#1A141318");
                voto.BorderBrush = Brush("#28FFFFFF");
                azione.Foreground = Brush("#9C9382");
            }
            else
            {
                voto.Cursor = System.Windows.Input.Cursors.Hand;
                // A voted request uses a lower-alpha background and border than an unvoted one;
                // both stay clickable, since the call toggles the vote.
                voto.Background = v.Voted ? Brush("#33E6C27A") : Brush("#2AE6C27A");
                voto.BorderBrush = v.Voted ? Brush("#88E6C27A") : Brush("#AAE6C27A");
                azione.Foreground = Brush("#E6C27A");
                int id = v.Id;
                voto.MouseLeftButtonUp += (_, e) =>
                {
                    // Handled keeps the click from bubbling up to the card.
                    e.Handled = true;
                    VotaAsync(win, id);
                };
            }

            Grid.SetColumn(voto, 1);
            grid.Children.Add(voto);
            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Toggles the user's vote on one request: checks busy state, the id, login and ownership,
        /// then calls the hub and applies the server's counts locally.
        /// </summary>
        private static void VotaAsync(Window win, int id)
        {
            if (_votoBusy || id <= 0) return;
            AccountSession session = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            if (string.IsNullOrWhiteSpace(session.Token))
            {
                ChiediAccount(win);
                return;
            }
            // Own requests are also refused here, using the cached flags, with a message instead
            // of a server call.
            foreach (TranslationRequest item in _elenco)
            {
                if (item != null && item.Id == id && item.Mine)
                {
                    var esito = win.FindName("RichiesteEsito") as TextBlock;
                    if (esito != null) esito.Text = "Non puoi votare la tua richiesta. Solo gli altri utenti possono farlo.";
                    return;
                }
            }
            _votoBusy = true;
            string hub = AccountUiActions.GetHub();
            string token = session.Token;
            System.Threading.Tasks.Task.Run(() =>
            {
                RequestMutateResult r = RequestsClient.ToggleVote(hub, token, id);
                win.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // Cleared first so every outcome below, including 401 and errors, allows the
                    // next vote.
                    _votoBusy = false;
                    // A 401 means the stored session was rejected: it is deleted, the account UI
                    // is synced, and the user is sent to log in.
                    if (r.Status == 401)
                    {
                        AuthClient.ClearSession(LauncherPaths.ConfigFile);
                        AccountUiActions.Sync(win);
                        ChiediAccount(win);
                        return;
                    }
                    if (!r.Ok)
                    {
                        var esito = win.FindName("RichiesteEsito") as TextBlock;
                        if (esito != null) esito.Text = r.Error ?? "Non riesco a registrare il voto.";
                        return;
                    }
                    // Only the matching cached item is updated with the server's Voted and Votes
                    // values, so the redraw needs no new list load and the counts match the
                    // server.
                    foreach (TranslationRequest item in _elenco)
                    {
                        if (item != null && item.Id == id)
                        {
                            item.Voted = r.Voted;
                            item.Votes = r.Votes;
                            break;
                        }
                    }
                    // Both views redraw from the updated cache, so the home top five can reorder
                    // after a vote.
                    DisegnaLista(win);
                    DisegnaHome(win);
                }));
            });
        }

        /// <summary>
        /// Sends a new request: the title is checked before login so a bad title gets feedback
        /// without a redirect, then the call runs in the background.
        /// </summary>
        private static void InviaAsync(Window win)
        {
            if (_invioBusy) return;
            var titolo = win.FindName("RichiestaTitolo") as TextBox;
            var note = win.FindName("RichiestaNote") as TextBox;
            var esito = win.FindName("RichiestaFormEsito") as TextBlock;
            string title = titolo != null ? titolo.Text : "";
            string notes = note != null ? note.Text : "";
            if (!RequestsClient.IsTitleValid(title))
            {
                // The message states the range; the check itself is RequestsClient.IsTitleValid.
                if (esito != null) esito.Text = "Il titolo deve avere tra 2 e 80 caratteri.";
                return;
            }
            AccountSession session = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            if (string.IsNullOrWhiteSpace(session.Token))
            {
                ChiediAccount(win);
                return;
            }
            _invioBusy = true;
            // esito is captured here and reused by the callback, so the outcome is written to the
            // same form text block.
            if (esito != null) esito.Text = "Invio in corso...";
            string hub = AccountUiActions.GetHub();
            string token = session.Token;
            System.Threading.Tasks.Task.Run(() =>
            {
                RequestMutateResult r = RequestsClient.Create(hub, token, title, notes);
                win.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // Cleared before any branch so a failed or rejected send can be retried.
                    _invioBusy = false;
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
                        // When the hub reports an existing request for that game, the list is
                        // shown and reloaded with that request highlighted; the form's error text
                        // stays in the hidden form panel.
                        if (r.Existing != null && r.Existing.Id > 0)
                        {
                            // Quel gioco c'e' gia': lo mostro evidenziato.
                            _evidenzaId = r.Existing.Id;
                            MostraLista(win);
                            CaricaAsync(win, alsoHome: true);
                        }
                        return;
                    }
                    // Success returns to the list and reloads it, so the new request appears with
                    // the counts the hub sends.
                    if (esito != null) esito.Text = "Richiesta inviata.";
                    MostraLista(win);
                    CaricaAsync(win, alsoHome: true);
                }));
            });
        }

        /// <summary>
        /// Parses a hex colour string ("#AARRGGBB" or "#RRGGBB") through BrushConverter, creating a
        /// new brush on each call.
        /// </summary>
        private static Brush Brush(string hex)
        {
            return (Brush)new BrushConverter().ConvertFromString(hex);
        }
    }
}
