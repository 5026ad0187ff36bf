/*
 * Shows a searchable glossary table in a WPF window and keeps the parsed entries for one game in
 * static state shared across calls. LoadForGame reads and parses the game's CSV through
 * GlossarioStore, refills the category combo, then calls Filtra. The handlers that Wire attaches
 * to the search box and combo call Filtra again on every change. Filtra rebuilds the shown list
 * from the cached entries each time.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using GarsaZo.Core.Catalog;

namespace GarsaZo.App
{
    internal static class GlossarioUiActions
    {
        private static List<GlossarioVoce> _voci = new List<GlossarioVoce>();
        /// <summary>
        /// Holds the key "gameId|csvName" of the data now in _voci, so showing the same game again
        /// skips reloading.
        /// </summary>
        private static string _caricatoPer;
        /// <summary>
        /// Makes Wire attach handlers at most once per process, even when it is later called with
        /// another window.
        /// </summary>
        private static bool _wired;

        public static void Wire(Window win)
        {
            if (_wired || win == null) return;
            _wired = true;
            var cerca = win.FindName("GlossarioCerca") as TextBox;
            var cat = win.FindName("GlossarioCategoria") as ComboBox;
            if (cerca != null)
                cerca.TextChanged += (s, e) =>
                {
                    // The hint is visible only while the search text is empty or whitespace.
                    var hint = win.FindName("GlossarioSuggerimento") as FrameworkElement;
                    if (hint != null)
                        hint.Visibility = string.IsNullOrWhiteSpace(cerca.Text) ? Visibility.Visible : Visibility.Collapsed;
                    Filtra(win);
                };
            if (cat != null) cat.SelectionChanged += (s, e) => Filtra(win);
        }

        public static void LoadForGame(Window win, CatalogGame game)
        {
            Wire(win);
            // Falls back to a fixed default file when the game is null or names no glossary; a
            // null game gives the key "|" followed by that file name.
            var csv = (game != null && !string.IsNullOrEmpty(game.Glossario)) ? game.Glossario : "aniimo.csv";
            var key = (game != null ? game.Id : "") + "|" + csv;
            // A matching key short-circuits only when entries were found, so an empty result is
            // read again on the next call with the same key.
            if (key == _caricatoPer && _voci.Count > 0)
            { Filtra(win); return; }
            _caricatoPer = key;

            var sotto = win.FindName("GlossarioSotto") as TextBlock;
            if (sotto != null) sotto.Text = game != null ? "Glossario · " + (game.Nome ?? game.Id) : "";

            _voci = GlossarioStore.Parse(GlossarioStore.ReadCsv(csv));

            var vuoto = win.FindName("GlossarioVuoto") as FrameworkElement;
            var cat = win.FindName("GlossarioCategoria") as ComboBox;
            if (_voci.Count == 0)
            {
                if (vuoto != null) vuoto.Visibility = Visibility.Visible;
                // With no entries, the combo still gets its single "all categories" item and the
                // table and count are cleared, so no earlier game's rows stay on screen.
                if (cat != null) { cat.Items.Clear(); cat.Items.Add("Tutte le categorie"); cat.SelectedIndex = 0; }
                var tab = win.FindName("GlossarioTabella") as ListView;
                if (tab != null) tab.ItemsSource = null;
                var cnt = win.FindName("GlossarioConta") as TextBlock;
                if (cnt != null) cnt.Text = "";
                return;
            }
            if (vuoto != null) vuoto.Visibility = Visibility.Collapsed;

            // The set ignores case, so categories that differ only in case collapse to the first
            // spelling seen, and the combo lists them alphabetically after the "all" item at index
            // 0.
            var cats = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in _voci)
                if (!string.IsNullOrWhiteSpace(v.categoria)) cats.Add(v.categoria);
            if (cat != null)
            {
                cat.Items.Clear();
                cat.Items.Add("Tutte le categorie");
                foreach (var c in cats) cat.Items.Add(c);
                cat.SelectedIndex = 0;
            }

            Filtra(win);
        }

        private static void Filtra(Window win)
        {
            var c = win.FindName("GlossarioCerca") as TextBox;
            var cat = win.FindName("GlossarioCategoria") as ComboBox;
            var q = c != null ? (c.Text ?? "").Trim() : "";
            string catSel = null;
            // Index 0 is the "all categories" item, so only a later selection filters by category.
            if (cat != null && cat.SelectedIndex > 0 && cat.SelectedItem != null)
                catSel = Convert.ToString(cat.SelectedItem);

            var view = new List<GlossarioVoce>();
            foreach (var v in _voci)
            {
                if (!string.IsNullOrEmpty(catSel) && !string.Equals(v.categoria, catSel, StringComparison.OrdinalIgnoreCase))
                    continue;
                // A non-empty trimmed query must occur, ignoring case, in the Italian, English or
                // category text of an entry.
                if (!string.IsNullOrEmpty(q))
                {
                    var inIt = v.italiano != null && v.italiano.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
                    var inEn = v.inglese != null && v.inglese.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
                    var inCat = v.categoria != null && v.categoria.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!inIt && !inEn && !inCat) continue;
                }
                view.Add(v);
            }

            // At most 400 rows are bound to the table. For example, 950 matches show the first 400
            // and the count text asks for a narrower search; 120 matches out of 3000 read "120
            // voci su 3000.".
            const int max = 400;
            var mostra = view.Count > max ? view.GetRange(0, max) : view;
            var tab = win.FindName("GlossarioTabella") as ListView;
            if (tab != null) tab.ItemsSource = mostra;

            var cnt = win.FindName("GlossarioConta") as TextBlock;
            if (cnt != null)
            {
                if (view.Count > max)
                    cnt.Text = view.Count + " voci trovate, ne mostro le prime " + mostra.Count + ": scrivi qualche lettera in piu'.";
                else
                    cnt.Text = view.Count + " voci su " + _voci.Count + ".";
            }
        }
    }
}
