/*
 * Builds the roadmap screens of a WPF window from a list fetched off the UI thread. There are two
 * views: a public one grouped into stage lanes, and an admin one where each item has editing
 * tools. Wire hooks the reload buttons, and OnShow and OnShowAdmin start a load. Each load calls
 * RoadmapClient.List on a pool thread, then marshals the result through the window's Dispatcher to
 * Disegna, which fills panels looked up by name. Stage options from the latest successful load sit
 * in a shared static field that admin cards read, and an admin save patches the item on a
 * background task before reloading the admin list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarsaZo.Core.Http;
using GarsaZo.Core.IO;

namespace GarsaZo.App
{
    internal static class RoadmapUiActions
    {
        /// <summary>
        /// Shared by both views and replaced on every successful Disegna before any card is built,
        /// so admin stage combos always use the stages from the same response as the cards.
        /// </summary>
        private static RoadmapStageOption[] _stages = new RoadmapStageOption[0];
        /// <summary>
        /// Each inner array is one lane of stage codes, matched case-insensitively, and it is shown
        /// with the LaneTitles and LaneHints entries and the LaneAccent color at the same index.
        /// The arrays must keep equal length and order, because Disegna and DisegnaStats index them
        /// all with one lane index. The lanes share no code, so an item lands in at most one lane.
        /// </summary>
        private static readonly string[][] LaneCodes = new[]
        {
            new[] { "REQUESTED", "UNDER_REVIEW", "TECHNICAL_ANALYSIS" },
            new[] { "APPROVED", "TRANSLATION_STARTED" },
            new[] { "IN_PROGRESS", "TESTING", "PAUSED" },
            new[] { "RELEASED" }
        };
        private static readonly string[] LaneTitles = { "IN CODA", "PRONTE", "IN LAVORAZIONE", "PUBBLICATE" };
        private static readonly string[] LaneHints = { "Richieste in valutazione", "Approvate, in avvio", "Traduzione e test", "Già nel launcher" };

        /// <summary>
        /// Buttons are looked up by name and skipped when missing or not a Button, so a window
        /// holding only one of the views still gets wired. Each call adds another handler, so
        /// wiring the same window twice would run two loads per click.
        /// </summary>
        public static void Wire(Window win)
        {
            var btnRicarica = win.FindName("BtnRoadmapRicarica") as Button;
            if (btnRicarica != null)
                btnRicarica.Click += (s, e) => CaricaAsync(win);
            var btnAdminRicarica = win.FindName("BtnAdminRoadmapRicarica") as Button;
            if (btnAdminRicarica != null)
                btnAdminRicarica.Click += (s, e) => CaricaAdminAsync(win);
        }

        public static void OnShow(Window win)
        {
            CaricaAsync(win);
        }

        public static void OnShowAdmin(Window win)
        {
            CaricaAdminAsync(win);
        }

        /// <summary>
        /// The status text and the hub are read on the UI thread before the task starts, and the
        /// hub is captured by the lambda. The result goes back through BeginInvoke because Disegna
        /// changes WPF elements, which only the dispatcher thread may touch.
        /// </summary>
        private static void CaricaAsync(Window win)
        {
            var esito = win.FindName("RoadmapEsito") as TextBlock;
            if (esito != null) esito.Text = "Caricamento...";
            var hub = AccountUiActions.GetHub();
            Task.Run(() =>
            {
                var r = RoadmapClient.List(hub);
                win.Dispatcher.BeginInvoke((Action)(() => Disegna(win, r, false)));
            });
        }

        /// <summary>
        /// Same flow as CaricaAsync but with the admin element names and admin set to true.
        /// SalvaAsync also calls it after a successful save.
        /// </summary>
        private static void CaricaAdminAsync(Window win)
        {
            var esito = win.FindName("AdminRoadmapEsito") as TextBlock;
            if (esito != null) esito.Text = "Caricamento...";
            var hub = AccountUiActions.GetHub();
            Task.Run(() =>
            {
                var r = RoadmapClient.List(hub);
                win.Dispatcher.BeginInvoke((Action)(() => Disegna(win, r, true)));
            });
        }

        /// <summary>
        /// On failure only the status text changes, and the list keeps its previous cards. Null
        /// Stages or Items count as empty. The status wording picks a case by count: 0 gives the
        /// empty message, 1 the singular, and 3 gives "3 titoli nel percorso.". In the public view
        /// the hero and stats are refreshed before the panel null check, so they update even when
        /// the list panel is absent.
        /// </summary>
        private static void Disegna(Window win, RoadmapListResult r, bool admin)
        {
            var esitoName = admin ? "AdminRoadmapEsito" : "RoadmapEsito";
            var panelName = admin ? "ListaAdminRoadmap" : "ListaRoadmap";
            var vuotoName = admin ? "AdminRoadmapVuoto" : "RoadmapVuoto";
            var esito = win.FindName(esitoName) as TextBlock;
            var lista = win.FindName(panelName) as Panel;
            var vuoto = win.FindName(vuotoName) as FrameworkElement;
            if (!r.Ok)
            {
                if (esito != null) esito.Text = r.Error ?? "Roadmap non disponibile.";
                return;
            }
            _stages = r.Stages ?? new RoadmapStageOption[0];
            var items = r.Items ?? new RoadmapItem[0];
            if (esito != null)
                esito.Text = items.Length == 0 ? "Nessuna voce pubblica al momento." : items.Length == 1 ? "1 titolo nel percorso." : items.Length + " titoli nel percorso.";
            if (!admin)
            {
                AggiornaHero(win, items);
                DisegnaStats(win, items);
            }
            if (lista == null) return;
            // The panel is cleared before the empty check, so an empty response also removes stale
            // cards while the placeholder is shown.
            lista.Children.Clear();
            if (vuoto != null)
                vuoto.Visibility = items.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (items.Length == 0) return;

            if (admin)
            {
                foreach (var item in items)
                    lista.Children.Add(CreaCard(win, item, true));
            }
            else
            {
                // For each lane a case-insensitive set picks the items whose Stage is in it, with
                // a null Stage treated as "". Empty lanes get no header, and items keep their
                // response order inside a lane. Example: stages "approved", "TESTING" and
                // "REJECTED" go to PRONTE, IN LAVORAZIONE and ALTRO.
                for (var li = 0; li < LaneCodes.Length; li++)
                {
                    var codes = new HashSet<string>(LaneCodes[li], StringComparer.OrdinalIgnoreCase);
                    var inLane = items.Where(i => codes.Contains(i.Stage ?? "")).ToArray();
                    if (inLane.Length == 0) continue;
                    lista.Children.Add(CreaLaneHeader(LaneTitles[li], LaneHints[li], inLane.Length));
                    foreach (var item in inLane)
                        lista.Children.Add(CreaCard(win, item, false));
                }
                // Items whose stage is in no lane, including null or empty stages, are shown last
                // under ALTRO. Together with the disjoint lanes, this means each item appears
                // exactly once in the public view.
                var known = new HashSet<string>(LaneCodes.SelectMany(x => x), StringComparer.OrdinalIgnoreCase);
                var other = items.Where(i => !known.Contains(i.Stage ?? "")).ToArray();
                if (other.Length > 0)
                {
                    lista.Children.Add(CreaLaneHeader("ALTRO", "Stati speciali", other.Length));
                    foreach (var item in other)
                        lista.Children.Add(CreaCard(win, item, false));
                }
            }
        }

        private static void AggiornaHero(Window win, RoadmapItem[] items)
        {
            var total = win.FindName("RoadmapCountTotale") as TextBlock;
            if (total != null) total.Text = items.Length.ToString();
        }

        /// <summary>
        /// Unlike the lane list, a chip is added for every lane even when its count is zero, so the
        /// stats panel always shows four chips. Counting uses the same case-insensitive match as
        /// Disegna.
        /// </summary>
        private static void DisegnaStats(Window win, RoadmapItem[] items)
        {
            var panel = win.FindName("ListaRoadmapStats") as Panel;
            if (panel == null) return;
            panel.Children.Clear();
            for (var li = 0; li < LaneCodes.Length; li++)
            {
                var codes = new HashSet<string>(LaneCodes[li], StringComparer.OrdinalIgnoreCase);
                var n = items.Count(it => codes.Contains(it.Stage ?? ""));
                panel.Children.Add(StatChip(LaneTitles[li], n, LaneAccent(li)));
            }
        }

        /// <summary>
        /// The border adds a "55" alpha prefix to the accent: "#57B96B" becomes "#5557B96B", a
        /// translucent version of the lane color. The accent must be six hex digits, with or
        /// without a leading '#'.
        /// </summary>
        private static Border StatChip(string label, int count, string accent)
        {
            var b = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = Brush("#66120810"),
                BorderBrush = Brush("#55" + accent.TrimStart('#')),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 8, 8)
            };
            b.Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = label, Foreground = Brush("#B8A57A"), FontSize = 10, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = "  " + count, Foreground = Brush(accent), FontSize = 14, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center }
                }
            };
            return b;
        }

        /// <summary>
        /// A star column holds the title and hint, and an auto column keeps the count badge at the
        /// right edge.
        /// </summary>
        private static Border CreaLaneHeader(string title, string hint, int count)
        {
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel();
            left.Children.Add(new TextBlock { Text = title, Foreground = Brush("#E6C27A"), FontSize = 11, FontWeight = FontWeights.Bold });
            left.Children.Add(new TextBlock { Text = hint, Foreground = Brush("#6E6656"), FontSize = 11, Margin = new Thickness(0, 2, 0, 0) });
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);
            var badge = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = Brush("#33E6C27A"),
                Padding = new Thickness(10, 4, 10, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = count.ToString(), Foreground = Brush("#EFE9DD"), FontSize = 12, FontWeight = FontWeights.Bold }
            };
            Grid.SetColumn(badge, 1);
            grid.Children.Add(badge);
            return new Border { Child = grid, Margin = new Thickness(0, 8, 0, 0) };
        }

        /// <summary>
        /// Columns are a 4-pixel rail in the stage color, a 14-pixel gap, then the star-sized body.
        /// </summary>
        private static Border CreaCard(Window win, RoadmapItem item, bool admin)
        {
            var accent = StageAccent(item.Stage);
            var card = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = Brush("#99120810"),
                BorderBrush = Brush("#22E6C27A"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 10)
            };
            var outer = new Grid();
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var rail = new Border { CornerRadius = new CornerRadius(2), Background = Brush(accent), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
            Grid.SetColumn(rail, 0);
            outer.Children.Add(rail);

            var body = new StackPanel();
            var titleRow = new Grid();
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var titleBlock = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(item.Title) ? "Senza titolo" : item.Title,
                Foreground = Brush("#EFE9DD"),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new System.Windows.Media.FontFamily("Palatino Linotype"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            titleRow.Children.Add(titleBlock);
            // The chip text falls back from the label to the raw stage code and then to a dash.
            var chip = StageChip(item.StageLabel ?? item.Stage ?? "—", accent);
            Grid.SetColumn(chip, 1);
            titleRow.Children.Add(chip);
            body.Children.Add(titleRow);

            // Present parts are joined with " · ". Platform "PC", Votes 1 and LinkedGameId "x"
            // give "PC · 1 voto · x". Zero or negative votes are left out, and if nothing is
            // present no meta line is added.
            var metaLine = "";
            if (!string.IsNullOrEmpty(item.Platform)) metaLine = item.Platform;
            if (item.Votes > 0) metaLine += (metaLine.Length > 0 ? " · " : "") + item.Votes + (item.Votes == 1 ? " voto" : " voti");
            if (!string.IsNullOrEmpty(item.LinkedGameId)) metaLine += (metaLine.Length > 0 ? " · " : "") + item.LinkedGameId;
            if (metaLine.Length > 0)
                body.Children.Add(new TextBlock { Text = metaLine, Foreground = Brush("#B8A57A"), FontSize = 11, Margin = new Thickness(0, 6, 0, 0) });

            if (!string.IsNullOrEmpty(item.StatusReason))
                body.Children.Add(new TextBlock { Text = item.StatusReason, Foreground = Brush("#9C9382"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });

            // TranslationPct is divided by 100 and clamped to [0,1] only for the bar: 42 gives
            // 0.42, 150 gives 1, and -5 gives 0. The text below still shows the raw numbers.
            if (item.Progress != null && item.Progress.HasMetrics)
            {
                var pct = Math.Max(0, Math.Min(1, item.Progress.TranslationPct / 100.0));
                body.Children.Add(ProgressBar(pct, accent));
                body.Children.Add(new TextBlock
                {
                    Text = "Traduzione " + item.Progress.TranslationPct + "%  ·  Revisione " + item.Progress.ReviewPct + "%  ·  " +
                           item.Progress.TranslatedStrings + "/" + item.Progress.TotalStrings + " stringhe",
                    Foreground = Brush("#877E6D"),
                    FontSize = 11,
                    Margin = new Thickness(0, 6, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            // Tools appear only in the admin view and only for items with a positive Id, since
            // that Id is what the save sends.
            if (admin && item.Id.HasValue && item.Id.Value > 0)
            {
                var tools = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
                var combo = new ComboBox
                {
                    Width = 180,
                    Height = 32,
                    FontSize = 11,
                    Margin = new Thickness(0, 0, 8, 8),
                    Tag = item
                };
                // The combo is filled from _stages and the matching stage is preselected. This
                // comparison is case-sensitive, unlike lane matching. If no code matches exactly,
                // the first option is selected, and Salva sends that option.
                foreach (var st in _stages)
                {
                    combo.Items.Add(new ComboBoxItem { Content = st.Label, Tag = st.Code });
                    if (st.Code == item.Stage) combo.SelectedIndex = combo.Items.Count - 1;
                }
                if (combo.SelectedIndex < 0 && combo.Items.Count > 0) combo.SelectedIndex = 0;
                var reason = new TextBox
                {
                    Style = win.TryFindResource("Campo") as Style,
                    Width = 220,
                    Height = 32,
                    FontSize = 11,
                    Margin = new Thickness(0, 0, 8, 8),
                    Text = item.StatusReason ?? "",
                    ToolTip = "Motivo pubblico (opzionale)"
                };
                var link = new TextBox
                {
                    Style = win.TryFindResource("Campo") as Style,
                    Width = 110,
                    Height = 32,
                    FontSize = 11,
                    Margin = new Thickness(0, 0, 8, 8),
                    Text = item.LinkedGameId ?? "",
                    ToolTip = "game_id catalogo (es. aniimo)"
                };
                var save = new Button
                {
                    Style = win.TryFindResource("Oro") as Style,
                    Content = "Salva",
                    Width = 88,
                    Height = 32,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Cursor = Cursors.Hand,
                    Foreground = Brush("#241703"),
                    Margin = new Thickness(0, 0, 0, 8),
                    Padding = new Thickness(12, 4, 12, 4)
                };
                // The id is copied into a local int so the click handler uses the value checked
                // above.
                var reqId = item.Id.Value;
                save.Click += (s, e) =>
                {
                    var sel = combo.SelectedItem as ComboBoxItem;
                    // The stage code comes from the selected item's Tag. Only when nothing is
                    // selected, which happens when _stages is empty, does it fall back to the
                    // item's current stage. Reason and link texts are read at click time, so they
                    // include the user's edits.
                    var stage = sel != null ? Convert.ToString(sel.Tag) : item.Stage;
                    SalvaAsync(win, reqId, stage, reason.Text, link.Text);
                };
                tools.Children.Add(combo);
                tools.Children.Add(reason);
                tools.Children.Add(link);
                tools.Children.Add(save);
                body.Children.Add(tools);
            }

            Grid.SetColumn(body, 2);
            outer.Children.Add(body);
            card.Child = outer;
            return card;
        }

        /// <summary>
        /// Two star columns split the width as pct to 1-pct, each with a floor of 0.01. For
        /// example, 0.42 gives 0.42* and 0.58*, and 0 gives a 0.01* sliver. The fill border sits in
        /// column 0. Its right corners are rounded only at 0.99 or more, so a nearly full bar looks
        /// capped while a partial fill ends square.
        /// </summary>
        private static Grid ProgressBar(double pct, string accent)
        {
            var track = new Grid { Height = 8, Margin = new Thickness(0, 12, 0, 0) };
            var bg = new Border { CornerRadius = new CornerRadius(4), Background = Brush("#44000000") };
            track.Children.Add(bg);
            var fill = new Grid();
            fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.01, pct), GridUnitType.Star) });
            fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.01, 1 - pct), GridUnitType.Star) });
            fill.Children.Add(new Border { CornerRadius = new CornerRadius(4, pct >= 0.99 ? 4 : 0, pct >= 0.99 ? 4 : 0, 4), Background = Brush(accent) });
            track.Children.Add(fill);
            return track;
        }

        private static Border StageChip(string text, string accent)
        {
            return new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = Brush(accent),
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = text, Foreground = Brush("#14110C"), FontSize = 10, FontWeight = FontWeights.Bold }
            };
        }

        /// <summary>
        /// Matching is case-insensitive through ToUpperInvariant, and null becomes "", which takes
        /// the default color. REJECTED has a color even though it belongs to no lane, so it shows
        /// on cards under ALTRO.
        /// </summary>
        private static string StageAccent(string stage)
        {
            switch ((stage ?? "").ToUpperInvariant())
            {
                case "REQUESTED": return "#9C9382";
                case "UNDER_REVIEW": return "#C9B07A";
                case "TECHNICAL_ANALYSIS": return "#B8A57A";
                case "APPROVED": return "#8FB8D8";
                case "TRANSLATION_STARTED": return "#E6C27A";
                case "IN_PROGRESS": return "#E0B463";
                case "TESTING": return "#D4A05A";
                case "RELEASED": return "#57B96B";
                case "PAUSED": return "#877E6D";
                case "REJECTED": return "#C8452F";
                default: return "#E6C27A";
            }
        }

        /// <summary>
        /// Maps a lane index to the stats color in LaneCodes order, and any index outside 0 to 3
        /// gets the default.
        /// </summary>
        private static string LaneAccent(int lane)
        {
            switch (lane)
            {
                case 0: return "#C9B07A";
                case 1: return "#8FB8D8";
                case 2: return "#E6C27A";
                case 3: return "#57B96B";
                default: return "#E6C27A";
            }
        }

        /// <summary>
        /// The hub and the session token are read on the UI thread before the task starts. On
        /// failure only the status text changes. On success the confirmation appears briefly, and
        /// then CaricaAdminAsync replaces it with "Caricamento..." and later the count message.
        /// </summary>
        private static void SalvaAsync(Window win, int id, string stage, string reason, string linked)
        {
            var esito = win.FindName("AdminRoadmapEsito") as TextBlock;
            if (esito != null) esito.Text = "Salvo...";
            var hub = AccountUiActions.GetHub();
            var token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            Task.Run(() =>
            {
                var r = RoadmapClient.Patch(hub, token, id, stage, reason, linked);
                win.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (!r.Ok)
                    {
                        if (esito != null) esito.Text = r.Error ?? "Salvataggio non riuscito.";
                        return;
                    }
                    if (esito != null) esito.Text = "Roadmap aggiornata.";
                    CaricaAdminAsync(win);
                }));
            });
        }

        /// <summary>
        /// BrushConverter accepts "#RRGGBB" or "#AARRGGBB" strings, and each call creates a new
        /// brush.
        /// </summary>
        private static System.Windows.Media.Brush Brush(string hex)
        {
            return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
        }
    }
}
