/*
 * Exercises the question-bank page through TestBankViewModel and the modal dialogs its commands
 * open, on a headless Avalonia platform. Each test uses its own temp folder as the bank, so state
 * carries between two opens only through what the bank writes there: explicit saves, the autosave
 * and backups. A dialog-driven command is started without await, and the dispatcher is pumped
 * until the dialog appears among the owner's owned windows. The test then fills in the dialog's
 * view model, confirms it and awaits the command. Question tables are written as .docx with the
 * skill code in the sixth column.
 */
using Xunit;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using MeldeNix.App.Services;
using MeldeNix.App.ViewModels;
using MeldeNix.App.Views;
using MeldeNix.Core.Models;

namespace MeldeNix.Tests;

/// <summary>The question bank page, driven through its view model and the dialogs it opens.</summary>
public class BankTests
{
    /// <summary>
    /// A shown plain window that owns the dialogs; the helpers find each dialog through its
    /// OwnedWindows.
    /// </summary>
    static Window Owner()
    {
        var w = new Window { Width = 900, Height = 600 };
        w.Show();
        return w;
    }

    /// <summary>
    /// InitializeAsync loads the bank from the folder and must complete before the commands are
    /// used.
    /// </summary>
    static async Task<TestBankViewModel> Open(string folder)
    {
        var vm = new TestBankViewModel(folder);
        await vm.InitializeAsync();
        return vm;
    }

    /// <summary>Runs a command that opens a modal dialog over <paramref name="owner"/>, answers it, and waits for the command.</summary>
    static async Task Answer<TDialog, TVm>(Window owner, Func<Task> command, Action<TDialog, TVm> answer) where TDialog : Window
    {
        // Started but not awaited, because the command only finishes once its dialog has closed.
        var task = command();
        Dispatcher.UIThread.RunJobs();
        // Single fails the test unless exactly one dialog of this type is open.
        var dialog = owner.OwnedWindows.OfType<TDialog>().Single();
        answer(dialog, (TVm)dialog.DataContext!);
        await task;
    }

    /// <summary>Answers a ConfirmDialog with its default (yes) button.</summary>
    static Task Confirm(Window owner, Func<Task> command) =>
        Answer<Window, object?>(owner, command, (d, _) => d.GetLogicalDescendants().OfType<Button>().First(b => b.IsDefault)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));

    /// <summary>
    /// Answers a name-entry dialog, used both to rename a part and to add a group: it sets Ten and
    /// presses OK.
    /// </summary>
    static Task NameDialog(Window owner, Func<Task> command, string name) =>
        Answer<EditPartDialog, EditPartViewModel>(owner, command, (d, v) => { v.Ten = name; v.OkCommand.Execute(d); });

    /// <summary>A converted question table: header row, then one question row per skill code (column 5).</summary>
    static void WriteQuestionTable(string file, params string[] skills)
    {
        static W.TableCell Cell(string text) => new(new W.Paragraph(new W.Run(new W.Text(text))));
        var table = new W.Table(new W.TableRow(Cell("STT"), Cell("Mã"), Cell("Nội dung"), Cell("Đáp án"), Cell("Loại"), Cell("Mức độ")));
        for (int i = 0; i < skills.Length; i++)
            table.Append(new W.TableRow(Cell($"{i + 1}"), Cell($"CH{i + 1}"), Cell($"Câu hỏi {i + 1}"), Cell("A"), Cell(""), Cell(skills[i])));
        using var doc = WordprocessingDocument.Create(file, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        doc.AddMainDocumentPart().Document = new W.Document(new W.Body(table));
    }

    [AvaloniaFact]
    public async Task Bank_job_add_rename_move_to_new_group_save_and_reopen_keeps_all()
    {
        var folder = Directory.CreateTempSubdirectory("banktest").FullName;
        var file = Path.Combine(folder, "chuong1.docx");
        WriteQuestionTable(file, "1", "1", "2");
        var owner = Owner();
        var vm = await Open(folder);

        await Answer<NewPartDialog, NewPartDialogViewModel>(owner, () => vm.AddPartCommand.ExecuteAsync(owner),
            (d, v) => { v.Ten = "Chương 1"; v.TenTep = file; v.OkCommand.Execute(d); });
        var part = Assert.Single(vm.Parts);
        // The three rows written above give three questions, two at skill "1" and one at skill
        // "2".
        Assert.Equal((3, 2, 1), (part.SoCau, part.SkillCounts["1"], part.SkillCounts["2"]));
        await NameDialog(owner, () => vm.RenamePartCommand.ExecuteAsync(owner), "Chương một");
        await NameDialog(owner, () => vm.AddGroupCommand.ExecuteAsync(owner), "Đại số");
        // Parts lists the selected group's parts, so after the new group is added it is empty
        // until the root is selected again below.
        Assert.Empty(vm.Parts);
        vm.SelectedGroup = vm.GroupTree[0];
        vm.SelectedPart = part;
        // In the selection dialog Tree[0] is the root, and its only child is the group just added.
        await Answer<SelectGroupDialog, SelectGroupViewModel>(owner, () => vm.MoveToGroupCommand.ExecuteAsync(owner),
            (d, v) => { v.SelectedNode = v.Tree[0].Children.Single(); v.OkCommand.Execute(d); });
        // The save writes the bank to the folder, and the second view model below reads it back
        // from there.
        vm.SaveCommand.Execute(null);

        var again = await Open(folder);
        // Recovery completes at once, without a dialog, because the explicit save left no unsaved
        // change.
        Assert.True(again.TryRecoverAutosaveAsync(owner).IsCompleted);
        var group = Assert.Single(again.GroupTree[0].Children);
        var kept = Assert.Single(again.Parts);
        // The part keeps its new name, its Nhom matches the group's Ma, and its question and skill
        // counts survive the reopen.
        Assert.Equal(("Đại số", "Chương một", group.Ma, 3, 1), (group.Ten, kept.Ten, kept.Nhom, kept.SoCau, kept.SkillCounts["2"]));
        again.SelectedGroup = again.GroupTree[0].Children.Single();
        Assert.Single(again.Parts);
        // With the group selected, a banner appears whose text names that group.
        Assert.True(again.IsCategoryBannerVisible);
        Assert.Contains("Đại số", again.CategoryBannerText);
    }

    [AvaloniaFact]
    public async Task Adding_an_essay_part_counts_the_rows_of_a_four_column_table()
    {
        var folder = Directory.CreateTempSubdirectory("banktest").FullName;
        var file = Path.Combine(folder, "tuluan.docx");
        static W.TableCell Cell(string text) => new(new W.Paragraph(new W.Run(new W.Text(text))));
        using (var doc = WordprocessingDocument.Create(file, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Table(new[] { "STT", "1", "2" }
                .Select(n => new W.TableRow(Cell(n), Cell("TL" + n), Cell("Câu hỏi " + n), Cell("Đáp án"))))));
        var owner = Owner();
        var vm = await Open(folder);

        await Answer<NewPartDialog, NewPartDialogViewModel>(owner, () => vm.AddPartCommand.ExecuteAsync(owner),
            (d, v) => { v.Ten = "Tự luận"; v.TenTep = file; v.SelectedLoai = v.LoaiOptions[0]; v.OkCommand.Execute(d); });
        Assert.Equal(2, Assert.Single(vm.Parts).SoCau);
    }

    [AvaloniaFact]
    public async Task Autosave_is_offered_at_reopen_and_yes_brings_the_change_back()
    {
        var folder = Directory.CreateTempSubdirectory("banktest").FullName;
        var owner = Owner();
        var vm = await Open(folder);
        // No explicit save follows, so only the autosave holds the new group.
        await NameDialog(owner, () => vm.AddGroupCommand.ExecuteAsync(owner), "Hình học");

        var again = await Open(folder);
        // The reopened bank shows the last saved state, which does not contain the group.
        Assert.Empty(again.GroupTree[0].Children);
        // Answering yes to the recovery prompt loads the autosaved state back.
        await Confirm(owner, () => again.TryRecoverAutosaveAsync(owner));
        Assert.Equal("Hình học", Assert.Single(again.GroupTree[0].Children).Ten);
    }

    [AvaloniaFact]
    public async Task Restore_backup_brings_back_an_earlier_saved_state()
    {
        var folder = Directory.CreateTempSubdirectory("banktest").FullName;
        var owner = Owner();
        var vm = await Open(folder);
        await NameDialog(owner, () => vm.AddGroupCommand.ExecuteAsync(owner), "A");
        vm.SaveCommand.Execute(null);
        await NameDialog(owner, () => vm.AddGroupCommand.ExecuteAsync(owner), "B");
        // Two saves: the first holds group A, the second holds A and B.
        vm.SaveCommand.Execute(null);

        await Answer<RestoreBackupDialog, RestoreBackupViewModel>(owner, () => vm.RestoreBackupCommand.ExecuteAsync(owner),
            (d, v) => { v.Selected = v.Backups[^1]; v.RestoreCommand.Execute(d); });
        Assert.Equal(new[] { "A" }, vm.GroupTree[0].Children.Select(g => g.Ten));
    }

    [AvaloniaFact]
    public async Task Parts_grid_shows_a_moved_part_in_place_selected_and_counts_capitalised_skill_codes()
    {
        var folder = Directory.CreateTempSubdirectory("banktest").FullName;
        // The skill is declared as "NB" while part B counts it under "nb". B's row must still show
        // 7.
        var bank = new TestBank { Skills = { new Skill { Ma = "NB", Ten = "Nhận biết" } } };
        bank.Parts.Add(new TestPart { Ma = "1", Ten = "A" });
        bank.Parts.Add(new TestPart { Ma = "2", Ten = "B", SoCau = 9, SkillCounts = { ["nb"] = 7 } });
        // The bank is written straight through the store, with no dialogs involved.
        new MeldeNix.Core.Persistence.TestBankStore(folder).Save(bank);
        var vm = await Open(folder);
        var window = new Window { Width = 900, Height = 600, Content = new TestBankView { DataContext = vm } };
        window.Show();
        var grid = window.GetVisualDescendants().OfType<DataGrid>().Single(g => g.Name == "PartsGrid");
        // Returns the names of visible rows from top to bottom. The grid can hide rows it is not
        // using, so IsVisible and Bounds.Y give the order on screen.
        string[] Shown()
        {
            Dispatcher.UIThread.RunJobs();
            return grid.GetVisualDescendants().OfType<DataGridRow>().Where(r => r.IsVisible).OrderBy(r => r.Bounds.Y)
                .Select(r => ((TestPart)r.DataContext!).Ten).ToArray();
        }
        Assert.Equal(new[] { "A", "B" }, Shown());

        // Selecting in the grid makes B the part the move commands act on. Moving it up gives B, A
        // and keeps B selected.
        grid.SelectedItem = vm.Parts[1];
        vm.MovePartUpCommand.Execute(null);
        Assert.Equal(new[] { "B", "A" }, Shown());
        Assert.Equal("B", ((TestPart)grid.SelectedItem!).Ten);
        vm.MovePartDownCommand.Execute(null);
        Assert.Equal(new[] { "A", "B" }, Shown());
        // Moves reach the autosave: after moving up and then down, the stored order is A, B again.
        Assert.Equal(new[] { "A", "B" }, new MeldeNix.Core.Persistence.TestBankStore(folder).LoadAutosave()!.Parts.Select(p => p.Ten));

        var row = grid.GetVisualDescendants().OfType<DataGridRow>().Single(r => ((TestPart)r.DataContext!).Ten == "B");
        // The count 7 stored under "nb" shows in B's row even though the skill was declared as
        // "NB".
        Assert.Contains(row.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "7");
    }

    [AvaloniaFact]
    public async Task Removing_a_structure_shows_undo_in_the_list_and_undo_brings_it_back_into_the_bank()
    {
        var folder = Directory.CreateTempSubdirectory("banktest").FullName;
        var bank = new TestBank();
        var s = new TestStructure { Ma = "s1", Ten = "Giữa kỳ" };
        bank.Structures.Add(s);
        bank.Details.AddRange(new[] { new StructureDetail { Ma = "s1", Ten = "I", SoLuong = 2 }, new StructureDetail { Ma = "s1", Ten = "II", SoLuong = 1 } });
        new MeldeNix.Core.Persistence.TestBankStore(folder).Save(bank);
        var owner = Owner();
        // Toasts are attached to the owner, yet the undo card is expected inside the list dialog.
        ToastService.AttachTo(owner);
        var vm = await Open(folder);

        // The list dialog stays open until it is cancelled, so its task is awaited only at the
        // end.
        var opened = vm.TestStructuresCommand.ExecuteAsync(owner);
        Dispatcher.UIThread.RunJobs();
        var list = owner.OwnedWindows.OfType<TestStructuresListDialog>().Single();
        var lvm = (TestStructuresListViewModel)list.DataContext!;
        lvm.SelectedStructure = lvm.Structures[0];
        await Confirm(list, () => lvm.RemoveStructureCommand.ExecuteAsync(list));
        Assert.Empty(lvm.Structures);

        Dispatcher.UIThread.RunJobs();
        // No card appears on the owner; the undo notification shows inside the list dialog.
        Assert.Empty(owner.GetVisualDescendants().OfType<NotificationCard>());
        var card = list.GetVisualDescendants().OfType<NotificationCard>().Single();
        // TranslatePoint maps the card's centre into list coordinates. A left click there triggers
        // the undo.
        list.MouseDown(card.TranslatePoint(new(card.Bounds.Width / 2, card.Bounds.Height / 2), list)!.Value, MouseButton.Left);
        Assert.Equal("Giữa kỳ", Assert.Single(lvm.Structures).Ten);
        // Cancel closes the list, which lets the opened task complete.
        lvm.CancelCommand.Execute(list);
        await opened;

        // The autosave holds the restored structure and both of its details, in their original
        // order.
        var saved = new MeldeNix.Core.Persistence.TestBankStore(folder).LoadAutosave()!;
        Assert.Equal("s1", Assert.Single(saved.Structures).Ma);
        Assert.Equal(new[] { "I", "II" }, saved.Details.Select(d => d.Ten));
    }

    [AvaloniaFact]
    public async Task An_empty_bank_asks_for_skills_and_Bloom_seeding_fills_five_columns()
    {
        var owner = Owner();
        var vm = await Open(Directory.CreateTempSubdirectory("banktest").FullName);
        var view = new TestBankView { DataContext = vm };
        // A fresh bank has no skills, so it asks for them to be declared.
        Assert.True(vm.NeedsSkillDeclaration);

        await Answer<SkillManagerDialog, SkillManagerViewModel>(owner, () => vm.ManageSkillsCommand.ExecuteAsync(owner),
            (d, v) => { v.SeedBloomCommand.Execute(null); v.OkCommand.Execute(d); });
        Assert.Equal(5, vm.Skills.Count);
        Assert.False(vm.NeedsSkillDeclaration);
        // The grid adds one column per skill, tagged with its Skill, so five such columns appear.
        Assert.Equal(5, view.FindControl<DataGrid>("PartsGrid")!.Columns.Count(c => c.Tag is Skill));
    }
}
