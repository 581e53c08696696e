using Microsoft.UI.Xaml;

namespace Reclaim.App;

// Stands in for the window while its partials are out of the build (they join it on their own,
// and this file then goes): App opens an empty window meanwhile.
public sealed partial class MainWindow : Window { }
