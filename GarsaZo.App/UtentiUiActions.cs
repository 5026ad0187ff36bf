/*
 * Loads the registered users from the hub on a pool thread and redraws the ListaUtenti panel from
 * the result through the window's dispatcher. The hub address and stored session token are read on
 * the UI thread first. Each user becomes a card whose delete button captures that user. Deleting
 * asks for confirmation, calls AdminUsersClient.Delete off the UI thread and then reloads.
 * UtentiStato is the single status line that every step writes to.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GarsaZo.Core.Http;
using GarsaZo.Core.IO;

namespace GarsaZo.App
{
    /// <summary>
    /// The admin users section (SezUtenti): the registered users with their counters, and deleting
    /// one. Only an admin reaches this section; the hub is the real enforcer.
    /// </summary>
    internal static class UtentiUiActions
    {
        /// <summary>
        /// Called once at start-up: each call adds the handler again.
        /// </summary>
        public static void Wire(Window win)
        {
            // The pattern match leaves the refresh button unwired when the window has no element
            // by that name.
            if (win.FindName("BtnUtentiAggiorna") is Button bRefresh)
                bRefresh.Click += (s, e) => CaricaAsync(win);
        }

        public static void OnShow(Window win)
        {
            // Every showing of the section reloads the list from the hub; nothing is kept between
            // showings.
            CaricaAsync(win);
        }

        private static void CaricaAsync(Window win)
        {
            TextBlock esito = win.FindName("UtentiStato") as TextBlock;
            // The status keeps this text until Disegna replaces it with a count or an error.
            if (esito != null) esito.Text = "Caricamento...";
            // The hub address and token are read here on the UI thread; only these two strings
            // enter the task.
            string hub = AccountUiActions.GetHub();
            string token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            Task.Run(() =>
            {
                AdminUsersResult r = AdminUsersClient.List(hub, token);
                // Drawing runs back on the UI thread, because the cards are WPF elements.
                win.Dispatcher.BeginInvoke(new Action(() => Disegna(win, r)));
            });
        }

        private static void Disegna(Window win, AdminUsersResult r)
        {
            StackPanel p = win.FindName("ListaUtenti") as StackPanel;
            TextBlock esito = win.FindName("UtentiStato") as TextBlock;
            if (p == null) return;
            // The list is cleared before the result is checked, so a failed load leaves it empty
            // with only the error line.
            p.Children.Clear();
            if (!r.Ok)
            {
                if (esito != null) esito.Text = r.Error ?? "Utenti non raggiungibili.";
                return;
            }
            // A null user array counts as zero users.
            AdminUserItem[] users = r.Users ?? new AdminUserItem[0];
            // The singular is used only for exactly one: 1 gives "1 utente.", while 0 and 3 give
            // "0 utenti." and "3 utenti.".
            if (esito != null) esito.Text = users.Length == 1 ? "1 utente." : users.Length + " utenti.";
            foreach (AdminUserItem user in users)
            {
                Border card = new Border
                {
                    CornerRadius = new CornerRadius(10), Background = Brush("#99141218"),
                    BorderBrush = Brush("#14FFFFFF"), BorderThickness = new Thickness(1),
                    Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 0, 8)
                };
                Grid grid = new Grid();
                // The star column holds the text and the auto column the button, so the button
                // keeps its width while the text wraps.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                StackPanel info = new StackPanel();
                StackPanel titolo = new StackPanel { Orientation = Orientation.Horizontal };
                // A user without a nickname is shown by Id; for example, Id 7 gives "Utente #7".
                titolo.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(user.Nickname) ? "Utente #" + user.Id : user.Nickname, Foreground = Brush("#EFE9DD"), FontSize = 14, FontWeight = FontWeights.SemiBold });
                if (user.IsAdmin)
                {
                    titolo.Children.Add(new Border
                    {
                        CornerRadius = new CornerRadius(4), Background = Brush("#33E6C27A"),
                        Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock { Text = "ADMIN", Foreground = Brush("#E6C27A"), FontSize = 10, FontWeight = FontWeights.Bold }
                    });
                }
                info.Children.Add(titolo);
                info.Children.Add(new TextBlock { Text = user.Email, Foreground = Brush("#877E6D"), FontSize = 11, Margin = new Thickness(0, 4, 0, 0) });
                info.Children.Add(new TextBlock
                {
                    Text = user.Points + " punti · " + user.Segnalazioni + " segnalazioni · " + user.Sistemate + " sistemate · "
                        + user.Richieste + " richieste · " + user.Voti + " voti",
                    Foreground = Brush("#B8A57A"), FontSize = 11, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap
                });
                Grid.SetColumn(info, 0);
                grid.Children.Add(info);
                // TryFindResource gives null when the Rosso style is missing, and the button then
                // takes the default style instead of failing.
                Button elimina = new Button
                {
                    Style = win.TryFindResource("Rosso") as Style,
                    Content = "Elimina", Width = 96, Height = 32, FontSize = 11, Cursor = Cursors.Hand,
                    Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
                };
                // The foreach variable is fresh on each iteration, so every button deletes its own
                // user.
                elimina.Click += (s, e) => EliminaAsync(win, user);
                Grid.SetColumn(elimina, 1);
                grid.Children.Add(elimina);
                card.Child = grid;
                p.Children.Add(card);
            }
        }

        private static void EliminaAsync(Window win, AdminUserItem user)
        {
            // The confirmation names the user by nickname or Id and adds the email in parentheses
            // only when there is one.
            string chi = (string.IsNullOrEmpty(user.Nickname) ? "Utente #" + user.Id : user.Nickname)
                + (string.IsNullOrEmpty(user.Email) ? "" : " (" + user.Email + ")");
            // Any answer other than Yes cancels.
            if (AppDialog.Show(win, "Eliminare l'account di " + chi + "?\n\nQuesta azione non si puo' annullare.",
                    "Project ItaPatch", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            TextBlock esito = win.FindName("UtentiStato") as TextBlock;
            if (esito != null) esito.Text = "Elimino...";
            string hub = AccountUiActions.GetHub();
            string token = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile).Token;
            // Only the Id is passed into the task.
            int id = user.Id;
            Task.Run(() =>
            {
                AdminUserMutateResult r = AdminUsersClient.Delete(hub, token, id);
                win.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A 401 clears the stored session and resyncs the account UI, as elsewhere.
                    if (r.Status == 401)
                    {
                        AuthClient.ClearSession(LauncherPaths.ConfigFile);
                        AccountUiActions.Sync(win);
                        CaricaAsync(win);
                        return;
                    }
                    if (!r.Ok)
                    {
                        // On failure the list is not reloaded, so every card stays as drawn,
                        // including the one that was not deleted.
                        if (esito != null) esito.Text = r.Error ?? "Eliminazione non riuscita.";
                        return;
                    }
                    // Success reloads from the hub instead of removing the card locally; the
                    // reload also replaces the "Elimino..." status.
                    CaricaAsync(win);
                }));
            });
        }

        private static Brush Brush(string hex)
        {
            return (Brush)new BrushConverter().ConvertFromString(hex);
        }
    }
}
