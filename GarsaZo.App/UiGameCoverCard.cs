/*
 * Builds one catalog cover card in code: a fixed-height rounded Border holding a two-row Grid,
 * with the background art and a darkening gradient stacked in the top row and a title bar in the
 * bottom row. The art is decoded from the backgrounds folder through UiImages.LoadSfondo; when it
 * cannot be loaded only the dark fill remains. Hover handlers swap the border brush and raise the
 * art's opacity, and a click handler is attached only when an action is given.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GarsaZo.App
{
    /// <summary>
    /// Card del catalogo: immagine grande in alto, barra scura in basso col titolo.
    /// L'immagine viene dallo sfondo indicato; al passaggio del mouse il bordo si accende
    /// e l'immagine diventa piena. Se l'immagine manca la card resta comunque uniforme.
    /// </summary>
    public static class UiGameCoverCard
    {
        /// <param name="nome">titolo mostrato nella barra in basso</param>
        /// <param name="meta">sottotitolo facoltativo (es. "Ita 2.0")</param>
        /// <param name="sfondoFile">nome file di risorse/sfondi/</param>
        /// <param name="onClick">azione al click sinistro (null se la card non è cliccabile)</param>
        public static Border Create(string nome, string meta, string sfondoFile, string toolTip, Action onClick)
        {
            // A null or empty title shows a dash, so the bar always has text and keeps its height.
            string displayName = string.IsNullOrEmpty(nome) ? "—" : nome;

            // The Hand cursor is set even when onClick is null and the card does nothing on click.
            var card = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                BorderBrush = Brush("#1AFFFFFF"),
                Margin = new Thickness(6, 2, 6, 14),
                Height = 236,
                Cursor = System.Windows.Input.Cursors.Hand,
                ClipToBounds = true,
                Background = Brush("#FF121016"),
                ToolTip = toolTip
            };

            var root = new Grid();
            // The star row takes whatever the 236 height leaves after the auto-sized bar, so a bar
            // with the meta line shrinks the art area.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1d, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var artWrap = new Border { Background = Brush("#1A181C"), ClipToBounds = true };
            Image artImg = null;
            // Decoded at 720 pixels wide, whatever the size of the source file.
            var img = UiImages.LoadSfondo(sfondoFile, 720);
            if (img != null)
            {
                // Not hit-testable, so mouse events reach the card; UniformToFill crops rather
                // than letterboxes, and the 0.86 opacity matches the value restored on MouseLeave.
                artImg = new Image
                {
                    Source = img,
                    Stretch = Stretch.UniformToFill,
                    Opacity = 0.86,
                    IsHitTestVisible = false,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                artWrap.Child = artImg;
            }
            Grid.SetRow(artWrap, 0);
            root.Children.Add(artWrap);

            // At 90 degrees the gradient runs from top to bottom, from nearly clear to darker,
            // shading the art toward the bar.
            var shade = new Border
            {
                IsHitTestVisible = false,
                Background = new LinearGradientBrush(
                    Color.FromArgb(0x10, 0x08, 0x06, 0x0C),
                    Color.FromArgb(0x55, 0x08, 0x06, 0x0C), 90d)
            };
            Grid.SetRow(shade, 0);
            root.Children.Add(shade);

            var bar = new Border
            {
                Background = Brush("#FF16141A"),
                BorderBrush = Brush("#14FFFFFF"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(12, 10, 12, 11)
            };
            var barSp = new StackPanel();
            // Kept to one line with an ellipsis, so long titles are trimmed instead of wrapping.
            barSp.Children.Add(new TextBlock
            {
                Text = displayName,
                Foreground = Brush("#EFE9DD"),
                FontFamily = new FontFamily("Palatino Linotype"),
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = 40,
                TextWrapping = TextWrapping.NoWrap
            });
            if (!string.IsNullOrEmpty(meta))
            {
                barSp.Children.Add(new TextBlock
                {
                    Text = meta,
                    Foreground = Brush("#8A8170"),
                    FontSize = 11,
                    Margin = new Thickness(0, 3, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            }
            bar.Child = barSp;
            Grid.SetRow(bar, 1);
            root.Children.Add(bar);

            card.Child = root;

            // Created once per card and shared by both handlers; the normal brush repeats the
            // initial BorderBrush colour.
            Brush bordoNormale = Brush("#1AFFFFFF");
            Brush bordoHover = Brush("#88E6C27A");
            card.MouseEnter += delegate
            {
                card.BorderBrush = bordoHover;
                if (artImg != null) artImg.Opacity = 1.0d;
            };
            card.MouseLeave += delegate
            {
                card.BorderBrush = bordoNormale;
                if (artImg != null) artImg.Opacity = 0.86d;
            };

            if (onClick != null)
            {
                card.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
                {
                    // Marking the event handled keeps parent elements from also reacting to the
                    // click.
                    e.Handled = true;
                    onClick();
                };
            }

            return card;
        }

        /// <summary>
        /// Accepts #AARRGGBB or #RRGGBB strings and builds a new brush each call; a malformed
        /// string makes the converter throw.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
    }
}
