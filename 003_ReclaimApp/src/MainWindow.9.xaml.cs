using System;
using System.Linq;

using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AppLifecycle;

namespace Reclaim.App;

public sealed partial class MainWindow : Window
{
    async void OnSettingsClicked(object sender, RoutedEventArgs e)
    {
        // Captured once: the restart bar compares every later choice to this value, not to
        // whatever was saved most recently.
        var startingLanguage = App.LanguageAtStart;

        // The problems line, the badge beside Help and the question box's
        // list wear the numbers as last refreshed. Know before the page opens.
        if (Support.All().Count > 0)
        {
            // Capped at 4 seconds so a slow refresh cannot hold the page back; on timeout the
            // numbers stay as they were last refreshed.
            using var bounded = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(4));
            try { await Support.RefreshAsync(bounded.Token); } catch (OperationCanceledException) { }
        }

        var restart = new InfoBar
        {
            IsOpen = false, IsClosable = false,
            Severity = InfoBarSeverity.Warning,
            Message = Str.Get("Settings.Restart"),
            Margin = new Thickness(0, 8, 0, 0),
        };
        var restartNow = new Button
        {
            Content = Str.Get("Settings.RestartNow"),
            Style = Application.Current.Resources["AccentButtonStyle"] as Style,
        };
        restartNow.Click += (_, _) => RestartForLanguage();
        restart.ActionButton = restartNow;

        var page = new StackPanel { Width = 540 };
        // The sections only get a closure over this variable; it is assigned after the dialog is
        // built, and the ?.Invoke does nothing if a close comes first.
        Action? dismiss = null;              // set once the page is on screen
        // A section can leave work here to run after the dialog has closed, since only one
        // ContentDialog can be shown at a time. If several set it, only the last assignment runs.
        Func<System.Threading.Tasks.Task>? followUp = null;

        // ── About ──────────────────────────────────────────────────────────
        var about = Card(page, Str.Get("Settings.Group.About"));
        about.Children.Add(new TextBlock
        {
            Text = "Reclaim", FontSize = 20, FontWeight = FontWeights.SemiBold,
        });
        about.Children.Add(Muted(Str.Get("Settings.Version", App.Version)));
        var updateLine = Muted(Str.Get("Settings.Update.Checking"));
        about.Children.Add(updateLine);
        // Not awaited, so the page opens at once with the "checking" text, which the result
        // replaces when it arrives.
        _ = SayWhetherCurrentAsync(updateLine);
        about.Children.Add(Muted("Fernwood Studio"));
        if (_userMode)
            about.Children.Add(Muted(Str.Get("Svc.UserModeNote"), 6));
        about.Children.Add(Muted(Str.Get("Settings.Privacy"), 6));

        // Pro and Help are longer stories, so each earns its own place
        // ahead of the small settings below.
        ProSection(about,
            close: () => dismiss?.Invoke(),
            after: r => followUp = r);

        // ── Help ───────────────────────────────────────────────────────────
        // Before the small settings: this is the one people come to the
        // settings for, so it opens somewhere they can see without hunting.
        // The badge beside the title is the unread count.
        var messages = Support.Unread;
        var help = Card(page, Str.Get("Settings.Help"),
                            messages > 0 ? RedCount(messages) : null);
        SupportSection(help,
            close: () => dismiss?.Invoke(),
            after: r => followUp = r);

        // ── Alerts ─────────────────────────────────────────────────────────
        var alerts = Card(page, Str.Get("Settings.Alerts"));
        AlertsSection(alerts);

        // ── Other ──────────────────────────────────────────────────────────
        var other = Card(page, Str.Get("Settings.Group.Other"));

        other.Children.Add(Header(Str.Get("Settings.Language")));
        var language = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        AddItem(language, Str.Get("Settings.LanguageSystem"), "system");
        foreach (var (tag, name) in Languages)
            AddItem(language, name, tag);
        Select(language, Settings.Language);
        // Compared against the language the process started with, not the value the page opened
        // on, so choosing a language and then choosing back hides the restart bar again.
        restart.IsOpen = Settings.Language != startingLanguage;
        language.SelectionChanged += (_, _) =>
        {
            App.Note("Settings: language -> " + Tag(language));
            var wanted = Tag(language);
            Settings.Language = wanted;
            // Settings.Language is saved on every change, so the new tag is stored even if the
            // user closes the page without restarting.
            restart.IsOpen = wanted != startingLanguage;
            if (restart.IsOpen)
                restart.StartBringIntoView();   // may be off the page top
        };
        other.Children.Add(language);
        other.Children.Add(restart);

        other.Children.Add(Header(Str.Get("Theme.Content"), 16));
        var theme = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        AddItem(theme, Str.Get("FollowTheSystem.Text"), "system");
        AddItem(theme, Str.Get("Light.Text"), "light");
        AddItem(theme, Str.Get("Dark.Text"), "dark");
        Select(theme, Settings.Theme);
        theme.SelectionChanged += (_, _) =>
        {
            App.Note("Settings: theme -> " + Tag(theme));
            SetTheme(Tag(theme));
        };
        other.Children.Add(theme);

        other.Children.Add(Header(Str.Get("Settings.Explorer"), 16));
        var explorer = new ToggleSwitch
        {
            Header = Str.Get("ScanWithReclaimOnExplorer.Text"),
            IsOn = _explorerOn,
        };
        explorer.Toggled += async (_, _) => await ToggleExplorerMenuAsync(explorer.IsOn);
        other.Children.Add(explorer);

        other.Children.Add(Header(Str.Get("Settings.Diagnostics"), 16));
        var diagnostics = new ToggleSwitch
        {
            Header = Str.Get("Settings.DiagnosticsToggle"),
            IsOn = Settings.Telemetry,
        };
        diagnostics.Toggled += (_, _) =>
        {
            App.Note("Settings: diagnostics -> " + (diagnostics.IsOn ? "on" : "off"));
            Settings.Telemetry = diagnostics.IsOn;
        };
        other.Children.Add(diagnostics);
        other.Children.Add(Muted(Str.Get("Settings.DiagnosticsWhat"), 6));

        other.Children.Add(Header(Str.Get("Settings.Logs"), 16));
        var logs = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 6, 0, 0),
        };
        var logsButton = new Button { Content = Str.Get("Settings.ViewLogs") };
        logsButton.Click += (_, _) => OpenLogFolder(App.LogPath);
        logs.Children.Add(logsButton);
        var serviceLogButton = new Button { Content = Str.Get("Settings.ViewServiceLog") };
        serviceLogButton.Click += (_, _) => OpenLogFolder(App.ServiceLogPath);
        logs.Children.Add(serviceLogButton);
        other.Children.Add(logs);

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = Str.Get("Settings.Title"),
            // Past this height the page scrolls.
            Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 560 },
            CloseButtonText = Str.Get("Settings.Done"),
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = Root.RequestedTheme,
        };
        Widen(dialog, 620);
        dismiss = dialog.Hide;
        await ShowDialogAsync(dialog);
        // Refreshed after the dialog closes because actions on the Help page can change the unread
        // count.
        PaintSupportBadge();
        if (followUp != null)
            await followUp();
    }

    void AlertsSection(StackPanel panel)
    {
        var alerts = new ToggleSwitch
        {
            Header = Str.Get("Settings.AlertsToggle"),
            IsOn = Settings.Alerts && Licence.IsPro,
            IsEnabled = Licence.IsPro,
        };
        alerts.Toggled += (_, _) =>
        {
            App.Note("Settings: disk alerts -> " + (alerts.IsOn ? "on" : "off"));
            Settings.Alerts = alerts.IsOn;
            // The detector is the service's; it reads its own copy.
            Handover.Write();
        };
        panel.Children.Add(alerts);
        panel.Children.Add(Muted(Licence.IsPro
            ? Str.Get("Settings.AlertsWhat")
            : Str.Get("Pro.Settings.AlertsPro"), 6));

        var test = new Button { Content = Str.Get("Settings.AlertTest.Send") };
        var alertEmail = new TextBox
        {
            Header = Str.Get("Settings.AlertEmail"),
            PlaceholderText = "you@example.com",
            Text = Settings.AlertEmail,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 8, 0, 0),
            IsSpellCheckEnabled = false,
            InputScope = new InputScope
            {
                Names = { new InputScopeName(InputScopeNameValue.EmailSmtpAddress) }
            },
        };
        alertEmail.TextChanged += (_, _) =>
        {
            // The address is saved trimmed. The enable check trims its own copy, so leading or
            // trailing spaces never disable Test.
            Settings.AlertEmail = alertEmail.Text.Trim();
            Handover.Write();
            test.IsEnabled = Licence.IsPro && LooksLikeAnAddress(alertEmail.Text);
        };
        panel.Children.Add(alertEmail);

        // Test sits beneath the box, left; what it last said sits to its
        // right rather than in a line beneath, so sending and the verdict
        // are read together and the verdict leaves the page's height alone.
        var testRow = new Grid { ColumnSpacing = 10, Margin = new Thickness(0, 8, 0, 0) };
        testRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        testRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Sets the first state; TextChanged keeps it current after that.
        test.IsEnabled = Licence.IsPro && LooksLikeAnAddress(alertEmail.Text);
        test.VerticalAlignment = VerticalAlignment.Top;
        testRow.Children.Add(test);
        var testSaid = Muted("");
        testSaid.VerticalAlignment = VerticalAlignment.Center;
        testSaid.Opacity = 0.8;
        Grid.SetColumn(testSaid, 1);
        testRow.Children.Add(testSaid);
        panel.Children.Add(testRow);

        test.Click += async (_, _) =>
        {
            // Captured before the await so the result message names the address that was actually
            // sent to, even if the box is edited while sending.
            var typed = alertEmail.Text.Trim();
            test.IsEnabled = false;
            testSaid.Text = Str.Get("Settings.AlertTest.Sending");
            App.Note("Settings: test alert requested");
            var (outcome, detail) = await Alerts.TestAsync(typed);
            switch (outcome)
            {
                case Alerts.Outcome.Sent:
                    testSaid.Text = Str.Get("Settings.AlertTest.Sent", typed); break;
                case Alerts.Outcome.NoAddress:
                case Alerts.Outcome.BadAddress:
                    testSaid.Text = Str.Get("Settings.AlertTest.BadAddress"); break;
                case Alerts.Outcome.NotPro:
                    testSaid.Text = Str.Get("Pro.Settings.AlertsPro"); break;
                case Alerts.Outcome.Throttled:
                    testSaid.Text = Str.Get("Settings.AlertTest.Throttled"); break;
                case Alerts.Outcome.Offline:
                    testSaid.Text = Str.Get("Pro.Problem.Offline"); break;
                default:
                    testSaid.Text = Str.Get("Settings.AlertTest.Failed", detail); break;
            }
            // The button comes back after every outcome except the enum's zero value; whichever
            // outcome that is leaves Test disabled until the address text changes.
            test.IsEnabled = outcome != default(Alerts.Outcome);
        };

        // One optional email a month of what this machine did. Nothing is
        // sent without being chosen, and nothing is sent at all without Pro.
        var report = new ComboBox
        {
            Header = Str.Get("Settings.Report"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 8, 0, 0),
            IsEnabled = Licence.IsPro,
        };
        string[] cadences = ["never", "week", "month"];
        foreach (var c in cadences)
            report.Items.Add(Str.Get("Settings.ReportEvery." + c));
        // An unknown saved cadence gives IndexOf -1, which Math.Max turns into 0, "never". Without
        // Pro, "never" is shown whatever is saved.
        report.SelectedIndex = Math.Max(0, Array.IndexOf(cadences,
            Licence.IsPro ? Settings.Report : "never"));
        report.SelectionChanged += (_, _) =>
        {
            // Guards the -1 that the combo reports while it has no selection; it would otherwise
            // go out of range.
            if (report.SelectedIndex < 0) return;
            Settings.Report = cadences[report.SelectedIndex];
            Handover.Write();
            App.Note("Settings: report -> " + Settings.Report);
        };
        panel.Children.Add(report);
        panel.Children.Add(Muted(Str.Get("Settings.ReportWhat"), 6));
    }

    /// <summary>
    /// Not validation: one '@' with something either side, which is all the
    /// mailbox check asks of an address anyway. The test button would only
    /// ever say "bad" on the line it wants to say "sending".
    /// </summary>
    static bool LooksLikeAnAddress(string text)
    {
        var t = text.Trim();
        int at = t.IndexOf('@');
        // Example: "a@b" passes with at = 1 and length 3. "@b", "a@" and "a @b" fail.
        return at > 0 && at < t.Length - 1 && !t.Any(char.IsWhiteSpace);
    }

    // ── Page building ────────────────────────────────────────────────────────

    StackPanel Card(StackPanel page, string title, UIElement? badge = null)
    {
        var inner = new StackPanel();
        var heading = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8)
        };
        heading.Children.Add(new TextBlock
        {
            Text = title, FontWeight = FontWeights.SemiBold, FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        });
        if (badge != null) heading.Children.Add(badge);
        inner.Children.Add(heading);

        page.Children.Add(new Border
        {
            Background = Rc("RcPlate2"),
            BorderBrush = Rc("RcRuleSoft"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 12, 14, 14), Margin = new Thickness(0, 0, 0, 10),
            Child = inner,
        });
        return inner;
    }

    // ThemeResource is dead in code outside the XAML compiler, so look it up
    // by hand in whichever theme dictionary is showing.
    Brush Rc(string key)
    {
        // Any theme other than Dark, Default included, reads the Light dictionary.
        var which = Root.ActualTheme == ElementTheme.Dark ? "Dark" : "Light";
        foreach (var d in Application.Current.Resources.MergedDictionaries)
            if (d.ThemeDictionaries.TryGetValue(which, out var t) &&
                t is ResourceDictionary themed &&
                themed.TryGetValue(key, out var found) && found is Brush b)
                return b;
        // Falls back to the app-level key; it throws if the key is missing there as well.
        return (Brush)Application.Current.Resources[key];
    }

    static TextBlock Header(string text, double top = 0) => new()
    {
        Text = text, FontWeight = FontWeights.SemiBold, FontSize = 12.5,
        Margin = new Thickness(0, top, 0, 6),
    };

    /// <summary>
    /// States whether a newer version is available. Asked once, when the
    /// dialog opens; the line is then true until it closes.
    /// </summary>
    static async System.Threading.Tasks.Task SayWhetherCurrentAsync(TextBlock line)
    {
        var (state, latest) = await Updates.CheckAsync();
        line.Text = state switch
        {
            Updates.State.Available => Str.Get("Settings.Update.Available", latest ?? ""),
            Updates.State.Current => Str.Get("Settings.Update.Current"),
            _ => Str.Get("Settings.Update.Unknown"),
        };
    }

    static TextBlock Muted(string text, double top = 0) => new()
    {
        Text = text, Opacity = 0.65, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, top, 0, 0),
    };

    static void AddItem(ComboBox box, string text, string tag) =>
        box.Items.Add(new ComboBoxItem { Content = text, Tag = tag });

    static void Select(ComboBox box, string tag)
    {
        for (int i = 0; i < box.Items.Count; i++)
            if (box.Items[i] is ComboBoxItem item && item.Tag as string == tag)
            { box.SelectedIndex = i; return; }
        // A saved tag that isn't listed falls back to the first item, which is "system" in both
        // combos.
        box.SelectedIndex = 0;
    }

    static string Tag(ComboBox box) =>
        (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "system";

    // The Explorer launch is guarded and logged.
    static void OpenLogFolder(string log)
    {
        try
        {
            // An empty directory means a bare file name with nowhere to open, so nothing is
            // started.
            var dir = Path.GetDirectoryName(log);
            if (string.IsNullOrEmpty(dir)) return;
            // Selects the file when it exists; otherwise opens the folder alone, and does nothing
            // if neither exists.
            if (File.Exists(log))
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{log}\"")
                { UseShellExecute = true });
            else if (Directory.Exists(dir))
                Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            App.Note("Could not open the log folder: " + ex.Message);
        }
    }

    // ── Restart that means it ────────────────────────────────────────────────

    /// <summary>
    /// Relaunch under the new language tag. Restart()'s own exit is
    /// apparently best-effort (the process has been seen lingering after it
    /// returned), so we also start a fresh copy ourselves and then exit
    /// explicitly no matter what the platform telegraphs back.
    /// </summary>
    void RestartForLanguage()
    {
        App.Note($"Restart for language {Settings.Language} requested (running {App.LanguageAtStart}).");
        try
        {
            // AppInstance.Restart only returns when the restart did not happen, so any line after
            // it runs on the failure path; the returned reason is logged and a second copy is
            // started by hand below.
            var reason = AppInstance.Restart(string.Empty);
            App.Note($"Restart request returned {reason}; relaunching by hand.");
        }
        catch (Exception ex)
        {
            App.Note("Restart request threw (" + ex.Message + "); relaunching by hand.");
        }

        try
        {
            var exe = Environment.ProcessPath;
            // With no process path, no new copy starts, yet the exit below still runs.
            if (exe != null) Process.Start(exe);
        }
        catch (Exception ex)
        {
            App.Note("Could not relaunch: " + ex.Message);
        }

        // Asks the framework to close first so windows and handlers can shut down in order before
        // the forced exit.
        Application.Current.Exit();
        // Daemon threads (the scan's fan-out, the queue) keep us alive
        // otherwise; whatever restart did, make sure this process really
        // ends once the runtime has had a moment to exit cleanly.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            await System.Threading.Tasks.Task.Delay(1500);
            Environment.Exit(0);
        });
    }
}
