using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.XamlTypeInfo;
using Microsoft.Windows.Globalization;
using Telemetry;

namespace Reclaim.App;

/// <summary>The program: its start, the window's log, and what an unexpected exception leaves
/// behind. There is no App.xaml, so what it would hold (the controls' styles, the fonts, the
/// palette) is put in place here, in code.</summary>
public sealed class App : Application, IXamlMetadataProvider
{
    /// <summary>This build's version, as the About page and every server are told it.</summary>
    public static string Version { get; } = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The window's own log, beside its settings.</summary>
    public static string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Reclaim", "reclaim-window.log");

    /// <summary>The service's log, where the service writes it.</summary>
    public static string ServiceLogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Reclaim", "reclaim-service.log");

    /// <summary>The language this run started in. A different choice takes a restart, since
    /// strings already on screen do not change.</summary>
    public static string LanguageAtStart { get; private set; } = "system";

    static readonly object LogLock = new();

    readonly XamlControlsXamlMetaDataProvider _controls = new();
    Window? _window;

    [STAThread]
    static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }

    public App() => UnhandledException += (_, e) => Report(e.Exception, fatal: true);

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Str reads the override, so it is set before the first string is asked for.
        LanguageAtStart = Settings.Language;
        if (LanguageAtStart != "system") ApplicationLanguages.PrimaryLanguageOverride = LanguageAtStart;
        Note($"Reclaim {Version} starting; language {LanguageAtStart}.");

        Resources.MergedDictionaries.Add(new XamlControlsResources());
        Resources["RcFontUi"] = new FontFamily("Segoe UI Variable Text, Segoe UI");
        Resources["RcFontMono"] = new FontFamily("Cascadia Mono, Consolas");
        Palette.Follow(RequestedTheme == ApplicationTheme.Dark ? ElementTheme.Dark : ElementTheme.Light);

        _window = new MainWindow();
        _window.Activate();
    }

    /// <summary>One line in the window's log. Never throws: a log that cannot be written is no
    /// reason to stop.</summary>
    public static void Note(string line)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {line}{Environment.NewLine}");
            }
        }
        catch (Exception) { }
    }

    /// <summary>Something that went wrong and was dealt with: what was being done, and why it failed.</summary>
    public static void Warn(string what, Exception e) => Note($"{what}: {e.GetType().Name}: {e.Message}");

    /// <summary>An exception nobody expected, caught where the window can carry on: logged in full
    /// and reported like a crash, and the window stays.</summary>
    public static void Stay(Exception e) => Report(e, fatal: false);

    /// <summary>Keeps a crash report in crashes\ (the support bundle sends the last few) and, when
    /// usage information is on, sends it.</summary>
    static void Report(Exception e, bool fatal)
    {
        Note($"{(fatal ? "Crash" : "Unexpected, carried on")}: {e}");
        var report = new CrashReport(Licence.MachineId, Version, e.GetType().FullName ?? e.GetType().Name,
            e.Message, e.StackTrace ?? "", fatal, DateTime.UtcNow);
        try
        {
            var folder = Path.Combine(Path.GetDirectoryName(LogPath)!, "crashes");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, $"{report.Utc:yyyyMMdd-HHmmss-fff}.json"),
                System.Text.Json.JsonSerializer.Serialize(report, TelemetryJson.Default.CrashReport));
        }
        catch (Exception) { }
        if (Settings.Telemetry) _ = Telemetry.ReportCrashAsync(report);
    }

    public IXamlType GetXamlType(Type type) => ElementType.For(type.FullName ?? "", _controls.GetXamlType) ?? _controls.GetXamlType(type);

    /// <summary>The controls' types, and the two elements of this program's own that the window's
    /// item templates name.</summary>
    public IXamlType GetXamlType(string fullName) => ElementType.For(fullName, _controls.GetXamlType) ?? _controls.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => _controls.GetXmlnsDefinitions();
}
