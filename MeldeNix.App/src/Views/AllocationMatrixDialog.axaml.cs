/*
 * Builds a dialog whose data grid gets one column per skill plus a read-only total column, all
 * created in code from the view model's skill list. Each skill column's cell template is fixed to
 * one skill index and binds to that index in the row's Cells collection, so the order of vm.Skills
 * must match the order of each row's Cells. A cell shows one of four things: a summed count on the
 * total row, muted text when the cell is locked or has no questions, or a number input beside an
 * available-count label. Header and cell backgrounds cycle through five colours by column
 * position.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using MeldeNix.App.ViewModels;
using MeldeNix.Core.Services;

namespace MeldeNix.App.Views;

public partial class AllocationMatrixDialog : Window
{
    public AllocationMatrixDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to the parameterless constructor loads the XAML first, so MatrixGrid exists before
    /// columns are appended after any columns the markup declares.
    /// </summary>
    public AllocationMatrixDialog(AllocationMatrixViewModel vm) : this()
    {
        DataContext = vm;

        // Thêm template column cho từng mức độ, mỗi cell là NumericUpDown
        var grid = this.FindControl<DataGrid>("MatrixGrid")!;
        var localizer = Localizer.Instance;
        // For example, three skills give columns for indices 0, 1 and 2, and the total column is
        // then appended last.
        for (int si = 0; si < vm.Skills.Count; si++)
        {
            // The same index is passed as skill index and colour index, so the tint follows the
            // column's position.
            var col = new DataGridTemplateColumn
            {
                Header = BuildSkillHeader(vm.Skills[si].Ten, si),
                CellTemplate = BuildSkillCellTemplate(si, si),
                Width = new DataGridLength(132),
            };
            grid.Columns.Add(col);
        }
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = new TextBlock
            {
                Text = localizer["matrix_col_total"],
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
            },
            Width = new DataGridLength(96),
            IsReadOnly = true,
            CellTemplate = BuildTotalCellTemplate(),
        });
    }

    private static Avalonia.Controls.Templates.IDataTemplate BuildTotalCellTemplate()
    {
        // The template binds TotalSummary on the row itself. Only the total row is bold, and a
        // null row gets normal weight.
        return new Avalonia.Controls.Templates.FuncDataTemplate<PartRow>((row, _) =>
        {
            return new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                FontWeight = row is not null && row.IsTotal ? FontWeight.SemiBold : FontWeight.Normal,
                Foreground = Brushes.Black,
                [!TextBlock.TextProperty] = new Binding("TotalSummary"),
            };
        });
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private static Control BuildSkillHeader(string skillName, int index)
    {
        var palette = new[]
        {
            ("#E6EEF9", "#254A8A"),
            ("#E8F4E5", "#315D2B"),
            ("#F7EAD2", "#7A4815"),
            ("#EEE7F8", "#4B3388"),
            ("#F8E1E9", "#87304F"),
        };
        // The modulo wraps the palette, so the sixth skill (index 5) reuses the first colour pair.
        // The header text shows the 1-based position, so index 0 shows "(1)".
        var (background, foreground) = palette[index % palette.Length];
        return new Border
        {
            Background = Brush.Parse(background),
            Padding = new Avalonia.Thickness(10, 8),
            Child = new TextBlock
            {
                Text = $"{skillName}\n({index + 1})",
                Foreground = Brush.Parse(foreground),
                FontWeight = FontWeight.SemiBold,
                FontSize = 16,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
            },
        };
    }

    private static Avalonia.Controls.Templates.IDataTemplate BuildSkillCellTemplate(int skillIndex, int colorIndex)
    {
        // Uses the same five-step cycle as the header palette, so each cell's tint matches its
        // column header.
        var background = Brush.Parse(new[] { "#F5F8FE", "#F6FBF5", "#FEFAF2", "#FBF8FF", "#FFF7FA" }[colorIndex % 5]);
        var loc = Localizer.Instance;
        return new Avalonia.Controls.Templates.FuncDataTemplate<PartRow>((row, _) =>
        {
            // Returning null leaves the cell empty when a row has fewer cells than there are skill
            // columns.
            if (row is null || skillIndex >= row.Cells.Count) return null;
            var cell = row.Cells[skillIndex];

            Control SurfaceCell(Control child) => new Border
            {
                Background = background,
                Padding = new Avalonia.Thickness(6, 6),
                Child = child,
            };

            // The total row shows a read-only bound count with a " câu" suffix instead of an
            // input.
            if (row.IsTotal)
            {
                var tb = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 15,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    Foreground = Brushes.Black,
                    [!TextBlock.TextProperty] = new Binding($"Cells[{skillIndex}].SoCau") { StringFormat = "{0} câu" },
                };
                return SurfaceCell(tb);
            }

            // Lock info
            if (cell.IsLockedByOther)
            {
                return SurfaceCell(MutedCellText(cell.OwnedByOther));
            }
            // An empty cell inside the current section still falls through to an input.
            if (cell.TongSoCau == 0 && !cell.InCurrentSection)
            {
                return SurfaceCell(MutedCellText(loc["matrix_cell_no_questions"]));
            }

            // The input accepts whole numbers from 0 to 999. It is not limited to TongSoCau, which
            // appears only as the "/N" label.
            var input = new NumericUpDown
            {
                Minimum = 0,
                Maximum = 999,
                Increment = 1,
                FormatString = "0",
                MinWidth = 0,
                ShowButtonSpinner = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Avalonia.Thickness(4, 2),
            };
            // The binding is two-way, so edits are written back to RequestedInput on the cell at
            // this skill index.
            input[!NumericUpDown.ValueProperty] = new Binding($"Cells[{skillIndex}].RequestedInput") { Mode = BindingMode.TwoWay };

            var totalLabel = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 14,
                Margin = new Avalonia.Thickness(5, 0, 0, 0),
                Foreground = Brushes.Black,
                [!TextBlock.TextProperty] = new Binding($"Cells[{skillIndex}].TongSoCau") { StringFormat = "/{0}" },
            };
            Avalonia.Controls.DockPanel.SetDock(totalLabel, Dock.Right);

            var panel = new Avalonia.Controls.DockPanel
            {
                LastChildFill = true,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The label is docked right and added first, so the input, as the last child, fills
            // the remaining width through LastChildFill.
            panel.Children.Add(totalLabel);
            panel.Children.Add(input);

            return SurfaceCell(panel);
        });
    }

    /// <summary>
    /// Returns grey, centred, wrapping text that is used for every cell that cannot be edited.
    /// </summary>
    internal static TextBlock MutedCellText(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = Brush.Parse("#8C9097"),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }
}
