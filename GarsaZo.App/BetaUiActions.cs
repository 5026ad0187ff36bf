/*
 * Builds and refreshes the beta-testing panels of a WPF window. The community panel lists open
 * beta sessions with join and outcome buttons, and the admin panel lists every session with
 * open/close, a results view and a create form. Each network action reads the hub address and
 * session token on the calling thread, runs one BetaClient call in a Task.Run worker, and returns
 * through the window Dispatcher to redraw or report. Join, result submission, status changes and
 * creation each end by reloading their list, so cards are redrawn from a new server response
 * rather than edited in place.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarsaZo.Core.Http;
using GarsaZo.Core.IO;

namespace GarsaZo.App
{
    internal static class BetaUiActions
    {
        /// <summary>
        /// Hooks the admin refresh and create buttons, skipping any button the window does not
        /// name. No flag is kept here, so each call attaches one more handler to each button.
        /// </summary>
        public static void Wire(Window win)
        {
            var bRefresh = win.FindName("BtnAdminBetaRicarica") as Button;
            var bCreate = win.FindName("BtnAdminBetaCrea") as Button;

            if (bRefresh != null)
            {
                bRefresh.Click += (s, e) => CaricaAdminAsync(win);
            }

            if (bCreate != null)
            {
                bCreate.Click += (s, e) => CreaAdminAsync(win);
            }
        }

        /// <summary>
        /// Hub and token are read before the worker starts. The list request runs off the UI
        /// thread, and drawing is queued on the dispatcher because WPF elements may only be touched
        /// from their own thread. Errors are not reported here: DisegnaCommunity simply hides the
        /// section when the request fails.
        /// </summary>
        public static void CaricaCommunityAsync(Window win)
        {
            var hub = AccountUiActions.GetHub();
            var token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;

            Task.Run(() =>
            {
                var r = BetaClient.List(hub, token);
                win.Dispatcher.BeginInvoke(new Action(() => DisegnaCommunity(win, r)));
            });
        }

        /// <summary>
        /// Puts a loading text in the admin status line first. DisegnaAdmin later replaces it with
        /// a session count or an error.
        /// </summary>
        public static void CaricaAdminAsync(Window win)
        {
            var esito = win.FindName("AdminBetaEsito") as TextBlock;
            if (esito != null)
            {
                esito.Text = "Caricamento...";
            }

            var hub = AccountUiActions.GetHub();
            var token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;

            Task.Run(() =>
            {
                var r = BetaClient.ListAdmin(hub, token);
                win.Dispatcher.BeginInvoke(new Action(() => DisegnaAdmin(win, r)));
            });
        }

        /// <summary>
        /// Rebuilds the community panel from scratch. Only sessions whose Status is "OPEN",
        /// ignoring case, get a card. A failed response or null Items leaves the array empty, which
        /// collapses the whole section. If ListaCommunityBeta is missing, nothing changes, not even
        /// the section visibility.
        /// </summary>
        private static void DisegnaCommunity(Window win, BetaListResult r)
        {
            var list = win.FindName("ListaCommunityBeta") as Panel;
            var section = win.FindName("CommunityBetaSezione") as FrameworkElement;
            if (list == null)
            {
                return;
            }

            // Clearing first keeps repeated reloads from stacking duplicate cards.
            list.Children.Clear();

            var sessions = new BetaSessionItem[0];
            if (r.Ok)
            {
                sessions = Array.FindAll(r.Items ?? new BetaSessionItem[0], delegate(BetaSessionItem b)
                {
                    return string.Equals(b.Status, "OPEN", StringComparison.OrdinalIgnoreCase);
                });

                foreach (var b in sessions)
                {
                    list.Children.Add(CreaCardCommunity(win, b));
                }
            }

            if (section != null)
            {
                // For example, three items with one of them OPEN give one card and a visible
                // section. Three items with none OPEN give a collapsed section.
                section.Visibility = sessions.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The card holds the title (default "Beta"), a summary line, optional instructions and an
        /// action row whose content depends on the user's state in the session.
        /// </summary>
        private static Border CreaCardCommunity(Window win, BetaSessionItem b)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = Brush("#99120810"),
                BorderBrush = Brush("#22E6C27A"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 10)
            };

            var stack = new StackPanel();

            stack.Children.Add(new TextBlock
            {
                Text = b.Title ?? "Beta",
                Foreground = Brush("#EFE9DD"),
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Palatino Linotype")
            });

            // The version part is dropped when empty. For example, GameId "g1", empty Version, 4
            // participants and 10 points give "g1 · 4 tester · +10 pt".
            string riga = b.GameId
                + (string.IsNullOrEmpty(b.Version) ? "" : " · " + b.Version)
                + " · " + b.ParticipantCount + " tester"
                + " · +" + b.CreditPoints + " pt";

            stack.Children.Add(new TextBlock
            {
                Text = riga,
                Foreground = Brush("#E6C27A"),
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 0)
            });

            if (!string.IsNullOrEmpty(b.Instructions))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = b.Instructions,
                    Foreground = Brush("#9C9382"),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 8, 0, 0)
                });
            }

            var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            // The id is copied to a local so the click lambdas below capture only the int.
            int id = b.Id;

            // The action row has four states. Not joined but allowed shows a join button. Not
            // joined and not allowed shows the server's EligibilityReason, or a default. Joined
            // with no result shows three outcome buttons. Joined with a result shows the outcome,
            // plus a credit note when credited.
            if (!b.Joined && b.CanJoin)
            {
                var join = new Button
                {
                    Style = win.TryFindResource("Oro") as Style,
                    Content = "Iscriviti",
                    Height = 34,
                    Padding = new Thickness(14, 0, 14, 0),
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Foreground = Brush("#241703"),
                    Margin = new Thickness(0, 0, 8, 0)
                };
                join.Click += (s, e) => JoinAsync(win, id);
                actions.Children.Add(join);
            }
            else if (!b.Joined)
            {
                actions.Children.Add(new TextBlock
                {
                    Text = b.EligibilityReason ?? "Non disponibile",
                    Foreground = Brush("#877E6D"),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                });
            }
            else if (!b.HasResult)
            {
                // The first string is the outcome code sent to the server, and the second is only
                // the button label.
                actions.Children.Add(OutcomeButton(win, id, "WORKS", "Funziona"));
                actions.Children.Add(OutcomeButton(win, id, "WORKS_WITH_ISSUES", "Con problemi"));
                actions.Children.Add(OutcomeButton(win, id, "BROKEN", "Rotto"));
            }
            else
            {
                string coda = "Esito: " + (b.ResultOutcome ?? "—");
                if (b.Credited)
                {
                    coda += " · credito assegnato";
                }

                actions.Children.Add(new TextBlock
                {
                    Text = coda,
                    Foreground = Brush("#57B96B"),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            stack.Children.Add(actions);
            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Each button submits its fixed outcome code for this session id through ResultAsync. The
        /// label can change without changing what is sent.
        /// </summary>
        private static Button OutcomeButton(Window win, int id, string outcome, string label)
        {
            var btn = new Button
            {
                Style = win.TryFindResource("Rosso") as Style,
                Content = label,
                Height = 32,
                Padding = new Thickness(12, 0, 12, 0),
                FontSize = 11,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 8, 6)
            };

            btn.Click += (s, e) => ResultAsync(win, id, outcome);
            return btn;
        }

        /// <summary>
        /// The value returned by Join is not inspected. The community list reloads on the
        /// dispatcher in every case, so a successful join shows up as the card switching to outcome
        /// buttons.
        /// </summary>
        private static void JoinAsync(Window win, int id)
        {
            var hub = AccountUiActions.GetHub();
            var token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;

            Task.Run(() =>
            {
                BetaClient.Join(hub, token, id);
                win.Dispatcher.BeginInvoke(new Action(() => CaricaCommunityAsync(win)));
            });
        }

        private static void ResultAsync(Window win, int id, string outcome)
        {
            var hub = AccountUiActions.GetHub();
            var token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            // The launcher version goes out with the result. It stays empty if the assembly has no
            // version or reflection throws, because the catch discards the exception.
            string launcherVer = "";
            try
            {
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (v != null)
                {
                    launcherVer = v.ToString();
                }
            }
            catch
            {
            }

            Task.Run(() =>
            {
                // The two empty strings are passed through as-is, since this UI collects no extra
                // text for a result.
                var r = BetaClient.SubmitResult(hub, token, id, outcome, "", "", launcherVer);
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A failure shows the server error or a default. A credited success shows the
                    // points, and an uncredited success shows nothing. In all three cases the
                    // community list reloads afterwards.
                    if (!r.Ok)
                    {
                        MessageBox.Show(win, r.Error ?? "Invio non riuscito.", "Beta", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else if (r.Credited)
                    {
                        MessageBox.Show(win, "Grazie! Credito +" + r.Points + " pt assegnato.", "Beta", MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                    CaricaCommunityAsync(win);
                }));
            });
        }

        /// <summary>
        /// On failure the list stays empty, and only the status line shows the error. The
        /// empty-state element keeps whatever visibility it had. On success the status reads, for
        /// example, "5 sessioni.", and every item gets a card whatever its status.
        /// </summary>
        private static void DisegnaAdmin(Window win, BetaListResult r)
        {
            var list = win.FindName("ListaAdminBeta") as Panel;
            var empty = win.FindName("AdminBetaVuoto") as FrameworkElement;
            var esito = win.FindName("AdminBetaEsito") as TextBlock;
            if (list == null)
            {
                return;
            }

            list.Children.Clear();

            if (!r.Ok)
            {
                if (esito != null)
                {
                    esito.Text = r.Error ?? "Errore.";
                }

                return;
            }

            var items = r.Items ?? new BetaSessionItem[0];
            if (empty != null)
            {
                empty.Visibility = items.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            if (esito != null)
            {
                esito.Text = items.Length + " sessioni.";
            }

            foreach (var b in items)
            {
                var card = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Background = Brush("#99141218"),
                    BorderBrush = Brush("#14FFFFFF"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(14, 12, 14, 12),
                    Margin = new Thickness(0, 0, 0, 8)
                };

                var stack = new StackPanel();

                stack.Children.Add(new TextBlock
                {
                    Text = b.Title + " [" + b.Status + "]",
                    Foreground = Brush("#EFE9DD"),
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold
                });

                stack.Children.Add(new TextBlock
                {
                    Text = b.GameId + " · " + b.ParticipantCount + " iscritti · +" + b.CreditPoints + " pt",
                    Foreground = Brush("#E6C27A"),
                    FontSize = 11,
                    Margin = new Thickness(0, 4, 0, 0)
                });

                var row = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
                int id = b.Id;

                // Status buttons depend on the current status, compared ignoring case. An OPEN
                // session gets only Chiudi, a CLOSED one gets only Apri, and any other status gets
                // both.
                if (!string.Equals(b.Status, "OPEN", StringComparison.OrdinalIgnoreCase))
                {
                    row.Children.Add(AdminStatusBtn(win, id, "OPEN", "Apri"));
                }

                if (!string.Equals(b.Status, "CLOSED", StringComparison.OrdinalIgnoreCase))
                {
                    row.Children.Add(AdminStatusBtn(win, id, "CLOSED", "Chiudi"));
                }

                var esiti = new Button
                {
                    Style = win.TryFindResource("Rosso") as Style,
                    Content = "Esiti",
                    Height = 30,
                    Padding = new Thickness(12, 0, 12, 0),
                    FontSize = 11,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                // The id was captured per item above, so each Esiti button queries its own
                // session.
                esiti.Click += (s, e) => MostraEsitiAsync(win, id);
                row.Children.Add(esiti);

                stack.Children.Add(row);
                card.Child = stack;
                list.Children.Add(card);
            }
        }

        /// <summary>
        /// Style and text colour use an exact, case-sensitive comparison with "OPEN". The callers
        /// pass only the literals "OPEN" and "CLOSED". Hub and token are read when the button is
        /// clicked, not when it is built. The PatchAdmin result is ignored, and the admin list
        /// reloads afterwards.
        /// </summary>
        private static Button AdminStatusBtn(Window win, int id, string status, string label)
        {
            var btn = new Button
            {
                Style = win.TryFindResource(status == "OPEN" ? "Oro" : "Rosso") as Style,
                Content = label,
                Height = 30,
                Padding = new Thickness(12, 0, 12, 0),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Foreground = status == "OPEN" ? Brush("#241703") : Brush("#D8CFBC"),
                Margin = new Thickness(0, 0, 8, 0)
            };

            btn.Click += (s, e) =>
            {
                var hub = AccountUiActions.GetHub();
                var token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
                Task.Run(() =>
                {
                    BetaClient.PatchAdmin(hub, token, id, status);
                    win.Dispatcher.BeginInvoke(new Action(() => CaricaAdminAsync(win)));
                });
            };

            return btn;
        }

        /// <summary>
        /// Fetches one session's results and shows them one per line in a message box, or a notice
        /// when there are none. For example, a null nickname with WORKS, credited and notes "ok"
        /// gives "? · WORKS · credito · ok".
        /// </summary>
        private static void MostraEsitiAsync(Window win, int id)
        {
            var hub = AccountUiActions.GetHub();
            var token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;

            Task.Run(() =>
            {
                var items = BetaClient.ListResultsAdmin(hub, token, id);
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (items.Length == 0)
                    {
                        MessageBox.Show(win, "Nessun esito ancora.", "Beta", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    var sb = new System.Text.StringBuilder();
                    foreach (var it in items)
                    {
                        sb.AppendLine(
                            (it.Nickname ?? "?") + " · " + it.Outcome
                            + (it.Credited ? " · credito" : "")
                            + (string.IsNullOrEmpty(it.Notes) ? "" : " · " + it.Notes));
                    }

                    MessageBox.Show(win, sb.ToString(), "Esiti beta #" + id, MessageBoxButton.OK, MessageBoxImage.Information);
                }));
            });
        }

        /// <summary>
        /// Text boxes are read on the UI thread, since the worker may not touch controls, and a
        /// missing box counts as empty text. The session is created with status "OPEN". On failure
        /// the fields are kept for a retry. On success they are cleared and the admin list reloads.
        /// </summary>
        private static void CreaAdminAsync(Window win)
        {
            var game = win.FindName("AdminBetaGameId") as TextBox;
            var title = win.FindName("AdminBetaTitle") as TextBox;
            var ver = win.FindName("AdminBetaVersion") as TextBox;
            var esito = win.FindName("AdminBetaEsito") as TextBlock;
            if (esito != null)
            {
                esito.Text = "Creo...";
            }

            var hub = AccountUiActions.GetHub();
            var token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            string gid = game != null ? game.Text : "";
            string tit = title != null ? title.Text : "";
            string version = ver != null ? ver.Text : "";

            Task.Run(() =>
            {
                // The empty string before "OPEN" is passed through unchanged, as this form has no
                // field for it.
                var r = BetaClient.CreateAdmin(hub, token, gid, tit, version, "", "OPEN");
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!r.Ok)
                    {
                        if (esito != null)
                        {
                            esito.Text = r.Error ?? "Creazione fallita.";
                        }

                        return;
                    }

                    if (esito != null)
                    {
                        esito.Text = "Beta creata e aperta.";
                    }

                    if (game != null)
                    {
                        game.Text = "";
                    }

                    if (title != null)
                    {
                        title.Text = "";
                    }

                    if (ver != null)
                    {
                        ver.Text = "";
                    }

                    CaricaAdminAsync(win);
                }));
            });
        }

        /// <summary>
        /// Parses a hex colour string, with alpha first in eight-digit forms such as "#99120810",
        /// into a brush.
        /// </summary>
        private static Brush Brush(string hex)
        {
            return (Brush)new BrushConverter().ConvertFromString(hex);
        }
    }
}
