/*
 * Dialog window that loads its markup and can bind a SkillManagerViewModel as its data context.
 */
using Avalonia.Controls;
using MeldeNix.App.ViewModels;

namespace MeldeNix.App.Views;

public partial class SkillManagerDialog : Window
{
    public SkillManagerDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so the markup is loaded before DataContext is assigned.
    /// </summary>
    public SkillManagerDialog(SkillManagerViewModel vm) : this()
    {
        DataContext = vm;
    }
}
