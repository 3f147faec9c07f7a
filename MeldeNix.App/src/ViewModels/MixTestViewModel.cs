using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeNix.App.Services;
using MeldeNix.Core.DocumentEngine;
using MeldeNix.Core.DocumentEngine.Legacy;
using MeldeNix.Core.Services;

using Avalonia.Threading;

namespace MeldeNix.App.ViewModels;

/// <summary>Trộn đề.</summary>
public partial class MixTestViewModel : ViewModelBase
{
    /// <summary>
    /// Ngôn ngữ giao diện hiện tại ("vi" hoặc "en"), đọc từ LanguageData; mặc định "vi".
    /// Dùng để chọn giá trị mặc định theo ngôn ngữ cho các trường tiêu đề nội dung.
    /// </summary>
    public string Language => LanguageData.Instance?.LanguageCode ?? "vi";

    // =================================================================
    // State
    // =================================================================

    /// <summary>Nút Trộn đề bật khi đã chọn tệp nguồn, thư mục đầu ra, số đề lớn hơn 0 và không đang bận.</summary>
    public bool CanMix => !string.IsNullOrWhiteSpace(SourceFile) && !string.IsNullOrWhiteSpace(OutputFolder)
                          && TestCount > 0 && !IsMixing && !IsAnalyzing;

    // --- Tệp nguồn & đầu ra ---
    [ObservableProperty] private string _sourceFile = "";
    [ObservableProperty] private string _outputFolder = "";

    // --- Thông số đề ---
    [ObservableProperty] private int _testCount = 4;
    [ObservableProperty] private string _examTitle = "THI KẾT THÚC HỌC KỲ";
    [ObservableProperty] private string _subject = "";
    [ObservableProperty] private string _organization = "";
    [ObservableProperty] private string _parentOrg = "";
    [ObservableProperty] private int _durationMinutes = 45;   // tính bằng phút

    // --- Mã đề ---
    [ObservableProperty] private int _codePrefixIndex = 10;   // 10 = (Mặc định)
    [ObservableProperty] private int _codeLength = 3;

    /// <summary>Danh sách mã đề từng đề — có thể sửa riêng từng dòng.</summary>
    public System.Collections.ObjectModel.ObservableCollection<TestCodeRow> TestCodes { get; }
        = new System.Collections.ObjectModel.ObservableCollection<TestCodeRow>();

    /// <summary>randomList lưu ở cấu hình (UsedRandomList).</summary>
    private List<int> _usedRandomList = new();

    // --- Tiêu đề câu hỏi ---
    [ObservableProperty] private string _questionTitle = "Câu ";
    [ObservableProperty] private string _questionTitleSuffix = ": ";

    // --- Trình bày ---
    [ObservableProperty] private double _spaceQ;
    [ObservableProperty] private double _spaceA;
    [ObservableProperty] private double _indentA;
    [ObservableProperty] private int _lineHeightIndex;

    // --- Tùy chọn nâng cao ---
    [ObservableProperty] private bool _answerInTable = true;
    [ObservableProperty] private bool _resetIndexAtPart;
    [ObservableProperty] private bool _shuffleParts;
    [ObservableProperty] private bool _mergeToOneDoc;

    // --- Trạng thái ---
    [ObservableProperty] private bool _isMixing;
    [ObservableProperty] private bool _isAnalyzing;

    [ObservableProperty]
    private string _statusMessage = "";

    /// <summary>
    /// Kết quả phân tích tệp nguồn — hiển thị dòng "Tệp có x câu hỏi". Tách khỏi
    /// <see cref="StatusMessage"/> để thông báo phân tích không bị ghi đè bởi các thông báo khác.
    /// </summary>
    [ObservableProperty] private string _sourceInfo = "";

    /// <summary>
    /// Chặn việc sinh lại mã đề trong lúc nạp các giá trị đã nhớ ở constructor.
    /// </summary>
    private bool _suppressCodeRegen;

    /// <summary>
    /// Tệp thực sự dùng để trộn: khi nguồn không đếm được câu hỏi trực tiếp (ví dụ .doc/.rtf),
    /// QuestionConverter tạo ra .docx tạm trong thư mục Temps (không dùng <see cref="OutputFolder"/>).
    /// Để trống khi chưa chuẩn bị hoặc không chuẩn bị được — [Trộn đề] lúc đó dùng thẳng SourceFile.
    /// </summary>
    private string _effectiveSourceFile = "";

    public MixTestViewModel()
    {
        // Mặc định theo ngôn ngữ.
        var cfg = AppServices.Configs.Current;
        Organization = cfg.Organization;
        ParentOrg = string.IsNullOrWhiteSpace(cfg.ParentOrg)
            ? (Language == "vi" ? "BỘ GIÁO DỤC VÀ ĐÀO TẠO" : "")
            : cfg.ParentOrg;
        if (Language == "vi") QuestionTitle = "Câu ";
        else QuestionTitle = "Question ";

        // Nhớ kiểu mã đề/độ dài mã giữa các lần mở trang; chỉ nhận giá trị trong khoảng hợp lệ,
        // ngoài khoảng thì giữ mặc định (10/3).
        _suppressCodeRegen = true;

        // Only 0..10 is taken, matching the clamp in GenerateMaDe; any other stored value keeps
        // the default of 10.
        if (int.TryParse(cfg["CODE_PREFIX"], out var cpRemembered) && cpRemembered is >= 0 and <= 10)
            CodePrefixIndex = cpRemembered;

        if (int.TryParse(cfg["CODE_LEN"], out var cdRemembered) && cdRemembered is >= 1 and <= 10)
            CodeLength = cdRemembered;

        // Nội dung đề — nhớ giữa các lần dựng lại trang để tiêu đề/môn/thời gian/mẫu tiêu đề
        // người dùng đã gõ không bị đặt lại.
        var invariant = CultureInfo.InvariantCulture;
        // Empty or missing keys are skipped, so a blank saved value never overwrites a default
        // such as the exam title.
        void Rem(string key, Action<string> set) { var v = cfg[key]; if (!string.IsNullOrEmpty(v)) set(v); }
        Rem("MIX_TITLE", v => ExamTitle = v);
        Rem("MIX_SUBJECT", v => Subject = v);
        Rem("MIX_QTITLE", v => QuestionTitle = v);
        Rem("MIX_QSUFFIX", v => QuestionTitleSuffix = v);
        Rem("MIX_OUTDIR", v => OutputFolder = v);
        // The count is taken only in 1..50, and the duration and line height only when positive or
        // non-negative. Anything else keeps the field's default.
        if (int.TryParse(cfg["MIX_COUNT"], out var mcRemembered) && mcRemembered is > 0 and <= 50)
            TestCount = mcRemembered;
        if (int.TryParse(cfg["MIX_DURATION"], out var mdRemembered) && mdRemembered > 0)
            DurationMinutes = mdRemembered;
        if (int.TryParse(cfg["MIX_LINEH"], out var mlRemembered) && mlRemembered >= 0)
            LineHeightIndex = mlRemembered;

        // Nhớ các tham số trình bày (khoảng cách/thụt lề/tùy chọn) giữa các lần mở trang.
        if (double.TryParse(cfg["MIX_SPACEQ"], NumberStyles.Float, invariant, out var sqR)) SpaceQ = sqR;
        if (double.TryParse(cfg["MIX_SPACEA"], NumberStyles.Float, invariant, out var saR)) SpaceA = saR;
        if (double.TryParse(cfg["MIX_INDENTA"], NumberStyles.Float, invariant, out var iaR)) IndentA = iaR;
        // Only the exact strings "0" or "1" change a flag; any other stored text leaves the
        // default in place.
        if (cfg["MIX_ANSTBL"] is "0" or "1") AnswerInTable = cfg["MIX_ANSTBL"] == "1";
        if (cfg["MIX_RESETIDX"] is "0" or "1") ResetIndexAtPart = cfg["MIX_RESETIDX"] == "1";
        if (cfg["MIX_SHUFFLEPARTS"] is "0" or "1") ShuffleParts = cfg["MIX_SHUFFLEPARTS"] == "1";
        if (cfg["MIX_MERGE"] is "0" or "1") MergeToOneDoc = cfg["MIX_MERGE"] == "1";

        // The flag must be cleared before this call, or GenerateMaDe would return immediately and
        // TestCodes would stay empty until the user changed a setting.
        _suppressCodeRegen = false;
        GenerateMaDe();
    }

    // =================================================================
    // Property change hooks
    // =================================================================

    partial void OnSourceFileChanged(string value)
    {
        OnPropertyChanged(nameof(CanMix));
        _ = AnalyzeSourceAsync(value);
    }

    partial void OnOutputFolderChanged(string value) => OnPropertyChanged(nameof(CanMix));

    partial void OnTestCountChanged(int value)
    {
        OnPropertyChanged(nameof(CanMix));
        GenerateMaDe();
    }

    partial void OnCodePrefixIndexChanged(int value) => GenerateMaDe();

    partial void OnCodeLengthChanged(int value) => GenerateMaDe();

    partial void OnIsMixingChanged(bool value) => OnPropertyChanged(nameof(CanMix));

    partial void OnIsAnalyzingChanged(bool value) => OnPropertyChanged(nameof(CanMix));

    // =================================================================
    // Commands — Duyệt tập tin nguồn / Thư mục đầu ra
    // =================================================================

    [RelayCommand]
    private async Task BrowseSource(Window window)
    {
        var sp = TopLevel.GetTopLevel(window)?.StorageProvider;
        if (sp is null) return;

        // The picker shows only .docx files, but the analysis still handles other formats through
        // conversion.
        var files = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Chọn tệp câu hỏi",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Word (.docx)") { Patterns = new[] { "*.docx" } } }
        });
        if (files.Count > 0)
            SourceFile = files[0].Path.LocalPath;
    }

    [RelayCommand]
    private async Task BrowseOutput(Window window)
    {
        var sp = TopLevel.GetTopLevel(window)?.StorageProvider;
        if (sp is null) return;

        var folders = await sp.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Chọn thư mục đầu ra",
            AllowMultiple = false
        });
        if (folders.Count > 0)
            OutputFolder = folders[0].Path.LocalPath;
    }

    /// <summary>
    /// Phân tích số câu hỏi của tệp nguồn ngay khi chọn tệp (QuestionCounter) và hiển thị;
    /// nếu không đếm được trực tiếp (ví dụ .doc/.rtf) thì chuyển sang .docx tạm bằng
    /// QuestionConverter trước.
    /// </summary>
    private async Task AnalyzeSourceAsync(string file)
    {
        // Each call takes a new sequence number and clears the prepared file and the count before
        // any early return, so a Mix started meanwhile falls back to SourceFile instead of the
        // previous file's temporary copy.
        var seq = ++_analyzeSeq;
        _effectiveSourceFile = "";
        QuestionCount = 0;

        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
        {
            // Chỉ xóa trạng thái khi chưa có tệp hợp lệ; lượt phân tích cũ (nếu còn) không còn
            // là mới nhất nên cờ bận được hạ ở đây.
            SourceInfo = "";
            IsAnalyzing = false;
            return;
        }

        var loc = Localizer.Instance;
        IsAnalyzing = true;
        SourceInfo = loc["mix_msg_analyzing"];

        try
        {
            // The counting and conversion run off the UI thread; the await resumes on the caller's
            // context, so the property writes below stay on the UI thread.
            var analysis = await Task.Run(() => AnalyzeSource(file));

            // Người dùng đã chọn tệp khác trong lúc phân tích — kết quả này bị bỏ qua hoàn
            // toàn (không ghi cả SourceInfo lẫn QuestionCount), ngược lại dòng thông báo và số
            // câu sẽ lệch nhau cho tệp cũ.
            if (seq != _analyzeSeq) return;

            if (analysis.Error is not null)
            {
                SourceInfo = string.Format(loc["mix_msg_analyze_failed"], analysis.Error);
                ToastService.ShowError(SourceInfo);
                return;
            }

            _effectiveSourceFile = analysis.EffectiveFile;
            QuestionCount = analysis.Count;
            SourceInfo = analysis.Count > 0
                ? string.Format(loc["mix_msg_analyze_done"], analysis.Count)
                : loc["mix_msg_no_questions"];
        }
        finally
        {
            // Chỉ lượt phân tích mới nhất mới được phép mở khóa nút/hủy cờ đang bận.
            if (seq == _analyzeSeq)
                IsAnalyzing = false;
        }
    }

    private static SourceAnalysis AnalyzeSource(string file)
    {
        try
        {
            // A successful count that finds zero questions is treated like a failure and goes on
            // to conversion, not only formats that cannot be read.
            var counter = QuestionCounter.Count(file, loaiCH: 1);
            if (counter.Success && counter.Total > 0)
                return new SourceAnalysis(file, counter.Total, null);

            // .doc/.rtf hoặc tệp khác .docx — chuyển sang .docx tạm, ghi vào <SettingPath>/Temps.
            var tempFolder = Path.Combine(AppServices.SettingPath, "Temps");
            Directory.CreateDirectory(tempFolder);
            // Tick-based names keep repeated analyses from overwriting each other's temporary
            // files.
            var tempDocx = Path.Combine(tempFolder, $"{DateTime.Now.Ticks}.docx");
            var converted = QuestionConverter.Convert(file, tempDocx, "CH", 0,
                LanguageData.Instance?.LanguageCode);
            if (!converted.Success)
                return new SourceAnalysis(file, 0, converted.Error ?? "Không chuyển đổi được tệp.");

            var recount = QuestionCounter.Count(tempDocx, loaiCH: 1);
            // The recount of the converted file is preferred. The converter's own count is used
            // when the recount fails or finds nothing.
            var count = recount.Success && recount.Total > 0 ? recount.Total : converted.QuestionCount;
            return new SourceAnalysis(tempDocx, count, null);
        }
        catch (Exception ex)
        {
            // Every failure becomes an Error value rather than an exception, so the caller's
            // single check covers both the conversion and unexpected errors.
            return new SourceAnalysis(file, 0, ex.Message);
        }
    }

    /// <summary>Số câu hỏi của tệp nguồn.</summary>
    [ObservableProperty] private int _questionCount;

    /// <summary>
    /// Token tuần tự hóa cho <see cref="AnalyzeSourceAsync"/> — mỗi lần gọi tạo một token mới,
    /// lượt phân tích cũ còn kịp hoàn thành (sau khi người dùng đổi tệp) sẽ thấy token không
    /// còn khớp nữa và bỏ qua, không ghi đè kết quả của tệp mới.
    /// </summary>
    private int _analyzeSeq;

    private readonly record struct SourceAnalysis(string EffectiveFile, int Count, string? Error);

    // =================================================================
    // Mã đề
    // =================================================================

    /// <summary>Sinh mã đề từ kiểu mã và độ dài.</summary>
    private void GenerateMaDe()
    {
        if (_suppressCodeRegen) return;
        // The list always has at least one row, even when TestCount is zero or negative.
        int count = Math.Max(1, TestCount);
        int length = Math.Clamp(CodeLength, 1, 10);
        // Clamping matches the ranges accepted at load time, so an out-of-range binding cannot
        // reach FixLength.
        int prefix = Math.Clamp(CodePrefixIndex, 0, 10);       // 0..9 = số đầu tiên, 10 = (Mặc định)

        // randomList đã dùng, nạp từ cấu hình.
        var used = ParseUsedRandomList();

        // The whole list is rebuilt, so codes edited or pasted by hand are lost whenever the
        // count, prefix or length changes.
        TestCodes.Clear();
        for (int i = 0; i < count; i++)
        {
            // Each row starts from its 1-based index. FixLength shapes it to the chosen length and
            // prefix and may record numbers in used, which is kept afterwards for
            // PersistCodeConfig.
            var candidate = (i + 1).ToString();
            var code = TestHelper.FixLength(candidate, length, prefix, used);
            TestCodes.Add(new TestCodeRow { Index = i + 1, Code = code });
        }
        _usedRandomList = used;
    }

    private static List<int> ParseUsedRandomList()
    {
        var list = new List<int>();
        var s = AppServices.Configs.Current.UsedRandomList;
        if (!string.IsNullOrEmpty(s))
        {
            // Tokens that are not integers are skipped silently; for example "12,x,7" gives [12,
            // 7].
            foreach (var token in s.Split(','))
                if (int.TryParse(token, out var n)) list.Add(n);
        }
        return list;
    }

    [RelayCommand]
    private void RegenerateCodes() => GenerateMaDe();

    /// <summary>
    /// Dán danh sách mã đề lấy từ clipboard (theo dòng hoặc theo cột) vào danh sách — số mã
    /// phải bằng số dòng của <see cref="TestCodes"/>, mỗi mã là số nguyên.
    /// </summary>
    [RelayCommand]
    private async Task PasteCodes(Window window)
    {
        var cb = TopLevel.GetTopLevel(window)?.Clipboard;
        if (cb is null) return;

        var text = await ClipboardExtensions.TryGetTextAsync(cb);
        if (string.IsNullOrWhiteSpace(text)) return;

        var loc = Localizer.Instance;
        // Spaces, tabs, commas, semicolons and line breaks all separate codes, so a row or a
        // column copied from a spreadsheet parses the same way. For example "101\t102\t103" gives
        // three codes.
        var items = text.Split(new[] { '\r', '\n', ';', ',', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (items.Length == 0) return;

        // The paste is all or nothing: one non-numeric item or a wrong total leaves every existing
        // code unchanged.
        if (items.Any(t => !int.TryParse(t, out _)))
        {
            ToastService.ShowError(loc["mix_msg_code_not_number"]);
            return;
        }
        if (items.Length != TestCodes.Count)
        {
            ToastService.ShowError(string.Format(loc["mix_msg_code_count_mismatch"], TestCodes.Count, items.Length));
            return;
        }

        for (int i = 0; i < items.Length; i++)
            TestCodes[i].Code = items[i];
    }

    /// <summary>Lưu kiểu mã, độ dài, randomList và các thông số trộn vào cấu hình.</summary>
    private void PersistCodeConfig()
    {
        // Values are written only after a successful mix. Save errors are swallowed so that a
        // finished mix is never reported as failed.
        try
        {
            var cfg = AppServices.Configs.Current;
            cfg["CODE_PREFIX"] = CodePrefixIndex.ToString();
            cfg["CODE_LEN"] = CodeLength.ToString();
            cfg.UsedRandomList = string.Join(",", _usedRandomList);
            var invariant = CultureInfo.InvariantCulture;
            cfg["MIX_TITLE"] = ExamTitle ?? "";
            cfg["MIX_SUBJECT"] = Subject ?? "";
            cfg.Organization = Organization ?? "";
            cfg.ParentOrg = ParentOrg ?? "";
            cfg["MIX_DURATION"] = DurationMinutes.ToString();
            cfg["MIX_QTITLE"] = QuestionTitle ?? "";
            cfg["MIX_QSUFFIX"] = QuestionTitleSuffix ?? "";
            // Invariant culture keeps the decimal separator stable for the load in the
            // constructor.
            cfg["MIX_SPACEQ"] = SpaceQ.ToString(invariant);
            cfg["MIX_SPACEA"] = SpaceA.ToString(invariant);
            cfg["MIX_INDENTA"] = IndentA.ToString(invariant);
            cfg["MIX_LINEH"] = LineHeightIndex.ToString();
            cfg["MIX_ANSTBL"] = AnswerInTable ? "1" : "0";
            cfg["MIX_RESETIDX"] = ResetIndexAtPart ? "1" : "0";
            cfg["MIX_SHUFFLEPARTS"] = ShuffleParts ? "1" : "0";
            cfg["MIX_MERGE"] = MergeToOneDoc ? "1" : "0";
            cfg["MIX_COUNT"] = TestCount.ToString();
            cfg["MIX_OUTDIR"] = OutputFolder ?? "";
            AppServices.Configs.Save("configs.json");
        }
        catch { /* nhớ mã đề/thông số là tiện ích — không chặn luồng trộn nếu ghi cấu hình thất bại. */ }
    }

    // =================================================================
    // Mix — gọi MeldeNixer
    // =================================================================

    [RelayCommand]
    private async Task Mix(Window window)
    {
        // Ưu tiên _effectiveSourceFile đã chuẩn bị ở AnalyzeSourceAsync.
        var effectiveFile = string.IsNullOrWhiteSpace(_effectiveSourceFile) ? SourceFile : _effectiveSourceFile;
        var loc = Localizer.Instance;
        if (!File.Exists(effectiveFile))
        {
            StatusMessage = loc["mix_msg_source_missing"];
            return;
        }

        // Codes are trimmed before checking, so a whitespace-only code counts as empty and " 101"
        // and "101" count as duplicates.
        var codes = TestCodes.Select(c => (c.Code ?? "").Trim()).ToList();
        if (codes.Count == 0 || codes.Any(string.IsNullOrEmpty))
        {
            StatusMessage = loc["mix_msg_code_empty"];
            ToastService.ShowError(StatusMessage);
            return;
        }

        // Duplicate codes are rejected because each version has to have its own code; the message
        // lists every repeated code once.
        var duplicates = codes.GroupBy(c => c).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (duplicates.Count > 0)
        {
            StatusMessage = string.Format(loc["mix_msg_code_duplicate"], string.Join(", ", duplicates));
            ToastService.ShowError(StatusMessage);
            return;
        }

        var options = new MeldeNixer.Options
        {
            SourceFile = effectiveFile,
            OutputFolder = OutputFolder,
            TemplateFolder = AppServices.TemplatesFolder,
            TestCount = Math.Max(1, TestCount),
            TestCodes = codes,
            Language = Language,
            ParentOrg = ParentOrg,
            Organization = Organization,
            ExamTitle = ExamTitle,
            Subject = Subject,
            DurationMinutes = Math.Max(1, DurationMinutes),
            QuestionTitle = QuestionTitle,
            QuestionTitleSuffix = QuestionTitleSuffix,
            SpaceQ = SpaceQ,
            SpaceA = SpaceA,
            IndentA = IndentA,
            LineHeight = LineHeightIndex,
            MergeToOneDoc = MergeToOneDoc,
            AnswerInTable = AnswerInTable,
            ResetIndexAtPart = ResetIndexAtPart,
            ShuffleParts = ShuffleParts
        };

        IsMixing = true;
        StatusMessage = loc["mix_msg_mixing"];
        try
        {
            // Progress captures the current context when it is created, so StatusMessage updates
            // from the mixer are posted back to the UI thread.
            var progress = new Progress<string>(s => StatusMessage = s);
            var result = await MeldeNixer.MixAsync(options, progress: progress);

            if (!result.Success)
            {
                var msg = result.Error ?? loc["mix_msg_failed"];
                StatusMessage = msg;
                ToastService.ShowError(msg);
                return;
            }

            var done = string.Format(loc["mix_msg_done"], Math.Max(1, TestCount));
            StatusMessage = done;
            ToastService.ShowSuccess(done);

            PersistCodeConfig();

            // Mở thư mục đầu ra.
            OpenOutputFolder();
        }
        finally
        {
            // Resetting this in finally re-enables the Mix button even when the mixer throws or
            // returns a failure.
            IsMixing = false;
        }
    }

    // =================================================================
    // Open in browser / Close
    // =================================================================

    private void OpenOutputFolder()
    {
        try
        {
            // UseShellExecute = true: mở thư mục bằng trình quản lý tệp của hệ điều hành.
            if (Directory.Exists(OutputFolder))
                Process.Start(new ProcessStartInfo(OutputFolder) { UseShellExecute = true });
        }
        catch { }
    }

    [RelayCommand]
    private void UploadOnline()
    {
        try
        {
            Process.Start(new ProcessStartInfo(
                "https://exam-portal.example/admin/account/login?returnUrl=/admin/testgroups/index")
            { UseShellExecute = true });
        }
        catch { }
    }

    [RelayCommand]
    private void Close() => ShellViewModel.Current?.ShowStart();
}
