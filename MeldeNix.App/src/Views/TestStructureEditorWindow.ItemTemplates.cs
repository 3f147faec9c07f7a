using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using MeldeNix.App.Localization;

namespace MeldeNix.App.Views
{
    public partial class TestStructureEditorWindow : Window
    {
        /// <summary>
        /// Wrapped text line bound to the item itself.
        /// </summary>
        private static Control BuildMessageItem()
        {
            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13
            };
            // An empty Binding binds to the item itself, here the message string.
            text.Bind(TextBlock.TextProperty, new Binding());
            // A resource observable keeps the brush in step with theme changes.
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("Brush.Text1"));
            return text;
        }

        /// <summary>
        /// Hint line: wrapped text bound to the item itself.
        /// </summary>
        private static Control BuildHintItem()
        {
            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13
            };
            // An empty Binding binds to the item itself, here the hint string.
            text.Bind(TextBlock.TextProperty, new Binding());
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("Brush.Text1"));
            return text;
        }

        /// <summary>
        /// Card for one section row with error marker, name, percentage and score.
        /// </summary>
        private static Control BuildSectionRow()
        {
            var card = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 8),
                Margin = new Thickness(0, 0, 0, 6)
            };
            card.Classes.Add("sectionCard");
            // The "error" class follows HasValidationError, so styles can mark invalid sections.
            card.BindClass("error", new Binding("HasValidationError"), null);
            card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("Brush.Border"));
            card.Bind(Border.BackgroundProperty, card.GetResourceObservable("Brush.Surface2"));

            // Column 0 is the 4-pixel error bar across both rows, column 1 the name, and column 2
            // the percentage.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("4,*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnSpacing = 8,
                RowSpacing = 5
            };
            card.Child = grid;

            var errorBar = new Border
            {
                Width = 4,
                CornerRadius = new CornerRadius(2)
            };
            Grid.SetRow(errorBar, 0);
            Grid.SetRowSpan(errorBar, 2);
            Grid.SetColumn(errorBar, 0);
            errorBar.Classes.Add("errorBar");
            errorBar.BindClass("error", new Binding("HasValidationError"), null);
            errorBar.Bind(Border.BackgroundProperty, errorBar.GetResourceObservable("Brush.Accent"));
            grid.Children.Add(errorBar);

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            Grid.SetRow(header, 0);
            Grid.SetColumn(header, 1);
            grid.Children.Add(header);

            var warning = new TextBlock
            {
                Text = "⚠",
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            warning.Bind(Visual.IsVisibleProperty, new Binding("HasValidationError"));
            warning.Bind(TextBlock.ForegroundProperty, warning.GetResourceObservable("Brush.Danger"));
            // The warning's tooltip is localized like the other labels.
            SetLocalized(warning, ToolTip.TipProperty, "editor_alloc_row_error_tip");
            header.Children.Add(warning);

            var name = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            name.Bind(TextBlock.TextProperty, new Binding("Ten"));
            header.Children.Add(name);

            var percent = new TextBlock
            {
                MinWidth = 42,
                TextAlignment = TextAlignment.Right,
                FontWeight = FontWeight.SemiBold
            };
            Grid.SetRow(percent, 0);
            Grid.SetColumn(percent, 2);
            percent.Bind(TextBlock.TextProperty, new Binding("PercentText"));
            grid.Children.Add(percent);

            var details = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            Grid.SetRow(details, 1);
            Grid.SetColumn(details, 1);
            // The score line spans the name and percentage columns.
            Grid.SetColumnSpan(details, 2);
            grid.Children.Add(details);

            var scoreLabel = new TextBlock();
            scoreLabel.Classes.Add("caption");
            SetLocalized(scoreLabel, TextBlock.TextProperty, "editor_col_section_score");
            details.Children.Add(scoreLabel);

            var scoreValue = new TextBlock();
            scoreValue.Classes.Add("caption");
            scoreValue.Bind(TextBlock.TextProperty, new Binding("Diem"));
            details.Children.Add(scoreValue);

            return card;
        }

        /// <summary>
        /// TExtension may yield a binding, which is bound, or a plain value, which is set once.
        /// </summary>
        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            object value = new TExtension(key).ProvideValue(null);
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
