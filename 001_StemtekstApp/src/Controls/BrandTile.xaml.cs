using System.Windows.Controls;

namespace Stemtekst.App.Controls;

/// <summary>
/// Small "Stemtekst" wordmark tile.
/// </summary>
internal sealed partial class BrandTile : UserControl
{
    /// <summary>
    /// All text and styling live in the XAML; this class only loads it.
    /// </summary>
    public BrandTile() => InitializeComponent();
}
