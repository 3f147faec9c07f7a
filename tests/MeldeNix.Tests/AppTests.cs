/*
 * Drives the desktop app headlessly through its real windows and view models: the start screen's
 * recent-folder list, the settings window, the mixing page, the convert tools dialog and the
 * start-up registration check. The tests share process-wide state through AppServices, such as the
 * recent-folder store, configs.json, the loaded language and the licence path. Each test therefore
 * writes what it needs first or restores it in a finally block. Helpers build small .docx inputs
 * with the OpenXML SDK, show windows and pump the UI dispatcher, because headless Avalonia runs
 * queued UI work only when RunJobs is called.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using MeldeNix.App.Services;
using MeldeNix.App.ViewModels;
using MeldeNix.App.Views;
using MeldeNix.Core.Services;
using Xunit;

namespace MeldeNix.Tests;

/// <summary>The program's start, start screen, settings, mixing page and convert tools, headless.</summary>
public class AppTests
{
    /// <summary>
    /// Creates a Word document whose body holds exactly the given elements. Disposing the package
    /// at the end of the using writes it to disk before the analyser or converter opens it.
    /// </summary>
    static void WriteDocx(string file, params OpenXmlElement[] body)
    {
        using var doc = WordprocessingDocument.Create(file, WordprocessingDocumentType.Document);
        doc.AddMainDocumentPart().Document = new W.Document(new W.Body(body));
    }

    /// <summary>
    /// Space = Preserve keeps leading and trailing spaces inside the text, so each line is read
    /// back exactly as written.
    /// </summary>
    static W.Paragraph Para(string text) => new(new W.Run(new W.Text(text) { Space = SpaceProcessingModeValues.Preserve }));

    /// <summary>A question table as the converter writes it: header, then one multiple-choice row per question.</summary>
    static void WriteQuestionTable(string file, int count)
    {
        // One paragraph per string, so the question cell carries the stem and its four option
        // lines as separate paragraphs.
        static W.TableCell Cell(params string[] paras) => new(paras.Select(Para));
        // Header row with six columns: number, code, content, key, type and level. Every data row
        // below follows the same layout.
        var table = new W.Table(new W.TableRow(Cell("STT"), Cell("Mã"), Cell("Nội dung"), Cell("Đáp án"), Cell("Loại"), Cell("Mức độ")));
        // For count = 4 this appends rows 1 to 4 with codes CH.0001 to CH.0004, key "A", an empty
        // type and level "1".
        for (int i = 1; i <= count; i++)
            table.Append(new W.TableRow(Cell(i.ToString()), Cell($"CH.{i:0000}"),
                Cell($"Câu hỏi số {i}?", "A. một", "B. hai", "C. ba", "D. bốn"), Cell("A"), Cell(""), Cell("1")));
        WriteDocx(file, table);
    }

    /// <summary>
    /// Polls the condition every 25 ms, up to 400 times (about 10 seconds). After each delay it
    /// runs pending dispatcher jobs, so background work that posts back to the UI thread can
    /// finish. The final assert makes a timeout fail the test instead of hanging it.
    /// </summary>
    static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 400 && !done(); i++)
        {
            await Task.Delay(25);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(done());
    }

    /// <summary>
    /// Shows the window and runs queued UI jobs, so its layout, bindings and first page exist
    /// before the test inspects the visual tree.
    /// </summary>
    static Window Shown(Window w)
    {
        w.Show();
        Dispatcher.UIThread.RunJobs();
        return w;
    }

    [AvaloniaFact]
    public async Task Start_screen_lists_recent_folders_and_removing_one_after_the_confirm_drops_it()
    {
        string a = Directory.CreateTempSubdirectory("bankA").FullName, b = Directory.CreateTempSubdirectory("bankB").FullName;
        var store = AppServices.RecentFolders;
        // Loading before Touch keeps entries already in the shared store. For that reason only the
        // first two entries are compared below.
        store.Load();
        store.Touch(a);
        store.Touch(b);
        store.Save();
        var shell = Shown(new ShellWindow());
        var start = Assert.IsType<StartScreenViewModel>(((ShellViewModel)shell.DataContext!).CurrentPage);
        // a was touched first and b second, so b leads the list and a follows it.
        Assert.Equal(new[] { b, a }, start.Recent.Select(r => r.Path).Take(2));
        Assert.Contains(shell.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == a);

        // The headless platform has no desktop lifetime and refuses one after setup; the start screen takes its
        // dialogs' owner from the lifetime's MainWindow, so one is put in place for this test.
        var lifetime = typeof(Application).GetField("_applicationLifetime", BindingFlags.Instance | BindingFlags.NonPublic)!;
        lifetime.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = shell });
        try
        {
            // Recent[1] is folder a. The command waits on a confirm dialog, so it is started
            // without await, and RunJobs lets the dialog open as an owned window.
            var removing = start.RemoveRecentCommand.ExecuteAsync(start.Recent[1]);
            Dispatcher.UIThread.RunJobs();
            var confirm = Assert.Single(shell.OwnedWindows);
            // Raising ClickEvent on the "Có" button runs its handlers without any pointer input
            // and answers the confirm.
            confirm.GetLogicalDescendants().OfType<Button>().First(x => (string?)x.Content == "Có")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await removing;
        }
        finally { lifetime.SetValue(Application.Current, null); }

        // Reloading from disk shows that the removal was saved, not only dropped from the view
        // model.
        store.Load();
        Assert.DoesNotContain(a, store.Entries);
        Assert.Contains(b, store.Entries);
        Assert.DoesNotContain(start.Recent, r => r.Path == a);
    }

    [AvaloniaFact]
    public async Task Settings_window_saves_language_and_organisation_and_the_UI_text_follows_the_language()
    {
        // Starts from Vietnamese, so the later change of the title to English can only come from
        // the settings window.
        AppServices.LoadLanguage("vi");
        var shell = Shown(new ShellWindow());
        Assert.Equal(Localizer.Instance["app_title"], shell.Title);
        var vm = new SelectLanguageViewModel(AppServices.Configs, AppServices.Languages);
        await vm.InitializeAsync("vi");
        var window = Shown(new SelectLanguageWindow(vm));
        try
        {
            vm.SelectedLanguage = vm.Languages.Single(l => l.Code == "en");
            vm.Organization = "Trường THPT Số 1";
            // OkCommand receives the window so it can close it. The saved values and the new
            // language are checked right after the queued jobs run.
            vm.OkCommand.Execute(window);
            Dispatcher.UIThread.RunJobs();

            // Reads configs.json straight from SettingPath rather than through Configs, which
            // proves the values reached disk.
            using var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppServices.SettingPath, "configs.json")));
            Assert.Equal("en", saved.RootElement.GetProperty("Language").GetString());
            Assert.Equal("Trường THPT Số 1", saved.RootElement.GetProperty("Organization").GetString());
            Assert.Equal("MeldeNix - Exam mixer", shell.Title);
        }
        finally
        {
            // Puts Vietnamese back both in the saved config and in the loaded language, since
            // other tests assert Vietnamese texts and share these services.
            AppServices.Configs.Current.Language = "vi";
            AppServices.Configs.Save("configs.json");
            AppServices.LoadLanguage("vi");
        }
        Dispatcher.UIThread.RunJobs();
        // The title returns to Vietnamese without reopening the window, so it follows the language
        // in both directions.
        Assert.Equal("MeldeNix - Trộn đề thi", shell.Title);
    }

    [AvaloniaFact]
    public async Task Mixing_page_analyses_the_source_and_Mix_writes_the_versions()
    {
        AppServices.LoadLanguage("vi");
        var dir = Directory.CreateTempSubdirectory("mixpage").FullName;
        var source = Path.Combine(dir, "de.docx");
        WriteQuestionTable(source, 4);
        var shell = Shown(new ShellWindow());
        // ShellViewModel.Current refers to the shell created just above. ShowMixTest swaps its
        // CurrentPage to the mixing page.
        ShellViewModel.Current!.ShowMixTest();
        var vm = Assert.IsType<MixTestViewModel>(ShellViewModel.Current.CurrentPage);
        vm.TestCount = 2;
        vm.OutputFolder = Path.Combine(dir, "out");
        vm.SourceFile = source;
        // Setting SourceFile starts an analysis, and Until waits for IsAnalyzing to clear before
        // the count is read.
        await Until(() => !vm.IsAnalyzing);
        Assert.Equal(4, vm.QuestionCount);
        Assert.Contains(shell.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Tệp có 4 câu hỏi.");

        await vm.MixCommand.ExecuteAsync(shell);

        Assert.Equal("Đã trộn xong 2 đề.", vm.StatusMessage);
        // Every generated test code must appear in the name of at least one .docx in the output
        // folder.
        foreach (var code in vm.TestCodes.Select(c => c.Code))
            Assert.Contains(Directory.GetFiles(vm.OutputFolder, "*.docx"), f => Path.GetFileName(f).Contains(code));
    }

    [AvaloniaFact]
    public async Task A_wrong_pasted_code_list_leaves_the_codes_unchanged()
    {
        var shell = Shown(new ShellWindow());
        ShellViewModel.Current!.ShowMixTest();
        var vm = Assert.IsType<MixTestViewModel>(ShellViewModel.Current.CurrentPage);
        vm.TestCount = 3;
        var before = vm.TestCodes.Select(c => c.Code).ToArray();
        // "1x2" is not numeric, and "101 102" is one code short of TestCount 3. Either paste must
        // leave the codes exactly as before.
        foreach (var pasted in new[] { "101 1x2 103", "101 102" })
        {
            await shell.Clipboard!.SetTextAsync(pasted);
            await vm.PasteCodesCommand.ExecuteAsync(shell);
            Assert.Equal(before, vm.TestCodes.Select(c => c.Code));
        }
        // A tab-separated list of three numeric codes is accepted and replaces the codes in order.
        await shell.Clipboard!.SetTextAsync("201\t202\t203");
        await vm.PasteCodesCommand.ExecuteAsync(shell);
        Assert.Equal(new[] { "201", "202", "203" }, vm.TestCodes.Select(c => c.Code));
    }

    [AvaloniaFact]
    public async Task Convert_tools_convert_a_queued_file_into_the_output_folder()
    {
        AppServices.LoadLanguage("vi");
        var dir = Directory.CreateTempSubdirectory("convert").FullName;
        var source = Path.Combine(dir, "tu_do.docx");
        WriteDocx(source, Para("Câu 1: 2 + 2 = ?"), Para("A. 3"), Para("B. 4"), Para("C. 5"), Para("D. 6"),
            Para("Câu 2: 3 + 3 = ?"), Para("A. 6"), Para("B. 7"), Para("C. 8"), Para("D. 9"));
        // The output folder is passed to the constructor, and the converted file keeps the
        // source's name inside it.
        var vm = new ConvertToolsViewModel(Path.Combine(dir, "out"));
        var dialog = Shown(new ConvertToolsDialog(vm));
        // Adding to Files directly queues the source without going through a file picker.
        vm.Files.Add(new ConvertToolsViewModel.FileEntry { Path = source });

        await vm.ConvertCommand.ExecuteAsync(dialog);

        // The source has two "Câu" blocks with four options each, so the entry reports two
        // questions.
        Assert.Equal("Xong (2 câu)", vm.Files[0].Status);
        Assert.True(File.Exists(Path.Combine(dir, "out", "tu_do.docx")));
    }

    [AvaloniaFact]
    public async Task Without_a_licence_the_start_shows_RegisterWindow_and_refuses_a_wrong_code()
    {
        // Saving configs first lets start-up find a settings file. Deleting the licence file
        // leaves the app unregistered.
        AppServices.Configs.Save("configs.json");
        File.Delete(AppServices.LicensePath);
        RegisterWindow? shown = null;
        // The class handler records the RegisterWindow when it opens. Disposing the subscription
        // at the end of the test removes the handler.
        using var _ = Window.WindowOpenedEvent.AddClassHandler<RegisterWindow>((w, _) => shown = w);

        // StartAsync is deliberately not awaited, because it stays pending while the register
        // window waits for a valid code.
        var starting = App.App.StartAsync(new ClassicDesktopStyleApplicationLifetime());
        Dispatcher.UIThread.RunJobs();

        Assert.NotNull(shown);
        var vm = (RegisterViewModel)shown.DataContext!;
        vm.RegisterCode = "AAAA-BBBB-CCCC-DDDD";
        // A made-up code is refused with a status message. The window stays open, no licence file
        // is written, Security stays unregistered and start-up is still pending.
        vm.OkCommand.Execute(shown);
        Assert.Equal("Mã đăng ký không đúng, bạn hãy nhập lại", vm.StatusMessage);
        Assert.True(shown.IsVisible);
        Assert.False(File.Exists(AppServices.LicensePath));
        Assert.False(Security.IsRegistered);
        Assert.False(starting.IsCompleted);
    }
}
