/*
 * Fills the Home hero texts, bullet list and buttons from the signed-in user's community
 * dashboard, or shows a fixed guest layout otherwise. OnShow reads the session token. With no
 * token it applies the guest layout at once; otherwise it fetches the dashboard on a background
 * task and applies it on the UI thread. A missing or failed dashboard also falls back to the guest
 * layout. The contribute button keeps its navigation target in Tag, and the click handler set up
 * by Wire passes that target to the callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarsaZo.Core.Http;
using GarsaZo.Core.IO;

namespace GarsaZo.App
{
    internal static class HomeUiActions
    {
        /// <summary>
        /// Navigation callback stored by Wire; a later Wire call replaces it while also attaching
        /// another click handler.
        /// </summary>
        private static Action<string> _navigate;

        public static void Wire(Window win, Action<string> navigate)
        {
            _navigate = navigate;
            var btn = win.FindName("BtnHomeContribuisci") as Button;
            if (btn != null)
                btn.Click += (s, e) =>
                {
                    // Tag is read at click time, so it reflects the target last set by Applica; an
                    // empty or null Tag falls back to "community".
                    var tag = btn.Tag as string;
                    if (string.IsNullOrEmpty(tag)) tag = "community";
                    if (_navigate != null) _navigate(tag);
                };
        }

        public static void OnShow(Window win)
        {
            var acc = ConfigSessionStore.ReadSession(LauncherPaths.ConfigFile);
            // A whitespace-only token counts as signed out.
            if (string.IsNullOrWhiteSpace(acc.Token))
            {
                ApplicaGuest(win);
                return;
            }
            var hub = AccountUiActions.GetHub();
            var token = acc.Token;
            System.Threading.Tasks.Task.Run(() =>
            {
                var r = CommunityEngagementClient.GetDashboard(hub, token);
                win.Dispatcher.BeginInvoke(new Action(() => Applica(win, r)));
            });
        }

        private static void ApplicaGuest(Window win)
        {
            SetText(win, "HomeHeroEyebrow", "PROJECT ITAPATCH");
            SetText(win, "HomeHeroTitle", "Home");
            SetText(win, "HomeHeroSub", "Traduzioni italiane per i giochi che ami — partiamo dall'AI, le miglioriamo insieme.");
            var bul = win.FindName("HomeNeedsBullets") as Panel;
            if (bul != null)
            {
                bul.Children.Clear();
                bul.Visibility = Visibility.Collapsed;
            }
            var btn = win.FindName("BtnHomeContribuisci") as Button;
            if (btn != null) btn.Visibility = Visibility.Collapsed;
            var cat = win.FindName("BtnHomeCatalogo") as Button;
            if (cat != null) cat.Visibility = Visibility.Visible;
        }

        private static void Applica(Window win, CommunityDashboardResult r)
        {
            // A break anywhere in the chain from result to HomeNeeds shows the guest layout rather
            // than a partial one.
            if (r == null || !r.Ok || r.Dashboard == null || r.Dashboard.HomeNeeds == null)
            {
                ApplicaGuest(win);
                return;
            }
            var hn = r.Dashboard.HomeNeeds;

            SetText(win, "HomeHeroEyebrow", string.IsNullOrEmpty(hn.Greeting) ? "PROJECT ITAPATCH" : hn.Greeting);
            SetText(win, "HomeHeroTitle", string.IsNullOrEmpty(hn.Headline) ? "Home" : hn.Headline);
            // The subtitle is fixed for signed-in users; only the eyebrow and title come from the
            // dashboard, each falling back to the guest text.
            SetText(win, "HomeHeroSub", "Hai qualcosa di utile da fare adesso.");

            var bul = win.FindName("HomeNeedsBullets") as Panel;
            if (bul != null)
            {
                bul.Children.Clear();
                var bullets = hn.Bullets ?? Array.Empty<string>();
                foreach (var b in bullets)
                    bul.Children.Add(new TextBlock
                    {
                        Text = "· " + b,
                        Foreground = Brush("#D8CFBC"),
                        FontSize = 13,
                        Margin = new Thickness(0, 2, 0, 0)
                    });
                // The bullet panel is hidden when the list is null or empty.
                bul.Visibility = bullets.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            var btn = win.FindName("BtnHomeContribuisci") as Button;
            if (btn != null)
            {
                btn.Visibility = Visibility.Visible;
                btn.Content = (hn.PrimaryCta != null && !string.IsNullOrEmpty(hn.PrimaryCta.Label))
                    ? hn.PrimaryCta.Label : "CONTRIBUISCI ORA";
                // When PrimaryCta exists, its Href is stored even if empty, and the click handler
                // then falls back to "community".
                btn.Tag = (hn.PrimaryCta != null) ? hn.PrimaryCta.Href : "community";
            }
            var cat = win.FindName("BtnHomeCatalogo") as Button;
            // The two layouts mirror each other: the guest layout shows only the catalog button,
            // and the signed-in layout shows only the contribute button.
            if (cat != null) cat.Visibility = Visibility.Collapsed;
        }

        private static void SetText(Window win, string name, string text)
        {
            var tb = win.FindName(name) as TextBlock;
            // A control that is not found is skipped, and null text becomes empty.
            if (tb != null) tb.Text = text ?? "";
        }

        private static SolidColorBrush Brush(string hex)
        {
            return (SolidColorBrush)new BrushConverter().ConvertFrom(hex);
        }
    }
}
