/*
 * Main window of the Reclaim app, holding the state that its browsing, search, map, findings and
 * service-connection code share. The constructor resolves the UI dispatcher queue first, because
 * the timers and palette repaints depend on it. It then binds the volume strip and tree to their
 * collections and creates four dispatcher timers: one repeating status poll and three one-shot
 * delays. Next it sizes, places and themes the window and restores the saved view, sort, measure
 * and map width. Only after all handlers are attached does it call ConnectAsync.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Reclaim.Ipc;

namespace Reclaim.App;

public sealed partial class MainWindow : Window
{
    readonly DispatcherQueue _ui;
    /// <summary>
    /// Created in the constructor with a one-second interval and left repeating, so it keeps
    /// calling RefreshStatusAsync until stopped.
    /// </summary>
    readonly DispatcherQueueTimer _statusTimer;
    [DllImport("user32.dll")] static extern nint SetCursor(nint cursor);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint LoadCursor(nint instance, int name);
    /// <summary>
    /// Keeps the note and a short leaf name for the path being worked on. Trailing backslashes are
    /// trimmed first, so "C:\Games\" gives "Games". For "C:\" the trimmed "C:" has no file name, so
    /// the leaf falls back to the full path.
    /// </summary>
    void NoteWork(string note, string path) { _workNote = note; _workLeaf = Path.GetFileName(path.TrimEnd('\\')) is { Length: > 0 } leaf ? leaf : path; Say(note); }
    /// <summary>
    /// A scope of -1 means none is set, so the top node falls back to RootRecord, which is 5.
    /// </summary>
    int TopNode => _scopeNode < 0 ? RootRecord : _scopeNode;

    const int RootRecord = 5;
    const int PageSize = 256;
    const double TreeInset = 26d;
    const long DuplicatesFloor = 1048576L;
    const int IdcArrow = 32512;
    const int ConsentDeclined = -1223;

    ServiceClient _client = null!;
    readonly ObservableCollection<VolumeChip> _volumes = new();
    readonly ObservableCollection<FolderNode> _roots = new();
    readonly Dictionary<int, FolderNode> _previewRows = new();
    char _drive;
    SortBy _sort;
    bool _explorerOn;
    FolderNode? _previewMetafiles;
    bool _previewBusy;
    string _filter = string.Empty;
    IReadOnlyList<Reclaim.Ipc.FindingDto> _findings = Array.Empty<Reclaim.Ipc.FindingDto>();
    string _view = "tree";
    bool _reconnecting;
    char _findingsFor;
    readonly List<FolderNode> _selected = new();
    bool _mapShown;
    FolderNode? _mapNode;
    bool _indexReady;
    IndexState? _volumeState;
    int _mapToken;
    FolderNode? _anchor;
    string _searchNote = string.Empty;
    DateTime _settleUntil = DateTime.MinValue;
    readonly DispatcherQueueTimer _mapWidthTimer;
    bool _searching;
    string _workNote = string.Empty;
    string _workLeaf = string.Empty;
    long _lastChangesApplied = -1;
    readonly DispatcherQueueTimer _searchTimer;
    readonly DispatcherQueueTimer _railsTimer;
    /// <summary>
    /// -1 is the no-scope value that TopNode checks for.
    /// </summary>
    int _scopeNode = -1;
    string _scopePath = string.Empty;
    bool _working;
    bool _stopAsked;
    double _readProgress;
    long _readDone, _readTotal;
    readonly HashSet<char> _diskWarned = new();
    string _listing = string.Empty;
    List<Wsl.Disk> _wslDisks = new();
    List<Steam.Game> _steamGames = new();
    readonly HashSet<int> _linkedSets = new();
    /// <summary>
    /// Starts with a count of 1, so only one caller can hold it at a time.
    /// </summary>
    readonly SemaphoreSlim _dialogGate = new(1, 1);

    bool _userMode;
    Process? _userService;
    ServiceClient? _mainClient;
    ServiceClient? _shareClient;
    bool _onShare;
    bool _serviceChecked;
    FolderNode? _outsideRow;
    long _outsideBytes;
    bool _outsideFromBitmap;
    (char Drive, string Path)? _revealWhenRead;
    bool _statusBusy;
    long _regenerableBytes;
    int _regenerableCount;
    long _staleBytes;
    int _staleCount;
    int _emptyCount;
    bool _rereading;
    int _ownerCount;
    bool _steamInstalled;
    long _steamBytes;
    int _steamIdle;
    long _grewBytes;
    int _grewCount;
    DateTime? _compareFrom;
    DateTime? _compareTo;
    long _heldBytes;
    int _heldCount;
    int _heldExpired;
    ObservableCollection<StagedItem>? _manifest;
    ObservableCollection<Batch>? _batches;
    Microsoft.UI.Xaml.Controls.ContentDialog? _quarantineDialog;
    DuplicatesResult? _duplicates;
    bool _duplicatesPolling;
    Microsoft.UI.Xaml.Controls.ContentDialog? _duplicatesDialog;
    ObservableCollection<FolderNode>? _shownRows;
    FolderNode? _rightTapped;
    bool _onARow;
    int _busyDepth;
    DateTime _busySince;
    bool _licenceBegun;

    public MainWindow()
    {
        InitializeComponent();
        Title = "Reclaim";
        _ui = DispatcherQueue.GetForCurrentThread();
        KeepCurrentButton.Content = Str.Get("Status.KeepCurrent");
        ReadRightToLeftIfTheLanguageIs();
        // Stops the helper process on close only if one was started and is still running. Errors
        // are swallowed so that closing the window never throws from here.
        Closed += (_, _) => { try { if (_userService is { HasExited: false }) _userService.Kill(); } catch (Exception) { } };
        VolumeStrip.ItemsSource = _volumes;
        Tree.ItemsSource = _roots;
        Root.ActualThemeChanged += (_, _) => Palette.Follow(Root.ActualTheme);
        // Queues the repaint on this window's dispatcher rather than running it inside the Changed
        // handler.
        Palette.Changed += () => _ui.TryEnqueue(RepaintPalette);
        _statusTimer = _ui.CreateTimer();
        _statusTimer.Interval = TimeSpan.FromSeconds(1);
        _statusTimer.Tick += (_, _) => RefreshStatusAsync();
        _searchTimer = _ui.CreateTimer();
        _searchTimer.Interval = TimeSpan.FromMilliseconds(350);
        // Not repeating, so each start fires one search 350 ms later.
        _searchTimer.IsRepeating = false;
        _searchTimer.Tick += (_, _) => RunSearchAsync();
        _railsTimer = _ui.CreateTimer();
        _railsTimer.Interval = TimeSpan.FromMilliseconds(350);
        _railsTimer.IsRepeating = false;
        // After the 350 ms delay, reloads findings, shadows and rails together for whichever drive
        // is current at that moment.
        _railsTimer.Tick += (_, _) => { LoadFindingsAsync(_drive); LoadShadowsAsync(_drive); LoadRailsAsync(_drive); };
        _mapWidthTimer = DispatcherQueue.CreateTimer();
        _mapWidthTimer.Interval = TimeSpan.FromMilliseconds(400);
        _mapWidthTimer.IsRepeating = false;
        // Saves the map width 400 ms after the timer is started.
        _mapWidthTimer.Tick += (_, _) => Settings.MapWidth = MapPane.Width;

        SizeToScreen();                      // size before it shows, never after
        // Runs before KeepOnScreen, so the first-run placement is still checked against the
        // visible screen.
        CenterOnFirstRun();
        KeepOnScreen();                      // a window is never born off-screen
        DressTitleBar();
        ApplyTheme(Settings.Theme);
        ColumnLayout.Current.PropertyChanged += (_, _) => RefreshBars(_roots);
        MapPane.Width = Settings.MapWidth;
        MapSeam.Dragged += WidenMap;
        ShowPane(Settings.View);
        SetSort(_sort);
        LogicalItem.IsChecked = FolderNode.Measure == Measure.Logical;
        AllocatedItem.IsChecked = !LogicalItem.IsChecked;
        // When no choice is stored yet, it is taken from whether either shell menu is installed,
        // and that value is stored.
        _explorerOn = Settings.ExplorerMenu ??= ShellMenu.Installed || SparseMenu.Registered;
        CatchUpExplorerMenuAsync();      // before the first scan, so a borrowed service serves the right menu
        Map.Picked += node => Pick(node, false, false);
        Map.Zoomed += tile => OnMapZoomAsync(tile);
        // Passing true for handledEventsToo lets these handlers also see key and pointer events
        // that child controls have already handled.
        Root.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnKeyDown), true);
        Root.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnPointerNavigate), true);
        ConnectAsync();
    }

    // Centre the window in the work area of its monitor the first time it opens.
    void CenterOnFirstRun()
    {
        // Skips centring once a position has been remembered.
        if (Settings.Placed) return;
        try
        {
            // Falls back to the primary display when the window's own display cannot be found.
            var work = Microsoft.UI.Windowing.DisplayArea
                .GetFromWindowId(AppWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Primary).WorkArea;
            var size = AppWindow.Size;
            // For a 1920 x 1040 work area at (0,0) and a 1200 x 800 window, this gives (360,120).
            // For a window larger than the work area, Math.Max clamps the offset to 0, so the
            // window sits at the work area's corner.
            AppWindow.Move(new Windows.Graphics.PointInt32(
                work.X + Math.Max(0, (work.Width - size.Width) / 2),
                work.Y + Math.Max(0, (work.Height - size.Height) / 2)));
            // Not reached if placement throws, so the next run tries to centre again.
            Settings.Placed = true;      // remembered from here, wherever it's dragged to
        }
        catch (Exception ex) { App.Note("Could not centre the window: " + ex.Message); }
    }
}
