/*
 * Supports the main window with a busy-state scope, a recursive sort of map tiles, path trimming
 * and a collector for attachment files. BusyScope calls EnterBusy when built and LeaveBusy when
 * disposed, so a using block keeps the two calls paired. PickedFiles checks each file before
 * keeping it and shows any refusal in its Problem text. It rebuilds its Strip of rows after each
 * change and turns its items into base64 uploads on request.
 */
using System;
using System.Linq;
using Reclaim.Ipc;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace Reclaim.App;

public sealed partial class MainWindow : Window
{
    private static readonly TimeSpan MinimumBusy = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Pairs of a language code and that language's name in its own script.
    /// </summary>
    private static readonly (string Code, string Name)[] Languages =
    {
        ("ar", "العربية"),
        ("cs", "Čeština"),
        ("de", "Deutsch"),
        ("en", "English"),
        ("es", "Español"),
        ("fr", "Français"),
        ("hi", "हिन्दी"),
        ("it", "Italiano"),
        ("ja", "日本語"),
        ("nl", "Nederlands"),
        ("pl", "Polski"),
        ("pt", "Português (Brasil)"),
        ("ro", "Română"),
        ("ru", "Русский"),
        ("tr", "Türkçe"),
        ("zh-Hans", "简体中文"),
        ("zh-Hant", "繁體中文")
    };

    private readonly struct BusyScope : IDisposable
    {
        private readonly MainWindow _window;

        public BusyScope(MainWindow window)
        {
            _window = window;
            window.EnterBusy();
        }

        public void Dispose() => _window.LeaveBusy();
    }

    /// <summary>
    /// Orders each tile's children from largest to smallest Measured, then recurses into every
    /// child, so the whole subtree ends up sorted level by level.
    /// </summary>
    internal static void Triage(MapTile t)
    {
        t.Children.Sort((a, b) => b.Node.Measured.CompareTo(a.Node.Measured));
        foreach (var child in t.Children) Triage(child);
    }

    /// <summary>
    /// Strips every trailing backslash, so "C:\" becomes "C:" and a path ending in two backslashes
    /// loses both.
    /// </summary>
    internal static string TrimPath(string p) => p.TrimEnd('\\');

    /// <summary>
    /// Builds the strip of files to attach. It validates as well as holds,
    /// so a refusal to add is never the same thing as an empty list.
    /// </summary>
    private sealed partial class PickedFiles
    {
        public readonly System.Collections.Generic.List<(string Name, byte[] Bytes, string ContentType)> Items = new();
        public readonly StackPanel Strip = new() { Spacing = 4, Margin = new Thickness(0, 6, 0, 0) };
        public readonly TextBlock Problem = new()
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = Application.Current.Resources["RcReclaim"] as Brush,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 4, 0, 0)
        };

        /// <summary>
        /// The limit is six items, so a seventh Add is refused with the TooMany message.
        /// </summary>
        public bool CanAddMore => Items.Count < 6;

        /// <summary>
        /// Checks run in order: count, allowed name, then size. The first one that fails shows its
        /// message and returns without adding. A successful add hides any earlier message.
        /// </summary>
        public void Add(string name, byte[] bytes, string contentType)
        {
            if (!CanAddMore)
            {
                Say(Str.Get("Attach.TooMany", 6));
                return;
            }
            if (!Support.IsAllowed(name))
            {
                Say(Str.Get("Attach.NotAllowed", name));
                return;
            }
            // The size must be between 1 byte and 8 * 1024 * 1024 = 8,388,608 bytes. An empty file
            // gets the TooBig message too.
            if (bytes.Length == 0 || bytes.Length > 8 * 1024 * 1024)
            {
                Say(Str.Get("Attach.TooBig", name, 8));
                return;
            }
            Items.Add((name, bytes, contentType));
            Problem.Visibility = Visibility.Collapsed;
            Redraw();
        }

        /// <summary>
        /// Clearing leaves any shown Problem message visible.
        /// </summary>
        public void Clear()
        {
            Items.Clear();
            Redraw();
        }

        private void Say(string text)
        {
            Problem.Text = text;
            Problem.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Discards all rows and rebuilds one per item: the name stretches and trims with an
        /// ellipsis, followed by the size and a remove button.
        /// </summary>
        private void Redraw()
        {
            Strip.Children.Clear();
            for (var j = 0; j < Items.Count; j++)
            {
                var (name, bytes, _) = Items[j];
                var row = new Grid
                {
                    ColumnSpacing = 8,
                    Padding = new Thickness(10, 4, 4, 4),
                    CornerRadius = new CornerRadius(4),
                    Background = Application.Current.Resources["RcPlate2"] as Brush
                };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var label = new TextBlock { Text = name, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 };
                var size = new TextBlock { Text = Format.Bytes(bytes.Length), Opacity = 0.65, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
                var remove = new Button { Content = "✕", Padding = new Thickness(6, 0, 6, 0), FontSize = 11 };
                ToolTipService.SetToolTip(remove, Str.Get("Attach.Remove"));
                // Copying j gives each handler its own position. Every removal redraws the strip,
                // so the captured positions match Items again.
                var index = j;
                remove.Click += (_, _) => { Items.RemoveAt(index); Redraw(); };
                Grid.SetColumn(size, 1);
                Grid.SetColumn(remove, 2);
                row.Children.Add(label);
                row.Children.Add(size);
                row.Children.Add(remove);
                Strip.Children.Add(row);
            }
        }

        /// <summary>
        /// Base64 makes the data about a third larger, so an 8,388,608-byte file becomes a
        /// 11,184,812-character string.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<Support.Upload> ToUploads() =>
            Items.Select(i => new Support.Upload(i.Name, i.ContentType, Convert.ToBase64String(i.Bytes))).ToList();
    }
}
