/*
 * Edits a structure and its sections as deep copies made by a JSON round trip, so nothing reaches
 * the bank until Apply copies the structure's writable properties onto the original object and
 * swaps the bank's sections for the edited list. Validate rebuilds the messages and hints after
 * each change that can alter them: adding or removing a section, a confirmed allocation, a new
 * output folder. Section headers are stored as RTF but edited as plain text through two
 * converters. Generate validates and applies, then runs the legacy job on a worker thread, posting
 * its status and progress back to the UI thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeNix.App.Services;
using MeldeNix.App.Views;
using MeldeNix.Core.DocumentEngine.Legacy;
using MeldeNix.Core.Models;
using MeldeNix.Core.Services;

namespace MeldeNix.App.ViewModels;

/// <summary>
/// Edits a copy of one structure and its sections; OK writes them back into the bank.
/// Generate writes them back too, then draws the exams with LegacyDoIt.
/// </summary>
public partial class TestStructureEditorViewModel : ViewModelBase
{
    private readonly TestBank _bank;
    private readonly string _bankFolder;
    private readonly TestStructure _original;

    /// <summary>Working copy of the structure; the window binds its fields directly.</summary>
    public TestStructure Structure { get; }
    public ObservableCollection<StructureDetail> Sections { get; }
    [ObservableProperty] private StructureDetail? _selectedSection;
    [ObservableProperty] private string _headerText = "";
    public ObservableCollection<string> Messages { get; } = new();
    public ObservableCollection<string> Hints { get; } = new();
    [ObservableProperty] private string _outputFolder = "";
    [ObservableProperty] private bool _isGenerating;
    [ObservableProperty] private int _progressMax = 1;
    [ObservableProperty] private int _progressValue;
    [ObservableProperty] private string _statusMessage = "";

    public TestStructureEditorViewModel(TestBank bank, string bankFolder, TestStructure structure)
    {
        _bank = bank;
        _bankFolder = bankFolder;
        _original = structure;
        Structure = Copy(structure);
        Sections = new(bank.Details.Where(d => d.Ma == structure.Ma).Select(Copy));
        SelectedSection = Sections.FirstOrDefault();
        Validate();
    }

    /// <summary>
    /// Serializing and deserializing yields an independent deep copy, holding only what the
    /// serializer writes and reads back.
    /// </summary>
    private static T Copy<T>(T item) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(item))!;

    partial void OnSelectedSectionChanged(StructureDetail? value) => HeaderText = RtfToText(value?.NoiDung ?? "");

    partial void OnHeaderTextChanged(string value)
    {
        // Only typed changes are written, so a header's own RTF formatting stays until its text is edited.
        if (SelectedSection != null && RtfToText(SelectedSection.NoiDung) != value)
            SelectedSection.NoiDung = value.Trim().Length == 0 ? "" : TextToRtf(value);
    }

    /// <summary>LegacyDoIt inserts a section header only when it is RTF.</summary>
    private static string TextToRtf(string text)
    {
        // Fixed header: ANSI, one Times New Roman font at 13 pt, since \fs counts half-points.
        var sb = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Times New Roman;}}\f0\fs26 ");
        foreach (var ch in text.Replace("\r\n", "\n"))
            sb.Append(ch switch
            {
                '\\' or '{' or '}' => "\\" + ch,
                '\n' => @"\par ",
                > (char)127 => $@"\u{(short)ch}?",
                _ => ch.ToString(),
            });
        return sb.Append('}').ToString();
    }

    private static string RtfToText(string rtf)
    {
        // Text that does not start like RTF is returned unchanged, so plain headers pass through.
        if (!rtf.StartsWith(@"{\rtf")) return rtf;
        // Font, colour and style tables and \* groups are removed first, since their contents are
        // not header text.
        rtf = Regex.Replace(rtf, @"\{\\(fonttbl|colortbl|stylesheet)(\{[^}]*\}|[^{}])*\}|\{\\\*[^}]*\}", "");
        return Regex.Replace(rtf, @"\\par\b ?|\\u(-?\d+) ?(\\'[0-9a-f]{2}|\?)?|\\([\\{}])|\\'([0-9a-f]{2})|\\[a-z]+-?\d* ?|[{}\r\n]", m =>
            m.Groups[1].Success ? ((char)(short)int.Parse(m.Groups[1].Value)).ToString()
            : m.Groups[3].Success ? m.Groups[3].Value
            : m.Groups[4].Success ? ((char)Convert.ToInt32(m.Groups[4].Value, 16)).ToString()
            : m.Value.TrimEnd() == @"\par" ? "\n" : "").TrimEnd('\n');
    }

    /// <summary>
    /// Messages: a section drawing no question, or more than the bank holds for a part and skill.
    /// Each section's share of the questions is refreshed too.
    /// </summary>
    private void Validate()
    {
        var loc = Localizer.Instance;
        Messages.Clear();
        Hints.Clear();
        var total = Sections.Sum(d => d.SoLuong);
        foreach (var d in Sections)
        {
            // Share of all sections' questions with up to one decimal, e.g. 3 of 8 gives 37.5%;
            // with no questions each section shows 0%.
            d.PercentText = total == 0 ? "0%" : $"{d.SoLuong * 100.0 / total:0.#}%";
            // Reset first, so a corrected section loses its error mark.
            d.HasValidationError = false;
            if (d.SoLuong == 0)
            {
                Messages.Add(string.Format(loc["editor_msg_section_empty"], d.Ten));
                d.HasValidationError = true;
            }
            foreach (var (key, count) in AllocationMatrixViewModel.ParsePhan(d.Phan))
            {
                // ParsePhan keys are already lower-cased, so part codes are compared trimmed and
                // lower-cased and SkillCounts is read by the lower-case skill.
                var f = key.Split('^');
                var part = _bank.Parts.FirstOrDefault(p => p.Ma.Trim().ToLowerInvariant() == f[0]);
                // An unknown part or skill counts as 0 available, so any count for it is reported.
                var available = part?.SkillCounts.GetValueOrDefault(f[1]) ?? 0;
                if (count <= available) continue;
                Messages.Add(string.Format(loc["editor_msg_section_over"], d.Ten, part?.Ten ?? f[0], f[1], count, available));
                d.HasValidationError = true;
            }
        }
        if (Sections.Count == 0) Hints.Add(loc["editor_hint_add_section"]);
        else Hints.Add(string.Format(loc["editor_hint_total"], total));
        if (string.IsNullOrWhiteSpace(OutputFolder)) Hints.Add(loc["editor_hint_output"]);
    }

    /// <summary>
    /// The output-folder hint depends on this value.
    /// </summary>
    partial void OnOutputFolderChanged(string value) => Validate();

    [RelayCommand]
    private void AddSection()
    {
        // The default name is a localized word plus the new section's position, e.g. the third
        // section gets "… 3".
        var d = new StructureDetail { Ma = _original.Ma, Ten = Localizer.Instance["editor_section_default_name"] + " " + (Sections.Count + 1) };
        Sections.Add(d);
        SelectedSection = d;
        Validate();
    }

    [RelayCommand]
    private void RemoveSection()
    {
        if (SelectedSection is not { } d) return;
        var i = Sections.IndexOf(d);
        Sections.Remove(d);
        // The section that moved into the removed one's place is selected, or the new last one
        // when the removed one was last.
        SelectedSection = Sections.Count == 0 ? null : Sections[Math.Min(i, Sections.Count - 1)];
        Validate();
    }

    [RelayCommand]
    private void MoveSectionUp() => MoveSection(-1);

    [RelayCommand]
    private void MoveSectionDown() => MoveSection(1);

    private void MoveSection(int delta)
    {
        var d = SelectedSection;
        CollectionUtils.Move(Sections, d, delta);
        SelectedSection = d;
    }

    [RelayCommand]
    private async Task EditAllocation(Window? owner)
    {
        if (SelectedSection is not { } d || owner is null) return;
        // The matrix gets the working Sections, so cells held by unsaved sections are locked too;
        // Validate runs only when the dialog returns true.
        var dlg = new AllocationMatrixDialog(new AllocationMatrixViewModel(_bank, Structure, d, Sections));
        if (await dlg.ShowDialog<bool>(owner)) Validate();
    }

    [RelayCommand]
    private async Task BrowseOutput(Window window)
    {
        var sp = TopLevel.GetTopLevel(window)?.StorageProvider;
        if (sp is null) return;
        var folders = await sp.OpenFolderPickerAsync(new FolderPickerOpenOptions { AllowMultiple = false });
        if (folders.Count > 0) OutputFolder = folders[0].Path.LocalPath;
    }

    /// <summary>Writes the copies back into the bank (the structure object keeps its identity).</summary>
    private void Apply()
    {
        // Each writable property is copied by reflection so holders of the original object see the
        // edits; the bank's sections for this code are then replaced by the working list.
        foreach (var p in typeof(TestStructure).GetProperties().Where(p => p.CanWrite))
            p.SetValue(_original, p.GetValue(Structure));
        _bank.Details.RemoveAll(d => d.Ma == _original.Ma);
        _bank.Details.AddRange(Sections);
        // Set after the property copy, so it matches the sections just written.
        _original.TotalQuestions = Sections.Sum(d => d.SoLuong);
    }

    /// <summary>Draws the exams off the UI thread.</summary>
    [RelayCommand]
    private async Task Generate()
    {
        var loc = Localizer.Instance;
        Validate();
        // Any validation message, a missing folder or a run already going stops here before
        // anything is written to the bank.
        if (Messages.Count > 0 || string.IsNullOrWhiteSpace(OutputFolder) || IsGenerating) return;
        Apply();
        Directory.CreateDirectory(OutputFolder);
        var job = LegacyDoItSetup.Create(_bank, _bankFolder, _original);
        // Job callbacks come from the worker thread, so each update is posted to the UI thread; a
        // new maximum resets the value, and values are capped at the maximum.
        job.OnStatusText = s => Dispatcher.UIThread.Post(() => StatusMessage = s);
        job.OnProgressMax = n => Dispatcher.UIThread.Post(() => { ProgressMax = n; ProgressValue = 0; });
        job.OnProgressValue = v => Dispatcher.UIThread.Post(() => ProgressValue = Math.Min(v, ProgressMax));
        job.OnMessage = m => Dispatcher.UIThread.Post(() => Messages.Add(m));
        IsGenerating = true;
        StatusMessage = loc["editor_msg_generating"];
        try
        {
            // finally clears IsGenerating even when DoIt throws; that exception then leaves
            // Generate.
            await Task.Run(() => job.DoIt(OutputFolder));
        }
        finally
        {
            IsGenerating = false;
        }
        // Success needs no failure recorded by the job and no stop flag set.
        var ok = job.FailureException == null && !job.isStop;
        if (!ok)
        {
            StatusMessage = job.FailureException?.Message ?? loc["editor_msg_generate_failed"];
            ToastService.ShowError(StatusMessage);
            return;
        }
        StatusMessage = string.Format(loc["editor_msg_generated"], OutputFolder);
        ToastService.ShowSuccess(StatusMessage);
        try { Process.Start(new ProcessStartInfo(OutputFolder) { UseShellExecute = true }); }
        catch { }
    }

    [RelayCommand]
    private void Ok(Window? window)
    {
        // Cancel closes without Apply, so the bank keeps its earlier state unless Generate has
        // already applied the copies.
        Apply();
        window?.Close(true);
    }

    [RelayCommand]
    private void Cancel(Window? window) => window?.Close(false);
}
