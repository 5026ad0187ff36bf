/*
 * Drives the Community Guardian parts of the window: a read-only list of the signed-in user's
 * guardian roles and an admin panel to list, assign and revoke them. Each network call goes
 * through GuardianClient on a thread-pool task, using the hub from AccountUiActions and the token
 * read from the session config file. Results are marshalled back with Dispatcher.BeginInvoke
 * before any control is touched. CaricaCommunityAsync also fills _myGames, which IsGuardianOf
 * reads, and both assign and revoke end by calling CaricaAdminAsync to redraw the admin list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GarsaZo.Core.Http;
using GarsaZo.Core.IO;

namespace GarsaZo.App
{
    internal static class GuardianUiActions
    {
        /// <summary>
        /// Holds the game ids the current user guards and is replaced as a whole on each community
        /// load; it stays empty until a load finishes or when there is no token.
        /// </summary>
        private static string[] _myGames = Array.Empty<string>();

        public static void Wire(Window win)
        {
            // There is no once-only guard here, so every call attaches another pair of click
            // handlers.
            var btnReload = win.FindName("BtnAdminGuardianRicarica") as Button;
            var btnAssign = win.FindName("BtnAdminGuardianAssegna") as Button;
            if (btnReload != null) btnReload.Click += (s, e) => CaricaAdminAsync(win);
            if (btnAssign != null) btnAssign.Click += (s, e) => AssegnaAsync(win);
        }

        public static bool IsGuardianOf(string gameId)
        {
            // Game ids are compared ignoring case.
            if (string.IsNullOrEmpty(gameId) || _myGames == null) return false;
            foreach (var g in _myGames)
                if (string.Equals(g, gameId, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        public static void CaricaCommunityAsync(Window win)
        {
            var hub = AccountUiActions.GetHub();
            var token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            // With no stored token nothing is requested: the list is reset and drawing zero cards
            // hides the section.
            if (string.IsNullOrEmpty(token))
            {
                _myGames = Array.Empty<string>();
                DisegnaCommunity(win, Array.Empty<GuardianItem>());
                return;
            }

            System.Threading.Tasks.Task.Run(() =>
            {
                var r = GuardianClient.ListMine(hub, token);
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A failed call is handled like an empty list, so the section hides and
                    // IsGuardianOf returns false for every game.
                    var items = r.Ok ? r.Items ?? Array.Empty<GuardianItem>() : Array.Empty<GuardianItem>();
                    var list = new List<string>();
                    foreach (var i in items)
                        if (!string.IsNullOrEmpty(i.GameId)) list.Add(i.GameId);
                    _myGames = list.ToArray();
                    DisegnaCommunity(win, items);
                }));
            });
        }

        public static void CaricaAdminAsync(Window win)
        {
            var esito = win.FindName("AdminGuardianEsito") as TextBlock;
            if (esito != null) esito.Text = "Caricamento...";
            var hub = AccountUiActions.GetHub();
            var token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            // Both requests run one after the other on the same task, and the candidates query
            // uses a fixed game id.
            System.Threading.Tasks.Task.Run(() =>
            {
                var r = GuardianClient.ListAdmin(hub, token);
                var cand = GuardianClient.ListCandidates(hub, token, "aniimo");
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // DisegnaAdmin clears the panel and DisegnaCandidati only appends to it, so
                    // this order puts the candidates below the guardian cards in the same panel.
                    DisegnaAdmin(win, r);
                    DisegnaCandidati(win, cand);
                }));
            });
        }

        private static void DisegnaCandidati(Window win, GuardianCandidatesResult cand)
        {
            var panel = win.FindName("ListaAdminGuardian") as Panel;
            // Nothing is added when the panel is missing or the result failed or is empty; a
            // failed candidates call shows no message.
            if (panel == null || cand == null || !cand.Ok) return;
            var items = cand.Items ?? Array.Empty<GuardianCandidateItem>();
            if (items.Length == 0) return;
            panel.Children.Add(new TextBlock
            {
                Text = "CANDIDATI SUGGERITI (Aniimo) — nessun auto-assign",
                Foreground = Brush("#E6C27A"),
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 16, 0, 8)
            });
            foreach (var it in items)
            {
                var card = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Background = Brush("#66141218"),
                    BorderBrush = Brush("#33E6C27A"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 0, 0, 6)
                };
                card.Child = new TextBlock
                {
                    Text = (it.Nickname ?? "?") + " (#" + it.UserId + ") · " + it.Reason,
                    Foreground = Brush("#D8CFBC"),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                };
                panel.Children.Add(card);
            }
        }

        private static void DisegnaCommunity(Window win, GuardianItem[] items)
        {
            var panel = win.FindName("ListaCommunityGuardian") as Panel;
            var section = win.FindName("CommunityGuardianSezione") as FrameworkElement;
            if (panel == null) return;
            panel.Children.Clear();
            // A null array counts as empty, and the section is shown only when at least one card
            // was drawn.
            items = items ?? Array.Empty<GuardianItem>();
            foreach (var it in items)
            {
                var card = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Background = Brush("#B31A1922"),
                    BorderBrush = Brush("#66E6C27A"), // gold
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(12, 10, 12, 10),
                    Margin = new Thickness(0, 0, 8, 6),
                    MinWidth = 200
                };
                var stack = new StackPanel();
                // The game id is upper-cased for display, and it also stands in for the name when
                // the nickname is empty.
                var gid = (it.GameId ?? "").ToUpperInvariant();
                stack.Children.Add(new TextBlock { Text = "COMMUNITY GUARDIAN — " + gid, Foreground = Brush("#E6C27A"), FontSize = 10, FontWeight = FontWeights.Bold });
                stack.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(it.Nickname) ? gid : it.Nickname, Foreground = Brush("#EFE9DD"), FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
                stack.Children.Add(new TextBlock { Text = "Aiuta a mantenere qualità e coerenza della traduzione.", Foreground = Brush("#9C9382"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
                card.Child = stack;
                panel.Children.Add(card);
            }
            if (section != null)
                section.Visibility = items.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void DisegnaAdmin(Window win, GuardianListResult r)
        {
            var panel = win.FindName("ListaAdminGuardian") as Panel;
            var empty = win.FindName("AdminGuardianVuoto") as FrameworkElement;
            var esito = win.FindName("AdminGuardianEsito") as TextBlock;
            if (panel == null) return;
            panel.Children.Clear();
            // On failure the panel stays cleared and only the error text, or a generic one, is
            // shown; the empty-state element keeps its previous visibility.
            if (!r.Ok)
            {
                if (esito != null) esito.Text = r.Error ?? "Errore.";
                return;
            }
            var items = r.Items ?? Array.Empty<GuardianItem>();
            if (empty != null) empty.Visibility = items.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (esito != null) esito.Text = items.Length + " Guardian attivi.";
            foreach (var it in items)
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
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock { Text = (it.Nickname ?? "?") + " · " + it.GameId, Foreground = Brush("#EFE9DD"), FontSize = 14, FontWeight = FontWeights.SemiBold });
                stack.Children.Add(new TextBlock { Text = "user #" + it.UserId + (string.IsNullOrEmpty(it.AssignedAt) ? "" : " · " + it.AssignedAt), Foreground = Brush("#9C9382"), FontSize = 11, Margin = new Thickness(0, 4, 0, 0) });
                Grid.SetColumn(stack, 0);
                grid.Children.Add(stack);
                // Copied into locals so that each card's Revoca handler revokes that card's own
                // game and user.
                var gid = it.GameId;
                var uid = it.UserId;
                // The style is looked up by resource key; if no "Rosso" resource is found, the
                // button falls back to the default style.
                var btn = new Button { Style = win.TryFindResource("Rosso") as Style, Content = "Revoca", Height = 30, Padding = new Thickness(12, 0, 12, 0), FontSize = 11, Cursor = Cursors.Hand };
                btn.Click += (s, e) => RevocaAsync(win, gid, uid);
                Grid.SetColumn(btn, 1);
                grid.Children.Add(btn);
                card.Child = grid;
                panel.Children.Add(card);
            }
        }

        private static void AssegnaAsync(Window win)
        {
            var gameBox = win.FindName("AdminGuardianGameId") as TextBox;
            var userBox = win.FindName("AdminGuardianUserId") as TextBox;
            var esito = win.FindName("AdminGuardianEsito") as TextBlock;
            // The game id is sent as typed, without trimming; only the user id is checked, and it
            // must parse as an int.
            var gid = (gameBox != null ? gameBox.Text : "");
            int uid;
            if (!int.TryParse(userBox != null ? userBox.Text : "", out uid))
            {
                if (esito != null) esito.Text = "User id numerico richiesto.";
                return;
            }
            if (esito != null) esito.Text = "Assegno...";
            var hub = AccountUiActions.GetHub();
            var token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            System.Threading.Tasks.Task.Run(() =>
            {
                var r = GuardianClient.Assign(hub, token, gid, uid);
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!r.Ok)
                    {
                        if (esito != null) esito.Text = r.Error ?? "Assegnazione fallita.";
                        return;
                    }
                    if (esito != null) esito.Text = "Guardian assegnato.";
                    // Inputs are cleared only on success, so a failed attempt can be corrected and
                    // retried.
                    if (gameBox != null) gameBox.Text = "";
                    if (userBox != null) userBox.Text = "";
                    CaricaAdminAsync(win);
                }));
            });
        }

        private static void RevocaAsync(Window win, string gameId, int userId)
        {
            var hub = AccountUiActions.GetHub();
            var token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            System.Threading.Tasks.Task.Run(() =>
            {
                // The revoke result is not inspected; the admin list is reloaded either way, and
                // the reload shows whether the entry is gone.
                GuardianClient.Revoke(hub, token, gameId, userId);
                win.Dispatcher.BeginInvoke(new Action(() => CaricaAdminAsync(win)));
            });
        }

        /// <summary>
        /// Parses a colour string in WPF's "#AARRGGBB" form through BrushConverter, creating a new
        /// brush on every call.
        /// </summary>
        private static Brush Brush(string hex)
        {
            return (Brush)new BrushConverter().ConvertFromString(hex);
        }
    }
}
