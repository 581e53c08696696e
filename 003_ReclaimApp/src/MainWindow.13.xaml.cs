using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.Resources;
using WinRT.Interop;

namespace Reclaim.App;

/// <summary>
/// Represents the main window of the application, inheriting from the Window class.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Fixed at compile time, so pointing the help page elsewhere means rebuilding the app.
    /// </summary>
    private const string WhatYouCanGetBackUrl = "https://reclaim.example/GETTING_RECLAIM_BACK.md";
    /// <summary>
    /// Nullable, so every string lookup must cope with no resource manager being available.
    /// </summary>
    private readonly ResourceManager? _resources;
}
