/*
 * Runs the compaction of one WSL virtual disk, and holds the state objects behind three dialogs:
 * the Pro checkout offer, the list of licence seats and a support conversation. Compaction goes
 * through a Pro check, a confirm dialog and a trim whose exit code picks the outcome, then
 * re-reads the drive's disks. The nested classes keep references to their dialog's controls and to
 * the owning window, and their handlers change those controls in place rather than rebuilding the
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Reclaim.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Compacts one WSL virtual disk, once the user has Pro and has agreed,
    /// then reports what it freed and re-reads the drive's disks.
    /// </summary>
    async Task CompactWslAsync(Wsl.Disk disk)
    {
        if (!await RequireProAsync("wsl", string.Empty))
            return;
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = Str.Get("Wsl.CompactTitle", disk.Name),
            Content = new TextBlock
            {
                Text = Str.Get("Wsl.CompactBody", Format.Bytes(disk.FileBytes),
                    disk.Slack > 0 ? Format.Bytes(disk.Slack) : Str.Get("Wsl.Unknown")),
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText = Str.Get("Wsl.CompactGo"),
            CloseButtonText = Str.Get("Btn.NotNow"),
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Root.RequestedTheme,
        };
        if (await ShowDialogAsync(dialog) != ContentDialogResult.Primary)
            return;

        App.Note($"Compacting {disk.Path} ({Format.Bytes(disk.FileBytes)})");
        Say(Str.Get("Wsl.Compacting", disk.Name));
        // The busy scope is disposed when the method returns, so it covers the declined, failed
        // and successful paths alike.
        using var busy = Working();
        var before = disk.FileBytes;
        var exitCode = await TrimAsync(disk);
        // ConsentDeclined is a special return value from TrimAsync, checked before any non-zero
        // code is treated as a failure.
        if (exitCode == ConsentDeclined)
        {
            Say(Str.Get("Wsl.Declined"));
            return;
        }
        // Seeding after with before means a failed size read yields zero freed rather than an
        // exception.
        var after = before;
        try
        {
            after = new FileInfo(disk.Path).Length;
        }
        catch (Exception)
        {
        }
        if (exitCode != 0)
        {
            App.Note($"diskpart compact on {disk.Path}: failed with {exitCode}");
            await Tell(Str.Get("Wsl.Failed"), Str.Get("Wsl.FailedBody", exitCode));
            return;
        }
        // For example, 10 GB before and 6 GB after gives 4 GB freed; if the file grew, the clamp
        // reports 0.
        var freed = Math.Max(0L, before - after);
        App.Note($"Compacted {disk.Path}: {Format.Bytes(before)} -> {Format.Bytes(after)}, {Format.Bytes(freed)} freed");
        await Tell(Str.Get("Wsl.Done", disk.Name),
            Str.Get("Wsl.DoneBody", Format.Bytes(before), Format.Bytes(after), Format.Bytes(freed)));
        // The disk list is found again for the current drive so the rails repaint with the new
        // file sizes.
        _wslDisks = Wsl.Find(_drive);
        PaintRails();
    }

    /// <summary>What an open Pro offer keeps while the user may go to the checkout.</summary>
    sealed class CheckoutState
    {
        /// <summary>
        /// Filled in by the owner before OpenCheckout is called; the null-forgiving defaults assume
        /// that setup.
        /// </summary>
        public MainWindow Owner = null!;
        public string Placement = "";
        public UIElement Rows = null!;
        public ContentDialog Dialog = null!;
        public StackPanel Body = null!;
        public CancellationTokenSource Waiting = null!;
        /// <summary>
        /// Holds the code of the product whose checkout was last opened, and stays null if opening
        /// fails.
        /// </summary>
        public string? Opened;

        /// <summary>Opens the product's checkout in the browser and waits for the licence to arrive.</summary>
        public void OpenCheckout(Licence.Product product)
        {
            try
            {
                // UseShellExecute hands the URL to the system's default handler, which is normally
                // the browser.
                Process.Start(new ProcessStartInfo { FileName = product.CheckoutUrl, UseShellExecute = true });
                Opened = product.Code;
                App.Note($"Checkout opened for {product.Code} from {Placement}.");
                // The product rows are hidden only after the browser started, so after a failure
                // they stay visible and the user can try again.
                Rows.Visibility = Visibility.Collapsed;
                // The wait runs without being awaited, so OpenCheckout returns at once, and the
                // Waiting token lets whoever owns it stop the wait.
                _ = Owner.WaitForLicenceAsync(Dialog, Body, Waiting.Token);
            }
            catch (Exception e)
            {
                App.Warn("Opening the checkout", e);
            }
        }
    }

    /// <summary>The seats dialog for one licence code.</summary>
    sealed class SeatsSession
    {
        public string Code = "";
        public MainWindow Owner = null!;
        /// <summary>
        /// Set once any seat is released, so the code that opened the dialog can tell that the seat
        /// list changed.
        /// </summary>
        public bool Changed;
        public ContentDialog? Dialog;
    }

    /// <summary>One seat's row in the seats dialog, with its rename editor and release button.</summary>
    sealed class SeatRow
    {
        public SeatsSession Session = null!;
        public Licence.Seat Seat = null!;
        /// <summary>
        /// Holds the user-chosen seat name; null means none, and the machine name or label is shown
        /// instead.
        /// </summary>
        public string? Name;
        public TextBlock Title = null!;
        public TextBlock Detail = null!;
        public StackPanel Editor = null!;
        public Button Rename = null!;
        public Button Release = null!;
        public TextBox Box = null!;
        public Button Save = null!;
        public Grid Row = null!;

        public void Paint()
        {
            // Name wins over Machine. With Name "Desk", Machine "PC-1" and IsThisPc true, the
            // title uses ThisPcNamed with "Desk" and the detail reads "PC-1 · " plus the last-used
            // text.
            var shown = Name is { Length: > 0 } ? Name
                : Seat.Machine is { Length: > 0 } ? Seat.Machine
                : null;
            Title.Text = Seat.IsThisPc
                ? shown == null
                    ? Str.Get("Pro.Seats.ThisPc", Seat.Label)
                    : Str.Get("Pro.Seats.ThisPcNamed", shown)
                : shown ?? Str.Get("Pro.Seats.Pc", Seat.Label);
            var parts = new List<string>();
            // The machine name goes in the detail only when a custom name took its place in the
            // title, so it is never shown twice.
            if (Name is { Length: > 0 } && Seat.Machine is { Length: > 0 })
                parts.Add(Seat.Machine);
            parts.Add(LastUsed(Seat.LastSeenUtc));
            Detail.Text = string.Join(" · ", parts);
        }

        public void SetEditing(bool on)
        {
            Editor.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            // While editing, the title and detail give way to the editor, and rename and release
            // are disabled so only one action runs per row.
            Title.Visibility = Detail.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            Rename.IsEnabled = Release.IsEnabled = !on;
            if (on)
            {
                Box.Text = Name ?? "";
                Box.Focus(FocusState.Programmatic);
                Box.SelectAll();
            }
        }

        public void OnRenameClick(object sender, RoutedEventArgs e) => SetEditing(true);

        public void OnCancelClick(object sender, RoutedEventArgs e) => SetEditing(false);

        async Task SaveAsync()
        {
            Save.IsEnabled = false;
            // A name that is blank after trimming is still sent, and on success it clears Name so
            // the title falls back to the machine name.
            var name = Box.Text.Trim();
            if (await Licence.RenameAsync(Session.Code, Seat.SeatId, name))
            {
                Name = name.Length > 0 ? name : null;
                Paint();
                SetEditing(false);
            }
            else
            {
                // On failure the editor stays open with the typed text, so the user can retry.
                Session.Owner.Say(Str.Get("Pro.Problem.Offline"));
            }
            // Save is enabled again on both paths, after the await.
            Save.IsEnabled = true;
        }

        public async void OnSaveClick(object sender, RoutedEventArgs e) => await SaveAsync();

        public async void OnBoxKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                // Marking the key handled stops it routing further, for example to the surrounding
                // dialog.
                e.Handled = true;
                await SaveAsync();
            }
            else if (e.Key == Windows.System.VirtualKey.Escape)
            {
                e.Handled = true;
                SetEditing(false);
            }
        }

        public async void OnReleaseClick(object sender, RoutedEventArgs e)
        {
            Release.IsEnabled = false;
            if (await Licence.ReleaseAsync(Session.Code, Seat.SeatId, Seat.IsThisPc))
            {
                Session.Changed = true;
                // The released seat's row is hidden in place instead of reloading the whole list.
                Row.Visibility = Visibility.Collapsed;
                // Releasing this PC's own seat closes the whole dialog.
                if (Seat.IsThisPc)
                    Session.Dialog?.Hide();
            }
            else
            {
                // The button is enabled again only on failure; a released row stays hidden with
                // its button disabled.
                Release.IsEnabled = true;
            }
        }
    }

    /// <summary>One open support conversation: its messages, its state, and the reply box.</summary>
    sealed class SupportThread
    {
        public MainWindow Owner = null!;
        public PickedFiles Picked = null!;
        public string Id = "";
        public TextBlock Status = null!;
        public ContentDialog Dialog = null!;
        public StackPanel Messages = null!;
        public ScrollViewer Scroller = null!;
        public TextBox Reply = null!;
        public TextBlock Problem = null!;
        public CheckBox FreshLog = null!;

        public async void OnAttachClick(object sender, RoutedEventArgs e)
            => await Owner.PickFilesAsync(Picked);

        public async Task RefreshAsync()
        {
            var thread = await Support.OpenAsync(Id);
            // A null thread keeps the old messages on screen and only shows the offline status.
            if (thread == null)
            {
                Status.Text = Str.Get("Thread.Offline");
                return;
            }
            if (thread.Subject.Length > 0)
                Dialog.Title = thread.Subject;
            Status.Text = thread.State switch
            {
                SupportState.AwaitingUs => Str.Get("Thread.WaitingForUs"),
                SupportState.AwaitingThem => Str.Get("Thread.Answered"),
                _ => Str.Get("Thread.ClosedThread"),
            };
            // Messages are rebuilt from scratch on each refresh, so repeated refreshes never
            // duplicate cards.
            Messages.Children.Clear();
            foreach (var message in thread.Messages)
                Messages.Children.Add(Owner.MessageCard(Id, message));
            Dialog.IsPrimaryButtonEnabled = true;
            // Layout is updated first so ScrollableHeight includes the new cards; ChangeView then
            // jumps to the bottom with animation off.
            Scroller.UpdateLayout();
            Scroller.ChangeView(null, Scroller.ScrollableHeight, null, true);
        }

        public async void OnSendClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Cancel keeps the dialog open after Send, and the deferral makes it wait for this
            // async handler; finally completes the deferral on every path, early returns included.
            args.Cancel = true;
            var deferral = args.GetDeferral();
            try
            {
                var text = Reply.Text.Trim();
                if (text.Length == 0)
                {
                    Reply.Focus(FocusState.Programmatic);
                    return;
                }
                Dialog.IsPrimaryButtonEnabled = false;
                Problem.Visibility = Visibility.Collapsed;
                var attachments = new List<Support.Attachment>();
                // A checked box attaches only the pieces named app-log and service-log from a
                // freshly collected bundle.
                if (FreshLog.IsChecked ?? false)
                {
                    foreach (var piece in SupportBundle.Collect()
                                 .Where(p => p.Name is "app-log" or "service-log"))
                        attachments.Add(new Support.Attachment(piece.Name, piece.Text));
                }
                var problem = await Support.ReplyAsync(Id, text, attachments, Picked.ToUploads());
                // On a reported problem the reply text and picked files are kept and Send is
                // enabled again, so the user can resend.
                if (problem != null)
                {
                    Problem.Text = SupportProblemText(problem);
                    Problem.Visibility = Visibility.Visible;
                    Dialog.IsPrimaryButtonEnabled = true;
                    return;
                }
                // After a successful send the box and the attachments are cleared, and the refresh
                // shows the new message.
                Reply.Text = "";
                Picked.Clear();
                await RefreshAsync();
            }
            finally
            {
                deferral.Complete();
            }
        }

        public async void OnOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
            => await RefreshAsync();
    }
}
