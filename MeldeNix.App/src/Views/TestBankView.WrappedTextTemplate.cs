/*
 * Supplies one shared template that shows any item as wrapping text coloured from a theme
 * resource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MeldeNix.Core.Models;
using MeldeNix.App.ViewModels;

namespace MeldeNix.App.Views
{
    public partial class TestBankView : UserControl
    {
        private static readonly FuncDataTemplate<object> WrappedTextTemplate = new FuncDataTemplate<object>(
            (item, scope) =>
            {
                var text = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap
                };
                // A pathless Binding targets the data context itself, so the item's string form is
                // shown.
                text.Bind(TextBlock.TextProperty, new Binding());
                // The resource observable keeps the colour current if the resource changes.
                text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("Brush.Text1"));
                return text;
            });
    }
}
