/*
 * Sets up the structure editor window: item templates for its sections, messages and hints lists
 * are built in code, then the view model becomes the data context.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using MeldeNix.App.ViewModels;
using MeldeNix.Core.Models;

namespace MeldeNix.App.Views
{
    public partial class TestStructureEditorWindow : Window
    {
        public TestStructureEditorWindow()
        {
            InitializeComponent();
            SectionsList.ItemTemplate = new FuncDataTemplate<StructureDetail>((_, _) => BuildSectionRow());
            MessagesList.ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildMessageItem());
            HintsList.ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildHintItem());
        }

        /// <summary>
        /// Chains to this(), so the templates are in place before the view model is bound.
        /// </summary>
        public TestStructureEditorWindow(TestStructureEditorViewModel vm) : this()
        {
            DataContext = vm;
        }
    }
}
