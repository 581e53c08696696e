/*
 * Licence screens of the main window: a dialog listing the PCs that hold the current code, the
 * licence block of the settings dialog, the title-bar pill, and the one-time trial-ended bar. Each
 * seat row is a SeatRow that shares one SeatsSession, which carries the dialog and a Changed flag
 * that is read after the dialog closes. BeginLicenceAsync wires Licence.Changed to repaint the
 * pill on the UI queue. The static helpers turn UTC values into local dates, and product codes
 * into term lengths and labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Reclaim.Ipc;

namespace Reclaim.App;

public sealed partial class MainWindow : Window
{
    /// <summary>Lists the PCs that hold this licence, each with rename and release.</summary>
    private async Task ShowSeatsAsync()
    {
        // The code comes from the current statement; the null-forgiving operator does not stop it
        // being null, so with no statement or no code the method returns without a dialog.
        var state = new SeatsSession { Owner = this, Code = Licence.Current.Current?.Code! };
        if (state.Code == null)
        {
            return;
        }

        IReadOnlyList<Licence.Seat> seats;
        // The fetch runs inside the Working() scope, which is disposed once the await completes; a
        // null result becomes an empty list so the count and loop below still work.
        using (Working())
        {
            seats = await Licence.SeatsAsync(state.Code) ?? [];
        }

        var list = new StackPanel { Width = 630, Spacing = 6 };
        // The body compares the number of fetched seats with the seat allowance on the statement,
        // which is assumed to still exist after the await.
        list.Children.Add(new TextBlock
        {
            Text = Str.Get("Pro.Seats.Body", seats.Count, Licence.Current.Current!.Seats),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
        });
        // Dialog is only filled in after every row is built, and Changed is read once the dialog
        // closes to decide whether the pill needs repainting.
        state.Dialog = null;
        state.Changed = false;

        foreach (Licence.Seat seat in seats)
        {
            // Each row is a two-column grid: the star column holds the title, detail and a hidden
            // rename editor, and the auto column holds Rename and Release.
            var item = new SeatRow { Session = state, Seat = seat };
            item.Row = new Grid { ColumnSpacing = 10, Padding = new Thickness(0, 6, 0, 6) };
            item.Row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            item.Row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel();
            item.Title = new TextBlock
            {
                FontWeight = item.Seat.IsThisPc ? FontWeights.SemiBold : FontWeights.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            item.Detail = new TextBlock { FontSize = 12, Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis };
            // Name is set before Paint() so the first paint already has it.
            item.Name = item.Seat.Name;
            item.Paint();
            text.Children.Add(item.Title);
            text.Children.Add(item.Detail);

            // The editor starts collapsed and sits under the detail text in the same column.
            item.Editor = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Visibility = Visibility.Collapsed };
            // MaxLength limits a new name to 60 characters.
            item.Box = new TextBox { PlaceholderText = Str.Get("Pro.Seats.NamePlaceholder"), MaxLength = 60, Width = 300 };
            item.Save = new Button
            {
                Content = Str.Get("Pro.Seats.Save"),
                Style = Application.Current.Resources["AccentButtonStyle"] as Style,
            };
            var cancel = new Button { Content = Str.Get("Btn.Cancel") };
            item.Editor.Children.Add(item.Box);
            item.Editor.Children.Add(item.Save);
            item.Editor.Children.Add(cancel);
            text.Children.Add(item.Editor);
            item.Row.Children.Add(text);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            item.Rename = new Button { Content = Str.Get("Pro.Seats.Rename") };
            item.Release = new Button { Content = Str.Get("Pro.Seats.Release") };
            actions.Children.Add(item.Rename);
            actions.Children.Add(item.Release);
            Grid.SetColumn(actions, 1);
            item.Row.Children.Add(actions);

            // Every handler lives on the row's own SeatRow, which holds that row's controls and
            // the shared session.
            item.Rename.Click += item.OnRenameClick;
            cancel.Click += item.OnCancelClick;
            item.Save.Click += item.OnSaveClick;
            item.Box.KeyDown += item.OnBoxKeyDown;
            item.Release.Click += item.OnReleaseClick;
            list.Children.Add(item.Row);
        }

        state.Dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = Str.Get("Pro.Seats.Title"),
            Content = new ScrollViewer
            {
                Content = list,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 520,
            },
            CloseButtonText = Str.Get("Settings.Done"),
            RequestedTheme = Root.RequestedTheme,
        };
        // The 720 width leaves room around the 630-wide list.
        Widen(state.Dialog, 720);
        await ShowDialogAsync(state.Dialog);
        if (state.Changed)
        {
            PaintPro();
        }
    }

    private static string LastUsed(DateTime utc)
    {
        // SpecifyKind marks the value as UTC even if its Kind is Unspecified, so ToLocalTime
        // shifts it. The local calendar day is then compared, so a late-evening UTC use can count
        // as today in a zone ahead of UTC.
        DateTime day = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().Date;
        DateTime today = DateTime.Now.Date;
        if (day == today)
        {
            return Str.Get("Pro.Seats.LastUsedToday");
        }

        if (day == today.AddDays(-1))
        {
            return Str.Get("Pro.Seats.LastUsedYesterday");
        }

        return Str.Get("Pro.Seats.LastUsed", Local(utc));
    }

    /// <summary>The licence section of the settings dialog.</summary>
    private void ProSection(StackPanel panel, Action close, Action<Func<Task>> after)
    {
        panel.Children.Add(Header(Str.Get("Pro.Settings.Header"), 14));
        Entitlement licence = Licence.Current;
        Entitlement.Statement? statement = licence.Current;

        // Trial shows days left; Pro on a server shows an end date or no end; other Pro shows term
        // and end date or lifetime; every other tier shows lapsed with the old expiry, trial over,
        // or free. The lapsed branch assumes a statement with an expiry.
        string status = licence.Now switch
        {
            Entitlement.Tier.Trial => Str.Get("Pro.Settings.Trial", licence.TrialDaysLeft),
            Entitlement.Tier.Pro when Licence.IsServer => statement?.ExpiresUtc is DateTime serverEnd
                ? Str.Get("Pro.Settings.ServerUntil", Local(serverEnd))
                : Str.Get("Pro.Settings.ServerForever"),
            Entitlement.Tier.Pro => statement?.ExpiresUtc is DateTime end
                ? Str.Get("Pro.Settings.ProUntil", TermName(TermOf(statement!)), Local(end))
                : Str.Get("Pro.Settings.ProForever"),
            _ => licence.Lapsed
                ? Str.Get("Pro.Settings.Lapsed", Local(statement!.ExpiresUtc!.Value))
                : licence.TrialOver ? Str.Get("Pro.Settings.TrialOver") : Str.Get("Pro.Settings.Free"),
        };
        panel.Children.Add(new TextBlock { Text = status, TextWrapping = TextWrapping.Wrap });

        string? code = statement?.Code;
        if (code != null)
        {
            // The code is selectable and monospaced so it can be read and copied exactly.
            panel.Children.Add(new TextBlock
            {
                Text = code,
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                IsTextSelectionEnabled = true,
                Margin = new Thickness(0, 4, 0, 0),
            });
            panel.Children.Add(Muted(Str.Get("Pro.Settings.Seats", statement!.SeatsUsed, statement.Seats), 2));
        }

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        // A dated Pro licence or a lapsed one counts as owned and gets the "buy more" label;
        // lifetime Pro, trial and free get "buy new".
        bool owned = (licence.Now == Entitlement.Tier.Pro && statement?.ExpiresUtc != null) || licence.Lapsed;

        if (Licence.IsServer)
        {
            var console = new Button
            {
                Content = Str.Get("Pro.Settings.Console"),
                Style = Application.Current.Resources["AccentButtonStyle"] as Style,
            };
            console.Click += OnConsoleClicked;
            buttons.Children.Add(console);
        }
        else
        {
            var buy = new Button
            {
                Content = owned ? Str.Get("Pro.Settings.BuyMore") : Str.Get("Pro.Settings.BuyNew"),
                Style = Application.Current.Resources["AccentButtonStyle"] as Style,
            };
            // The follow-up is passed to after before close() is called; the buy flow is tagged
            // with where it was started.
            buy.Click += (_, _) =>
            {
                after(() => ShowBuyAsync("settings"));
                close();
            };
            buttons.Children.Add(buy);
        }

        var enter = new Button { Content = Str.Get("Pro.EnterCode") };
        enter.Click += (_, _) =>
        {
            after(ShowActivateAsync);
            close();
        };
        buttons.Children.Add(enter);

        // Your PCs appears only when there is a code, the same condition ShowSeatsAsync needs to
        // open.
        if (statement?.Code != null)
        {
            var pcs = new Button { Content = Str.Get("Pro.Settings.YourPcs") };
            pcs.Click += (_, _) =>
            {
                after(ShowSeatsAsync);
                close();
            };
            buttons.Children.Add(pcs);
        }

        panel.Children.Add(buttons);
        panel.Children.Add(Muted(Str.Get("Pro.Settings.What"), 6));
    }

    /// <summary>Paints the title-bar pill; the warm one shows while a trial runs or a renewal is near.</summary>
    private void PaintPro()
    {
        Entitlement licence = Licence.Current;
        Entitlement.Statement? statement = licence.Current;
        string text;
        bool warm;
        switch (licence.Now)
        {
            case Entitlement.Tier.Trial:
                int trialDays = licence.TrialDaysLeft;
                // With one day or less left, the "today" text is shown instead of a count.
                text = trialDays <= 1 ? Str.Get("Pro.Pill.TrialToday") : Str.Get("Pro.Pill.Trial", trialDays);
                warm = true;
                break;
            // The `when` pattern must come before the plain Pro case so a dated licence binds end.
            // Example: a yearly licence has a 21-day window, so with 30 days left the pill shows
            // the date, and with 5 days left it turns warm and shows the days.
            case Entitlement.Tier.Pro when statement?.ExpiresUtc is DateTime end:
                int days = DaysLeft(end);
                warm = days <= RenewalWindowDays(TermOf(statement!));
                text = !warm
                    ? Str.Get("Pro.Pill.Until", PillDate(end))
                    : days <= 1 ? Str.Get("Pro.Pill.Today") : Str.Get("Pro.Pill.DaysLeft", days);
                break;
            case Entitlement.Tier.Pro:
                text = Str.Get("Pro.Pill.Lifetime");
                warm = false;
                break;
            default:
                text = Str.Get("Pro.Pill.Get");
                warm = false;
                break;
        }

        // Both pills exist in the layout; one is shown and the other collapsed, so only one is
        // ever visible.
        Button shown = warm ? ProPillWarm : ProPill;
        Button hidden = warm ? ProPill : ProPillWarm;
        shown.Content = text;
        ToolTipService.SetToolTip(shown, Str.Get("Pro.Pill.Tip"));
        shown.Visibility = Visibility.Visible;
        hidden.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A quarter of the term, kept between 3 and 21 days: 365 gives 91, clamped to 21; 730 also
    /// gives 21; a 7-day term gives 1, raised to 3; no term defaults to 365 and gives 21.
    /// </summary>
    private static int RenewalWindowDays(int? termDays) => Math.Clamp(termDays.GetValueOrDefault(365) / 4, 3, 21);

    /// <summary>
    /// Partial days round up, so 1.2 days gives 2; an end already past gives a negative value,
    /// which is raised to 0.
    /// </summary>
    private static int DaysLeft(DateTime endUtc) =>
        Math.Max(0, (int)Math.Ceiling((DateTime.SpecifyKind(endUtc, DateTimeKind.Utc) - DateTime.UtcNow).TotalDays));

    /// <summary>
    /// The pattern gives day, abbreviated month name in the current culture, and four-digit year.
    /// </summary>
    private static string PillDate(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("d MMM yyyy", CultureInfo.CurrentCulture);

    private async void OnProPillClicked(object sender, RoutedEventArgs e)
    {
        await ShowBuyAsync("titlebar");
    }

    private void OnProPillFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not Control control)
        {
            return;
        }

        // When focus arrives by keyboard, the pill shows its hover look so focus is visible; any
        // other focus resets it to Normal.
        bool keyboard = control.FocusState == FocusState.Keyboard;
        VisualStateManager.GoToState(control, keyboard ? "PointerOver" : "Normal", true);
    }

    private async Task BeginLicenceAsync()
    {
        // The guard keeps the Changed handlers from being added more than once.
        if (_licenceBegun)
        {
            return;
        }

        _licenceBegun = true;
        // Changed may fire off the UI thread, so both handlers are queued through _ui.
        Licence.Changed += () => _ui.TryEnqueue(PaintPro);
        Licence.Changed += () => _ui.TryEnqueue(Handover.Write);
        // The pill is painted once with the state known now and again after BeginAsync has updated
        // it.
        PaintPro();
        BeginSupport();
        await Licence.BeginAsync();
        PaintPro();
        if (Licence.Current.TrialOver && !Settings.TrialEndNoted)
        {
            // The flag is set before the bar is shown so later runs of this method skip it.
            Settings.TrialEndNoted = true;
            App.Note("The Pro trial has ended; the window continues free - said once, on the bar.");
            ShowTrialEnded();
        }
    }

    private void ShowTrialEnded()
    {
        Entitlement licence = Licence.Current;
        // TrialEndsUtc is assumed set whenever the trial is over.
        TrialBar.Title = Str.Get("Pro.TrialBar.Title", Local(licence.TrialEndsUtc!.Value));
        TrialBar.Message = Str.Get("Pro.TrialBar.Body");
        TrialBarBuy.Content = Str.Get("Pro.SeePro");
        TrialBarCode.Content = Str.Get("Pro.TrialBar.HaveCode");

        // Extra sentences are added only when they apply; they are joined with spaces, and the
        // line is hidden when there are none.
        var facts = new List<string>();
        if (_heldCount > 0)
        {
            facts.Add(Str.Get("Pro.TrialBar.Held"));
        }

        if (Settings.Alerts && Settings.AlertEmail.Length > 0)
        {
            // Any report setting other than "never" picks the wording that mentions reports.
            facts.Add(Str.Get(Settings.Report != "never" ? "Pro.TrialBar.AlertsReport" : "Pro.TrialBar.Alerts"));
        }

        TrialBarFacts.Text = string.Join(' ', facts);
        TrialBarFacts.Visibility = facts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        TrialBar.IsOpen = true;
        Licence.NoteTrialBarShown();
    }

    private async void OnTrialBarBuyClicked(object sender, RoutedEventArgs e)
    {
        TrialBar.IsOpen = false;
        await ShowBuyAsync("trialbar");
    }

    private async void OnTrialBarCodeClicked(object sender, RoutedEventArgs e)
    {
        TrialBar.IsOpen = false;
        await ShowActivateAsync();
    }

    /// <summary>
    /// Known product codes map to fixed terms; for an unknown product, a dated statement is treated
    /// as a year and an undated one as lifetime.
    /// </summary>
    private static int? TermOf(Entitlement.Statement s) => s.Product switch
    {
        "RCL-PRO-365" => 365,
        "RCL-PRO-730" => 730,
        "RCL-PRO-LFT" => null,
        _ => s.ExpiresUtc.HasValue ? 365 : null,
    };

    /// <summary>
    /// Any other day count falls back to a generic label that takes the number.
    /// </summary>
    private static string TermName(int? days) => days switch
    {
        null => Str.Get("Pro.Term.Lifetime"),
        365 => Str.Get("Pro.Term.Year"),
        730 => Str.Get("Pro.Term.TwoYears"),
        _ => Str.Get("Pro.Term.Days", days.Value),
    };

    private static string ExpiryText(DateTime? expires) =>
        expires is DateTime end ? Str.Get("Pro.Until", Local(end)) : Str.Get("Pro.NoEnd");

    private static string Money(decimal amount, string currency)
    {
        // The figure always uses two decimals and a dot; for example 9.5 with "eur" gives "€9.50",
        // while an unlisted currency is appended as passed, such as "12.00 jpy".
        string figure = amount.ToString("0.00", CultureInfo.InvariantCulture);
        return currency.ToUpperInvariant() switch
        {
            "USD" => "$" + figure,
            "EUR" => "€" + figure,
            "GBP" => "£" + figure,
            _ => figure + " " + currency,
        };
    }

    /// <summary>
    /// The "d" pattern gives the current culture's short date.
    /// </summary>
    private static string Local(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("d", CultureInfo.CurrentCulture);
}
