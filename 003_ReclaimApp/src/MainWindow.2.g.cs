#pragma warning disable 1591

namespace Reclaim.App
{
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class MainWindow_obj110_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            global::Reclaim.App.MainWindow.IMainWindow_Bindings
        {
            public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                if(phase == 0)
                {
                    nextPhase = -1;
                    this.SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        Microsoft.UI.Xaml.Controls.TreeViewItem element110 = this.obj110.Target as Microsoft.UI.Xaml.Controls.TreeViewItem;
                        if (element110 != null)
                        {
                            element110.DataContextChanged -= this.DataContextChangedHandler;
                        }
                    }

                    this.initialized = true;
                }
                Update_(global::WinRT.CastExtensions.As<global::Reclaim.App.FolderNode>(item), (1 << phase) /* phase */);
            }
            public void Recycle()
            {
                this.bindingsTracking.ReleaseAllListeners();
            }
            /// <summary>
            /// Initialize()
            /// </summary>
            public void Initialize()
            {
                if(!this.initialized)
                {
                    this.Update();
                }
            }
            /// <summary>
            /// Update()
            /// </summary>
            public void Update()
            {
                this.Update_(this.dataRoot, NOT_PHASED /* phase */);
                this.initialized = true;
            }
            /// <summary>
            /// StopTracking()
            /// </summary>
            public void StopTracking()
            {
                this.bindingsTracking.ReleaseAllListeners();
                this.initialized = false;
            }
            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }
            /// <summary>
            /// SetDataRoot(object newDataRoot)
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                this.bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    this.dataRoot = global::WinRT.CastExtensions.As<global::Reclaim.App.FolderNode>(newDataRoot);
                    return true;
                }
                
                return false;
            }
            private void Update_(global::Reclaim.App.FolderNode obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_(obj);

                if (obj != null)
                {
                    if((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        this.Update_Children(obj.Children, phase);
                    }
                    if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        this.Update_HasUnrealizedChildren(obj.HasUnrealizedChildren, phase);
                        this.Update_IsExpanded(obj.IsExpanded, phase);
                        this.Update_SelectionBrush(obj.SelectionBrush, phase);
                        this.Update_Columns(obj.Columns, phase);
                        this.Update_SizeText(obj.SizeText, phase);
                        this.Update_RowOpacity(obj.RowOpacity, phase);
                        this.Update_ReclaimableText(obj.ReclaimableText, phase);
                        this.Update_ReclaimableOpacity(obj.ReclaimableOpacity, phase);
                        this.Update_DeltaText(obj.DeltaText, phase);
                        this.Update_DeltaBrush(obj.DeltaBrush, phase);
                        this.Update_FilesText(obj.FilesText, phase);
                        this.Update_ModifiedText(obj.ModifiedText, phase);
                        this.Update_ShareText(obj.ShareText, phase);
                        this.Update_BarWidth(obj.BarWidth, phase);
                        this.Update_BarBrush(obj.BarBrush, phase);
                    }
                    if((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        this.Update_NameBarMargin(obj.NameBarMargin, phase);
                    }
                    if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        this.Update_NameBarWidth(obj.NameBarWidth, phase);
                        this.Update_RowTip(obj.RowTip, phase);
                        this.Update_BadgeBackground(obj.BadgeBackground, phase);
                        this.Update_BadgeVisibility(obj.BadgeVisibility, phase);
                        this.Update_BadgeText(obj.BadgeText, phase);
                        this.Update_BadgeForeground(obj.BadgeForeground, phase);
                        this.Update_ChipBrush(obj.ChipBrush, phase);
                    }
                    if((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        this.Update_Name(obj.Name, phase);
                    }
                    if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        this.Update_NameTextMax(obj.NameTextMax, phase);
                        this.Update_ChevronGlyph(obj.ChevronGlyph, phase);
                        this.Update_ChevronOpacity(obj.ChevronOpacity, phase);
                        this.Update_ChevronVisibility(obj.ChevronVisibility, phase);
                        this.Update_CanOpen(obj.CanOpen, phase);
                        this.Update_SpinnerActive(obj.SpinnerActive, phase);
                        this.Update_SpinnerVisibility(obj.SpinnerVisibility, phase);
                    }
                }
            }
            private void Update_Children(global::System.Collections.ObjectModel.ObservableCollection<global::Reclaim.App.FolderNode> obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    if (this.obj110.Target as Microsoft.UI.Xaml.Controls.TreeViewItem != null)
                    {
                        global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TreeViewItem_ItemsSource(this.obj110.Target as Microsoft.UI.Xaml.Controls.TreeViewItem, obj, null);
                    }
                }
            }
            private void Update_HasUnrealizedChildren(bool obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    if (this.obj110.Target as Microsoft.UI.Xaml.Controls.TreeViewItem != null)
                    {
                        global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TreeViewItem_HasUnrealizedChildren(this.obj110.Target as Microsoft.UI.Xaml.Controls.TreeViewItem, obj);
                    }
                }
            }
            private void Update_IsExpanded(bool obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    if (this.obj110.Target as Microsoft.UI.Xaml.Controls.TreeViewItem != null)
                    {
                        global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TreeViewItem_IsExpanded(this.obj110.Target as Microsoft.UI.Xaml.Controls.TreeViewItem, obj);
                    }
                }
            }
            private void Update_SelectionBrush(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Panel_Background(this.obj111, obj, null);
                }
            }
            private void Update_Columns(global::Reclaim.App.ColumnLayout obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_Columns(obj);

                if (obj != null)
                {
                    if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        this.Update_Columns_NameMin(obj.NameMin, phase);
                        this.Update_Columns_Size(obj.Size, phase);
                        this.Update_Columns_Reclaim(obj.Reclaim, phase);
                        this.Update_Columns_Delta(obj.Delta, phase);
                        this.Update_Columns_Files(obj.Files, phase);
                        this.Update_Columns_Share(obj.Share, phase);
                        this.Update_Columns_Modified(obj.Modified, phase);
                        this.Update_Columns_ShareTrack(obj.ShareTrack, phase);
                    }
                }
            }
            private void Update_Columns_NameMin(double obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ColumnDefinition_MinWidth(this.obj112, obj);
                }
            }
            private void Update_SizeText(string obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj114, obj, null);
                }
            }
            private void Update_RowOpacity(double obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity(this.obj114, obj);
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity(this.obj116, obj);
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity(this.obj117, obj);
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity(this.obj118, obj);
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity(this.obj119, obj);
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity(this.obj124, obj);
                }
            }
            private void Update_Columns_Size(double obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj114, obj);
                }
            }
            private void Update_ReclaimableText(string obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj115, obj, null);
                }
            }
            private void Update_ReclaimableOpacity(double obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity(this.obj115, obj);
                }
            }
            private void Update_Columns_Reclaim(double obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj115, obj);
                }
            }
            private void Update_DeltaText(string obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj116, obj, null);
                }
            }
            private void Update_Columns_Delta(double obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj116, obj);
                }
            }
            private void Update_DeltaBrush(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Foreground(this.obj116, obj, null);
                }
            }
            private void Update_FilesText(string obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj117, obj, null);
                }
            }
            private void Update_Columns_Files(double obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj117, obj);
                }
            }
            private void Update_Columns_Share(double obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj118, obj);
                }
            }
            private void Update_ModifiedText(string obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj119, obj, null);
                }
            }
            private void Update_Columns_Modified(double obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj119, obj);
                }
            }
            private void Update_Columns_ShareTrack(double obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj120, obj);
                }
            }
            private void Update_ShareText(string obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj121, obj, null);
                }
            }
            private void Update_BarWidth(double obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj122, obj);
                }
            }
            private void Update_BarBrush(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Shapes_Shape_Fill(this.obj122, obj, null);
                }
            }
            private void Update_NameBarMargin(global::Microsoft.UI.Xaml.Thickness obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Margin(this.obj123, obj);
                }
            }
            private void Update_NameBarWidth(double obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj123, obj);
                }
            }
            private void Update_RowTip(object obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj124, obj, null);
                }
            }
            private void Update_BadgeBackground(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Border_Background(this.obj125, obj, null);
                }
            }
            private void Update_BadgeVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj125, obj);
                }
            }
            private void Update_BadgeText(string obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj126, obj, null);
                }
            }
            private void Update_BadgeForeground(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Foreground(this.obj126, obj, null);
                }
            }
            private void Update_ChipBrush(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Border_Background(this.obj127, obj, null);
                }
            }
            private void Update_Name(string obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj128, obj, null);
                }
            }
            private void Update_NameTextMax(double obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_MaxWidth(this.obj128, obj);
                }
            }
            private void Update_ChevronGlyph(string obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj129, obj, null);
                }
            }
            private void Update_ChevronOpacity(double obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity(this.obj129, obj);
                }
            }
            private void Update_ChevronVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj129, obj);
                }
            }
            private void Update_CanOpen(bool obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_IsHitTestVisible(this.obj129, obj);
                }
            }
            private void Update_SpinnerActive(bool obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ProgressRing_IsActive(this.obj130, obj);
                }
            }
            private void Update_SpinnerVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj130, obj);
                }
            }
            private void UpdateTwoWay_110_IsExpanded()
            {
                if(this.initialized)
                {
                    if (this.dataRoot != null)
                    {
                        this.dataRoot.IsExpanded = (this.obj110.Target as Microsoft.UI.Xaml.Controls.TreeViewItem).IsExpanded;
                    }
                }
            }
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            private class MainWindow_obj110_BindingsTracking
            {
                private global::System.WeakReference<global::Reclaim.App.MainWindow.MainWindow_obj110_Bindings> weakRefToBindingObj; 

                public MainWindow_obj110_BindingsTracking(global::Reclaim.App.MainWindow.MainWindow_obj110_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<global::Reclaim.App.MainWindow.MainWindow_obj110_Bindings>(obj);
                }

                public global::Reclaim.App.MainWindow.MainWindow_obj110_Bindings TryGetBindingObject()
                {
                    global::Reclaim.App.MainWindow.MainWindow_obj110_Bindings bindingObject = null;
                    if (weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindingObject);
                        if (bindingObject == null)
                        {
                            weakRefToBindingObj = null;
                            ReleaseAllListeners();
                        }
                    }
                    return bindingObject;
                }

                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_(null);
                    UpdateChildListeners_Columns(null);
                }

                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    global::Reclaim.App.MainWindow.MainWindow_obj110_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        global::Reclaim.App.FolderNode obj = sender as global::Reclaim.App.FolderNode;

                        if((propName == null) || (propName == ""))
                        {
                            // Updating all properties in object
                            if (obj != null)
                            {
                                bindings.Update_HasUnrealizedChildren(obj.HasUnrealizedChildren, DATA_CHANGED);
                                bindings.Update_IsExpanded(obj.IsExpanded, DATA_CHANGED);
                                bindings.Update_SelectionBrush(obj.SelectionBrush, DATA_CHANGED);
                                bindings.Update_Columns(obj.Columns, DATA_CHANGED);
                                bindings.Update_SizeText(obj.SizeText, DATA_CHANGED);
                                bindings.Update_RowOpacity(obj.RowOpacity, DATA_CHANGED);
                                bindings.Update_ReclaimableText(obj.ReclaimableText, DATA_CHANGED);
                                bindings.Update_ReclaimableOpacity(obj.ReclaimableOpacity, DATA_CHANGED);
                                bindings.Update_DeltaText(obj.DeltaText, DATA_CHANGED);
                                bindings.Update_DeltaBrush(obj.DeltaBrush, DATA_CHANGED);
                                bindings.Update_FilesText(obj.FilesText, DATA_CHANGED);
                                bindings.Update_ModifiedText(obj.ModifiedText, DATA_CHANGED);
                                bindings.Update_ShareText(obj.ShareText, DATA_CHANGED);
                                bindings.Update_BarWidth(obj.BarWidth, DATA_CHANGED);
                                bindings.Update_BarBrush(obj.BarBrush, DATA_CHANGED);
                                bindings.Update_NameBarWidth(obj.NameBarWidth, DATA_CHANGED);
                                bindings.Update_RowTip(obj.RowTip, DATA_CHANGED);
                                bindings.Update_BadgeBackground(obj.BadgeBackground, DATA_CHANGED);
                                bindings.Update_BadgeVisibility(obj.BadgeVisibility, DATA_CHANGED);
                                bindings.Update_BadgeText(obj.BadgeText, DATA_CHANGED);
                                bindings.Update_BadgeForeground(obj.BadgeForeground, DATA_CHANGED);
                                bindings.Update_ChipBrush(obj.ChipBrush, DATA_CHANGED);
                                bindings.Update_NameTextMax(obj.NameTextMax, DATA_CHANGED);
                                bindings.Update_ChevronGlyph(obj.ChevronGlyph, DATA_CHANGED);
                                bindings.Update_ChevronOpacity(obj.ChevronOpacity, DATA_CHANGED);
                                bindings.Update_ChevronVisibility(obj.ChevronVisibility, DATA_CHANGED);
                                bindings.Update_CanOpen(obj.CanOpen, DATA_CHANGED);
                                bindings.Update_SpinnerActive(obj.SpinnerActive, DATA_CHANGED);
                                bindings.Update_SpinnerVisibility(obj.SpinnerVisibility, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch (propName)
                            {
                                case "HasUnrealizedChildren":
                                    if (obj != null)
                                    {
                                        bindings.Update_HasUnrealizedChildren(obj.HasUnrealizedChildren, DATA_CHANGED);
                                    }
                                    break;
                                case "IsExpanded":
                                    if (obj != null)
                                    {
                                        bindings.Update_IsExpanded(obj.IsExpanded, DATA_CHANGED);
                                    }
                                    break;
                                case "SelectionBrush":
                                    if (obj != null)
                                    {
                                        bindings.Update_SelectionBrush(obj.SelectionBrush, DATA_CHANGED);
                                    }
                                    break;
                                case "Columns":
                                    if (obj != null)
                                    {
                                        bindings.Update_Columns(obj.Columns, DATA_CHANGED);
                                    }
                                    break;
                                case "SizeText":
                                    if (obj != null)
                                    {
                                        bindings.Update_SizeText(obj.SizeText, DATA_CHANGED);
                                    }
                                    break;
                                case "RowOpacity":
                                    if (obj != null)
                                    {
                                        bindings.Update_RowOpacity(obj.RowOpacity, DATA_CHANGED);
                                    }
                                    break;
                                case "ReclaimableText":
                                    if (obj != null)
                                    {
                                        bindings.Update_ReclaimableText(obj.ReclaimableText, DATA_CHANGED);
                                    }
                                    break;
                                case "ReclaimableOpacity":
                                    if (obj != null)
                                    {
                                        bindings.Update_ReclaimableOpacity(obj.ReclaimableOpacity, DATA_CHANGED);
                                    }
                                    break;
                                case "DeltaText":
                                    if (obj != null)
                                    {
                                        bindings.Update_DeltaText(obj.DeltaText, DATA_CHANGED);
                                    }
                                    break;
                                case "DeltaBrush":
                                    if (obj != null)
                                    {
                                        bindings.Update_DeltaBrush(obj.DeltaBrush, DATA_CHANGED);
                                    }
                                    break;
                                case "FilesText":
                                    if (obj != null)
                                    {
                                        bindings.Update_FilesText(obj.FilesText, DATA_CHANGED);
                                    }
                                    break;
                                case "ModifiedText":
                                    if (obj != null)
                                    {
                                        bindings.Update_ModifiedText(obj.ModifiedText, DATA_CHANGED);
                                    }
                                    break;
                                case "ShareText":
                                    if (obj != null)
                                    {
                                        bindings.Update_ShareText(obj.ShareText, DATA_CHANGED);
                                    }
                                    break;
                                case "BarWidth":
                                    if (obj != null)
                                    {
                                        bindings.Update_BarWidth(obj.BarWidth, DATA_CHANGED);
                                    }
                                    break;
                                case "BarBrush":
                                    if (obj != null)
                                    {
                                        bindings.Update_BarBrush(obj.BarBrush, DATA_CHANGED);
                                    }
                                    break;
                                case "NameBarWidth":
                                    if (obj != null)
                                    {
                                        bindings.Update_NameBarWidth(obj.NameBarWidth, DATA_CHANGED);
                                    }
                                    break;
                                case "RowTip":
                                    if (obj != null)
                                    {
                                        bindings.Update_RowTip(obj.RowTip, DATA_CHANGED);
                                    }
                                    break;
                                case "BadgeBackground":
                                    if (obj != null)
                                    {
                                        bindings.Update_BadgeBackground(obj.BadgeBackground, DATA_CHANGED);
                                    }
                                    break;
                                case "BadgeVisibility":
                                    if (obj != null)
                                    {
                                        bindings.Update_BadgeVisibility(obj.BadgeVisibility, DATA_CHANGED);
                                    }
                                    break;
                                case "BadgeText":
                                    if (obj != null)
                                    {
                                        bindings.Update_BadgeText(obj.BadgeText, DATA_CHANGED);
                                    }
                                    break;
                                case "BadgeForeground":
                                    if (obj != null)
                                    {
                                        bindings.Update_BadgeForeground(obj.BadgeForeground, DATA_CHANGED);
                                    }
                                    break;
                                case "ChipBrush":
                                    if (obj != null)
                                    {
                                        bindings.Update_ChipBrush(obj.ChipBrush, DATA_CHANGED);
                                    }
                                    break;
                                case "NameTextMax":
                                    if (obj != null)
                                    {
                                        bindings.Update_NameTextMax(obj.NameTextMax, DATA_CHANGED);
                                    }
                                    break;
                                case "ChevronGlyph":
                                    if (obj != null)
                                    {
                                        bindings.Update_ChevronGlyph(obj.ChevronGlyph, DATA_CHANGED);
                                    }
                                    break;
                                case "ChevronOpacity":
                                    if (obj != null)
                                    {
                                        bindings.Update_ChevronOpacity(obj.ChevronOpacity, DATA_CHANGED);
                                    }
                                    break;
                                case "ChevronVisibility":
                                    if (obj != null)
                                    {
                                        bindings.Update_ChevronVisibility(obj.ChevronVisibility, DATA_CHANGED);
                                    }
                                    break;
                                case "CanOpen":
                                    if (obj != null)
                                    {
                                        bindings.Update_CanOpen(obj.CanOpen, DATA_CHANGED);
                                    }
                                    break;
                                case "SpinnerActive":
                                    if (obj != null)
                                    {
                                        bindings.Update_SpinnerActive(obj.SpinnerActive, DATA_CHANGED);
                                    }
                                    break;
                                case "SpinnerVisibility":
                                    if (obj != null)
                                    {
                                        bindings.Update_SpinnerVisibility(obj.SpinnerVisibility, DATA_CHANGED);
                                    }
                                    break;
                            }
                        }
                    }
                }

                public void UpdateChildListeners_(global::Reclaim.App.FolderNode obj)
                {
                    global::Reclaim.App.MainWindow.MainWindow_obj110_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        if (bindings.dataRoot != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)bindings.dataRoot).PropertyChanged -= this.PropertyChanged_;
                        }
                        if (obj != null)
                        {
                            bindings.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += this.PropertyChanged_;
                        }
                    }
                }

                private global::Reclaim.App.ColumnLayout cache_Columns = null;
                public void PropertyChanged_Columns(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    global::Reclaim.App.MainWindow.MainWindow_obj110_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        global::Reclaim.App.ColumnLayout obj = sender as global::Reclaim.App.ColumnLayout;

                        if((propName == null) || (propName == ""))
                        {
                            // Updating all properties in object
                            if (obj != null)
                            {
                                bindings.Update_Columns_NameMin(obj.NameMin, DATA_CHANGED);
                                bindings.Update_Columns_Size(obj.Size, DATA_CHANGED);
                                bindings.Update_Columns_Reclaim(obj.Reclaim, DATA_CHANGED);
                                bindings.Update_Columns_Delta(obj.Delta, DATA_CHANGED);
                                bindings.Update_Columns_Files(obj.Files, DATA_CHANGED);
                                bindings.Update_Columns_Share(obj.Share, DATA_CHANGED);
                                bindings.Update_Columns_Modified(obj.Modified, DATA_CHANGED);
                                bindings.Update_Columns_ShareTrack(obj.ShareTrack, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch (propName)
                            {
                                case "NameMin":
                                    if (obj != null)
                                    {
                                        bindings.Update_Columns_NameMin(obj.NameMin, DATA_CHANGED);
                                    }
                                    break;
                                case "Size":
                                    if (obj != null)
                                    {
                                        bindings.Update_Columns_Size(obj.Size, DATA_CHANGED);
                                    }
                                    break;
                                case "Reclaim":
                                    if (obj != null)
                                    {
                                        bindings.Update_Columns_Reclaim(obj.Reclaim, DATA_CHANGED);
                                    }
                                    break;
                                case "Delta":
                                    if (obj != null)
                                    {
                                        bindings.Update_Columns_Delta(obj.Delta, DATA_CHANGED);
                                    }
                                    break;
                                case "Files":
                                    if (obj != null)
                                    {
                                        bindings.Update_Columns_Files(obj.Files, DATA_CHANGED);
                                    }
                                    break;
                                case "Share":
                                    if (obj != null)
                                    {
                                        bindings.Update_Columns_Share(obj.Share, DATA_CHANGED);
                                    }
                                    break;
                                case "Modified":
                                    if (obj != null)
                                    {
                                        bindings.Update_Columns_Modified(obj.Modified, DATA_CHANGED);
                                    }
                                    break;
                                case "ShareTrack":
                                    if (obj != null)
                                    {
                                        bindings.Update_Columns_ShareTrack(obj.ShareTrack, DATA_CHANGED);
                                    }
                                    break;
                            }
                        }
                    }
                }

                public void UpdateChildListeners_Columns(global::Reclaim.App.ColumnLayout obj)
                {
                    if (obj != cache_Columns)
                    {
                        if (cache_Columns != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_Columns).PropertyChanged -= this.PropertyChanged_Columns;
                            cache_Columns = null;
                        }
                        if (obj != null)
                        {
                            cache_Columns = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += this.PropertyChanged_Columns;
                        }
                    }
                }

                public void RegisterTwoWayListener_110(global::Microsoft.UI.Xaml.Controls.TreeViewItem sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.TreeViewItem.IsExpandedProperty, (sender, prop) =>
                    {
                        global::Reclaim.App.MainWindow.MainWindow_obj110_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_110_IsExpanded();
                        }
                    });
                }
            }
        }
    }
}

#pragma warning restore 1591
