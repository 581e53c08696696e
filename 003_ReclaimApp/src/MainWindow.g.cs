#pragma warning disable 1591

using WinRT;

namespace Reclaim.App
{
    /// <summary>
    /// MainWindow.
    /// </summary>
    public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
 
        private partial class MainWindow_obj14_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector,  global::Reclaim.App.MainWindow.IMainWindow_Bindings
        {
            // Update methods.
            // Update_Path(global::System.String obj, global::System.Int32 phase);
            private void Update_Path(global::System.String obj, global::System.Int32 phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    if (this.obj14.Target as global::Microsoft.UI.Xaml.Controls.HyperlinkButton != null)
                    {
                        Microsoft.UI.Xaml.FrameworkElement element = (Microsoft.UI.Xaml.FrameworkElement)((global::Microsoft.UI.Xaml.FrameworkElement)this.obj14.Target as global::Microsoft.UI.Xaml.Controls.HyperlinkButton);
                        bool isNotNull = element != null;
                        if (isNotNull)
                        {
                            global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(element, obj, null);
                        }
                    }
            
                    if (this.obj14.Target as global::Microsoft.UI.Xaml.Controls.HyperlinkButton != null)
                    {
                        Microsoft.UI.Xaml.DependencyObject element = (Microsoft.UI.Xaml.DependencyObject)((global::Microsoft.UI.Xaml.DependencyObject)this.obj14.Target as global::Microsoft.UI.Xaml.Controls.HyperlinkButton);
                        if (element != null)
                        {
                            global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(element, obj, null);
                        }
                    }
    
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private partial class MainWindow_obj11_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector,  global::Reclaim.App.MainWindow.IMainWindow_Bindings
        {
            private global::Reclaim.App.DuplicateSet dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            private bool removedDataContextHandler = false;

            // Fields for each control that has bindings.
            private global::System.WeakReference obj11;
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj12;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj15;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj16;
            private global::Microsoft.UI.Xaml.Controls.HyperlinkButton obj17;
            private global::Microsoft.UI.Xaml.Controls.HyperlinkButton obj18;

            public MainWindow_obj11_Bindings() 
            {
            }
    
            // IComponentConnector.
            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                    case 11:
                        this.obj11 = new global::System.WeakReference(target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>());
                        break;
                    case 12:
                        this.obj12 = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>();
                        break;
                    case 15:
                        this.obj15 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 16:
                        this.obj16 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 17:
                        this.obj17 = target.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>();
                        break;
                    case 18:
                        this.obj18 = target.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>();
                        break;
                    default:
                        break;
                }
            }
    
            // IComponentConnector2.
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                return null;
            }
    
            // IMainWindow_Bindings.
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }
            
            // IDataTemplateExtension
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs  args)
            {
                int __retVal = default(int);
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out __retVal);
                return __retVal;
            }
            
            public void ResetTemplate()
            {
                Recycle();
            }
            
            // IDataTemplateComponent
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                switch(phase)
                {
                    case 0:
                        nextPhase = -1;
                        this.SetDataRoot(item);
                        if (!removedDataContextHandler)
                        {
                            removedDataContextHandler = true;
                            if (obj11.Target as global::Microsoft.UI.Xaml.Controls.StackPanel is global::Microsoft.UI.Xaml.Controls.StackPanel element_el)
                            {
                                element_el.DataContextChanged -= DataContextChangedHandler;
                            }
                        }
    
                        initialized = true;
                        break;
                    default:
                        break;
                }
                
                Update_(item.As<global::Reclaim.App.DuplicateSet>(), 1 << phase);
            }
            
            
            public void Recycle()
            {
            }
    
            // IMainWindow_Bindings
    
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            
            public void Update()
            {
                this.Update_(dataRoot, NOT_PHASED);
    
                initialized = true;
            }
    
            public void StopTracking()
            {
            }
            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }
    
            /// <summary>
            /// Set dataRoot and update x:Bind's internal data store.
            /// </summary>
            public bool SetDataRoot(global::System.Object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    this.dataRoot = newDataRoot.As<global::Reclaim.App.DuplicateSet>();
                    return true;
                }
    
                return false;
            }
    
            // Update methods.
            // Update_(global::Reclaim.App.DuplicateSet obj, global::System.Int32 phase);
            private void Update_(global::Reclaim.App.DuplicateSet obj, global::System.Int32 phase)
            {
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Copies(obj.Copies, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Amount(obj.Amount, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Title(obj.Title, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Key(obj.Key, phase);
                    }
                }
            }
            // Update_Copies(global::System.Collections.Generic.IReadOnlyList<global::Reclaim.App.DuplicateCopy> obj, global::System.Int32 phase);
            private void Update_Copies(global::System.Collections.Generic.IReadOnlyList<global::Reclaim.App.DuplicateCopy> obj, global::System.Int32 phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj12, obj, null);
                }
            }
            // Update_Amount(global::System.String obj, global::System.Int32 phase);
            private void Update_Amount(global::System.String obj, global::System.Int32 phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj15, obj, null);
                }
            }
            // Update_Title(global::System.String obj, global::System.Int32 phase);
            private void Update_Title(global::System.String obj, global::System.Int32 phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj16, obj, null);
                }
            }
            // Update_Key(global::System.Int32 obj, global::System.Int32 phase);
            private void Update_Key(global::System.Int32 obj, global::System.Int32 phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(this.obj17, obj, null);
                }
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(this.obj18, obj, null);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private partial class MainWindow_obj20_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector,  global::Reclaim.App.MainWindow.IMainWindow_Bindings
        {
            private global::Reclaim.App.Batch dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            private bool removedDataContextHandler = false;

            // Fields for each control that has bindings.
            private global::System.WeakReference obj20;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj21;
            private global::Microsoft.UI.Xaml.Controls.HyperlinkButton obj22;
            private global::Microsoft.UI.Xaml.Controls.HyperlinkButton obj23;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj24;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj25;

            public MainWindow_obj20_Bindings() 
            {
            }
    
            // IComponentConnector.
            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                    case 20:
                        this.obj20 = new global::System.WeakReference(target.As<global::Microsoft.UI.Xaml.Controls.Border>());
                        break;
                    case 21:
                        this.obj21 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 22:
                        this.obj22 = target.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>();
                        break;
                    case 23:
                        this.obj23 = target.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>();
                        break;
                    case 24:
                        this.obj24 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 25:
                        this.obj25 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    default:
                        break;
                }
            }
    
            // IComponentConnector2.
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                return null;
            }
    
            // IMainWindow_Bindings.
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }
            
            // IDataTemplateExtension
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs  args)
            {
                int __retVal = default(int);
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out __retVal);
                return __retVal;
            }
            
            public void ResetTemplate()
            {
                Recycle();
            }
            
            // IDataTemplateComponent
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                switch(phase)
                {
                    case 0:
                        nextPhase = -1;
                        this.SetDataRoot(item);
                        if (!removedDataContextHandler)
                        {
                            removedDataContextHandler = true;
                            if (obj20.Target as global::Microsoft.UI.Xaml.Controls.Border is global::Microsoft.UI.Xaml.Controls.Border element_el)
                            {
                                element_el.DataContextChanged -= DataContextChangedHandler;
                            }
                        }
    
                        initialized = true;
                        break;
                    default:
                        break;
                }
                
                Update_(item.As<global::Reclaim.App.Batch>(), 1 << phase);
            }
            
            
            public void Recycle()
            {
            }
    
            // IMainWindow_Bindings
    
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            
            public void Update()
            {
                this.Update_(dataRoot, NOT_PHASED);
    
                initialized = true;
            }
    
            public void StopTracking()
            {
            }
            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }
    
            /// <summary>
            /// Set dataRoot and update x:Bind's internal data store.
            /// </summary>
            public bool SetDataRoot(global::System.Object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    this.dataRoot = newDataRoot.As<global::Reclaim.App.Batch>();
                    return true;
                }
    
                return false;
            }
    
            // Update methods.
            // Update_(global::Reclaim.App.Batch obj, global::System.Int32 phase);
            private void Update_(global::Reclaim.App.Batch obj, global::System.Int32 phase)
            {
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Detail(obj.Detail, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Folder(obj.Folder, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Amount(obj.Amount, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Title(obj.Title, phase);
                    }
                }
            }
            // Update_Detail(global::System.String obj, global::System.Int32 phase);
            private void Update_Detail(global::System.String obj, global::System.Int32 phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj21, obj, null);
                }
            }
            // Update_Folder(global::System.String obj, global::System.Int32 phase);
            private void Update_Folder(global::System.String obj, global::System.Int32 phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(this.obj22, obj, null);
                }
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(this.obj23, obj, null);
                }
            }
            // Update_Amount(global::System.String obj, global::System.Int32 phase);
            private void Update_Amount(global::System.String obj, global::System.Int32 phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj24, obj, null);
                }
            }
            // Update_Title(global::System.String obj, global::System.Int32 phase);
            private void Update_Title(global::System.String obj, global::System.Int32 phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj25, obj, null);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private partial class MainWindow_obj27_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector,  global::Reclaim.App.MainWindow.IMainWindow_Bindings
        {
            private global::Reclaim.App.StagedItem dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            private bool removedDataContextHandler = false;

            // Fields for each control that has bindings.
            private global::System.WeakReference obj27;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj28;
            private global::Microsoft.UI.Xaml.Controls.HyperlinkButton obj29;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj30;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj31;

            public MainWindow_obj27_Bindings() 
            {
            }
    
            // IComponentConnector.
            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                    case 27:
                        this.obj27 = new global::System.WeakReference(target.As<global::Microsoft.UI.Xaml.Controls.Grid>());
                        break;
                    case 28:
                        this.obj28 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 29:
                        this.obj29 = target.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>();
                        break;
                    case 30:
                        this.obj30 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 31:
                        this.obj31 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    default:
                        break;
                }
            }
    
            // IComponentConnector2.
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                return null;
            }
    
            // IMainWindow_Bindings.
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }
            
            // IDataTemplateExtension
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs  args)
            {
                int __retVal = default(int);
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out __retVal);
                return __retVal;
            }
            
            public void ResetTemplate()
            {
                Recycle();
            }
            
            // IDataTemplateComponent
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                switch(phase)
                {
                    case 0:
                        nextPhase = -1;
                        this.SetDataRoot(item);
                        if (!removedDataContextHandler)
                        {
                            removedDataContextHandler = true;
                            if (obj27.Target as global::Microsoft.UI.Xaml.Controls.Grid is global::Microsoft.UI.Xaml.Controls.Grid element_el)
                            {
                                element_el.DataContextChanged -= DataContextChangedHandler;
                            }
                        }
    
                        initialized = true;
                        break;
                    default:
                        break;
                }
                
                Update_(item.As<global::Reclaim.App.StagedItem>(), 1 << phase);
            }
            
            
            public void Recycle()
            {
            }
    
            // IMainWindow_Bindings
    
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            
            public void Update()
            {
                this.Update_(dataRoot, NOT_PHASED);
    
                initialized = true;
            }
    
            public void StopTracking()
            {
            }
            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }
    
            /// <summary>
            /// Set dataRoot and update x:Bind's internal data store.
            /// </summary>
            public bool SetDataRoot(global::System.Object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    this.dataRoot = newDataRoot.As<global::Reclaim.App.StagedItem>();
                    return true;
                }
    
                return false;
            }
    
            // Update methods.
            // Update_(global::Reclaim.App.StagedItem obj, global::System.Int32 phase);
            private void Update_(global::Reclaim.App.StagedItem obj, global::System.Int32 phase)
            {
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Amount(obj.Amount, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Path(obj.Path, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Short(obj.Short, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Detail(obj.Detail, phase);
                    }
                }
            }
            // Update_Amount(global::System.String obj, global::System.Int32 phase);
            private void Update_Amount(global::System.String obj, global::System.Int32 phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj28, obj, null);
                }
            }
            // Update_Path(global::System.String obj, global::System.Int32 phase);
            private void Update_Path(global::System.String obj, global::System.Int32 phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(this.obj29, obj, null);
                }
            }
            // Update_Short(global::System.String obj, global::System.Int32 phase);
            private void Update_Short(global::System.String obj, global::System.Int32 phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj30, obj, null);
                }
            }
            // Update_Detail(global::System.String obj, global::System.Int32 phase);
            private void Update_Detail(global::System.String obj, global::System.Int32 phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj31, obj, null);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private partial class MainWindow_obj74_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector,  global::Reclaim.App.MainWindow.IMainWindow_Bindings
        {
            private global::Reclaim.App.Finding dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            private bool removedDataContextHandler = false;

            // Fields for each control that has bindings.
            private global::System.WeakReference obj74;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj75;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj76;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj77;

            public MainWindow_obj74_Bindings() 
            {
            }
    
            // IComponentConnector.
            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                    case 74:
                        this.obj74 = new global::System.WeakReference(target.As<global::Microsoft.UI.Xaml.Controls.Button>());
                        break;
                    case 75:
                        this.obj75 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 76:
                        this.obj76 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 77:
                        this.obj77 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    default:
                        break;
                }
            }
    
            // IComponentConnector2.
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                return null;
            }
    
            // IMainWindow_Bindings.
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }
            
            // IDataTemplateExtension
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs  args)
            {
                int __retVal = default(int);
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out __retVal);
                return __retVal;
            }
            
            public void ResetTemplate()
            {
                Recycle();
            }
            
            // IDataTemplateComponent
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                switch(phase)
                {
                    case 0:
                        nextPhase = -1;
                        this.SetDataRoot(item);
                        if (!removedDataContextHandler)
                        {
                            removedDataContextHandler = true;
                            if (obj74.Target as global::Microsoft.UI.Xaml.Controls.Button is global::Microsoft.UI.Xaml.Controls.Button element_el)
                            {
                                element_el.DataContextChanged -= DataContextChangedHandler;
                            }
                        }
    
                        initialized = true;
                        break;
                    default:
                        break;
                }
                
                Update_(item.As<global::Reclaim.App.Finding>(), 1 << phase);
            }
            
            
            public void Recycle()
            {
            }
    
            // IMainWindow_Bindings
    
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            
            public void Update()
            {
                this.Update_(dataRoot, NOT_PHASED);
    
                initialized = true;
            }
    
            public void StopTracking()
            {
            }
            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }
    
            /// <summary>
            /// Set dataRoot and update x:Bind's internal data store.
            /// </summary>
            public bool SetDataRoot(global::System.Object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    this.dataRoot = newDataRoot.As<global::Reclaim.App.Finding>();
                    return true;
                }
    
                return false;
            }
    
            // Update methods.
            // Update_(global::Reclaim.App.Finding obj, global::System.Int32 phase);
            private void Update_(global::Reclaim.App.Finding obj, global::System.Int32 phase)
            {
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Name(obj.Name, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Detail(obj.Detail, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Amount(obj.Amount, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Title(obj.Title, phase);
                    }
                }
            }
            // Update_Name(global::System.String obj, global::System.Int32 phase);
            private void Update_Name(global::System.String obj, global::System.Int32 phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    if (this.obj74.Target as global::Microsoft.UI.Xaml.Controls.Button != null)
                    {
                        Microsoft.UI.Xaml.FrameworkElement element = (Microsoft.UI.Xaml.FrameworkElement)((global::Microsoft.UI.Xaml.FrameworkElement)this.obj74.Target as global::Microsoft.UI.Xaml.Controls.Button);
                        bool isNotNull = element != null;
                        if (isNotNull)
                        {
                            global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(element, obj, null);
                        }
                    }
    
                }
            }
            // Update_Detail(global::System.String obj, global::System.Int32 phase);
            private void Update_Detail(global::System.String obj, global::System.Int32 phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj75, obj, null);
                }
            }
            // Update_Amount(global::System.String obj, global::System.Int32 phase);
            private void Update_Amount(global::System.String obj, global::System.Int32 phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj76, obj, null);
                }
            }
            // Update_Title(global::System.String obj, global::System.Int32 phase);
            private void Update_Title(global::System.String obj, global::System.Int32 phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Reclaim.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj77, obj, null);
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private partial class MainWindow_obj110_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector,  global::Reclaim.App.MainWindow.IMainWindow_Bindings
        {
            private global::Reclaim.App.FolderNode dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            private bool removedDataContextHandler = false;

            // Fields for each control that has bindings.
            private global::System.WeakReference obj110;
            private global::Microsoft.UI.Xaml.Controls.Grid obj111;
            private global::Microsoft.UI.Xaml.Controls.ColumnDefinition obj112;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj114;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj115;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj116;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj117;
            private global::Microsoft.UI.Xaml.Controls.Grid obj118;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj119;
            private global::Microsoft.UI.Xaml.Controls.Border obj120;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj121;
            private global::Microsoft.UI.Xaml.Shapes.Rectangle obj122;
            private global::Microsoft.UI.Xaml.Controls.Border obj123;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj124;
            private global::Microsoft.UI.Xaml.Controls.Border obj125;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj126;
            private global::Microsoft.UI.Xaml.Controls.Border obj127;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj128;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj129;
            private global::Microsoft.UI.Xaml.Controls.ProgressRing obj130;

            private MainWindow_obj110_BindingsTracking bindingsTracking;

            public MainWindow_obj110_Bindings() 
            {
                bindingsTracking = new MainWindow_obj110_BindingsTracking(this);
            }
    
            // IComponentConnector.
            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                    case 110:
                        this.obj110 = new global::System.WeakReference(target.As<global::Microsoft.UI.Xaml.Controls.TreeViewItem>());
                        bindingsTracking.RegisterTwoWayListener_110(this.obj110.Target as global::Microsoft.UI.Xaml.Controls.TreeViewItem);
                        break;
                    case 111:
                        this.obj111 = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                        break;
                    case 112:
                        this.obj112 = target.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>();
                        break;
                    case 114:
                        this.obj114 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 115:
                        this.obj115 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 116:
                        this.obj116 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 117:
                        this.obj117 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 118:
                        this.obj118 = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                        break;
                    case 119:
                        this.obj119 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 120:
                        this.obj120 = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                        break;
                    case 121:
                        this.obj121 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 122:
                        this.obj122 = target.As<global::Microsoft.UI.Xaml.Shapes.Rectangle>();
                        break;
                    case 123:
                        this.obj123 = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                        break;
                    case 124:
                        this.obj124 = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                        break;
                    case 125:
                        this.obj125 = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                        break;
                    case 126:
                        this.obj126 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 127:
                        this.obj127 = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                        break;
                    case 128:
                        this.obj128 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 129:
                        this.obj129 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 130:
                        this.obj130 = target.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>();
                        break;
                    default:
                        break;
                }
            }
    
            // IComponentConnector2.
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                return null;
            }
    
            // IMainWindow_Bindings.
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }
            
            // IDataTemplateExtension
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs  args)
            {
                int __retVal = default(int);
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out __retVal);
                return __retVal;
            }
            
            public void ResetTemplate()
            {
                Recycle();
            }
        }
    }
}
