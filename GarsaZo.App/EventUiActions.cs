/*
 * Builds the event panels of a WPF window: community cards for active or scheduled events, and an
 * admin list with status buttons and a create form. Each load reads the hub and session token on
 * the calling thread and runs the EventClient call in a Task.Run task. The result is then queued
 * back through the window's Dispatcher before any control is touched. Controls are found by name
 * with FindName, and a missing one is usually skipped. A status change or creation that succeeds
 * is followed by a fresh admin load; a failure only shows the error text.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GarsaZo.Core.Http;
using GarsaZo.Core.IO;

namespace GarsaZo.App
{
    internal static class EventUiActions
    {
        /// <summary>
        /// Hooks the refresh and create buttons of the admin section. Each call adds another
        /// handler with +=, so wiring the same window twice would run each action twice per click.
        /// </summary>
        public static void Wire(Window win)
        {
            var btnRefresh = win.FindName("BtnAdminEventRicarica") as Button;
            var btnCrea = win.FindName("BtnAdminEventCrea") as Button;
            if (btnRefresh != null) btnRefresh.Click += (s, e) => CaricaAdminAsync(win);
            if (btnCrea != null) btnCrea.Click += (s, e) => CreaAdminAsync(win);
        }

        /// <summary>
        /// The hub and token are read here, before Task.Run, so the task only performs the network
        /// call. Drawing is queued on the Dispatcher because DisegnaCommunity creates and attaches
        /// WPF elements. Unlike the admin load, no loading text is shown.
        /// </summary>
        public static void CaricaCommunityAsync(Window win)
        {
            string hub = AccountUiActions.GetHub();
            string token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            Task.Run(() =>
            {
                var r = EventClient.List(hub, token);
                // BeginInvoke only queues the drawing and does not wait, so the task ends right
                // after queuing it.
                win.Dispatcher.BeginInvoke(new Action(() => DisegnaCommunity(win, r)));
            });
        }

        /// <summary>
        /// Must run on the UI thread because it writes the loading text first. It is also the
        /// reload step after an admin status change or creation.
        /// </summary>
        public static void CaricaAdminAsync(Window win)
        {
            var esito = win.FindName("AdminEventEsito") as TextBlock;
            if (esito != null) esito.Text = "Caricamento...";
            string hub = AccountUiActions.GetHub();
            string token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            Task.Run(() =>
            {
                var r = EventClient.ListAdmin(hub, token);
                win.Dispatcher.BeginInvoke(new Action(() => DisegnaAdmin(win, r)));
            });
        }

        /// <summary>
        /// Rebuilds the community list from scratch: it clears the host and keeps only items whose
        /// Status is ACTIVE or SCHEDULED, ignoring case. It hides the wrapper section when nothing
        /// is left. A failed result or null Items leaves the array empty, so the section collapses
        /// and no error is shown.
        /// </summary>
        private static void DisegnaCommunity(Window win, EventListResult r)
        {
            var host = win.FindName("ListaCommunityEvents") as Panel;
            var wrap = win.FindName("CommunityEventsSezione") as FrameworkElement;
            if (host == null) return;
            host.Children.Clear();
            // Starts empty so the failure path still reaches the visibility step below.
            CommunityEventItem[] active = new CommunityEventItem[0];
            if (r.Ok && r.Items != null)
                active = Array.FindAll(r.Items, e => string.Equals(e.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e.Status, "SCHEDULED", StringComparison.OrdinalIgnoreCase));
            foreach (var ev in active) host.Children.Add(CreaCard(ev));
            if (wrap != null) wrap.Visibility = active.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds one card. ACTIVE gets a brighter border and the "attivo" header, and any other
        /// status gets the "in programma" header. The title falls back to "Evento", and the
        /// description line is added only when it is non-empty.
        /// </summary>
        private static Border CreaCard(CommunityEventItem ev)
        {
            bool attivo = string.Equals(ev.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase);
            var border = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = Brush("#99120810"),
                BorderBrush = Brush(attivo ? "#66E6C27A" : "#22E6C27A"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 10)
            };
            var inner = new StackPanel();
            inner.Children.Add(new TextBlock
            {
                Text = attivo ? "EVENTO ATTIVO · ANIIMO" : "IN PROGRAMMA · ANIIMO",
                Foreground = Brush("#E6C27A"),
                FontSize = 10,
                FontWeight = FontWeights.Bold
            });
            inner.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(ev.Title) ? "Evento" : ev.Title,
                Foreground = Brush("#EFE9DD"),
                FontFamily = new FontFamily("Palatino Linotype"),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            if (!string.IsNullOrEmpty(ev.Description))
                inner.Children.Add(new TextBlock
                {
                    Text = ev.Description,
                    Foreground = Brush("#9C9382"),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0)
                });
            // The progress bar is two layers stacked in one grid cell: a full-width track, and a
            // two-column grid whose star widths split the space pctW to 1 − pctW. The gold bar
            // sits in the first column.
            var barWrap = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            barWrap.Children.Add(new Border { Height = 8, CornerRadius = new CornerRadius(4), Background = Brush("#33141018") });
            var fill = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
            // Percent is clamped to 0–100 and turned into a fraction. For example, 45 gives 0.45,
            // 137 gives 1.0 and −5 gives 0.
            double pctW = Math.Min(100, Math.Max(0, ev.Percent)) / 100.0;
            // Zero becomes a tiny weight so the fill column still has a positive star value. At
            // 0.001 the fill is about a thousandth of the width, which is effectively empty.
            if (pctW <= 0) pctW = 0.001;
            fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(pctW, GridUnitType.Star) });
            // For 0.45 the columns are 0.45* and 0.55*. At 100% the remainder is held at 0.001*,
            // so the fill covers about 99.9% of the track.
            fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, 1.0 - pctW), GridUnitType.Star) });
            var bar = new Border
            {
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Background = Brush("#E6C27A"),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            Grid.SetColumn(bar, 0);
            fill.Children.Add(bar);
            barWrap.Children.Add(fill);
            inner.Children.Add(barWrap);
            // Summary line, for example "COMMUNITY GOAL · 120 / 200 · 60% · 8 contributor". The
            // remaining label is added only when it is non-empty, and the user's own count only
            // when it is above zero. This text uses the raw Percent, so it can show a value
            // outside the 0–100 range the bar displays.
            inner.Children.Add(new TextBlock
            {
                Text = (ev.IsCommunityGoal ? "COMMUNITY GOAL · " : "") + ev.CurrentValue + " / " + ev.GoalValue + (string.IsNullOrEmpty(ev.RemainingLabel) ? "" : " · " + ev.RemainingLabel) + " · " + ev.Percent + "% · " + ev.ContributorCount + " contributor" + (ev.MyContributions > 0 ? " · i tuoi: " + ev.MyContributions : ""),
                Foreground = Brush("#D8CFBC"),
                FontSize = 11,
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            // The reward line appears only for positive points. Its wording depends on whether the
            // event is a community goal.
            if (ev.RewardPoints > 0)
                inner.Children.Add(new TextBlock
                {
                    Text = ev.IsCommunityGoal
                        ? "Premio: badge Community Goal + " + ev.RewardPoints + " pt + nome nei crediti release."
                        : "Reward: badge Event Champion + " + ev.RewardPoints + " pt a chi contribuisce.",
                    Foreground = Brush("#877E6D"),
                    FontSize = 10,
                    Margin = new Thickness(0, 4, 0, 0)
                });
            border.Child = inner;
            return border;
        }

        /// <summary>
        /// The host is cleared before the Ok check, so a failed reload leaves the list empty, shows
        /// the error (or a generic one) and shows the empty placeholder. On success it writes the
        /// item count and adds one row per event. Each row has three status buttons.
        /// </summary>
        private static void DisegnaAdmin(Window win, EventListResult r)
        {
            var host = win.FindName("ListaAdminEvents") as Panel;
            var vuoto = win.FindName("AdminEventVuoto") as FrameworkElement;
            var esito = win.FindName("AdminEventEsito") as TextBlock;
            if (host == null) return;
            host.Children.Clear();
            if (!r.Ok)
            {
                if (esito != null) esito.Text = r.Error ?? "Errore.";
                if (vuoto != null) vuoto.Visibility = Visibility.Visible;
                return;
            }
            var items = r.Items ?? new CommunityEventItem[0];
            if (esito != null) esito.Text = items.Length > 0 ? items.Length + " eventi Aniimo." : "Nessun evento.";
            if (vuoto != null) vuoto.Visibility = items.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var ev in items)
            {
                // The row's id is copied into a local, and the three button closures below capture
                // it.
                int id = ev.Id;
                var row = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Background = Brush("#99120810"),
                    BorderBrush = Brush("#22E6C27A"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(14, 12, 14, 12),
                    Margin = new Thickness(0, 0, 0, 10)
                };
                var inner = new StackPanel();
                inner.Children.Add(new TextBlock
                {
                    Text = "#" + ev.Id + " · " + ev.Status + " · " + ev.Title,
                    Foreground = Brush("#EFE9DD"),
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold
                });
                inner.Children.Add(new TextBlock
                {
                    Text = ev.CurrentValue + "/" + ev.GoalValue + " · " + ev.ContributorCount + " contributor",
                    Foreground = Brush("#9C9382"),
                    FontSize = 11,
                    Margin = new Thickness(0, 4, 0, 0)
                });
                // Every row gets all three buttons, whatever the event's current status.
                var row2 = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
                row2.Children.Add(AdminBtn(win, id, "ACTIVE", "Attiva"));
                row2.Children.Add(AdminBtn(win, id, "COMPLETED", "Completa"));
                row2.Children.Add(AdminBtn(win, id, "CANCELLED", "Annulla"));
                inner.Children.Add(row2);
                row.Child = inner;
                host.Children.Add(row);
            }
        }

        /// <summary>
        /// ACTIVE buttons look up the "Oro" style and every other status looks up "Rosso".
        /// TryFindResource returns null when the key is missing, which leaves the default style.
        /// Hub and token are read when the button is clicked, not when it is built, so a later
        /// session change is picked up.
        /// </summary>
        private static Button AdminBtn(Window win, int id, string status, string label)
        {
            var b = new Button
            {
                Style = win.TryFindResource(status == "ACTIVE" ? "Oro" : "Rosso") as Style,
                Content = label,
                Height = 30,
                Padding = new Thickness(12, 0, 12, 0),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Foreground = Brush(status == "ACTIVE" ? "#241703" : "#D8CFBC"),
                Margin = new Thickness(0, 0, 8, 0)
            };
            b.Click += (s, e) =>
            {
                string hub = AccountUiActions.GetHub();
                string token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
                Task.Run(() =>
                {
                    var r = EventClient.PatchAdmin(hub, token, id, status);
                    // The reload goes through the Dispatcher because CaricaAdminAsync writes to a
                    // TextBlock. On failure the error is shown instead and the list is left as
                    // drawn.
                    win.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var esito = win.FindName("AdminEventEsito") as TextBlock;
                        // On failure it returns before the reload, so the rows stay as they were
                        // drawn.
                        if (!r.Ok) { if (esito != null) esito.Text = r.Error ?? "Errore."; return; }
                        CaricaAdminAsync(win);
                    }));
                });
            };
            return b;
        }

        /// <summary>
        /// Validates on the UI thread before any network call. The title is trimmed and must be at
        /// least 3 characters long, so "  ab " is rejected. The goal defaults to 100 when the box
        /// is missing, is not an integer, or is not positive: "0" gives 100 and "250" gives 250.
        /// The description sent is always the fixed text below.
        /// </summary>
        private static void CreaAdminAsync(Window win)
        {
            var t = win.FindName("AdminEventTitle") as TextBox;
            var g = win.FindName("AdminEventGoal") as TextBox;
            string title = t != null ? (t.Text ?? "").Trim() : "";
            int goal = 100;
            if (g != null && int.TryParse((g.Text ?? "").Trim(), out var parsed) && parsed > 0) goal = parsed;
            if (title.Length < 3)
            {
                var esito = win.FindName("AdminEventEsito") as TextBlock;
                if (esito != null) esito.Text = "Serve un titolo (min 3 caratteri).";
                return;
            }
            // Captured by the closure, so the result is written to the same TextBlock that showed
            // "Creazione...".
            var esito2 = win.FindName("AdminEventEsito") as TextBlock;
            if (esito2 != null) esito2.Text = "Creazione...";
            string hub = AccountUiActions.GetHub();
            string token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            Task.Run(() =>
            {
                var r = EventClient.CreateAdmin(hub, token, title, goal, "Obiettivo collettivo Aniimo: traduzioni accettate nel Lab.");
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Success shows a confirmation and then reloads the list, and that reload
                    // replaces this text with "Caricamento...".
                    if (esito2 != null) esito2.Text = !r.Ok ? (r.Error ?? "Errore.") : "Evento creato su Aniimo.";
                    if (r.Ok) CaricaAdminAsync(win);
                }));
            });
        }

        /// <summary>
        /// Parses a hex color string into a new brush on every call. Eight-digit values such as
        /// "#99120810" carry alpha first, so they are partly transparent. A string that cannot be
        /// parsed makes ColorConverter throw.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
            => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }
}
