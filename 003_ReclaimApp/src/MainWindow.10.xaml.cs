/*
 * Builds the support parts of the main window: a panel section that lists the user's tracked
 * support requests, the unread-reply badge on the settings button, and the contact dialog that
 * sends a new request. Request data comes from the static Support type, which supplies the tracked
 * list and unread counts and raises Arrived when replies come in. The dialog first gathers
 * diagnostic pieces from SupportBundle, then builds the form and shows every piece for review, and
 * on Send passes the fields, those pieces and any picked or pasted files to Support.CreateAsync.
 * BeginSupport subscribes to Arrived before calling Support.Begin, so replies reported once Begin
 * runs reach the badge.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.UI;
using Microsoft.UI.Content;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.System;
using Windows.UI.Core;
using WinRT.Interop;
using FocusState = Microsoft.UI.Xaml.FocusState;
using Margin = Microsoft.UI.Xaml.Thickness;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using Reclaim.Ipc;

namespace Reclaim.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Fills a panel with a contact button and, if any requests exist, one row per request. Each
    /// button passes the dialog it opens to after instead of awaiting it, then calls close.
    /// </summary>
    private void SupportSection(StackPanel panel, Action close, Action<Func<Task>> after)
    {
        // Read once, so the count beside the heading shows the unread total at the time the
        // section is built.
        int unread = Support.Unread;

        var contact = new Button { Content = Str.Get("Support.Contact"), Style = Application.Current.Resources["AccentButtonStyle"] as Style };
        contact.Click += (_, _) =>
        {
            after(ShowContactAsync);
            close();
        };
        panel.Children.Add(contact);
        panel.Children.Add(Muted(Str.Get("Support.ContactHint"), 6));

        var sent = Support.All();
        // With no tracked requests, only the contact button and its hint are shown.
        if (sent.Count == 0) return;

        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Margin(0, 14, 0, 2) };
        heading.Children.Add(new TextBlock
        {
            Text = Str.Get("Support.YourRequests"),
            FontWeight = FontWeights.SemiBold,
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The red count appears only when there is at least one unread reply.
        if (unread > 0) heading.Children.Add(RedCount(unread));
        panel.Children.Add(heading);

        foreach (var tracked in sent)
        {
            var row = new Grid
            {
                ColumnSpacing = 10,
                Padding = new Margin(0, 8, 0, 8),
                BorderThickness = new Margin(0, 0, 0, 1),
                BorderBrush = Application.Current.Resources["RcRuleSoft"] as Brush,
            };
            // The star column takes the remaining width for the subject and status, and the auto
            // column fits the buttons.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            var subject = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // An empty subject shows a placeholder, and long subjects are cut with an ellipsis at
            // 300 pixels.
            subject.Children.Add(new TextBlock
            {
                Text = tracked.Subject.Length > 0 ? tracked.Subject : Str.Get("Support.NoSubject"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 300,
            });
            // The accent tag uses a singular label for one new reply and a formatted plural for
            // more, such as 3 giving the SeveralNew text with 3.
            if (tracked.Unread > 0)
            {
                subject.Children.Add(new Border
                {
                    Background = Application.Current.Resources["RcAccent"] as Brush,
                    CornerRadius = new CornerRadius(3),
                    Padding = new Margin(6, 1, 6, 1),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = tracked.Unread == 1 ? Str.Get("Support.OneNew") : Str.Get("Support.SeveralNew", tracked.Unread),
                        FontSize = 10,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Colors.White),
                    },
                });
            }
            left.Children.Add(subject);
            // Muted second line: the request's state text, a dot, then its creation time turned
            // into local time.
            left.Children.Add(Muted($"{StateText(tracked.State)} · {Str.Get("Support.Sent", Local(tracked.CreatedUtc))}", 2));
            row.Children.Add(left);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            var ack = new Button { Content = Str.Get("Support.Open") };
            // The click handlers capture these two strings for this row.
            string id = tracked.Id;
            string threadSubject = tracked.Subject;
            ack.Click += (_, _) =>
            {
                after(() => ShowThreadAsync(id, threadSubject));
                close();
            };
            buttons.Children.Add(ack);

            var remove = new Button { Content = Str.Get("Support.Remove") };
            // Removal takes two clicks. The first turns the label into a confirmation and starts a
            // four-second one-shot timer, and the tick resets asked and the label. A second click
            // before the tick stops the timer and forgets the request.
            bool asked = false;
            var reset = _ui.CreateTimer();
            reset.Interval = TimeSpan.FromSeconds(4);
            reset.IsRepeating = false;
            reset.Tick += (_, _) => { asked = false; remove.Content = Str.Get("Support.Remove"); };
            remove.Click += (_, _) =>
            {
                if (!asked)
                {
                    asked = true;
                    remove.Content = Str.Get("Support.RemoveSure");
                    reset.Start();
                    return;
                }
                reset.Stop();
                Support.Forget(id);
                // The row is collapsed in place rather than removed, and the panel is not rebuilt.
                row.Visibility = Visibility.Collapsed;
            };
            buttons.Children.Add(remove);

            Grid.SetColumn(buttons, 1);
            row.Children.Add(buttons);
            panel.Children.Add(row);
        }
    }

    /// <summary>
    /// AwaitingUs reads as waiting for an answer and AwaitingThem as answered. Any other state
    /// reads as closed.
    /// </summary>
    private static string StateText(SupportState state) => state switch
    {
        SupportState.AwaitingUs => Str.Get("Support.WaitingForAnswer"),
        SupportState.AwaitingThem => Str.Get("Support.Answered"),
        _ => Str.Get("Support.Closed"),
    };

    private void BeginSupport()
    {
        // The handler posts its work to the UI dispatcher queue because it changes controls. A
        // count of one gets the singular message, and more get the plural one with the count.
        Support.Arrived += n => _ui.TryEnqueue(() =>
        {
            Say(n == 1 ? Str.Get("Support.NewReply") : Str.Get("Support.NewReplies", n));
            PaintSupportBadge();
        });
        Support.Begin();
        PaintSupportBadge();
    }

    /// <summary>
    /// The badge is hidden at zero unread. Its text is set either way and capped, so 150 shows as
    /// 99+.
    /// </summary>
    private void PaintSupportBadge()
    {
        int unread = Support.Unread;
        SettingsBadge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        SettingsBadgeText.Text = unread > 99 ? "99+" : unread.ToString();
    }

    /// <summary>
    /// Height 16 with corner radius 8 draws a circle around a single digit and stretches into a
    /// pill for wider text. Counts above 99 show as 99+, like the settings badge.
    /// </summary>
    private static Border RedCount(int n) => new()
    {
        Background = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0xD9, 0x30, 0x25)),
        CornerRadius = new CornerRadius(8),
        MinWidth = 16,
        Height = 16,
        Padding = new Margin(4, 0, 4, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = n > 99 ? "99+" : n.ToString(),
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>Paste pictures and files straight into the form. Ctrl+V on a screenshot in the
    /// clipboard adds it as an attachment; Ctrl+V on text still types in the text box.</summary>
    private static void WirePaste(UIElement root, PickedFiles picked)
    {
        // PreviewKeyDown runs before the text box's own Ctrl+V handling, so a clipboard that
        // holds only an image becomes an attachment and is otherwise left alone.
        root.PreviewKeyDown += (_, e) =>
        {
            // Only V with Control held goes on. The Control state is read for the current thread
            // at the moment the key goes down.
            if (e.Key != VirtualKey.V) return;
            if (!InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
                    .HasFlag(CoreVirtualKeyStates.Down)) return;

            DataPackageView view;
            // If the clipboard cannot be read, the key is left unhandled and the normal paste goes
            // ahead.
            try { view = Clipboard.GetContent(); }
            catch (Exception) { return; }

            bool files = view.Contains(StandardDataFormats.StorageItems);
            // A bitmap counts only when the clipboard has no text as well, so content with both
            // pastes as text into the focused box.
            bool image = view.Contains(StandardDataFormats.Bitmap) && !view.Contains(StandardDataFormats.Text);
            if (!files && !image) return;

            // Marking the key handled before the asynchronous paste starts keeps the text box from
            // also acting on Ctrl+V. The paste task is not awaited.
            e.Handled = true;
            _ = PasteAttachmentsAsync(view, files, picked);
        };
    }

    /// <summary>
    /// Builds and shows the contact dialog. After a successful send it follows up with a
    /// confirmation message.
    /// </summary>
    private async Task ShowContactAsync()
    {
        var pieces = new List<SupportBundle.Piece>();
        // The busy scope covers only the collection of diagnostics. The about piece comes first,
        // then the pieces from Collect.
        using (Working())
        {
            pieces.Add(new SupportBundle.Piece("about", Str.Get("Bundle.Note.About"), await SupportBundle.DescribeAsync(_client), false));
            pieces.AddRange(SupportBundle.Collect());
        }

        var form = new StackPanel { Width = 520, Spacing = 4 };
        form.Children.Add(new TextBlock
        {
            Text = Str.Get("Contact.Lede"),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8,
            Margin = new Margin(0, 0, 0, 8),
        });

        // Each item's tag is the name of a SupportCategory member, which Enum.Parse turns back
        // into the enum on send. Selecting index 0 means a category is always chosen.
        var category = new ComboBox { Header = Str.Get("Contact.About"), HorizontalAlignment = HorizontalAlignment.Stretch };
        AddItem(category, Str.Get("Contact.Problem"), nameof(SupportCategory.Problem));
        AddItem(category, Str.Get("Contact.Question"), nameof(SupportCategory.Question));
        AddItem(category, Str.Get("Contact.Figures"), nameof(SupportCategory.WrongFigures));
        AddItem(category, Str.Get("Contact.Sales"), nameof(SupportCategory.Sales));
        category.SelectedIndex = 0;
        form.Children.Add(category);

        var subject = new TextBox
        {
            Header = Str.Get("Contact.Subject"),
            PlaceholderText = Str.Get("Contact.InEnglish"),
            MaxLength = 200,
            Margin = new Margin(0, 6, 0, 0),
        };
        form.Children.Add(subject);

        var text = new TextBox
        {
            Header = Str.Get("Contact.WhatHappened"),
            PlaceholderText = Str.Get("Contact.InEnglish"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 130,
            MaxLength = 8_000,
            Margin = new Margin(0, 6, 0, 0),
        };
        ScrollViewer.SetVerticalScrollBarVisibility(text, ScrollBarVisibility.Auto);
        form.Children.Add(text);

        // Prefilled with the stored alert address. A blank field is sent as no address.
        var email = new TextBox
        {
            Header = Str.Get("Contact.Email"),
            PlaceholderText = "you@example.com",
            Text = Settings.AlertEmail,
            MaxLength = 200,
            Margin = new Margin(0, 6, 0, 0),
        };
        form.Children.Add(email);
        form.Children.Add(Muted(Str.Get("Contact.EmailWhy"), 2));

        var picked = new PickedFiles();

        var attach = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Margin(0, 12, 0, 0) };
        var add = new Button { Content = Str.Get("Contact.Attach") };
        add.Click += async (_, _) => await PickFilesAsync(picked);
        attach.Children.Add(add);
        attach.Children.Add(new TextBlock
        {
            Text = Str.Get("Contact.OrPaste"),
            Opacity = 0.65,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        });
        form.Children.Add(attach);
        form.Children.Add(picked.Strip);
        form.Children.Add(picked.Problem);

        var dataSection = new StackPanel { Spacing = 2, Margin = new Margin(0, 6, 0, 0) };
        dataSection.Children.Add(Muted(Str.Get("Contact.WhySend"), 0));
        foreach (var piece in pieces)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Margin(0, 4, 0, 0) };
            row.Children.Add(new TextBlock { Text = piece.Note, FontSize = 12.5 });
            // The size shown is the UTF-8 byte count of the full piece text, with a note added
            // when the piece is marked truncated.
            row.Children.Add(new TextBlock
            {
                Text = Format.Bytes(Encoding.UTF8.GetByteCount(piece.Text)) + (piece.Truncated ? "  " + Str.Get("Bundle.Truncated") : ""),
                FontSize = 12,
                Opacity = 0.65,
                VerticalAlignment = VerticalAlignment.Center,
            });
            dataSection.Children.Add(row);

            var box = new Expander
            {
                Header = new TextBlock { Text = Str.Get("Contact.Show"), FontSize = 12, Opacity = 0.7 },
                Margin = new Margin(12, 0, 0, 4),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            box.Content = new ScrollViewer
            {
                MaxHeight = 160,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new TextBlock
                {
                    Text = piece.Text.Length <= 20_000 ? piece.Text : piece.Text[^20_000..],
                    FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                    FontSize = 11,
                    Opacity = 0.8,
                    IsTextSelectionEnabled = true,
                },
            };
            dataSection.Children.Add(box);
        }
        form.Children.Add(new Expander
        {
            Header = Str.Get("Contact.WhatWeSend"),
            Content = dataSection,
            Margin = new Margin(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        });

        // Hidden until a check or a send fails. It holds the message for whichever happened.
        var problem = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Application.Current.Resources["RcReclaim"] as Brush,
            FontSize = 12.5,
            Visibility = Visibility.Collapsed,
            Margin = new Margin(0, 8, 0, 0),
        };
        form.Children.Add(problem);

        // Wired on the whole form, so Ctrl+V anywhere inside it can add attachments.
        WirePaste(form, picked);

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = Str.Get("Contact.Title"),
            Content = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 620 },
            PrimaryButtonText = Str.Get("Contact.Send"),
            CloseButtonText = Str.Get("Btn.Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Root.RequestedTheme,
        };
        Widen(dialog, 600);

        bool sent = false;
        // The deferral keeps the dialog waiting for this async handler, and setting Cancel keeps
        // the dialog open.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            try
            {
                // An empty or whitespace-only message blocks sending, shows the prompt and moves
                // focus to the message box.
                if (string.IsNullOrWhiteSpace(text.Text))
                {
                    args.Cancel = true;
                    problem.Text = Str.Get("Contact.TellUs");
                    problem.Visibility = Visibility.Visible;
                    text.Focus(FocusState.Programmatic);
                    return;
                }
                // Disabled while sending so the request cannot be sent twice. The finally block
                // turns it back on and completes the deferral on every path.
                dialog.IsPrimaryButtonEnabled = false;
                problem.Visibility = Visibility.Collapsed;

                var attachments = pieces.Select(p => new Support.Attachment(p.Name, p.Text)).ToList();
                // A blank subject falls back to the first line of the trimmed message.
                string subjectText = subject.Text.Trim().Length > 0 ? subject.Text.Trim() : FirstLine(text.Text.Trim());
                // The first tuple item is an error text. Null means success, so sent is set and
                // the dialog closes. Otherwise the dialog stays open with the mapped message.
                string error = (await Support.CreateAsync(
                    Enum.Parse<SupportCategory>(Tag(category)),
                    subjectText,
                    text.Text.Trim(),
                    string.IsNullOrWhiteSpace(email.Text) ? null : email.Text.Trim(),
                    attachments,
                    picked.ToUploads())).Item1;
                if (error is null) { sent = true; return; }

                args.Cancel = true;
                problem.Text = SupportProblemText(error);
                problem.Visibility = Visibility.Visible;
            }
            finally
            {
                dialog.IsPrimaryButtonEnabled = true;
                deferral.Complete();
            }
        };

        await ShowDialogAsync(dialog);
        // The confirmation is shown only after the dialog has closed, since WinUI allows one
        // ContentDialog open at a time.
        if (sent) await Tell(Str.Get("Contact.SentTitle"), Str.Get("Contact.SentBody"));
    }

    /// <summary>The first line of the message, shortened to 80 characters.</summary>
    private static string FirstLine(string body)
    {
        // Splitting on line feeds and trimming also drops a trailing carriage return. A
        // 100-character line becomes its first 77 characters plus an ellipsis, 78 characters in
        // all.
        string line = body.Split('\n')[0].Trim();
        return line.Length <= 80 ? line : string.Concat(line.AsSpan(0, 77), "…");
    }
}
