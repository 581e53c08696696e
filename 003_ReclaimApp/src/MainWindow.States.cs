using System.Diagnostics;
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Reclaim.Ipc;
using Colors = Microsoft.UI.Colors;
using Application = Microsoft.UI.Xaml.Application;

namespace Reclaim.App;

// What the window is doing, and the sentences it says about it. One place owns
// the busy state so a slow step can never leave the user clicking buttons that
// do nothing, and the wording lives in Str so a Hebrew build reads the same as
// the English one.
public sealed partial class MainWindow
{
    private void EnterBusy()
    {
        // Busy calls nest: only the outermost EnterBusy dims the window and records the start
        // time, so an inner call never restarts the minimum-busy clock. Every EnterBusy needs one
        // matching LeaveBusy.
        if (_busyDepth++ > 0) return;
        _busySince = DateTime.UtcNow;

        Root.Busy = true;
        RefreshButton.IsEnabled = false;
        FindingsRail.IsEnabled = false;
        FindingsRail.Opacity = 0.4;
    }

    private void LeaveBusy()
    {
        // Guarded so a stray extra LeaveBusy cannot drive the depth below zero, which would make
        // the next EnterBusy skip dimming.
        if (_busyDepth > 0) _busyDepth--;
        if (_busyDepth > 0) return;

        // Time still owed against MinimumBusy. If MinimumBusy were 400 ms and the work took 150
        // ms, the finish is held back another 250 ms.
        var left = MinimumBusy - (DateTime.UtcNow - _busySince);
        if (left <= TimeSpan.Zero) { ClearBusy(); return; }

        // The work is already done; only the finishing is being held back. The
        // rail stays dimmed for that moment on purpose, because it is still full
        // of rings someone is about to read.
        DispatcherQueue.TryEnqueue(async () =>
        {
            await Task.Delay(left);
            // Work may have started again during the delay; clearing then would re-enable the
            // buttons under a running step, so only a depth still at zero clears.
            if (_busyDepth == 0) ClearBusy();
        });
    }

    private void ClearBusy()
    {
        Root.Busy = false;
        RefreshButton.IsEnabled = true;
        FindingsRail.IsEnabled = true;
        FindingsRail.Opacity = 1;
    }

    private void Say(string message) => Status(message, "RcInk2", string.Empty, string.Empty, string.Empty);

    // A hint belongs to the whole word, not to the bits drawn inside it. Putting
    // it on the little text label looked fine until the cursor drifted two
    // pixels off that label, at which point the hint went away, then came back,
    // then went away. These are set once and left alone, so the hover survives
    // every refresh of the numbers.
    private void Hint(FrameworkElement field, string hint)
    {
        var slot  = ToolTipService.GetToolTip(field);
        var text = slot as string
                   ?? (slot as ToolTip)?.Content as string ?? string.Empty;

        // Setting the same tooltip again would replace the hover that is already open, so an
        // unchanged hint is left alone and the hint does not flicker on each refresh.
        if (text == hint) return;

        // An empty hint removes the tooltip instead of showing an empty box.
        ToolTipService.SetToolTip(field, hint.Length > 0 ? hint : null);
    }

    private void Status(string live, string liveKey, string counts, string sync, string warn,
                        string liveHint = "", string countsHint = "", string syncHint = "", string warnHint = "")
    {
        var working = _workNote.Length > 0;
        // While _workNote is set it replaces the live line and its colour and drops its hint,
        // whatever the caller passed, so a status update cannot hide the note about running work.
        if (working) { live = _workNote; liveKey = "RcInk2"; liveHint = string.Empty; }

        LiveText.Text   = live;
        CountsText.Text = counts;
        SyncText.Text   = sync;

        // The WPF build built one ToolTip instance and assigned it to three
        // controls, which WinUI raises as "already has a parent" for the second
        // and third. Each one is built where it is used, here.
        Hint(LiveGroup,  liveHint);
        Hint(CountsHost, countsHint);
        Hint(SyncHost,   syncHint);
        // The warning hint only applies to a real warning; when the field falls back to
        // _searchNote it carries no hint.
        Hint(WarnHost,   warn.Length > 0 ? warnHint : string.Empty);

        WarnText.Text = warn.Length > 0 ? warn : _searchNote;

        LiveText.Foreground = Themed(liveKey);
        LiveDot.Fill        = Themed(liveKey);
        // The dot marks a live status only; it is hidden for an empty line and while the work note
        // is showing.
        LiveDot.Visibility  = live.Length > 0 && !working ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Magenta is the fallback for a key the palette does not know, so a missing colour shows up
    /// plainly instead of vanishing.
    /// </summary>
    private static Brush Themed(string key) => Palette.Brush(key, Colors.Magenta);

    // WPF called CultureInfo.RightToLeft once at launch and stopped, so a
    // Hebrew-UI PC got a right-to-left window for the whole run no matter what
    // language the user then chose. And it keyed off the UI language alone, which
    // is English on a Hebrew PC that never installed Hebrew, so it could not be
    // right either way. The map and the title bar keep reading left to right.
    private void ReadRightToLeftIfTheLanguageIs()
    {
        try
        {
            // Decided from the chosen app language, not the system UI language. An unknown tag
            // throws and is only logged below, which leaves the layout left to right.
            var culture = new CultureInfo(Str.LanguageTag);
            if (!culture.TextInfo.IsRightToLeft) return;

            // Everything under Root flips; the map and title bar are then set back explicitly
            // because they inherit the flip otherwise.
            Root.FlowDirection = FlowDirection.RightToLeft;
            Map.FlowDirection = FlowDirection.LeftToRight;
            TitleBar.FlowDirection = FlowDirection.LeftToRight;
            App.Note("Laid out right to left for " + culture.Name + ".");
        }
        catch (Exception x)
        {
            App.Note("Could not decide the reading direction: " + x.Message);
        }
    }

    // One seam between the choice and WinUI 3, so the menu never touches the
    // app's Theme directly.
    private void RepaintPalette()
    {
        foreach (var root in _roots) root.RefreshPalette();
        // _shownRows may be null before any rows have been shown.
        if (_shownRows is not null) foreach (var n in _shownRows) n.RefreshPalette();
        foreach (var n in _previewRows.Values) n.RefreshPalette();

        // The work the scan just did stays shown under the new colours, and so
        // does the panel, which is behind whatever was painted before.
        if (_findingsFor == _drive) PaintFindings();
        PaintRails();
        // Not awaited: the volume list reloads in the background while the map is redrawn.
        LoadVolumesAsync();
        ShowMap();
    }

    private void Explain(string message)
    {
        EmptyText.Text = message;
        EmptyText.Visibility = message.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        Tree.Visibility = message.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task<bool> RequireProAsync(string feature, string detail = "")
    {
        // Pro users never see the gate; every path below ends by reading Licence.IsPro again, so a
        // purchase or code entered from the dialog lets the feature run at once.
        if (Licence.IsPro) return true;

        App.Note($"Pro gate: {feature} ({Licence.Current.Now})");

        var body = new StackPanel { Width = 400, Spacing = 8 };
        body.Children.Add(new TextBlock { Text = Str.Get("Pro.Gate.Body." + feature), TextWrapping = TextWrapping.Wrap });
        if (detail.Length > 0)
        {
            body.Children.Add(new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        }
        body.Children.Add(new TextBlock
        {
            Text = TierLine(),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
            FontSize = 12.5,
            Margin = new Thickness(0, 6, 0, 0)
        });

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = Str.Get("Pro.Gate.Title." + feature),
            Content = body,
            PrimaryButtonText = Str.Get("Pro.SeePro"),
            SecondaryButtonText = Str.Get("Pro.EnterCode"),
            CloseButtonText = Str.Get("Btn.NotNow"),
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Root.RequestedTheme
        };

        var answer = await ShowDialogAsync(dialog);
        // Recorded however the dialog was answered, including Not now.
        NoteAsked(feature);

        if (answer == ContentDialogResult.Primary) await ShowBuyAsync(feature);
        else if (answer == ContentDialogResult.Secondary) await ShowActivateAsync();

        return Licence.IsPro;
    }

    // The one line under the gate: when a held key lapsed, or when the trial
    // ended; otherwise what the free version is.
    private static string TierLine()
    {
        var now = Licence.Current;
        // Lapsed is taken to mean a held key with an expiry, and TrialOver a trial end date; the
        // null-forgiving reads throw if either flag is set without its date.
        if (now.Lapsed) return Str.Get("Pro.Line.Lapsed", Local(now.Current!.ExpiresUtc!.Value));
        if (now.TrialOver) return Str.Get("Pro.Line.TrialOver", Local(now.TrialEndsUtc!.Value));

        return Str.Get("Pro.Line.Free");
    }

    // Once per feature per install, persisted in Settings.
    private static void NoteAsked(string feature)
    {
        // A comma-separated list in Settings, so a feature name containing a comma would be split
        // into two entries.
        var asked = Settings.AskedGates.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Duplicates are skipped so the stored list holds each feature at most once.
        if (asked.Contains(feature)) return;
        asked.Add(feature);
        Settings.AskedGates = string.Join(',', asked);
    }

    private static string Headline(int? termDays)
    {
        // A null term is a lifetime licence and has its own headline.
        if (termDays is null) return Str.Get("Pro.Store.Lifetime");

        // A sentence starts with a capital in every language this ships in, and
        // "a whole week" has no capital W to give it.
        var name = TermName(termDays);
        // An empty term name is returned as is, since name[0] would throw on it.
        if (name.Length == 0) return name;
        // Capitalised with the current culture, so the first letter follows that language's rules.
        return char.ToUpper(name[0], CultureInfo.CurrentCulture) + name[1..];
    }

    // One purchase option, laid out as one width: the name and the terms on the
    // left, the price and the button on the right. "Most people choose" is a
    // highlighted border with a small tag on its top edge.
    private static Grid StoreRow(Licence.Product p, string headline, string? detail, string verb,
                                 bool showList, bool mostChosen, Action buy)
    {
        var gold = (Brush)Application.Current.Resources["RcAccent"];

        var card = new Grid
        {
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = mostChosen ? gold : new SolidColorBrush(Colors.Transparent),
            Background = (Brush)Application.Current.Resources["RcPlate2"],
            ColumnSpacing = 12
        };
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var words = new StackPanel();
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        heading.Children.Add(new TextBlock
        {
            Text = headline,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        // Only against a list price a buyer could plausibly have paid: a tag
        // against one that was never asked for reads as money having gone
        // missing, not as a discount.
        if (showList && p.ListPrice is { } recommended && recommended > p.Price && p.DiscountPercent > 0)
        {
            heading.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 1, 5, 1),
                Background = new SolidColorBrush(ColorHelper.FromArgb(255, 226, 104, 95)),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = Str.Get("Pro.Store.Save", p.DiscountPercent),
                    FontSize = 9,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 42, 11, 11))
                }
            });
        }
        words.Children.Add(heading);

        // detail may be null; the line is still added and simply stays empty.
        words.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 12,
            Opacity = 0.65,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0)
        });

        card.Children.Add(words);

        // The list price struck through above what is actually taken, so the
        // buyer sees a thing crossed out and a smaller number where their money
        // goes; and under it the term the price buys, in the store's currency.
        var price = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 4, 0)
        };
        if (showList && p.ListPrice is { } listed && listed > p.Price)
        {
            // Not "was": the price this replaced is no longer asked for.
            price.Children.Add(new TextBlock
            {
                Text = Money(listed, p.Currency),
                FontSize = 11,
                Opacity = 0.55,
                TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough,
                HorizontalAlignment = HorizontalAlignment.Right
            });
        }
        price.Children.Add(new TextBlock
        {
            Text = Money(p.Price, p.Currency),
            FontSize = 17,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right
        });
        price.Children.Add(new TextBlock
        {
            Text = TermName(p.TermDays),
            FontSize = 10,
            Opacity = 0.65,
            HorizontalAlignment = HorizontalAlignment.Right
        });
        // Column 0 is the star column holding the words, so a long name wraps rather than pushing
        // the price and button off the card.
        Grid.SetColumn(price, 1);
        card.Children.Add(price);

        // A product with no checkout page yet gets a disabled button that says so.
        var go = new Button
        {
            Content = p.CheckoutUrl is null ? Str.Get("Pro.Offer.NotYet") : verb,
            IsEnabled = p.CheckoutUrl is not null,
            MinWidth = 76,
            VerticalAlignment = VerticalAlignment.Center,
            Style = Application.Current.Resources["AccentButtonStyle"] as Style
        };
        // The button is disabled when there is no checkout URL, so buy only runs for a product
        // that has one.
        go.Click += (_, _) => buy();
        Grid.SetColumn(go, 2);
        card.Children.Add(go);

        var row = new Grid();
        row.Children.Add(card);

        if (mostChosen)
        {
            // Off to the edge so it cannot cover the name it points at.
            row.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(14, -7, 0, 0),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 1, 6, 1),
                Background = gold,
                Child = new TextBlock
                {
                    Text = Str.Get("Pro.Store.MostChosen"),
                    FontSize = 9,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = (Brush)Application.Current.Resources["RcPlate"]
                }
            });
        }

        return row;
    }

    // Waits at most twenty minutes, and stops the moment the buyer cancels or
    // the licence arrives, so it never sits behind a dialog the person has left.
    // Every ten seconds is often enough that the code appears within moments of
    // the payment going through, and rare enough that it does not hammer the
    // licence server for it.
    async Task WaitForLicenceAsync(ContentDialog dialog, StackPanel body, CancellationToken cancel)
    {
        var status = new TextBlock { Text = Str.Get("Pro.Offer.Waiting"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        var ring = new ProgressRing { IsActive = true, Width = 18, Height = 18, HorizontalAlignment = HorizontalAlignment.Left };
        body.Children.Add(ring);
        body.Children.Add(status);

        // A deadline in UTC, so a clock change for daylight saving cannot stretch or shorten the
        // wait.
        var until = DateTime.UtcNow.AddMinutes(20);
        try
        {
            while (!cancel.IsCancellationRequested && DateTime.UtcNow < until)
            {
                // Passing the token makes a cancel end the delay at once instead of after the
                // remaining seconds.
                await Task.Delay(TimeSpan.FromSeconds(10), cancel);

                // This call is what asks the server every time, rather than
                // trusting what it said before, because it is the reason a
                // waiting dialog is waiting at all.
                await Licence.RefreshAsync(false);
                // Pro alone is not enough; the statement must also carry a code, which the message
                // below reports.
                if (Licence.Tier == Entitlement.Tier.Pro
                    && Licence.Current.Current?.Code is not null)
                {
                    ring.IsActive = false;
                    ring.Visibility = Visibility.Collapsed;

                    App.Note($"Order arrived: this PC is now {Licence.Current.Current?.Product} ({Licence.Current.Current?.Code})");
                    // Closing then reads OK instead of cancel, because the purchase is complete.
                    status.Text = Str.Get("Pro.Offer.Done", TermName(TermOf(Licence.Current.Current!)));
                    status.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
                    dialog.CloseButtonText = Str.Get("Btn.Ok");
                    PaintPro();
                    return;
                }
            }
        }
        catch (OperationCanceledException) { /* closed the dialog */ }

        // Reached on timeout or cancel; the ring stops but the waiting text stays.
        ring.IsActive = false;
    }

    // Where a code that was bought goes in. Without this the only way to enter
    // a key is to buy another one.
    async Task ShowActivateAsync()
    {
        var body = new StackPanel { Width = 380, Spacing = 8 };

        body.Children.Add(new TextBlock
        {
            Text = Str.Get("Pro.Activate.Body"),
            TextWrapping = TextWrapping.Wrap
        });

        var box = new TextBox
        {
            PlaceholderText = "RCLM-XXXX-XXXX-XXXX",
            CharacterCasing = CharacterCasing.Upper,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            MaxLength = 24
        };
        body.Children.Add(box);

        var problem = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["RcReclaim"],
            FontSize = 12.5,
            Visibility = Visibility.Collapsed
        };
        body.Children.Add(problem);

        // Where the code lives, which is what anyone who has lost it is
        // actually looking for it by.
        var lost = new HyperlinkButton
        {
            Content = Str.Get("Pro.Activate.Lost"),
            Padding = new Thickness(0),
            Margin = new Thickness(0, 4, 0, 0)
        };
        lost.Click += (_, _) =>
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://product.example/support.html#code",
                    UseShellExecute = true
                });
            }
            catch (Exception x) { App.Note("Could not open the browser: " + x.Message); }
        };
        body.Children.Add(lost);

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = Str.Get("Pro.Activate.Title"),
            Content = body,
            PrimaryButtonText = Str.Get("Pro.Activate.Go"),
            CloseButtonText = Str.Get("Btn.Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Root.RequestedTheme
        };

        // Keep the dialog open while the server phones home, which takes a moment
        // and can fail; closing before the answer arrives would tell somebody that
        // worked nothing happened.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral holds the dialog open until Complete, which the finally always calls,
            // even if the redeem throws.
            var wait = args.GetDeferral();
            try
            {
                // Disabled during the call so a second click cannot send the same code twice.
                dialog.IsPrimaryButtonEnabled = false;
                var (v, statement) = await Licence.RedeemAsync(box.Text);
                // Success means no problem code and a statement; returning here without Cancel
                // lets the dialog close.
                if (v is null && statement is not null) { PaintPro(); return; }

                args.Cancel = true;
                // A missing problem code with no statement is treated as offline. Any code not
                // listed in ProblemText also shows the offline wording.
                problem.Text = ProblemText(v ?? "offline");
                problem.Visibility = Visibility.Visible;
            }
            finally
            {
                dialog.IsPrimaryButtonEnabled = true;
                wait.Complete();
            }
        };

        if (await ShowDialogAsync(dialog) != ContentDialogResult.Primary) return;

        // The answer has gone back by the time this dialog closes, so this is
        // already the redeemed statement and says what the code is worth.
        if (Licence.Current.Current is not { Code: not null } held) return;
        await Tell(Str.Get("Pro.Activate.DoneTitle"),
            Str.Get("Pro.Activate.Done",
                TermName(TermOf(held)),
                held.Seats,
                ExpiryText(held.ExpiresUtc)));
    }

    // What the server said and what it means, in the user's words. The words the
    // server sends are codes someone wrote for themselves and may never use.
    private static string ProblemText(string problem)
    {
        return problem switch
        {
            "format" => Str.Get("Pro.Problem.Format"),
            "unknown" => Str.Get("Pro.Problem.Unknown"),
            "revoked" => Str.Get("Pro.Problem.Revoked"),
            "expired" => Str.Get("Pro.Problem.Expired"),
            "full" => Str.Get("Pro.Problem.Full"),
            "throttled" => Str.Get("Pro.Problem.Throttled"),
            _ => Str.Get("Pro.Problem.Offline"),
        };
    }
}
