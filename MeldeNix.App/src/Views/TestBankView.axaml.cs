using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using MeldeNix.Core.Models;
using MeldeNix.App.ViewModels;

namespace MeldeNix.App.Views;

/// <summary>
/// The question-bank page: the group tree on the left, the parts grid on the right.
/// </summary>
public partial class TestBankView : UserControl
{
    private TestBankViewModel? _vm;

    public TestBankView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// One count column per skill, after the fixed columns; rebuilt whenever the bank's skills
    /// are replaced.
    /// </summary>
    protected override void OnDataContextChanged(System.EventArgs e)
    {
        if (_vm != null) _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = DataContext as TestBankViewModel;
        if (_vm != null) _vm.PropertyChanged += OnVmPropertyChanged;
        BuildSkillColumns();
        base.OnDataContextChanged(e);
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TestBankViewModel.Skills)) BuildSkillColumns();
    }

    private void BuildSkillColumns()
    {
        var grid = this.FindControl<DataGrid>("PartsGrid")!;
        foreach (var old in grid.Columns.Where(c => c.Tag is Skill).ToList())
            grid.Columns.Remove(old);
        if (_vm == null) return;
        foreach (var skill in _vm.Skills)
        {
            // QuestionCounter keeps the counts under trimmed, lower-cased skill codes.
            var ma = skill.Ma.Trim().ToLowerInvariant();
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Tag = skill,
                Header = skill.Ten,
                Width = new DataGridLength(90),
                CellTemplate = new FuncDataTemplate<TestPart>((_, _) => new TextBlock
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!TextBlock.TextProperty] = new Binding
                    {
                        Converter = SkillCountConverter.Instance,
                        ConverterParameter = ma,
                    },
                }),
            });
        }
    }

    /// <summary>
    /// Any key press refreshes the group-filter banner.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Any key press shows the category banner; the key is not inspected and the event is not
        // marked handled.
        if (DataContext is TestBankViewModel vm)
        {
            vm.ShowCategoryBanner();
        }
        // Base handling still runs afterwards, so key routing continues as usual.
        base.OnKeyDown(e);
    }
}
