using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MeldeNix.App.Views;

/// <summary>
/// Code-behind of <see cref="MixTestView"/>. The layout and its bindings
/// live in <c>MixTestView.axaml</c>.
/// </summary>
public partial class MixTestView : UserControl
{
    public MixTestView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loads the compiled MixTestView.axaml into this control; the layout has no controls until it
    /// runs.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
