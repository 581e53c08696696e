/*
 * Keeps references to the main window's named elements and attaches their event handlers to the
 * handler methods elsewhere in the partial class. During XAML loading, Connect is called once per
 * connectable element with an integer id and the element, and a switch either stores the element
 * in a field, subscribes handlers, or both. Fields stay null until their id has been connected, so
 * code reading them must run after loading. Some cases only cast the target and subscribe without
 * storing it, so elements that can exist many times, such as tree rows, each get their own
 * handlers and nothing overwrites a field. Every call, whatever the id, ends by setting
 * _contentLoaded to true.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Shapes;
using Reclaim;

namespace Reclaim.App;

// Named elements of the main layout and the handlers their events go to
public sealed partial class MainWindow : Window, IComponentConnector
{
    /// <summary>
    /// Root is the only field typed as BusyRoot and is filled by id 2, the lowest id handled here.
    /// </summary>
    private BusyRoot Root;
    private ProgressBar Progress;
    private InfoBar TrialBar;
    private StackPanel LiveGroup;
    private Border CountsHost;
    private Border SyncHost;
    private Border WarnHost;
    private TextBlock WarnText;
    private TextBlock SyncText;
    private HyperlinkButton KeepCurrentButton;
    private TextBlock CountsText;
    private Ellipse LiveDot;
    private TextBlock LiveText;
    private ColumnDefinition RailColumn;
    private Border VolumeRail;
    private Border MapPane;
    private PaneSplitter MapSeam;
    /// <summary>
    /// Map is a Treemap stored without any handlers attached here, so anything reacting to it must
    /// be wired up elsewhere.
    /// </summary>
    private Treemap Map;
    private StackPanel FindingsPane;
    private Border ShadowCard;
    private Border DuplicatesCard;
    private TextBlock FindingsCaption;
    private ItemsControl FindingsList;
    private TextBlock DuplicatesDetail;
    private ProgressBar DuplicatesProgress;
    private Button DuplicatesButton;
    private TextBlock DuplicatesAmount;
    private TextBlock ShadowDetail;
    private Button ShadowButton;
    private TextBlock ShadowAmount;
    private TextBlock MapCaption;
    /// <summary>
    /// Tree gets three subscriptions when connected: RightTapped for context clicks on the whole
    /// tree, SizeChanged for layout, and Expanding for nodes being opened.
    /// </summary>
    private TreeView Tree;
    private TextBlock EmptyText;
    private Border WorkBar;
    private Border SelectionBar;
    private TextBlock SelectionText;
    private TextBlock WorkText;
    private ProgressBar WorkProgress;
    private Button WorkStop;
    /// <summary>
    /// RowMenu is the tree's context flyout; its Opened event is hooked, and the items below are
    /// kept as fields so that code can reach them after the flyout opens.
    /// </summary>
    private MenuFlyout RowMenu;
    private MenuFlyoutItem BusyItem;
    private MenuFlyoutSeparator BusySeparator;
    private MenuFlyoutItem StageItem;
    private MenuFlyoutItem RecycleItem;
    private MenuFlyoutItem DeleteItem;
    private MenuFlyoutItem EmptyItem;
    private MenuFlyoutItem MeasureItem;
    private MenuFlyoutItem SteamItem;
    /// <summary>
    /// DeltaHead and SizeHead are column heading text blocks kept only as references, with no
    /// events attached.
    /// </summary>
    private TextBlock DeltaHead;
    private TextBlock SizeHead;
    private ItemsControl VolumeStrip;
    private ItemsControl FindingsRail;
    private ItemsControl SavedRail;
    private Button SaveViewButton;
    private TextBlock TrialBarFacts;
    private Button TrialBarBuy;
    private HyperlinkButton TrialBarCode;
    private StackPanel ScopePanel;
    private Border VolumePill;
    private DropDownButton OptionsButton;
    private Button RefreshButton;
    private Button SettingsButton;
    private Border SettingsBadge;
    private TextBlock SettingsBadgeText;
    private MenuFlyoutItem CompareItem;
    private MenuFlyoutItem TimeLapseItem;
    private MenuFlyoutItem RulesItem;
    private MenuFlyoutItem ComparePcsItem;
    private MenuFlyoutItem FindSimilarMediaItem;
    /// <summary>
    /// LogicalItem and AllocatedItem are a radio pair sharing Measure_Click, just as the three view
    /// items share OnViewTabClick and the four sort items share OnSortClick.
    /// </summary>
    private RadioMenuFlyoutItem LogicalItem;
    private RadioMenuFlyoutItem AllocatedItem;
    private RadioMenuFlyoutItem ViewBasic;
    private RadioMenuFlyoutItem ViewTree;
    private RadioMenuFlyoutItem ViewBoth;
    private RadioMenuFlyoutItem SortLargest;
    private RadioMenuFlyoutItem SortFiles;
    private RadioMenuFlyoutItem SortName;
    private RadioMenuFlyoutItem SortRecent;
    private TextBox FilterBox;
    private TextBlock PillDrive;
    private TextBlock PillCapacity;
    private Rectangle PillFill;
    private Button UpButton;
    private Button WholeVolumeButton;
    private TextBlock PathText;
    private Grid TitleBar;
    /// <summary>
    /// ProPill and ProPillWarm are wired identically, so a click or a focus change on either runs
    /// the same handlers.
    /// </summary>
    private Button ProPill;
    private Button ProPillWarm;
    private Border CaptionSpace;

    /// <summary>
    /// The target's runtime type must match each case's cast, or the cast throws
    /// InvalidCastException before the element is stored or subscribed. An id that no case matches
    /// does nothing except set _contentLoaded.
    /// </summary>
    public void Connect(int connectionId, object target)
    {
        // The ids are sparse and follow no grouping by feature, so a new element needs its own
        // case with the matching id rather than a slot in a range.
        switch (connectionId)
        {
            // Only assigned, with no handlers, because Root is used as a container reference
            // rather than a control that raises events here.
            case 2:
                Root = (BusyRoot)target;
                break;
            // Template buttons on duplicate groups and staged batches
            case 14:
                ((HyperlinkButton)target).Click += OnRequireProClick;
                break;
            case 17:
                ((HyperlinkButton)target).Click += OnStageDuplicatesClick;
                break;
            case 18:
                ((HyperlinkButton)target).Click += Duplicates_Click;
                break;
            case 22:
                ((HyperlinkButton)target).Click += OnRestoreClicked;
                break;
            case 23:
                ((HyperlinkButton)target).Click += DeleteQuarantine_Click;
                break;
            case 29:
                ((HyperlinkButton)target).Click += OnUnstageClicked;
                break;
            case 51:
                Progress = (ProgressBar)target;
                break;
            case 52:
                TrialBar = (InfoBar)target;
                break;
            case 53:
                LiveGroup = (StackPanel)target;
                break;
            case 54:
                CountsHost = (Border)target;
                break;
            case 55:
                SyncHost = (Border)target;
                break;
            case 56:
                WarnHost = (Border)target;
                break;
            case 57:
                WarnText = (TextBlock)target;
                break;
            case 58:
                SyncText = (TextBlock)target;
                break;
            case 59:
                KeepCurrentButton = (HyperlinkButton)target;
                // The lambda discards both sender and event args and calls OfferJournal with no
                // arguments, so that method cannot tell how it was triggered.
                KeepCurrentButton.Click += (_, _) => OfferJournal();
                break;
            case 60:
                CountsText = (TextBlock)target;
                break;
            case 61:
                LiveDot = (Ellipse)target;
                break;
            case 62:
                LiveText = (TextBlock)target;
                break;
            case 63:
                RailColumn = (ColumnDefinition)target;
                break;
            case 64:
                VolumeRail = (Border)target;
                break;
            case 65:
                MapPane = (Border)target;
                break;
            case 66:
                MapSeam = (PaneSplitter)target;
                break;
            case 67:
                Map = (Treemap)target;
                break;
            case 68:
                FindingsPane = (StackPanel)target;
                break;
            case 69:
                ShadowCard = (Border)target;
                break;
            case 70:
                DuplicatesCard = (Border)target;
                break;
            case 71:
                FindingsCaption = (TextBlock)target;
                break;
            case 72:
                FindingsList = (ItemsControl)target;
                break;
            // This Button is not stored; a click on any instance connected with this id goes to
            // OnFindingClicked, which has to find out which finding was clicked from the sender it
            // receives.
            case 74:
                ((Button)target).Click += OnFindingClicked;
                break;
            case 78:
                DuplicatesDetail = (TextBlock)target;
                break;
            case 79:
                DuplicatesProgress = (ProgressBar)target;
                break;
            case 80:
                DuplicatesButton = (Button)target;
                // OnDuplicatesClicked is also attached to the options menu item with id 174, so
                // the card button and the menu reach the same code.
                DuplicatesButton.Click += OnDuplicatesClicked;
                break;
            case 81:
                DuplicatesAmount = (TextBlock)target;
                break;
            case 82:
                ShadowDetail = (TextBlock)target;
                break;
            case 83:
                ShadowButton = (Button)target;
                ShadowButton.Click += OnShadowClicked;
                break;
            case 84:
                ShadowAmount = (TextBlock)target;
                break;
            case 85:
                MapCaption = (TextBlock)target;
                break;
            case 86:
                Tree = (TreeView)target;
                // Several handlers are attached to one target, so if this case ran twice for the
                // same Tree each handler would be subscribed twice and fire twice.
                Tree.RightTapped += OnTreeRightTapped;
                Tree.SizeChanged += OnTreeSized;
                Tree.Expanding += OnExpanding;
                break;
            case 87:
                EmptyText = (TextBlock)target;
                break;
            case 88:
                WorkBar = (Border)target;
                break;
            case 89:
                SelectionBar = (Border)target;
                break;
            case 90:
                SelectionText = (TextBlock)target;
                break;
            // The selection bar's actions
            case 91:
                ((Button)target).Click += OnClearSelection;
                break;
            case 92:
                ((Button)target).Click += OnStageSelected;
                break;
            case 93:
                ((Button)target).Click += OnRecycleSelected;
                break;
            case 94:
                ((Button)target).Click += OnDeleteSelectedPermanently;
                break;
            case 95:
                WorkText = (TextBlock)target;
                break;
            case 96:
                WorkProgress = (ProgressBar)target;
                break;
            case 97:
                WorkStop = (Button)target;
                WorkStop.Click += OnStopBatchClicked;
                break;
            case 98:
                RowMenu = (MenuFlyout)target;
                // Only Opened is observed on the flyout; choosing an item runs that item's own
                // Click handler below.
                RowMenu.Opened += OnRowMenuOpened;
                break;
            case 99:
                BusyItem = (MenuFlyoutItem)target;
                break;
            case 100:
                BusySeparator = (MenuFlyoutSeparator)target;
                break;
            case 101:
                StageItem = (MenuFlyoutItem)target;
                StageItem.Click += OnStageClicked;
                break;
            case 102:
                RecycleItem = (MenuFlyoutItem)target;
                RecycleItem.Click += OnRecycleClicked;
                break;
            case 103:
                DeleteItem = (MenuFlyoutItem)target;
                DeleteItem.Click += OnDeletePermanentlyClicked;
                break;
            case 104:
                EmptyItem = (MenuFlyoutItem)target;
                EmptyItem.Click += OnEmptyFolderClicked;
                break;
            case 105:
                ((MenuFlyoutItem)target).Click += OnShowInExplorerClicked;
                break;
            case 106:
                MeasureItem = (MenuFlyoutItem)target;
                // The context item MeasureCurrent_Click is a different handler from Measure_Click,
                // which serves the logical and allocated radio items.
                MeasureItem.Click += MeasureCurrent_Click;
                break;
            case 107:
                SteamItem = (MenuFlyoutItem)target;
                SteamItem.Click += OnUninstallThroughSteamClicked;
                break;
            case 108:
                ((MenuFlyoutItem)target).Click += OnRefreshVisibleClicked;
                break;
            // A tree row
            case 111:
                var row = (Grid)target;
                // Each realized row gets its own three subscriptions, pointer press, double tap
                // and right tap, and the handlers must work out which row was hit from the sender.
                row.PointerPressed += OnRowPressed;
                row.DoubleTapped += OnRowDoubleTapped;
                row.RightTapped += OnRowRightTapped;
                break;
            case 113:
                ((Grid)target).SizeChanged += OnNameCellSized;
                break;
            case 129:
                ((TextBlock)target).PointerPressed += OnChevronPressed;
                break;
            case 138:
                DeltaHead = (TextBlock)target;
                break;
            case 139:
                SizeHead = (TextBlock)target;
                break;
            case 140:
                VolumeStrip = (ItemsControl)target;
                break;
            case 141:
                FindingsRail = (ItemsControl)target;
                break;
            case 142:
                SavedRail = (ItemsControl)target;
                break;
            case 143:
                SaveViewButton = (Button)target;
                SaveViewButton.Click += OnSaveViewClicked;
                break;
            // A saved view in the rail
            case 145:
                var savedView = (Button)target;
                // A saved view button reacts both to Click and to RightTapped, and like tree rows
                // it is not kept in a field, so every instance keeps its own subscriptions.
                savedView.Click += OnSavedViewClicked;
                savedView.RightTapped += OnSavedViewRightTapped;
                break;
            case 149:
                ((Button)target).Click += OnProjectClicked;
                break;
            case 155:
                ((Button)target).Click += OnVolumeClicked;
                break;
            case 160:
                TrialBarFacts = (TextBlock)target;
                break;
            case 161:
                TrialBarBuy = (Button)target;
                TrialBarBuy.Click += OnTrialBarBuyClicked;
                break;
            case 162:
                TrialBarCode = (HyperlinkButton)target;
                TrialBarCode.Click += OnTrialBarCodeClicked;
                break;
            case 163:
                ScopePanel = (StackPanel)target;
                break;
            case 164:
                VolumePill = (Border)target;
                break;
            case 165:
                OptionsButton = (DropDownButton)target;
                break;
            case 166:
                RefreshButton = (Button)target;
                RefreshButton.Click += OnRefreshClicked;
                // RefreshButton handles both Click and RightTapped, so a secondary tap leads to
                // OnRefreshRightTapped instead of the normal refresh.
                RefreshButton.RightTapped += OnRefreshRightTapped;
                break;
            case 167:
                SettingsButton = (Button)target;
                SettingsButton.Click += OnSettingsClicked;
                break;
            case 168:
                SettingsBadge = (Border)target;
                break;
            case 169:
                SettingsBadgeText = (TextBlock)target;
                break;
            case 170:
                CompareItem = (MenuFlyoutItem)target;
                CompareItem.Click += OnCompareClicked;
                break;
            case 171:
                TimeLapseItem = (MenuFlyoutItem)target;
                // The time-lapse item's handler is the method named Lapse, whose signature must
                // fit Click's delegate like the other handlers.
                TimeLapseItem.Click += Lapse;
                break;
            case 172:
                RulesItem = (MenuFlyoutItem)target;
                RulesItem.Click += OnRulesClicked;
                break;
            case 173:
                ComparePcsItem = (MenuFlyoutItem)target;
                // Both this lambda and the similar-media one drop the event arguments and call a
                // parameterless method, while the item is still stored in a field.
                ComparePcsItem.Click += (_, _) => ShowCompare();
                break;
            case 174:
                ((MenuFlyoutItem)target).Click += OnDuplicatesClicked;
                break;
            case 175:
                FindSimilarMediaItem = (MenuFlyoutItem)target;
                FindSimilarMediaItem.Click += (_, _) => FindSimilarMedia();
                break;
            // The three export formats share one handler
            case 176:
            case 177:
            case 178:
                ((MenuFlyoutItem)target).Click += OnExportClick;
                break;
            case 179:
                LogicalItem = (RadioMenuFlyoutItem)target;
                // Both measure items run Measure_Click, so telling logical apart from allocated
                // depends on the sender or the items' checked state.
                LogicalItem.Click += Measure_Click;
                break;
            case 180:
                AllocatedItem = (RadioMenuFlyoutItem)target;
                AllocatedItem.Click += Measure_Click;
                break;
            case 181:
                ViewBasic = (RadioMenuFlyoutItem)target;
                // Three view items share OnViewTabClick, and each is kept in its own field so the
                // current choice can be read or set in code.
                ViewBasic.Click += OnViewTabClick;
                break;
            case 182:
                ViewTree = (RadioMenuFlyoutItem)target;
                ViewTree.Click += OnViewTabClick;
                break;
            case 183:
                ViewBoth = (RadioMenuFlyoutItem)target;
                ViewBoth.Click += OnViewTabClick;
                break;
            case 184:
                SortLargest = (RadioMenuFlyoutItem)target;
                // The four sort items share OnSortClick in the same way as the view items, each
                // stored so its state stays reachable.
                SortLargest.Click += OnSortClick;
                break;
            case 185:
                SortFiles = (RadioMenuFlyoutItem)target;
                SortFiles.Click += OnSortClick;
                break;
            case 186:
                SortName = (RadioMenuFlyoutItem)target;
                SortName.Click += OnSortClick;
                break;
            case 187:
                SortRecent = (RadioMenuFlyoutItem)target;
                SortRecent.Click += OnSortClick;
                break;
            case 188:
                FilterBox = (TextBox)target;
                // TextChanged fires on each edit of the text, not only when editing ends, so
                // OnFilterChanged runs once per keystroke or paste.
                FilterBox.TextChanged += OnFilterChanged;
                break;
            case 189:
                PillDrive = (TextBlock)target;
                break;
            case 190:
                PillCapacity = (TextBlock)target;
                break;
            case 191:
                PillFill = (Rectangle)target;
                break;
            case 192:
                UpButton = (Button)target;
                UpButton.Click += OnUpClicked;
                break;
            case 193:
                WholeVolumeButton = (Button)target;
                WholeVolumeButton.Click += OnWholeVolumeClicked;
                break;
            case 194:
                PathText = (TextBlock)target;
                break;
            case 195:
                TitleBar = (Grid)target;
                break;
            case 196:
                ProPill = (Button)target;
                ProPill.Click += OnProPillClicked;
                // GotFocus and LostFocus go to the same OnProPillFocus handler, which receives no
                // separate flag for which of the two happened.
                ProPill.GotFocus += OnProPillFocus;
                ProPill.LostFocus += OnProPillFocus;
                break;
            case 197:
                ProPillWarm = (Button)target;
                ProPillWarm.Click += OnProPillClicked;
                ProPillWarm.GotFocus += OnProPillFocus;
                ProPillWarm.LostFocus += OnProPillFocus;
                break;
            case 198:
                CaptionSpace = (Border)target;
                break;
        }
        // Set after the switch on every call, including calls whose id matched no case, so it says
        // that Connect has run at least once.
        _contentLoaded = true;
    }
}
