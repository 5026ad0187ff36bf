/*
 * Fills the leaderboard view of a WPF window. OnShow asks LeaderboardClient.List for 30 entries on
 * a worker thread, and Disegna rebuilds the rows on the dispatcher, showing an empty-state or
 * error message when nothing usable comes back. Each row shows the rank, a circular avatar with
 * the nickname's initial, the name and the score, and ranks 1 to 3 get highlight colours. Avatars
 * download separately after each row is built, and the picture replaces the initial only if it
 * decodes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GarsaZo.Core.Http;

namespace GarsaZo.App
{
    internal static class ClassificaUiActions
    {
        /// <summary>
        /// The flag is static and shared by every window. Once it is set, Wire does nothing, even
        /// when given a different window.
        /// </summary>
        private static bool _wired;

        public static void Wire(Window win)
        {
            if (_wired || win == null)
            {
                return;
            }

            _wired = true;

            var bRefresh = win.FindName("BtnClassificaRicarica") as Button;
            if (bRefresh != null)
            {
                bRefresh.Click += (s, e) => OnShow(win);
            }
        }

        /// <summary>
        /// Calls Wire so the refresh button is hooked even if Wire was never called directly. It
        /// then shows loading texts and starts the fetch, which sends no session token.
        /// </summary>
        public static void OnShow(Window win)
        {
            Wire(win);

            var vuoto = win.FindName("ClassificaVuoto") as TextBlock;
            var esito = win.FindName("ClassificaEsito") as TextBlock;
            if (vuoto != null)
            {
                vuoto.Visibility = Visibility.Visible;
                vuoto.Text = "Caricamento classifica...";
            }

            if (esito != null)
            {
                esito.Text = "Aggiornamento in corso…";
            }

            string hub = AccountUiActions.GetHub();

            Task.Run(() =>
            {
                LeaderboardResult r = LeaderboardClient.List(hub, 30);
                win.Dispatcher.BeginInvoke(new Action(() => Disegna(win, hub, r)));
            });
        }

        private static void Disegna(Window win, string hub, LeaderboardResult r)
        {
            var lista = win.FindName("ListaClassifica") as Panel;
            var vuoto = win.FindName("ClassificaVuoto") as TextBlock;
            var esito = win.FindName("ClassificaEsito") as TextBlock;
            var count = win.FindName("ClassificaCount") as TextBlock;
            if (lista == null)
            {
                return;
            }

            lista.Children.Clear();

            // A failed request, a null array and an empty array all land here with the count at 0.
            // The message tells a failure, with the server error or a default, apart from a
            // leaderboard that is simply empty.
            if (!r.Ok || r.Users == null || r.Users.Length == 0)
            {
                if (count != null)
                {
                    count.Text = "0";
                }

                if (vuoto != null)
                {
                    vuoto.Visibility = Visibility.Visible;
                    vuoto.Text = !r.Ok
                        ? (r.Error ?? "Classifica non raggiungibile.")
                        : "Ancora nessuno in classifica. Traduci e vota nel laboratorio.";
                }

                if (esito != null)
                {
                    esito.Text = !r.Ok ? (r.Error ?? "") : "La classifica si riempie con i contributi accettati.";
                }

                return;
            }

            if (vuoto != null)
            {
                vuoto.Visibility = Visibility.Collapsed;
            }

            if (count != null)
            {
                count.Text = r.Users.Length.ToString();
            }

            if (esito != null)
            {
                // For example, one user gives the singular text, and 12 users give "12
                // contributori · top 30."
                esito.Text = r.Users.Length == 1
                    ? "1 contributore in classifica."
                    : r.Users.Length.ToString() + " contributori · top 30.";
            }

            foreach (LeaderboardEntry u in r.Users)
            {
                lista.Children.Add(CreaRiga(hub, u));
            }
        }

        /// <summary>
        /// The row is a grid with four columns: rank (48), avatar (56), name (star) and score
        /// (auto).
        /// </summary>
        private static Border CreaRiga(string hub, LeaderboardEntry u)
        {
            int pos = u.Rank;
            // Only ranks 1 to 3 count as podium. A zero or negative rank is styled like any other.
            bool podio = pos >= 1 && pos <= 3;
            string nick = string.IsNullOrEmpty(u.Nickname) ? "Utente" : u.Nickname;

            var bordo = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = Brush(podio ? "#241E1622" : "#B31A1922"),
                BorderBrush = Brush(podio ? "#66E6C27A" : "#1AFFFFFF"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 10)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Podium ranks get a "#" prefix and a larger font. Rank 2 becomes "#2" at size 20, and
            // rank 7 becomes "7" at size 15.
            var num = new TextBlock
            {
                Text = podio ? ("#" + pos) : pos.ToString(),
                FontSize = podio ? 20 : 15,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Palatino Linotype"),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Ranks 1, 2 and 3 each get their own colour, and every other rank shares one muted
            // colour.
            num.Foreground = Brush(pos == 1 ? "#F5DFAE" : (pos == 2 ? "#D8CFBC" : (pos == 3 ? "#C4A574" : "#877E6D")));
            Grid.SetColumn(num, 0);
            grid.Children.Add(num);

            var avatarHost = new Grid
            {
                Width = 44,
                Height = 44,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            avatarHost.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Fill = Brush("#221A1922"),
                Stroke = Brush(podio ? "#80E6C27A" : "#33FFFFFF"),
                StrokeThickness = 1
            });

            // The initial sits under the image and ignores hit testing. It stays visible until an
            // avatar loads.
            var ini = new TextBlock
            {
                Text = Iniziale(nick),
                Foreground = Brush("#B8A57A"),
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            avatarHost.Children.Add(ini);

            var img = new Image
            {
                Width = 40,
                Height = 40,
                Stretch = Stretch.UniformToFill,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            // The circular clip centred at (20,20) with radius 20 exactly covers the 40×40 image.
            img.Clip = new System.Windows.Media.EllipseGeometry(new Point(20, 20), 20, 20);
            avatarHost.Children.Add(img);

            Grid.SetColumn(avatarHost, 1);
            grid.Children.Add(avatarHost);

            // An avatar is requested only for a flagged user with a positive id and a non-empty
            // hub. Otherwise the initial stays.
            if (u.HasAvatar && u.Id > 0 && !string.IsNullOrEmpty(hub))
            {
                CaricaAvatarAsync(hub, u.Id, img, ini);
            }

            var nome = new TextBlock
            {
                Text = nick,
                Foreground = Brush("#EFE9DD"),
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 12, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nome, 2);
            grid.Children.Add(nome);

            var pts = new TextBlock
            {
                Text = u.Score + " pt",
                Foreground = Brush(podio ? "#E6C27A" : "#9C9382"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(pts, 3);
            grid.Children.Add(pts);

            bordo.Child = grid;
            return bordo;
        }

        /// <summary>
        /// Downloads on a worker and ignores payloads under 16 bytes. Decoding runs on the image's
        /// dispatcher. Any exception during download or decode is discarded, leaving the initial in
        /// place.
        /// </summary>
        private static void CaricaAvatarAsync(string hub, int userId, Image img, TextBlock fallback)
        {
            string path = ApiPaths.UserAvatar(userId);
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            string url = LauncherHttpClient.CombineUrl(hub, path);

            Task.Run(() =>
            {
                try
                {
                    byte[] bytes = LauncherHttpClient.GetBytes(url, null, LauncherHttpClient.BytesTimeoutSeconds);
                    if (bytes == null || bytes.Length < 16)
                    {
                        return;
                    }

                    img.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            var bi = new BitmapImage();
                            bi.BeginInit();
                            // OnLoad makes EndInit read the whole stream at once. Freeze then
                            // makes the bitmap immutable.
                            bi.StreamSource = new System.IO.MemoryStream(bytes);
                            bi.CacheOption = BitmapCacheOption.OnLoad;
                            bi.EndInit();
                            bi.Freeze();
                            img.Source = bi;
                            img.Visibility = Visibility.Visible;
                            if (fallback != null)
                            {
                                fallback.Visibility = Visibility.Collapsed;
                            }
                        }
                        catch
                        {
                        }
                    }));
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Returns the first character of the trimmed nickname, upper-cased, so " zeta" gives "Z".
        /// CreaRiga already turns null or empty names into "Utente", so "?" appears only for
        /// whitespace-only nicknames.
        /// </summary>
        private static string Iniziale(string nick)
        {
            if (string.IsNullOrWhiteSpace(nick))
            {
                return "?";
            }

            return nick.Trim().Substring(0, 1).ToUpperInvariant();
        }

        /// <summary>
        /// Parses a hex colour such as "#66E6C27A" into a new SolidColorBrush on each call.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
    }
}
