/*
 * Builds the support-thread dialog, which loads a conversation's messages, lets the user write a
 * reply with optional attachments and a fresh log, and sends it through Client.SendAsync as a
 * "support.reply" request. The send handler keeps the dialog open by cancelling the button click
 * and locks the controls while the request is in flight. It then picks one of five outcomes from
 * the response's ok, gone, problem and error fields. MessageCard renders one message as a card,
 * and a draft found at Support.UnsentPath is put back into the reply box once the thread loads.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Reclaim.Ipc;
using static Reclaim.App.FrameworkAndIpc;

namespace Reclaim.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Maps a server problem code to its message. Any code other than the three listed, including
    /// the empty string the send handler passes when the response has none, falls back to
    /// Contact.NotAccepted.
    /// </summary>
    static string SupportProblemText(string problem)
    {
        return problem switch
        {
            "toomany" => Str.Get("Contact.TooMany"),
            "gone" => Str.Get("Contact.Gone"),
            "offline" => Str.Get("Contact.Offline"),
            _ => Str.Get("Contact.NotAccepted"),
        };
    }

    async Task ShowThreadAsync(string id, string subject)
    {
        // The content is a fixed 520-wide column, and Widen below raises the dialog's max width to
        // 600 so the column fits.
        StackPanel body = new() { Width = 520, Spacing = 6 };
        var status = new TextBlock
        {
            Text = Str.Get("Thread.Loading"), Opacity = .7, FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
        };
        body.Children.Add(status);
        var messages = new StackPanel { Spacing = 8 };
        // Only the message list scrolls, capped at 300 high, so the reply box and attachment row
        // stay in reach under a long thread.
        var scroller = new ScrollViewer { Content = messages, MaxHeight = 300, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        body.Children.Add(scroller);

        var reply = new TextBox
        {
            Header = Str.Get("Thread.Reply"), PlaceholderText = Str.Get("Contact.InEnglish"),
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 100, MaxLength = 8000,
            Margin = new Thickness(0, 8, 0, 0),
        };
        ScrollViewer.SetVerticalScrollBarVisibility(reply, ScrollBarVisibility.Auto);
        body.Children.Add(reply);

        var freshLog = new CheckBox { Content = Str.Get("Thread.FreshLog"), IsChecked = true, MinWidth = 0 };
        body.Children.Add(freshLog);

        // picked holds the chosen files. Its Strip and Problem elements are added below, and it is
        // filled both by the Attach button and by pasting through WirePaste.
        var picked = new PickedFiles();
        var attachRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var browse = new Button { Content = Str.Get("Contact.Attach") };
        browse.Click += async (_, _) => await PickFilesAsync(picked);
        attachRow.Children.Add(browse);
        attachRow.Children.Add(new TextBlock
        {
            Text = Str.Get("Contact.OrPaste"), Opacity = .65, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
        });
        body.Children.Add(attachRow);
        body.Children.Add(picked.Strip);
        body.Children.Add(picked.Problem);

        var problem = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontSize = 12.5,
            Foreground = Application.Current.Resources["RcReclaim"] as Brush, Visibility = Visibility.Collapsed,
        };
        body.Children.Add(problem);
        WirePaste(body, picked);

        // Send starts disabled and is enabled only by the TextChanged handler or a restored draft.
        // DefaultButton None leaves no button styled as the default.
        var dialog = new ContentDialog
        {
            XamlRoot = Root!.XamlRoot,
            Title = subject.Length > 0 ? subject : Str.Get("Support.NoSubject"),
            Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 640 },
            PrimaryButtonText = Str.Get("Thread.SendReply"),
            CloseButtonText = Str.Get("Settings.Done"),
            DefaultButton = ContentDialogButton.None,
            RequestedTheme = Root.RequestedTheme,
            IsPrimaryButtonEnabled = false,
        };
        Widen(dialog, 600);
        // Typing enables Send once the reply holds more than blanks, as the send handler asks.
        reply.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = reply.Text.Trim().Length > 0;

        dialog.PrimaryButtonClick += async (d, e) =>
        {
            // Cancelling keeps the dialog open after Send, so the outcome can be shown in place
            // and the thread reloaded.
            e.Cancel = true;
            string text = reply.Text.Trim();
            if (text.Length == 0) return;
            picked.ClearProblem();
            JsonObject request = new()
            {
                ["op"] = "support.reply", ["id"] = id, ["body"] = text,
                ["log"] = freshLog.IsChecked == true, ["attachments"] = picked.NamesJson(),
            };
            PickedFiles.AttachRequest(request, picked);
            // While the request runs, Send, Close and the reply box are disabled, and clearing
            // CloseButtonText hides Close. The branches below turn Send and Close back on and
            // re-enable the reply box.
            d.IsPrimaryButtonEnabled = false; d.CloseButtonText = null; reply.IsEnabled = false;
            JsonNode? r = await Client.SendAsync(request);
            // A null response is shown as a failed send, and the text stays in the box for another
            // try.
            if (r is null)
            {
                reply.IsEnabled = true;
                status.Text = Str.Get("Contact.CouldNotSend");
                d.IsPrimaryButtonEnabled = true; d.CloseButtonText = Str.Get("Settings.Done");
            }
            else if (r["ok"]?.GetValue<bool>() == true && r["gone"]?.GetValue<bool>() == true)
            {
                await Support.SaveUnsentAsync(text);
                reply.IsEnabled = true;
                d.IsPrimaryButtonEnabled = true; d.CloseButtonText = Str.Get("Settings.Done");
                await Tell(Str.Get("Support.ClosedTitle"), Str.Get("Support.ClosedBody"));
            }
            else if (r["ok"]?.GetValue<bool>() == true)
            {
                reply.Text = ""; reply.IsEnabled = true;
                d.IsPrimaryButtonEnabled = true; d.CloseButtonText = Str.Get("Settings.Done");
                status.Text = Str.Get("Support.ReplySent");
                await LoadThreadAsync(id, messages, status, null);
            }
            else if (r["problem"]?.GetValue<string>() is { } failure)
            {
                reply.IsEnabled = true;
                d.IsPrimaryButtonEnabled = true; d.CloseButtonText = Str.Get("Settings.Done");
                picked.ShowProblem(failure == "too" ? "too" : "type", Str.Get("Contact.Limits"));
            }
            else
            {
                reply.IsEnabled = true;
                d.IsPrimaryButtonEnabled = true;
                d.CloseButtonText = Str.Get("Settings.Done");
                // An error of "invalid" is shown as a reply that is too long (the box allows 8000
                // characters). Otherwise the problem code, or an empty string, goes through
                // SupportProblemText.
                status.Text = r["error"]?.GetValue<string>() == "invalid" ? Str.Get("Support.ReplyTooLong") : SupportProblemText(r["problem"]?.GetValue<string>() ?? "");
            }
        };

        dialog.Opened += async (d, _) =>
        {
            // The draft is restored only when LoadThreadAsync returns true, and the file is
            // deleted after reading so it is offered once. Send is enabled only if the draft holds
            // more than blanks.
            if (await LoadThreadAsync(id, messages, status, scroller) && File.Exists(Support.UnsentPath))
            {
                string kept = File.ReadAllText(Support.UnsentPath);
                reply.Text = kept;
                File.Delete(Support.UnsentPath);
                d.IsPrimaryButtonEnabled = kept.Trim().Length > 0;
            }
        };

        await ShowDialogAsync(dialog);
        // Repaints the support badge only after the dialog has closed.
        PaintSupportBadge();
    }

    /// <summary>
    /// Support messages are indented 24 on the left with the RcGood border and RcGoodSoft
    /// background. The user's own messages are indented 24 on the right with RcInk3 and RcPlate2.
    /// </summary>
    Border MessageCard(string id, Support.Message message)
    {
        var card = new Border
        {
            Padding = new Thickness(12, 9, 12, 9), CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(3, 0, 0, 0),
            Background = Application.Current.Resources[message.FromSupport ? "RcGoodSoft" : "RcPlate2"] as Brush,
            BorderBrush = Application.Current.Resources[message.FromSupport ? "RcGood" : "RcInk3"] as Brush,
            Margin = message.FromSupport ? new Thickness(24, 0, 0, 0) : new Thickness(0, 0, 24, 0),
        };
        var inner = new StackPanel { Spacing = 4 };
        inner.Children.Add(new TextBlock
        {
            Text = message.FromSupport ? Str.Get("Thread.FromSupport", Local(message.Utc)) : Str.Get("Thread.FromYou", Local(message.Utc)),
            FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Opacity = .75,
        });
        inner.Children.Add(new TextBlock
        {
            Text = message.Body, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true,
        });
        // The attachment row is built only when the message has attachments. Each name is followed
        // by a four-space run as a separator.
        if (message.Attachments.Count > 0)
        {
            var row = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) };
            row.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = Str.Get("Thread.SentWith") + "  ", FontSize = 11 });
            foreach (string stored in message.Attachments)
            {
                var label = new Microsoft.UI.Xaml.Documents.Run { Text = Support.DisplayName(stored) };
                // Attachments that Support.IsAllowed rejects are listed by display name as plain
                // text, with no link.
                if (!Support.IsAllowed(stored))
                {
                    row.Inlines.Add(label);
                    row.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "    " });
                    continue;
                }
                var link = new Microsoft.UI.Xaml.Documents.Hyperlink();
                link.Inlines.Add(label);
                // busy belongs to each link and ignores further clicks while an open is in
                // progress. The label reads Attach.Opening meanwhile and gets its caption back
                // afterward.
                bool busy = false;
                link.Click += async (_, _) =>
                {
                    if (busy) return;
                    busy = true;
                    string caption = label.Text;
                    label.Text = Str.Get("Attach.Opening");
                    string? stopped = await Support.OpenAttachmentAsync(id, stored);
                    label.Text = caption;
                    busy = false;
                    // A result of "kind" is shown as a file that cannot be opened. Any other
                    // non-null result is shown as a general failure, and null shows nothing.
                    if (stopped is not null) Say(stopped == "kind" ? Str.Get("Attach.CannotOpen") : Str.Get("Attach.CouldNotOpen"));
                };
                row.Inlines.Add(link);
                row.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "    " });
            }
            inner.Children.Add(row);
        }
        card.Child = inner;
        return card;
    }

    /// <summary>
    /// Sets ContentDialogMaxWidth in this dialog's own resources, so only this dialog is allowed to
    /// grow to the given width.
    /// </summary>
    static void Widen(ContentDialog dialog, double width) => dialog.Resources["ContentDialogMaxWidth"] = width;
}
