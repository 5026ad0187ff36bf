/*
 * Runs the community section of a WPF window. It reads the stored session and picks one of two
 * paths: a guest path that loads only the public activity feed, or a signed-in path that loads the
 * full dashboard. Each network call runs on a thread-pool task, and its result is passed back
 * through the window dispatcher to rebuild named panels. Wire attaches the reload button and
 * stores the catalog id provider, and OnShow starts a load when the section appears. Disegna fills
 * the call-to-action buttons, mission cards, feed cards and follow chips, clearing each panel
 * first. Claiming a mission or toggling a follow ends with a full CaricaAsync reload, and any
 * control missing from the window is skipped.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using GarsaZo.Core.Http;
using GarsaZo.Core.IO;

namespace GarsaZo.App
{
    internal static class CommunityUiActions
    {
        /// <summary>
        /// Holds the last dashboard loaded successfully. It is assigned only in Disegna after a
        /// result that is ok and non-null, so a failed refresh keeps the previous value.
        /// </summary>
        private static CommunityDashboard _dash;
        /// <summary>
        /// Supplies game ids for the follow chips and is set by Wire. Until Wire runs it is null,
        /// and DisegnaFollows then uses its own built-in list of ids.
        /// </summary>
        private static Func<string[]> _catalogGameIds;

        /// <summary>
        /// If the window has no BtnCommunityRicarica button, no handler is attached, but the id
        /// provider is still stored. Each call adds another click handler, so calling Wire twice
        /// makes one click start two loads.
        /// </summary>
        public static void Wire(Window win, Func<string[]> catalogGameIds)
        {
            var btn = win.FindName("BtnCommunityRicarica") as Button;
            if (btn != null)
            {
                btn.Click += (s, e) =>
                {
                    // The session is read again on every click rather than captured at wiring
                    // time, so a login or logout made after Wire still picks the matching load
                    // path.
                    var session = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
                    if (string.IsNullOrWhiteSpace(session.Token))
                        CaricaFeedSoloAsync(win);
                    else
                        CaricaAsync(win);
                };
            }

            _catalogGameIds = catalogGameIds;
        }

        /// <summary>
        /// CommunityBody is always made visible. The login hint is shown only for guests, meaning
        /// the session token is null, empty or whitespace. The load path then follows the same
        /// token test used by the reload button.
        /// </summary>
        public static void OnShow(Window win)
        {
            var session = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            var login = win.FindName("CommunityLoginHint") as FrameworkElement;
            var body = win.FindName("CommunityBody") as FrameworkElement;
            var guest = string.IsNullOrWhiteSpace(session.Token);
            if (body != null) body.Visibility = Visibility.Visible;
            if (login != null)
            {
                login.Visibility = guest ? Visibility.Visible : Visibility.Collapsed;
                // The hint text is replaced only when the hint is a TextBlock and the user is a
                // guest. Any other element type keeps its own content.
                if (login is TextBlock tb && guest)
                    tb.Text = "Accedi per sbloccare le quest settimanali e seguire i giochi. Il live feed resta aperto a tutti.";
            }

            if (!guest)
                CaricaAsync(win);
            else
                CaricaFeedSoloAsync(win);
        }

        /// <summary>
        /// This is the guest load. Besides drawing the public feed, it resets the week labels to
        /// guest placeholders and empties the missions, calls to action and follow chips, so
        /// nothing from an earlier signed-in load stays on screen.
        /// </summary>
        private static void CaricaFeedSoloAsync(Window win)
        {
            var esito = win.FindName("CommunityEsito") as TextBlock;
            if (esito != null) esito.Text = "Sincronizzo il feed...";
            var hub = AccountUiActions.GetHub();
            // The client call runs off the UI thread. Every control change is made inside
            // Dispatcher.BeginInvoke, because WPF controls may only be touched on the thread that
            // owns them.
            System.Threading.Tasks.Task.Run(() =>
            {
                var act = CommunityEngagementClient.ListActivity(hub, 20);
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    SetText(win, "CommunityWeekKey", "OSPITE");
                    SetText(win, "CommunityWeekPts", "—");
                    SetText(win, "CommunityWeekMissioni", "accedi per le quest");
                    SetText(win, "CommunitySettimanaTesto", "Entra nell'hub: completa quest, guadagna punti, segui i tuoi titoli.");
                    if (esito != null)
                        esito.Text = act.Ok ? "Feed pubblico aggiornato." : (act.Error ?? "Feed non raggiungibile.");
                    // When the feed call fails, an empty array is drawn, so old cards are removed
                    // and the empty-feed placeholder appears.
                    DisegnaFeed(win, act.Ok ? act.Items : new CommunityActivityItem[0]);
                    DisegnaMissioni(win, new CommunityMissionItem[0]);
                    DisegnaCta(win, new CommunityCtaItem[0]);
                    // The follow panel is cleared directly instead of going through
                    // DisegnaFollows, so guests see no chips at all.
                    var list = win.FindName("ListaCommunityFollow") as Panel;
                    if (list != null) list.Children.Clear();
                    SetText(win, "CommunityMissioniCount", "0 quest");
                }));
            });
        }

        /// <summary>
        /// This is the signed-in load. The session is read on the UI thread before the task starts,
        /// and the task closure captures that token.
        /// </summary>
        private static void CaricaAsync(Window win)
        {
            var esito = win.FindName("CommunityEsito") as TextBlock;
            if (esito != null) esito.Text = "Aggiorno l'hub...";
            var hub = AccountUiActions.GetHub();
            var session = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            System.Threading.Tasks.Task.Run(() =>
            {
                var r = CommunityEngagementClient.GetDashboard(hub, session.Token);
                win.Dispatcher.BeginInvoke(new Action(() => Disegna(win, r)));
            });
        }

        /// <summary>
        /// On a failed result, or an ok result with no dashboard, only the status text changes:
        /// every panel and _dash keep their previous content. On success, the week labels, profile
        /// line, lists and three further sections are refreshed in order.
        /// </summary>
        private static void Disegna(Window win, CommunityDashboardResult r)
        {
            var esito = win.FindName("CommunityEsito") as TextBlock;
            if (!r.Ok || r.Dashboard == null)
            {
                if (esito != null) esito.Text = r.Error ?? "Hub non disponibile.";
                return;
            }

            _dash = r.Dashboard;
            var d = r.Dashboard;
            SetText(win, "CommunityWeekKey", string.IsNullOrEmpty(d.WeekKey) ? "—" : d.WeekKey);
            SetText(win, "CommunityWeekPts", "+" + d.WeekPointsClaimed + " pt");
            // The label is singular only for exactly one claimed quest. For example, 1 gives "1
            // quest riscattata", while 0 or 3 use the plural form.
            SetText(win, "CommunityWeekMissioni",
                d.WeekMissionsClaimed == 1 ? "1 quest riscattata" : d.WeekMissionsClaimed + " quest riscattate");

            // The profile line is written only when both Profile and Level are present. Otherwise
            // CommunitySettimanaTesto keeps its earlier text, which may be the guest sentence set
            // by the feed-only path.
            if (d.Profile != null && d.Profile.Level != null)
            {
                // The rank uses the stage name when it exists, then the level name, then an empty
                // string. Example: level 3, stage "Custode", 120 points, no reputation and no next
                // unlock gives "Lv 3 — Custode · 120 punti".
                var rank = d.Profile.Stage != null && !string.IsNullOrEmpty(d.Profile.Stage.Name)
                    ? d.Profile.Stage.Name
                    : (d.Profile.Level.Name ?? "");
                var next = d.Profile.Stage != null ? d.Profile.Stage.NextUnlock ?? "" : "";
                // A null reputation label counts as empty in the check below, so the reputation
                // segment is left out, just as the next-unlock segment is when it is empty.
                var rep = d.Profile.Reputation != null ? d.Profile.Reputation.Label : "";
                SetText(win, "CommunitySettimanaTesto",
                    "Lv " + d.Profile.Level.Level + " — " + rank + " · " + d.Profile.Points + " punti" +
                    (string.IsNullOrEmpty(rep) ? "" : " · " + rep) +
                    (string.IsNullOrEmpty(next) ? "" : " · Prossimo: " + next));
            }

            if (esito != null) esito.Text = "Hub sincronizzato.";

            // Missing arrays from the server are replaced by empty ones, so the count reads "0
            // quest" and the drawing methods receive no nulls.
            var missions = d.Missions ?? new CommunityMissionItem[0];
            SetText(win, "CommunityMissioniCount", missions.Length + " quest");
            var micro = d.MicroTasks ?? new CommunityCtaItem[0];
            var ctas = d.CallsToAction ?? new CommunityCtaItem[0];
            // Micro tasks take priority. The regular calls to action are drawn only when the micro
            // task list is null or has no items.
            DisegnaCta(win, micro.Length > 0 ? micro : ctas);
            DisegnaMissioni(win, missions);
            DisegnaFeed(win, d.Activity);
            DisegnaFollows(win, d.Follows);
            // These three section loads start only on the success path, after the hub content has
            // been drawn.
            BetaUiActions.CaricaCommunityAsync(win);
            EventUiActions.CaricaCommunityAsync(win);
            GuardianUiActions.CaricaCommunityAsync(win);
        }

        /// <summary>
        /// The first button is primary and uses the "Oro" style, and the rest use "Rosso".
        /// TryFindResource returns null for a missing key, which leaves the default button style. A
        /// blank label becomes "Apri". A time hint is placed in front unless the label already
        /// contains it, ignoring case: label "Vota" with hint "2 min" becomes "2 min · Vota", while
        /// "Vota 2 min" stays as it is.
        /// </summary>
        private static void DisegnaCta(Window win, CommunityCtaItem[] ctas)
        {
            var panel = win.FindName("ListaCommunityCta") as Panel;
            if (panel == null) return;
            panel.Children.Clear();
            int i = 0;
            foreach (var cta in ctas ?? new CommunityCtaItem[0])
            {
                var label = string.IsNullOrWhiteSpace(cta.Label) ? "Apri" : cta.Label.Trim();
                if (!string.IsNullOrEmpty(cta.TimeHint) &&
                    label.IndexOf(cta.TimeHint, StringComparison.OrdinalIgnoreCase) < 0)
                    label = cta.TimeHint + " · " + label;

                bool primary = i == 0;
                var tip = TipCta(cta.Code, label);
                var btn = new Button
                {
                    Style = win.TryFindResource(primary ? "Oro" : "Rosso") as System.Windows.Style,
                    Height = 38,
                    MinWidth = 120,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Margin = new Thickness(0, 0, 10, 0),
                    Padding = new Thickness(18, 8, 18, 8),
                    Tag = cta.Href,
                    ToolTip = tip,
                };
                // The primary foreground is set on both the button and its inner TextBlock. The
                // TextBlock colour is what actually shows, because the content is a TextBlock with
                // its own Foreground.
                if (primary) btn.Foreground = Brush("#241703");
                btn.Content = new TextBlock
                {
                    Text = label,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = primary ? Brush("#241703") : Brush("#EFE9DD"),
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(2, 0, 2, 0),
                };
                // The click does something only when the tag holds exactly "lab" (case-sensitive).
                // It then checks the VoceLaboratorio radio button. Any other Href does nothing
                // here.
                btn.Click += (s, e) =>
                {
                    var tag = (s as Button)?.Tag as string;
                    if (tag == "lab")
                    {
                        var r = win.FindName("VoceLaboratorio") as RadioButton;
                        if (r != null) r.IsChecked = true;
                    }
                };
                panel.Children.Add(btn);
                i++;
            }
        }

        /// <summary>
        /// If ListaCommunityMissioni is missing, the method returns before the empty placeholder's
        /// visibility is updated.
        /// </summary>
        private static void DisegnaMissioni(Window win, CommunityMissionItem[] missions)
        {
            var panel = win.FindName("ListaCommunityMissioni") as Panel;
            var empty = win.FindName("CommunityMissioniVuoto") as FrameworkElement;
            if (panel == null) return;
            panel.Children.Clear();
            var list = missions ?? new CommunityMissionItem[0];
            if (empty != null) empty.Visibility = list.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

            foreach (var item in list)
            {
                // Status strings are compared case-sensitively. Because the right column tests
                // claimed first, a CLAIMED mission shows the completed chip even when CanClaim is
                // true.
                var done = item.CanClaim || item.Status == "COMPLETED";
                var claimed = item.Status == "CLAIMED";
                // The ratio is capped at 1 and guarded against a zero or negative target. For
                // example, 3 of 5 gives 0.6, 7 of 5 is capped to 1.0, and a target of 0 gives 0.
                var pct = item.TargetCount <= 0 ? 0 : Math.Min(1.0, item.Progress / (double)item.TargetCount);

                var card = new Border
                {
                    CornerRadius = new CornerRadius(14),
                    Background = Brush(claimed ? "#66101814" : "#B31A1520"),
                    BorderBrush = Brush(done ? "#88E6C27A" : (claimed ? "#3357B96B" : "#33FFFFFF")),
                    BorderThickness = new Thickness(done ? 1.5 : 1),
                    Padding = new Thickness(16, 14, 16, 14),
                    Margin = new Thickness(0, 0, 0, 10),
                };
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var left = new StackPanel();
                var kindTag = KindLabel(item.Kind);
                left.Children.Add(new TextBlock { Text = kindTag, Foreground = Brush("#E6C27A"), FontSize = 10, FontWeight = FontWeights.Bold });
                left.Children.Add(new TextBlock
                {
                    Text = item.Title,
                    Foreground = Brush("#EFE9DD"),
                    FontSize = 16,
                    FontWeight = FontWeights.SemiBold,
                    FontFamily = new System.Windows.Media.FontFamily("Palatino Linotype"),
                    Margin = new Thickness(0, 4, 0, 0),
                });
                left.Children.Add(new TextBlock
                {
                    Text = item.Description,
                    Foreground = Brush("#9C9382"),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0),
                });
                var barGrid = new Grid { Height = 8, Margin = new Thickness(0, 12, 0, 0) };
                barGrid.Children.Add(new Border { CornerRadius = new CornerRadius(4), Background = Brush("#44000000") });
                var barFill = new Grid();
                // The fill is the ratio between two star columns. With pct 0.6 they are 0.6* and
                // 0.4*, so the fill covers 60% of the bar. At 0 or 1, the 0.01 floor keeps the
                // other column as a thin sliver, giving a ratio of 0.01 to 1.
                barFill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.01, pct), GridUnitType.Star) });
                barFill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.01, 1 - pct), GridUnitType.Star) });
                // This border sets no column, so it sits in column 0, which is the filled share.
                barFill.Children.Add(new Border { CornerRadius = new CornerRadius(4, 0, 0, 4), Background = Brush(claimed ? "#57B96B" : "#E6C27A") });
                barGrid.Children.Add(barFill);
                left.Children.Add(barGrid);
                left.Children.Add(new TextBlock
                {
                    Text = item.Progress + " / " + item.TargetCount + "  ·  ricompensa +" + item.RewardPoints + " pt",
                    Foreground = Brush("#B8A57A"),
                    FontSize = 11,
                    Margin = new Thickness(0, 8, 0, 0),
                });
                Grid.SetColumn(left, 0);
                grid.Children.Add(left);

                var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
                if (claimed)
                {
                    right.Children.Add(StatusChip("COMPLETATA", "#57B96B", "#14110C"));
                }
                else if (done)
                {
                    var btn = new Button
                    {
                        Style = win.TryFindResource("Oro") as System.Windows.Style,
                        Content = "RISCATTA",
                        Width = 110,
                        Height = 36,
                        FontSize = 12,
                        FontWeight = FontWeights.Bold,
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Foreground = Brush("#241703"),
                    };
                    // The foreach variable is new on each pass, so each RISCATTA button claims its
                    // own mission id.
                    btn.Click += (s, e) => ClaimAsync(win, item.Id);
                    right.Children.Add(btn);
                }
                else
                {
                    right.Children.Add(StatusChip("IN CORSO", "#E6C27A", "#241703"));
                }
                Grid.SetColumn(right, 1);
                grid.Children.Add(right);
                card.Child = grid;
                panel.Children.Add(card);
            }
        }

        /// <summary>
        /// The background and text colours are hex colour strings, turned into brushes by Brush.
        /// </summary>
        private static Border StatusChip(string text, string bg, string fg)
        {
            return new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = Brush(bg),
                Padding = new Thickness(12, 8, 12, 8),
                Child = new TextBlock { Text = text, Foreground = Brush(fg), FontSize = 11, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center },
            };
        }

        /// <summary>
        /// Matching ignores case. A null or unknown kind falls back to the plain "QUEST" tag.
        /// </summary>
        private static string KindLabel(string kind)
        {
            if (string.Equals(kind, "VOTING", StringComparison.OrdinalIgnoreCase)) return "QUEST · VOTO";
            if (string.Equals(kind, "TRANSLATION", StringComparison.OrdinalIgnoreCase)) return "QUEST · TRADUZIONE";
            if (string.Equals(kind, "REPORTING", StringComparison.OrdinalIgnoreCase)) return "QUEST · SEGNALAZIONE";
            if (string.Equals(kind, "TESTING", StringComparison.OrdinalIgnoreCase)) return "QUEST · BETA";
            return "QUEST";
        }

        /// <summary>
        /// Known codes, matched without regard to case, get a fixed explanatory tooltip. Any other
        /// code shows the label itself, including any time-hint prefix already added.
        /// </summary>
        private static string TipCta(string code, string label)
        {
            if (string.Equals(code, "vote", StringComparison.OrdinalIgnoreCase))
                return "Apre Aiuta a tradurre: scegli un gioco e vota le proposte degli altri (quest settimanale).";
            if (string.Equals(code, "translate", StringComparison.OrdinalIgnoreCase))
                return "Apre Aiuta a tradurre: proponi correzioni. La quest avanza solo quando admin/Guardian le accettano.";
            if (string.Equals(code, "beta", StringComparison.OrdinalIgnoreCase))
                return "Scorri questa pagina fino a Beta aperte, iscriviti e invia un esito.";
            if (string.Equals(code, "claim", StringComparison.OrdinalIgnoreCase))
                return "Scorri le quest qui sotto e premi Riscatta sulla barra oro.";
            return label;
        }

        /// <summary>
        /// A failed claim only updates the status text and does not reload. Any ok result,
        /// including one marked AlreadyClaimed, shows its message and then reloads the dashboard.
        /// </summary>
        private static void ClaimAsync(Window win, int missionId)
        {
            var esito = win.FindName("CommunityEsito") as TextBlock;
            if (esito != null) esito.Text = "Riscatto in corso...";
            var hub = AccountUiActions.GetHub();
            var session = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            System.Threading.Tasks.Task.Run(() =>
            {
                var r = CommunityEngagementClient.ClaimMission(hub, session.Token, missionId);
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!r.Ok)
                    {
                        if (esito != null) esito.Text = r.Error ?? "Riscatto non riuscito.";
                        return;
                    }
                    if (esito != null)
                        esito.Text = r.AlreadyClaimed
                            ? "Quest già riscattata."
                            : "+" + r.Points + " punti — quest completata!";
                    // CaricaAsync is called on the dispatcher thread and starts its own task. It
                    // immediately overwrites the points message with its loading text, and later
                    // with "Hub sincronizzato." on success.
                    CaricaAsync(win);
                }));
            });
        }

        /// <summary>
        /// A null activity list is treated as empty. Each card shows the tag from FeedKind above
        /// the message text.
        /// </summary>
        private static void DisegnaFeed(Window win, CommunityActivityItem[] activity)
        {
            var panel = win.FindName("ListaCommunityFeed") as Panel;
            var empty = win.FindName("CommunityFeedVuoto") as FrameworkElement;
            if (panel == null) return;
            panel.Children.Clear();
            var list = activity ?? new CommunityActivityItem[0];
            if (empty != null) empty.Visibility = list.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

            foreach (var a in list)
            {
                var card = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Background = Brush("#55141018"),
                    BorderBrush = Brush("#18E6C27A"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(12, 10, 12, 10),
                    Margin = new Thickness(0, 0, 0, 8),
                };
                var panelInner = new StackPanel();
                panelInner.Children.Add(new TextBlock
                {
                    Text = FeedKind(a.Kind),
                    Foreground = Brush("#E6C27A"),
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                });
                panelInner.Children.Add(new TextBlock
                {
                    Text = a.Message,
                    Foreground = Brush("#EFE9DD"),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0),
                    LineHeight = 18,
                });
                card.Child = panelInner;
                panel.Children.Add(card);
            }
        }

        /// <summary>
        /// Matching ignores case. A null or unknown kind is labelled "EVENTO".
        /// </summary>
        private static string FeedKind(string kind)
        {
            if (string.Equals(kind, "TRANSLATION_ACCEPTED", StringComparison.OrdinalIgnoreCase)) return "TRADUZIONE";
            if (string.Equals(kind, "MISSION_COMPLETED", StringComparison.OrdinalIgnoreCase)) return "QUEST";
            if (string.Equals(kind, "GAME_REQUEST_MILESTONE", StringComparison.OrdinalIgnoreCase)) return "ROADMAP";
            return "EVENTO";
        }

        /// <summary>
        /// The followed set ignores case, so a server value "Aniimo" matches the id "aniimo". If
        /// the provider is unset, returns null or returns no ids, the four built-in ids are used.
        /// Null or empty ids are skipped.
        /// </summary>
        private static void DisegnaFollows(Window win, string[] follows)
        {
            var panel = win.FindName("ListaCommunityFollow") as Panel;
            if (panel == null) return;
            panel.Children.Clear();
            var set = new HashSet<string>(follows ?? new string[0], StringComparer.OrdinalIgnoreCase);
            var ids = _catalogGameIds?.Invoke() ?? new string[0];
            if (ids.Length == 0)
                ids = new[] { "aniimo", "farever", "dragonsword", "dimraeth" };

            foreach (var g in ids)
            {
                if (string.IsNullOrEmpty(g)) continue;
                var on = set.Contains(g);
                var chip = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Background = Brush(on ? "#66E6C27A" : "#99141218"),
                    BorderBrush = Brush(on ? "#E6C27A" : "#22FFFFFF"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 0, 10, 10),
                    Cursor = System.Windows.Input.Cursors.Hand,
                };
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(new TextBlock { Text = DisplayGameName(g), Foreground = Brush(on ? "#241703" : "#EFE9DD"), FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(new TextBlock { Text = on ? "  ✓" : "  +", Foreground = Brush(on ? "#241703" : "#E6C27A"), FontSize = 14, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
                chip.Child = row;
                // Clicking asks for the opposite of the state drawn here: a followed chip sends
                // false. The reload that follows redraws every chip from the server's list.
                chip.MouseLeftButtonUp += (s, e) => ToggleFollowAsync(win, g, !on);
                panel.Children.Add(chip);
            }
        }

        /// <summary>
        /// Known ids are matched without regard to case and shown with fixed capitalised names. Any
        /// other id is shown unchanged.
        /// </summary>
        private static string DisplayGameName(string id)
        {
            if (string.Equals(id, "aniimo", StringComparison.OrdinalIgnoreCase)) return "Aniimo";
            if (string.Equals(id, "farever", StringComparison.OrdinalIgnoreCase)) return "Farever";
            if (string.Equals(id, "dragonsword", StringComparison.OrdinalIgnoreCase)) return "DragonSword";
            if (string.Equals(id, "dimraeth", StringComparison.OrdinalIgnoreCase)) return "Dimraeth";
            return id;
        }

        /// <summary>
        /// Guests get only a status message, and no request is sent. For signed-in users, the value
        /// returned by SetFollow is not inspected, and the hub is reloaded afterwards in every
        /// case.
        /// </summary>
        private static void ToggleFollowAsync(Window win, string gameId, bool follow)
        {
            var hub = AccountUiActions.GetHub();
            var session = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            if (string.IsNullOrWhiteSpace(session.Token))
            {
                var esito = win.FindName("CommunityEsito") as TextBlock;
                if (esito != null) esito.Text = "Accedi per seguire un gioco.";
                return;
            }
            System.Threading.Tasks.Task.Run(() =>
            {
                CommunityEngagementClient.SetFollow(hub, session.Token, gameId, follow);
                win.Dispatcher.BeginInvoke(new Action(() => CaricaAsync(win)));
            });
        }

        /// <summary>
        /// A null text is written as an empty string. A name that is missing or belongs to
        /// something other than a TextBlock is ignored.
        /// </summary>
        private static void SetText(Window win, string name, string text)
        {
            if (win.FindName(name) is TextBlock tb) tb.Text = text ?? "";
        }

        /// <summary>
        /// BrushConverter parses "#RRGGBB" or "#AARRGGBB" strings, with the alpha channel first in
        /// the eight-digit form. A new brush is created on every call.
        /// </summary>
        private static System.Windows.Media.Brush Brush(string hex)
        {
            return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
        }
    }
}
