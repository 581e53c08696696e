using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Reclaim.App;

// The x:Bind plumbing the XAML compiler writes beside the template binding classes of
// MainWindow.g.cs and MainWindow.2.g.cs, written by hand as MainWindow.11.xaml.cs is.
public sealed partial class MainWindow
{
    /// <summary>
    /// What every item's binding object offers the window, so Bound can update one without knowing
    /// its class.
    /// </summary>
    private interface IMainWindow_Bindings
    {
        void Initialize();
        void Update();
        void StopTracking();
        void DisconnectUnloadedObject(int connectionId);
    }

    /// <summary>
    /// Called once for the root of each templated item, before its elements are connected: makes
    /// the item's binding object, which follows the root's DataContext from then on.
    /// </summary>
    public IComponentConnector GetBindingConnector(int connectionId, object target)
    {
        var root = (FrameworkElement)target;
        // The same wiring for every template: the constraint keeps each binding object a
        // connector, a template extension and a template component.
        IComponentConnector Hook<T>(T bindings, Func<object, bool> setDataRoot,
            Windows.Foundation.TypedEventHandler<FrameworkElement, DataContextChangedEventArgs> dataContextChanged)
            where T : IComponentConnector, IDataTemplateExtension, IDataTemplateComponent
        {
            // The root's current DataContext is taken first, so an item set before connection
            // still shows.
            setDataRoot(root.DataContext);
            root.DataContextChanged += dataContextChanged;
            // Registered on the root, so the template machinery finds this binding object for that
            // element.
            DataTemplate.SetExtensionInstance(root, bindings);
            XamlBindingHelper.SetDataTemplateComponent(root, bindings);
            return bindings;
        }

        switch (connectionId)
        {
            case 11: { var b = new MainWindow_obj11_Bindings(); return Hook(b, b.SetDataRoot, b.DataContextChangedHandler); }
            case 14: { var b = new MainWindow_obj14_Bindings(); return Hook(b, b.SetDataRoot, b.DataContextChangedHandler); }
            case 20: { var b = new MainWindow_obj20_Bindings(); return Hook(b, b.SetDataRoot, b.DataContextChangedHandler); }
            case 27: { var b = new MainWindow_obj27_Bindings(); return Hook(b, b.SetDataRoot, b.DataContextChangedHandler); }
            case 74: { var b = new MainWindow_obj74_Bindings(); return Hook(b, b.SetDataRoot, b.DataContextChangedHandler); }
            case 110: { var b = new MainWindow_obj110_Bindings(); return Hook(b, b.SetDataRoot, b.DataContextChangedHandler); }
            // Only the ids above have binding objects, and Bound is only called with those.
            default: return null!;
        }
    }

    /// <summary>
    /// Each setter puts a binding's value on an element. Reference values fall back to the
    /// target-null value when null; the value-type setters have no fallback.
    /// </summary>
    private static class XamlBindingSetters
    {
        /// <summary>
        /// Text cannot take null, so a null with no fallback becomes the empty string.
        /// </summary>
        public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(TextBlock obj, string value, string? targetNullValue)
            => obj.Text = value ?? targetNullValue ?? string.Empty;

        public static void Set_Microsoft_UI_Xaml_FrameworkElement_Tag(FrameworkElement obj, object value, object? targetNullValue)
            => obj.Tag = value ?? targetNullValue;

        public static void Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(DependencyObject obj, object value, object? targetNullValue)
            => ToolTipService.SetToolTip(obj, value ?? targetNullValue);

        public static void Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(ItemsControl obj, object value, object? targetNullValue)
            => obj.ItemsSource = value ?? targetNullValue;

        public static void Set_Microsoft_UI_Xaml_Controls_TreeViewItem_ItemsSource(TreeViewItem obj, object value, object? targetNullValue)
            => obj.ItemsSource = value ?? targetNullValue;

        public static void Set_Microsoft_UI_Xaml_Controls_TreeViewItem_HasUnrealizedChildren(TreeViewItem obj, bool value)
            => obj.HasUnrealizedChildren = value;

        public static void Set_Microsoft_UI_Xaml_Controls_TreeViewItem_IsExpanded(TreeViewItem obj, bool value)
            => obj.IsExpanded = value;

        public static void Set_Microsoft_UI_Xaml_Controls_Panel_Background(Panel obj, Brush value, Brush? targetNullValue)
            => obj.Background = value ?? targetNullValue;

        public static void Set_Microsoft_UI_Xaml_Controls_Border_Background(Border obj, Brush value, Brush? targetNullValue)
            => obj.Background = value ?? targetNullValue;

        public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Foreground(TextBlock obj, Brush value, Brush? targetNullValue)
            => obj.Foreground = value ?? targetNullValue;

        public static void Set_Microsoft_UI_Xaml_Shapes_Shape_Fill(Shape obj, Brush value, Brush? targetNullValue)
            => obj.Fill = value ?? targetNullValue;

        public static void Set_Microsoft_UI_Xaml_Controls_ColumnDefinition_MinWidth(ColumnDefinition obj, double value) => obj.MinWidth = value;
        public static void Set_Microsoft_UI_Xaml_Controls_ProgressRing_IsActive(ProgressRing obj, bool value) => obj.IsActive = value;
        public static void Set_Microsoft_UI_Xaml_FrameworkElement_Margin(FrameworkElement obj, Thickness value) => obj.Margin = value;
        public static void Set_Microsoft_UI_Xaml_FrameworkElement_MaxWidth(FrameworkElement obj, double value) => obj.MaxWidth = value;
        public static void Set_Microsoft_UI_Xaml_FrameworkElement_Width(FrameworkElement obj, double value) => obj.Width = value;
        public static void Set_Microsoft_UI_Xaml_UIElement_IsHitTestVisible(UIElement obj, bool value) => obj.IsHitTestVisible = value;
        public static void Set_Microsoft_UI_Xaml_UIElement_Opacity(UIElement obj, double value) => obj.Opacity = value;
        public static void Set_Microsoft_UI_Xaml_UIElement_Visibility(UIElement obj, Visibility value) => obj.Visibility = value;
    }

    // IDataTemplateExtension.ProcessBinding is for phased ListView templates, which this window has none of.
    private partial class MainWindow_obj11_Bindings { public bool ProcessBinding(uint phase) => throw new NotImplementedException(); }
    private partial class MainWindow_obj20_Bindings { public bool ProcessBinding(uint phase) => throw new NotImplementedException(); }
    private partial class MainWindow_obj27_Bindings { public bool ProcessBinding(uint phase) => throw new NotImplementedException(); }
    private partial class MainWindow_obj74_Bindings { public bool ProcessBinding(uint phase) => throw new NotImplementedException(); }
    private partial class MainWindow_obj110_Bindings { public bool ProcessBinding(uint phase) => throw new NotImplementedException(); }

    /// <summary>One copy's link in a duplicate set: its path is the link's Tag, tooltip and text.</summary>
    private partial class MainWindow_obj14_Bindings
    {
        private DuplicateCopy? dataRoot;
        /// <summary>
        /// Phased updates pass 1 &lt;&lt; phase; this top bit marks an update made outside any
        /// phase.
        /// </summary>
        private const int NOT_PHASED = 1 << 31;
        /// <summary>
        /// Held weakly, so this binding object does not keep the button alive; until Connect it
        /// points at nothing.
        /// </summary>
        private WeakReference obj14 = new(null);

        public void Connect(int connectionId, object target)
        {
            // Only id 14, the HyperlinkButton root, is kept; Bound hands it here before the first
            // Update.
            if (connectionId == 14) obj14 = new WeakReference(target);
        }

        /// <summary>
        /// A copy's link holds no nested templates.
        /// </summary>
        public IComponentConnector GetBindingConnector(int connectionId, object target) => null!;

        public void DataContextChangedHandler(FrameworkElement sender, DataContextChangedEventArgs args)
        {
            // Updates only when the new context is a DuplicateCopy; any other value leaves the
            // last copy showing.
            if (SetDataRoot(args.NewValue)) Update();
        }

        public bool ProcessBinding(uint phase) => throw new NotImplementedException();

        public int ProcessBindings(ContainerContentChangingEventArgs args)
        {
            // Everything binds in one pass: a next phase of -1 asks for no later one.
            ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out var next);
            return next;
        }

        public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
        {
            nextPhase = -1;
            SetDataRoot(item);
            Update_(dataRoot, 1 << phase);
        }

        public void ResetTemplate() => Recycle();
        public void Recycle() { }
        public void Initialize() => Update();
        public void Update() => Update_(dataRoot, NOT_PHASED);
        public void StopTracking() { }
        /// <summary>
        /// Nothing in this template loads on demand, so there is no id to disconnect.
        /// </summary>
        public void DisconnectUnloadedObject(int connectionId) => throw new ArgumentException("No unloadable elements to disconnect.");

        public bool SetDataRoot(object newDataRoot)
        {
            // Null and other types are refused, and the previous copy is kept.
            if (newDataRoot is not DuplicateCopy copy) return false;
            dataRoot = copy;
            return true;
        }

        private void Update_(DuplicateCopy? obj, int phase)
        {
            // With no copy yet, the elements keep whatever they had.
            if (obj is null) return;
            Update_Path(obj.Path, phase);
            // The link's text is set directly, beside what Update_Path binds; a button that has
            // been collected is skipped.
            if (obj14.Target is HyperlinkButton link) link.Content = obj.Path;
        }
    }
}
