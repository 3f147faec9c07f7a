/*
 * Generates exam papers, their keys and shuffled versions from a structure row and a bank of
 * question tables stored in .docx files. DoIt runs the whole job. For each original paper it
 * expands the structure's parts into topic and level counts, then draws that many rows from each
 * topic's first source table, which is parsed once and cached. It writes the picks into a paper, a
 * solution file, a key table and a question list, and records every pick as a QuestionRange plus a
 * key entry in lsDapAn. If any topic is multiple choice, MixTest then writes each shuffled version
 * and the unshuffled original from those ranges, reordering parts, questions and answers with the
 * shared rand and filling the mapping and key tables that DoIt saves as spreadsheets; otherwise
 * the built paper and key are saved as they are. Public fields must be set before DoIt, isStop
 * ends loops early, and generatedPaths names the files to delete if an exception aborts the run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ZalbeTra.Words;
using ZalbeTra.Words.Loading;
using ZalbeTra.Words.Tables;
using MeldeNix.Core.Services;

namespace MeldeNix.Core.DocumentEngine.Legacy;
/// <summary>
/// Holds every input as a public field that the caller fills before calling DoIt, and reports back
/// through the callbacks, FailureException, the two result lists and successMessage. DoIt resets
/// only the result lists, isStop and FailureException on entry, so listMaDe and the other fields
/// carry over between runs on the same instance.
/// </summary>
public class LegacyDoIt
{
    /// <summary>
    /// DoIt reads ds.Tables[0] as the topic table (Ma, TenTep, LoaiCH) and ds.Tables[2] as the
    /// structure parts (Ma, Phan, Diem, Ten, NoiDung, Tron, NhomTron, SoPhanCon). It writes the
    /// chosen answer style into the Name/Value rows of ds.Tables[3].
    /// </summary>
    public DataSet ds = new DataSet();
    public DataSet dsSettings = new DataSet();
    /// <summary>
    /// path is the folder from which each topic's source file, named in the TenTep column, is
    /// opened.
    /// </summary>
    public string path = "", selectedPath = "", successMessage = "";
    /// <summary>
    /// Shared by the question draws in DoIt and by every shuffle in MixTest. DoIt replaces it with
    /// a new instance at the start of each original, so all versions of one original continue that
    /// instance's sequence.
    /// </summary>
    Random rand = new Random();
    /// <summary>
    /// Structure row being generated. DoIt reads its Ma to select parts from ds.Tables[2], its
    /// ThoiGian for the duration placeholders and its Tron flag for whole-paper shuffling, so it
    /// must be set before DoIt runs.
    /// </summary>
    public DataRow currentCauTrucRow;
    /// <summary>
    /// Text inputs parsed in DoIt. txtSoDeText is the number of shuffled versions per original,
    /// txtDeGocText the number of originals, txtStartMaDeText the first original's number and
    /// txtMaDeText the width of generated codes; CodeSuffix is appended to every generated code.
    /// TryParse writes 0 on failure, so text that does not parse gives 0 rather than these initial
    /// values. txtTieuDeCauText and txtTieuDeCauSauText are written before and after every question
    /// number.
    /// </summary>
    public string txtTieuDeCauText = "", txtTieuDeCauSauText = "", txtSoDeText = "1", txtDeGocText = "1", txtStartMaDeText = "1", txtMaDeText = "2", CodeSuffix = "";
    /// <summary>
    /// CodePrefixMode selects how DoIt forms generated codes: cases 0 to 3, with any other value
    /// padding with zeros. CodePrefixDigit is the digit used by mode 2 and is clamped to 0..9
    /// there, so 12 acts as 9 and -1 as 0.
    /// </summary>
    public int CodePrefixMode, CodePrefixDigit;
    /// <summary>
    /// txtKCCauText is the space before each question label and txtKCPAText the space before each
    /// answer, in the document library's paragraph units. txtAnswerLeftIndentText both indents and
    /// narrows answer tables. txtTuCauText is the first question number. The two template paths are
    /// copied for every paper and key. The last two fields name files of question codes separated
    /// by commas or line breaks, read in lower case.
    /// </summary>
    public string txtKCCauText = "", txtKCPAText = "", txtAnswerLeftIndentText = "", txtTuCauText = "1", txtMauDeThiText = "", txtMauDapAnText = "", txtCauHoiKhongUuTienText = "", txtCauHoiFixedText = "";
    /// <summary>
    /// Stop flag shared by DoIt, MixTest and CalculateAnswerColumnCount; almost every loop checks
    /// it and breaks. DoIt clears it on entry and sets it on a question shortfall, a malformed
    /// scoring table or an exception. If it is set while an original's questions are being chosen,
    /// that original's files are deleted, and the summary files at the end are written only while
    /// it is clear.
    /// </summary>
    public bool isStop = false;

    // These UI settings are captured on the app thread before the worker is
    // started; the worker must not read WinForms controls directly.
    public int txtKieuDapAnSelectedIndex = 0;
    /// <summary>
    /// Index of the line height choice. Paragraphs written by MixTest use exact spacing of 12 + 6 ×
    /// index, so index 0 gives 12 and index 2 gives 24. The value is also passed to header
    /// insertion and stored in the config holder as LINE_HEIGHT.
    /// </summary>
    public int cbLineHeightSelectedIndex = 0;
    /// <summary>
    /// Restart numbering at each part. DoIt uses it only when the structure row's Tron is not true;
    /// UpdateRestartIndex derives it from a row.
    /// </summary>
    public bool cbkRestartIndexChecked = false;
    /// <summary>
    /// When false, MixTest turns each answer table into one tab-stopped paragraph per row. The
    /// value is also stored as ANSWER_IN_TABLE.
    /// </summary>
    public bool cbkAnswerInTableChecked = false;
    /// <summary>
    /// After a run that was not stopped, merges every listed paper into one file and, likewise, the
    /// listed keys.
    /// </summary>
    public bool cbMergeToOneDocChecked = false;
    /// <summary>
    /// Paths of finished papers and keys. DoIt clears both on entry and appends to them through
    /// local aliases; a stopped original's paths are removed again.
    /// </summary>
    public List<string> ResultTestFiles = new List<string>();
    public List<string> ResultAnswerFiles = new List<string>();
    /// <summary>
    /// Exam codes, one per shuffled version, in the order versions are written. DoIt generates them
    /// only when the list is empty on entry and never clears it, so a second run on the same
    /// instance reuses the first run's codes.
    /// </summary>
    public List<string> listMaDe = new List<string>();
    /// <summary>
    /// Optional callbacks invoked on the thread running DoIt. Each is null-checked at the call, so
    /// any may be left unset.
    /// </summary>
    public Action<string> OnStatusText;
    public Action<int> OnProgressMax, OnProgressValue;
    public Action<string> OnMessage;

    // Stand-ins for the host form's step panels; nothing renders them.
    PanelStub step1 = new(), step2 = new(), step3 = new();
    int _progressValue = 0;

    /// <summary>The exception that aborted the worker, or null if it finished. After a
    /// failed run the result lists hold only paths whose build completed.</summary>
    public Exception FailureException { get; private set; }
    /// <summary>
    /// Fills each subject placeholder listed in TestTemplateProvisioner.SubjectTokens with a dotted
    /// blank. It is called on every paper, solution and key right after the code and duration
    /// placeholders are replaced.
    /// </summary>
    static void BlankSubjectTokens(Document doc)
    {
        foreach (var token in MeldeNix.Core.DocumentEngine.TestTemplateProvisioner.SubjectTokens)
            AppHelper.ReplaceAll(doc, token, "..........................", true);
    }
    void EnableControl(bool c)
    {
    }
    /// <summary>
    /// Column of the question content, used by both the source question tables and the six-column
    /// question list. Source rows also use column 1 for the code, column 3 for the key text read
    /// into lsDapAn, column 4 for the row type, column 5 for the level and column 6 for the answer
    /// hint.
    /// </summary>
    const int CONTENT_COL = 2;
    private bool CheckForIllegalCrossThreadCalls { get; set; }
    /// <summary>
    /// Sets cbkRestartIndexChecked from a structure row: a row with Tron true turns restart off,
    /// and otherwise restart is on only when BatDauLai reads "1". DoIt reads the flag once at its
    /// start, so this has to run before DoIt for the row to count.
    /// </summary>
    void UpdateRestartIndex(DataRow row)
    {
        bool all = false;
        // A null Tron counts as false.
        if (!row.IsNull("Tron") && row["Tron"] != DBNull.Value)
            all = (bool)row["Tron"];

        if (all)
        {
            cbkRestartIndexChecked = false;
            return;
        }

        bool restart = false;
        if (!row.IsNull("BatDauLai") && row["BatDauLai"] != DBNull.Value)
            restart = row["BatDauLai"].ToString() == "1";
        cbkRestartIndexChecked = restart;
    }

    /// <summary>
    /// Weight applied to the character thresholds of CalculateAnswerColumnCount and to the solution
    /// table's row count; at 1 both use their numbers as written.
    /// </summary>
    const double answerTableWeight = 1;
    /// <summary>
    /// Runs the whole job with folder.ToString() as the output root. Papers and versions go there;
    /// keys, solution files and spreadsheets go into the answer_key subfolder; question lists go
    /// into the picked_questions subfolder. Exceptions in the main body are caught inside, so the
    /// method returns normally and a failure shows through OnMessage, isStop and FailureException.
    /// </summary>
    public void DoIt(object folder)
    {
        isStop = false;
        FailureException = null;
        EnableControl(false);
        bool isDoIt = true;
        int currentTestNum = 0;
        // Declared outside the try so the whole method can reach them; docAdd holds whichever
        // cached source document the current topic reads from.
        Document docDeGoc = null, docDapAnDeGoc = null, docLoiGiai = null, docAdd = null;
        ResultTestFiles.Clear();
        ResultAnswerFiles.Clear();
        // These names alias the public result lists, so each Add through them is visible to the
        // caller and to the stop cleanup that removes entries from ResultTestFiles and
        // ResultAnswerFiles.
        List<string> listMadeThiHoanChinh = ResultTestFiles, listMadeThiKhongTronDapAnHoanChinh = ResultAnswerFiles;
        // The initializer of 1 is overwritten by TryParse below, which writes 0 when txtTuCauText
        // is not a number. tuCau is the number shown on the first question, and per-part restart
        // later rewrites it.
        int tuCau = 1;
        // Passed to MixTest, where true converts answer tables into tab-stopped paragraphs.
        bool removeTable = !cbkAnswerInTableChecked;
        int.TryParse(txtTuCauText, out tuCau);
        // Source documents opened so far, keyed by file name. They stay loaded for the whole run,
        // so several topics stored in one file load it only once.
        Dictionary<string, Document> dicFileAdd = new Dictionary<string, Document>();
        // Files being written. A path is added just before its file is created or rewritten and
        // removed once that file is finished; the catch block deletes whatever is still listed.
        // Ordinal comparison treats paths that differ only in case as different.
        HashSet<string> generatedPaths = new HashSet<string>(StringComparer.Ordinal);
        // Outputs of TestHelper.ReadPassageGroup; the row scan jumps to passageEnd after each
        // passage or part header.
        int passageEnd = 0;
        List<string> passageLines = null;
        try
        {
            // Finds answers such as "all of A, B and C" that refer to other options by letter; the
            // captured letters are pinned in place when answers are shuffled.
            string rgStrRemovedQuestion = LanguageData.Instance.LanguageCode == "vi" ? @"(cả|các|phương án|đáp án).+([A-M])[ ,&].*?([A-M])[ ,&]?.*?([A-Z]?)" : @"(all|answer).+([A-M])[ ,&].*?([A-M])[ ,&]?.*?([A-M]?)";
            // Finds "all of the above" style answers with no letters; such answers keep their
            // position.
            string rgStrRemovedQuestionNoAnswer = LanguageData.Instance.LanguageCode == "vi" ? @"tất.*(phương|đáp)\sán|các.*(phương|đáp)\sán.*trên|cả.*(phương|đáp)\sán|cả.*(phương|đáp)\sán.*đều.*" : @"All.*(above|others)";
            // Compiled once per run and passed to MixTest, which receives removeQuestionRgNoAnswer
            // as regexFix and removeQuestionRg as regexFixOthers, and tries the letter pattern
            // first.
            Regex removeQuestionRg = new Regex(rgStrRemovedQuestion);
            Regex removeQuestionRgNoAnswer = new Regex(rgStrRemovedQuestionNoAnswer);

            string tieuDeCau = txtTieuDeCauText;
            string tieuDeCauSau = txtTieuDeCauSauText;
            // A non-blank label gets a trailing space so the number does not run into it; e.g. "Q"
            // becomes "Q " and the first label reads "Q 1". A label of only spaces is left as it
            // is.
            if (tieuDeCau.Trim().Length > 0 && tieuDeCau[^1] != ' ') tieuDeCau = tieuDeCau + " ";
            // Snapshot from the worker start; this worker must not touch Form controls.
            int kieuDapAn = txtKieuDapAnSelectedIndex;
            // Stores the chosen answer style in the settings table, updating the first KieuDapAn
            // row when one exists and adding a row otherwise, so repeated runs do not add rows.
            DataRow[] drsKieuDapAn = ds.Tables[3].Select("Name='KieuDapAn'");
            if (drsKieuDapAn.Length > 0) drsKieuDapAn[0]["Value"] = kieuDapAn;
            else
            {
                var dr = ds.Tables[3].NewRow();
                dr["Name"] = "KieuDapAn";
                dr["Value"] = kieuDapAn;
                ds.Tables[3].Rows.Add(dr);
            }
            // Answer bullets start at 'A' (65) for styles 0 and 1 and at 'a' (97) otherwise.
            int fixDapAn = kieuDapAn < 2 ? 65 : 97;
            // Counts and spacings fall to 0 when their text does not parse. A version count of 0
            // means no shuffled versions are written, and 0 originals means the main loop does not
            // run.
            int soLuongDe = 0; int.TryParse(txtSoDeText, out soLuongDe);
            int soLuongDeGoc = 0; int.TryParse(txtDeGocText, out soLuongDeGoc);
            double spaceTieuDeCau = 0; double.TryParse(txtKCCauText, out spaceTieuDeCau);
            double spaceDapAn = 0; double.TryParse(txtKCPAText, out spaceDapAn);
            double indentDapAn = 0; double.TryParse(txtAnswerLeftIndentText, out indentDapAn);
            int lineHeight = cbLineHeightSelectedIndex;
            // Index of the next code in listMaDe. It runs on across originals, so when every
            // version is written, original k (counting from 0) takes codes from k × soLuongDe
            // onward.
            int maDeHD = 0;
            // Set once a question is taken from a priority list; it is consulted only after all
            // originals are built.
            bool isTronInGroup = false;
            // Even styles end a bullet with '.', odd styles with ')'.
            string answerEnd = kieuDapAn % 2 == 0 ? "." : ")";
            // Duration text written into the {DURATION} and {THOI_GIAN} placeholders of every
            // paper, solution and key.
            string duration = currentCauTrucRow["ThoiGian"].ToString();

            DataSet dsTemp = new DataSet();
            DataTable dtNhom = new DataTable();
            dtNhom.Columns.Add("Ma", typeof(string));
            dtNhom.Columns.Add("CH", typeof(string));
            dsTemp.Tables.Add(dtNhom);

            DataTable dtMaChon = new DataTable();
            dtMaChon.Columns.Add("Ma", typeof(string));
            dtMaChon.Columns.Add("CHECKED", typeof(bool));
            dsTemp.Tables.Add(dtMaChon);

            dsTemp.Tables[0].DefaultView.RowFilter = "Ma='" + currentCauTrucRow["Ma"].ToString() + "'";
            var rvs = dsTemp.Tables[1].Select("Ma='" + currentCauTrucRow["Ma"].ToString() + "'");
            DataTable dtChon = new DataTable();
            if (rvs.Length == 0 || !(bool)rvs[0]["CHECKED"])
            {
                dtChon = dsTemp.Tables[0].DefaultView.ToTable();
            }



            // A structure row with Tron true shuffles the whole paper: per-part headers are
            // skipped and restart numbering is turned off whatever the checkbox says.
            bool all = false;
            if (!currentCauTrucRow.IsNull("Tron") && currentCauTrucRow["Tron"] != DBNull.Value)
                all = (bool)currentCauTrucRow["Tron"];
            bool restartEachCauTruc = false;
            if (!all) restartEachCauTruc = cbkRestartIndexChecked;

            // Parts of this structure in table order. A part's position here is its index in
            // dicHeader, dicPart and dicRange, and headers are matched to parts by that index.
            var srows = ds.Tables[2].Select("Ma='" + currentCauTrucRow["Ma"].ToString() + "'");
            // Merge mode (no shuffled versions) only when every topic in the structure is of type
            // other than 1; one type-1 topic switches to the shuffle path.
            bool isMergeDapAn = true;
            foreach (DataRow drx in srows)
            {
                // Phan holds '$'-separated entries of the form topic^level^count; only the topic
                // code matters for this check.
                foreach (string pt in drx["Phan"].ToString().Split('$'))
                {
                    if (isStop) break;
                    if (pt.Trim().Length > 0)
                    {
                        string[] phan = pt.Split('^');
                        DataRow[] drds = ds.Tables[0].Select("Ma='" + phan[0] + "'");
                        if (drds.Length > 0 && Convert.ToInt32(drds[0]["LoaiCH"]) == (int)MeldeNix.Core.Models.QuestionType.MultipleChoice)
                        {
                            isMergeDapAn = false;
                            break;
                        }
                    }
                }
                if (isStop) break;
            }

            // HTML error report. A row is added for each question code whose scoring table lacks a
            // score, at most once per code for the whole run, and the report is saved only if at
            // least one row was added.
            StringBuilder sbQuestionError = new StringBuilder();
            List<string> listQuestionErrorDone = new List<string>();
            sbQuestionError.Append("<html><head><meta charset='utf-8'/><style>.cell-h-l{border:1px solid #000} .cell-h{border-top:1px solid #000;border-bottom:1px solid #000;border-right:1px solid #000} .cell-l{border-bottom:1px solid #000;border-right:1px solid #000;border-left:1px solid #000} .cell{border-bottom:1px solid #000;border-right:1px solid #000}</style></head><body><table style='width:100%'><tr><th class='cell-h-l'>" + LanguageData.Instance.Get("question_code", "Mã câu hỏi") + "</th><th class='cell-h'>" + LanguageData.Instance.Get("error", "Lỗi") + "</th></tr>");

            // UUTIEN gathers codes used by earlier originals and is trimmed by the fallback in the
            // selection loop. KHONGUUTIEN is read once from the file at txtCauHoiKhongUuTienText.
            // Both feed the filter that builds the random pool.
            List<string> UUTIEN = new List<string>();
            List<string> KHONGUUTIEN = new List<string>();
            if (txtCauHoiKhongUuTienText.Trim().Length > 0 && File.Exists(txtCauHoiKhongUuTienText))
            {
                KHONGUUTIEN.AddRange(File.ReadAllText(txtCauHoiKhongUuTienText).ToLower().Split(",\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
            }
            // Parsed source tables per lower-cased topic code: level key → list of entries. Each
            // object[] is {first row, last row, code, topic type, answer hint, row type}, and a
            // single question has equal first and last rows. The cache is kept for the whole run,
            // so later originals draw from the same parsed entries.
            Dictionary<string, Dictionary<string, List<object[]>>> dicFileQuestion = new Dictionary<string, Dictionary<string, List<object[]>>>();
            // Built on the first original that reaches the shuffle path and shared by all later
            // ones. tblDapAnXls holds one row per question and gains a column per version;
            // tblTronDe gets one row per question per version.
            DataTable tblTronDe = null;

            DataTable tblDapAnXls = null;
            // Part index → header text from the structure row's NoiDung. It is filled only on the
            // first original and reused for every later original and every version.
            Dictionary<int, string> dicHeader = new Dictionary<int, string>();
            // Codes read from the file at txtCauHoiFixedText. Each matching code is pushed onto
            // its part's priority list, so the question is taken ahead of random picks.
            List<string> QUESTION_USED_FIXED = new List<string>();
            if (txtCauHoiFixedText.Length > 0 && File.Exists(txtCauHoiFixedText))
            {
                QUESTION_USED_FIXED.AddRange(File.ReadAllText(txtCauHoiFixedText).ToLower().Split(",\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
            }
            // Filled only in the shuffle path, one entry per finished original: its code followed
            // by its keys, and its code followed by comma-joined question codes. The second list
            // becomes the summary question-list file.
            List<string> QUESTION_USED_DONE = new List<string>();
            List<string> QUESTION_USED_DONE_RESULT = new List<string>();
            // Matrix document: a titled section with a question/code table is appended for each
            // original, and the whole document is saved as MaTranDe in the question-list folder
            // after the loop.
            Document deGocDanhSachCauHoi = new Document();
            var deGocbody = AppHelper.GetBody(deGocDanhSachCauHoi);
            var deGocparagraph = new Paragraph(deGocDanhSachCauHoi);
            deGocbody.AppendChild(deGocparagraph);
            deGocparagraph.AppendChild(new Run(deGocDanhSachCauHoi, LanguageData.Instance.Get("question_used", "DANH SÁCH CÂU HỎI TRONG ĐỀ THI")));
            deGocparagraph.Runs[0].Font.Bold = true;
            deGocparagraph.Runs[0].Font.Size = 14;
            deGocparagraph.ParagraphFormat.Alignment = ParagraphAlignment.Center;
            int startMaDe = 1;
            int.TryParse(txtStartMaDeText, out startMaDe);
            // Key and question-list subfolders under the output root, created when missing; their
            // names come from LanguageData with defaults.
            string dapAnPath = Path.Combine(folder.ToString(), LanguageData.Instance.Get("answer_key", "DapAn"));
            string dsCauHoiPath = Path.Combine(folder.ToString(), LanguageData.Instance.Get("picked_questions", "CauHoiDaChon"));
            if (!Directory.Exists(dapAnPath)) Directory.CreateDirectory(dapAnPath);
            if (!Directory.Exists(dsCauHoiPath)) Directory.CreateDirectory(dsCauHoiPath);
            string usedRandomListText = "";
            List<int> usedRandomList = new List<int>();
            if (!string.IsNullOrEmpty(usedRandomListText))
            {
                foreach (string s in usedRandomListText.Split(','))
                {
                    int ii;
                    if (int.TryParse(s, out ii))
                        usedRandomList.Add(ii);
                }
            }
            int soLuongTuong = soLuongDeGoc;
            // Codes are generated only when the caller supplied none; one code per shuffled
            // version of every original.
            if (listMaDe.Count == 0)
            {
                // The initial 2 is overwritten by TryParse, which writes 0 if txtMaDeText does not
                // parse; mode 0 then keeps numbers unpadded.
                int requestedWidth = 2;
                int.TryParse(txtMaDeText, out requestedWidth);
                // Zero counts are raised to 1 so at least one code exists; e.g. 2 originals x 3
                // versions gives 6 codes.
                int requiredCodes = Math.Max(1, soLuongTuong) * Math.Max(1, soLuongDe);
                var codeRandom = new Random();
                // Codes count up from startMaDe. For mode 0 with width 3 and start 7 this gives
                // "007", "008" and so on. A number already as wide as the width stays as it is,
                // e.g. 1234 with width 3.
                for (int offset = 0; offset < requiredCodes; offset++)
                {
                    int number = offset + startMaDe;
                    string baseCode = number.ToString();
                    // Mode 1 passes a random digit 1..9, mode 2 the clamped CodePrefixDigit, and
                    // mode 3 the number of the original the code belongs to. For mode 3 with start
                    // 1 and 3 versions, offsets 0..2 pass 1 and offsets 3..5 pass 2.
                    string prefixed = CodePrefixMode switch
                    {
                        0 => baseCode.Length >= requestedWidth ? baseCode : baseCode.PadLeft(requestedWidth, '0'),
                        1 => AppHelper.FixLength(baseCode, requestedWidth, codeRandom.Next(1, 10)),
                        2 => AppHelper.FixLength(baseCode, requestedWidth, Math.Clamp(CodePrefixDigit, 0, 9)),
                        3 => AppHelper.FixLength(baseCode, requestedWidth, offset / Math.Max(1, soLuongDe) + startMaDe),
                        _ => baseCode.PadLeft(requestedWidth, '0')
                    };
                    // CodeSuffix is appended after the width is applied, so it does not count
                    // toward the width.
                    listMaDe.Add(prefixed + this.CodeSuffix);
                }
            }
            // One pass per original, numbered from startMaDe; the number appears in each of that
            // original's file names.
            for (int i = startMaDe; i < startMaDe + soLuongTuong; i++)
            {

                // Reseeded per original from a fresh random seed.
                this.rand = new Random();
                // Mapping table for this original's versions and the rebuilt original. MixTest
                // adds one row per numbered question on each call: CAUHOI is the question's
                // original number, CAUTRON its display number, and TRONCLn the original letter
                // shown at position n. Columns past TRONCL8 are added on demand.
                DataTable tblTronCauHoi = new DataTable();
                tblTronCauHoi.Columns.Add("MAMON").Caption = LanguageData.Instance.Get("subject_col", "MAMON");
                tblTronCauHoi.Columns.Add("MADE").Caption = LanguageData.Instance.Get("test_col", "MADE");
                tblTronCauHoi.Columns.Add("CAUHOI").Caption = LanguageData.Instance.Get("mixed_question_col", "CAUHOI");
                tblTronCauHoi.Columns.Add("CAUTRON").Caption = LanguageData.Instance.Get("question_col", "CAUTRON");
                tblTronCauHoi.Columns.Add("TRONCL1").Caption = LanguageData.Instance.Get("mixed_answer_col1", "TRONCL1");
                tblTronCauHoi.Columns.Add("TRONCL2").Caption = LanguageData.Instance.Get("mixed_answer_col2", "TRONCL2");
                tblTronCauHoi.Columns.Add("TRONCL3").Caption = LanguageData.Instance.Get("mixed_answer_col3", "TRONCL3");
                tblTronCauHoi.Columns.Add("TRONCL4").Caption = LanguageData.Instance.Get("mixed_answer_col4", "TRONCL4");
                tblTronCauHoi.Columns.Add("TRONCL5").Caption = LanguageData.Instance.Get("mixed_answer_col5", "TRONCL5");
                tblTronCauHoi.Columns.Add("TRONCL6").Caption = LanguageData.Instance.Get("mixed_answer_col6", "TRONCL6");
                tblTronCauHoi.Columns.Add("TRONCL7").Caption = LanguageData.Instance.Get("mixed_answer_col7", "TRONCL7");
                tblTronCauHoi.Columns.Add("TRONCL8").Caption = LanguageData.Instance.Get("mixed_answer_col8", "TRONCL8");
                // Plain key of this original, one row per numbered question, saved as a
                // spreadsheet per original in the shuffle path.
                DataTable tblDapAnAll = new DataTable();
                tblDapAnAll.Columns.Add("MAMON").Caption = LanguageData.Instance.Get("subject_col", "MAMON");
                tblDapAnAll.Columns.Add("CAUHOI").Caption = LanguageData.Instance.Get("question_col", "CAUHOI");
                tblDapAnAll.Columns.Add("DAPAN").Caption = LanguageData.Instance.Get("correct_col", "DAPAN");
                // Codes of the questions picked for this original, in pick order. testUsed feeds
                // UUTIEN, the question-list files and the matrix.
                List<string> testMaterialUsed = new List<string>();
                if (isStop) break;
                List<string> testUsed = new List<string>();
                // Paths are localized prefixes plus the original's number, e.g. DeGoc_3.docx with
                // the default text.
                string docGocPath = Path.Combine(folder.ToString(), LanguageData.Instance.Get("original_test", "DeGoc_") + i + ".docx");
                string docDeGocTablePath = Path.Combine(folder.ToString(), LanguageData.Instance.Get("original_test_table", "DeGoc_Trong_Bang") + i + ".docx");
                if (File.Exists(docGocPath)) File.Delete(docGocPath);
                if (File.Exists(docDeGocTablePath)) File.Delete(docDeGocTablePath);
                // Landscape question list: one row per written source row with its first six cells
                // copied, plus a GR row per part header. It is saved as DeGoc_Trong_Bang in the
                // shuffle path.
                Document docDeGocContent = new Document();
                var body2 = AppHelper.GetBody(docDeGocContent);
                docDeGocContent.Sections[0].PageSetup.Orientation = Orientation.Landscape;

                var paragraph2 = new Paragraph(docDeGocContent);
                body2.AppendChild(paragraph2);
                paragraph2.AppendChild(new Run(docDeGocContent, LanguageData.Instance.Get("question_used", "DANH SÁCH CÂU HỎI TRONG ĐỀ THI")));
                paragraph2.Runs[0].Font.Bold = true;
                paragraph2.Runs[0].Font.Size = 14;
                paragraph2.ParagraphFormat.Alignment = ParagraphAlignment.Center;

                Table dsCauHoiTable = new Table(docDeGocContent);
                paragraph2.ParentNode.InsertAfter(dsCauHoiTable, paragraph2);
                Row dsCauHoiRow = new Row(docDeGocContent);
                dsCauHoiTable.Rows.Add(dsCauHoiRow);
                // Header row: index, code, content, key, type and level. The content column gets
                // no fixed width while the others are set to 40 or 60.
                TestHelper.AddCells(dsCauHoiRow, 6, true, true);

                paragraph2 = (Paragraph)dsCauHoiRow.Cells[0].FirstChild;
                paragraph2.Runs[0].Text = LanguageData.Instance.Get("index_col_label", "STT");
                paragraph2.Runs[0].Font.Bold = true;
                paragraph2.ParagraphFormat.Alignment = ParagraphAlignment.Center;

                paragraph2 = (Paragraph)dsCauHoiRow.Cells[1].FirstChild;
                paragraph2.Runs[0].Text = LanguageData.Instance.Get("code_col_label", "Mã");
                paragraph2.Runs[0].Font.Bold = true;
                paragraph2.ParagraphFormat.Alignment = ParagraphAlignment.Center;

                paragraph2 = (Paragraph)dsCauHoiRow.Cells[CONTENT_COL].FirstChild;
                paragraph2.Runs[0].Text = LanguageData.Instance.Get("content_col_label", "Nội dung");
                paragraph2.Runs[0].Font.Bold = true;
                paragraph2.ParagraphFormat.Alignment = ParagraphAlignment.Center;

                paragraph2 = (Paragraph)dsCauHoiRow.Cells[3].FirstChild;
                paragraph2.Runs[0].Text = LanguageData.Instance.Get("key_col_label", "Đáp án");
                paragraph2.Runs[0].Font.Bold = true;
                paragraph2.ParagraphFormat.Alignment = ParagraphAlignment.Center;

                paragraph2 = (Paragraph)dsCauHoiRow.Cells[4].FirstChild;
                paragraph2.Runs[0].Text = LanguageData.Instance.Get("type_col_label", "Loại");
                paragraph2.Runs[0].Font.Bold = true;
                paragraph2.ParagraphFormat.Alignment = ParagraphAlignment.Center;

                paragraph2 = (Paragraph)dsCauHoiRow.Cells[5].FirstChild;
                paragraph2.Runs[0].Text = LanguageData.Instance.Get("level_col_label", "Mức độ");
                paragraph2.Runs[0].Font.Bold = true;
                paragraph2.ParagraphFormat.Alignment = ParagraphAlignment.Center;

                AppHelper.BorderCell(dsCauHoiRow.Cells[0]);
                AppHelper.BorderCell(dsCauHoiRow.Cells[1]);
                AppHelper.BorderCell(dsCauHoiRow.Cells[2]);
                AppHelper.BorderCell(dsCauHoiRow.Cells[3]);
                AppHelper.BorderCell(dsCauHoiRow.Cells[4]);
                AppHelper.BorderCell(dsCauHoiRow.Cells[5]);

                dsCauHoiRow.Cells[0].CellFormat.Width = 40;
                dsCauHoiRow.Cells[1].CellFormat.Width = 60;
                dsCauHoiRow.Cells[4].CellFormat.Width = 60;
                dsCauHoiRow.Cells[5].CellFormat.Width = 60;

                dsCauHoiTable.PreferredWidth = PreferredWidth.FromPercent(100);

                // File.Copy fails if the target exists; the earlier delete makes a rerun into the
                // same folder possible.
                File.Copy(txtMauDeThiText, docGocPath);
                generatedPaths.Add(docGocPath);
                // docDeGoc is the paper built while questions are chosen. In merge mode it is the
                // saved original; in the shuffle path MixTest rewrites docGocPath from the
                // template and this document is dropped.
                docDeGoc = new Document(docGocPath);

                string dapAnGocPath = Path.Combine(dapAnPath, LanguageData.Instance.Get("original_test_key", "DADeGoc_") + i + ".docx");
                if (File.Exists(dapAnGocPath)) File.Delete(dapAnGocPath);
                File.Copy(txtMauDapAnText, dapAnGocPath);
                generatedPaths.Add(dapAnGocPath);
                // Key and solution both open the copied key template. The solution is later saved
                // under its own LoiGiai name, so the two never write to the same path; in merge
                // mode the solution is not saved.
                docDapAnDeGoc = new Document(dapAnGocPath);
                docLoiGiai = new Document(dapAnGocPath);

                // In merge mode the original paper and its key path are final outputs, so they are
                // listed now; a stopped original removes them again.
                if (isMergeDapAn)
                {
                    listMadeThiHoanChinh.Add(docGocPath);
                    listMadeThiKhongTronDapAnHoanChinh.Add(dapAnGocPath);
                }

                var madethi = AppHelper.FixLength(i.ToString(), 0, 0);
                var body = AppHelper.GetBody(docDeGoc);
                AppHelper.ReplaceAll(docDeGoc, "{MADE}", madethi, true);
                AppHelper.ReplaceAll(docDeGoc, "{CODE}", madethi, true);
                AppHelper.ReplaceAll(docDeGoc, "{DURATION}", duration, true);
                AppHelper.ReplaceAll(docDeGoc, "{THOI_GIAN}", duration, true);
                BlankSubjectTokens(docDeGoc);
                // Templates may use either the Vietnamese or English content marker; one of them
                // must be present or the next line throws.
                paragraph2 = AppHelper.GetParagraph(docDeGoc, "{NOIDUNG}");
                if (paragraph2 == null) paragraph2 = AppHelper.GetParagraph(docDeGoc, "{CONTENT}");
                body = paragraph2.ParentNode;
                // Content is inserted before the node after the marker, so removing the marker
                // paragraph keeps the insertion point.
                Node paperInsertPoint = paragraph2.NextSibling;

                paragraph2.Remove();

                // The solution file follows the same layout as the paper: its content marker is
                // found the same way and removed, and blocks are inserted before
                // solutionInsertPoint.
                var bodyLoiGiai = AppHelper.GetBody(docLoiGiai);

                AppHelper.ReplaceAll(docLoiGiai, "{MADE}", madethi, true);
                AppHelper.ReplaceAll(docLoiGiai, "{CODE}", madethi, true);
                AppHelper.ReplaceAll(docLoiGiai, "{DURATION}", duration, true);
                AppHelper.ReplaceAll(docLoiGiai, "{THOI_GIAN}", duration, true);
                BlankSubjectTokens(docLoiGiai);
                paragraph2 = AppHelper.GetParagraph(docLoiGiai, "{NOIDUNG}");
                if (paragraph2 == null) paragraph2 = AppHelper.GetParagraph(docLoiGiai, "{CONTENT}");
                bodyLoiGiai = paragraph2.ParentNode;
                Node solutionInsertPoint = paragraph2.NextSibling;

                paragraph2.Remove();

                // Per-original state. dicRange holds the picked ranges of each part index, dicPart
                // each part's structure row, rangeId the next range id, iMaCauCha the count of
                // numbered questions so far and iThuTuPhanCau the current part index.
                Dictionary<int, List<QuestionRange>> dicRange = new Dictionary<int, List<QuestionRange>>();
                int rangeId = 0;
                Dictionary<int, DataRow> dicPart = new Dictionary<int, DataRow>();
                int iMaCauCha = 0;
                int iThuTuPhanCau = 0;

                // Progress here runs over parts for this original; MixTest later resets the
                // maximum to each version's question count.
                OnStatusText?.Invoke(string.Format(LanguageData.Instance.Get("select_question_test", "Chọn câu hỏi đề {0}...."), i.ToString()));
                OnProgressValue?.Invoke(0);
                OnProgressMax?.Invoke(srows.Length);
                AppHelper.ReplaceAll(docDapAnDeGoc, "{MADE}", madethi, true);
                AppHelper.ReplaceAll(docDapAnDeGoc, "{CODE}", madethi, true);
                AppHelper.ReplaceAll(docDapAnDeGoc, "{DURATION}", duration, true);
                AppHelper.ReplaceAll(docDapAnDeGoc, "{THOI_GIAN}", duration, true);
                BlankSubjectTokens(docDapAnDeGoc);
                paragraph2 = AppHelper.GetParagraph(docDapAnDeGoc, "{NOIDUNG}");
                if (paragraph2 == null) paragraph2 = AppHelper.GetParagraph(docDapAnDeGoc, "{CONTENT}");
                var bodyDsCauHoi = paragraph2.ParentNode;
                Node keyInsertPoint = paragraph2.NextSibling;
                paragraph2.Remove();

                // The key table replaces the key template's content marker, with columns for
                // question number, answer and score. A row is added for every written source row,
                // and extra rows for scoring-table items.
                Table cauhoitable = new Table(docDapAnDeGoc);
                bodyDsCauHoi.InsertBefore(cauhoitable, keyInsertPoint);
                Row cauhoirow = new Row(docDapAnDeGoc);
                cauhoitable.Rows.Add(cauhoirow);
                TestHelper.AddCells(cauhoirow, 3, true, true);

                paragraph2 = (Paragraph)cauhoirow.Cells[0].FirstChild;
                paragraph2.Runs[0].Text = LanguageData.Instance.Get("question_col", "Câu số");
                paragraph2.ParagraphFormat.Style.Font.Bold = true;
                paragraph2.ParagraphFormat.Alignment = ParagraphAlignment.Center;

                paragraph2 = (Paragraph)cauhoirow.Cells[1].FirstChild;
                paragraph2.Runs[0].Text = LanguageData.Instance.Get("correct_col", "Đáp án");
                paragraph2.ParagraphFormat.Style.Font.Bold = true;
                paragraph2.ParagraphFormat.Alignment = ParagraphAlignment.Center;

                paragraph2 = (Paragraph)cauhoirow.Cells[2].FirstChild;
                paragraph2.Runs[0].Text = LanguageData.Instance.Get("score", "Điểm");
                paragraph2.ParagraphFormat.Style.Font.Bold = true;
                paragraph2.ParagraphFormat.Alignment = ParagraphAlignment.Center;

                AppHelper.BorderCell(cauhoirow.Cells[0]);
                AppHelper.BorderCell(cauhoirow.Cells[1]);
                AppHelper.BorderCell(cauhoirow.Cells[2]);

                cauhoirow.Cells[0].CellFormat.Width = 40;
                cauhoirow.Cells[2].CellFormat.Width = 40;

                cauhoitable.PreferredWidth = PreferredWidth.FromPercent(100);

                // One entry per numbered question in paper order: {key text, type, part score,
                // parsed answer count}. MixTest indexes it by original question number minus the
                // first number.
                List<string[]> lsDapAn = new List<string[]>();
                // Part index whose header is written once the part has counts; it follows
                // iThuTuPhanCau unless the whole paper is shuffled.
                int headerPartIndex = 0;
                // Answer hints used so far in this original, across all its parts. Only the keys
                // are read; the lists stay empty.
                Dictionary<string, List<string>> dicAnswerHintUsed = new Dictionary<string, List<string>>();
                foreach (DataRow drs in srows)
                {
                    if (isStop) break;
                    // A numeric part score is shown through the item_score_format text, e.g. "2"
                    // becomes " (2 điểm)" with the default. Text that does not parse is appended
                    // as it is, and an empty score gives no suffix.
                    string diem = drs["Diem"].ToString();
                    double diemso = 0;
                    if (double.TryParse(diem, out diemso))
                    {
                        diem = string.Format(LanguageData.Instance.Get("item_score_format", " ({0} điểm)"), diem);
                    }

                    if (restartEachCauTruc)
                    {
                        // Makes iMaCauCha + tuCau - 1 equal 1 for the first question of this part,
                        // restarting numbering per structure row.
                        tuCau = -iMaCauCha + 1;
                    }

                    // Every part gets an entry even when it asks for nothing, so part indexes stay
                    // equal to srows positions. Add would throw if an index repeated.
                    dicRange.Add(iThuTuPhanCau, new List<QuestionRange>());
                    dicPart.Add(iThuTuPhanCau, drs);

                    List<string> UUtiencauhoi = new List<string>();
                    // Priority codes for part n come from row n of dtChon; parts beyond its rows
                    // have none.
                    if (iThuTuPhanCau < dtChon.Rows.Count) UUtiencauhoi = new List<string>(dtChon.Rows[iThuTuPhanCau]["CH"].ToString().ToLower().Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
                    // Headers are gathered only on the first original; later originals reuse
                    // dicHeader.
                    if (!all)
                    {
                        headerPartIndex = iThuTuPhanCau;
                        if (i == startMaDe && !dicHeader.ContainsKey(iThuTuPhanCau)) dicHeader.Add(iThuTuPhanCau, drs["NoiDung"].ToString());
                    }

                    // Requested counts per topic and level, with keys trimmed and lower-cased. For
                    // example "T1^nb^3$t1^NB^2$t2^th^1" gives t1/nb = 5 and t2/th = 1. An entry
                    // with a blank topic or level is ignored.
                    Dictionary<string, Dictionary<string, int>> dicQuestion = new Dictionary<string, Dictionary<string, int>>();
                    var phans = drs["Phan"].ToString().Split('$');
                    foreach (var pt in phans)
                    {
                        if (isStop) break;
                        if (pt.Trim().Length > 0)
                        {
                            var phan = pt.Split('^');
                            if (phan.Length > 1)
                            {
                                if (phan[0].Trim().Length > 0 && phan[1].Trim().Length > 0)
                                {
                                    if (!dicQuestion.ContainsKey(phan[0].Trim().ToLower()))
                                    {
                                        dicQuestion.Add(phan[0].Trim().ToLower(), new Dictionary<string, int>());
                                    }
                                    if (!dicQuestion[phan[0].Trim().ToLower()].ContainsKey(phan[1].Trim().ToLower()))
                                    {
                                        dicQuestion[phan[0].Trim().ToLower()].Add(phan[1].Trim().ToLower(), Convert.ToInt32(phan[2]));
                                    }
                                    else
                                    {
                                        // Repeated topic/level pairs within a part add up their
                                        // counts.
                                        dicQuestion[phan[0].Trim().ToLower()][phan[1].Trim().ToLower()] += Convert.ToInt32(phan[2]);
                                    }
                                }
                            }
                        }
                    }

                    OnStatusText?.Invoke(string.Format(LanguageData.Instance.Get("select_part_question", "Đề {0}: Chọn câu của phần {1}...."), i.ToString(), (iThuTuPhanCau + 1).ToString()));
                    OnProgressValue?.Invoke(_progressValue++);

                    // Parts with no usable counts write nothing, not even their header.
                    if (dicQuestion.Count > 0)
                    {
                        // The part header is written once per part, before its questions, into the
                        // paper, the solution file and the question list.
                        if (!all && dicHeader.ContainsKey(headerPartIndex) && dicHeader[headerPartIndex].Trim() != "")
                        {
                            AppHelper.InsertRTFIntoDocument(body, dicHeader[headerPartIndex], paperInsertPoint, lineHeight);
                            AppHelper.InsertRTFIntoDocument(bodyLoiGiai, dicHeader[headerPartIndex], solutionInsertPoint, lineHeight);

                            // Adds a GR row to the question list: the header in the content cell,
                            // the part score in the key column and GR as type.
                            dsCauHoiRow = new Row(dsCauHoiTable.Document);
                            dsCauHoiTable.Rows.Add(dsCauHoiRow);
                            TestHelper.AddCells(dsCauHoiRow, 6, true, true);

                            foreach (Cell cell in dsCauHoiRow.Cells)
                            {
                                AppHelper.BorderCell(cell);
                            }

                            // The new row's placeholder paragraph is cleared so the inserted
                            // header text is the cell's only content.
                            dsCauHoiRow.Cells[CONTENT_COL].GetChildNodes(NodeType.Any, false).Clear();
                            AppHelper.InsertRTFIntoDocument(dsCauHoiRow.Cells[CONTENT_COL], dicHeader[headerPartIndex], null, lineHeight);

                            ((Paragraph)dsCauHoiRow.Cells[3].FirstChild).Runs[0].Text = drs["Diem"].ToString();
                            ((Paragraph)dsCauHoiRow.Cells[4].FirstChild).Runs[0].Text = "GR";
                        }

                        // Topics are handled in first-seen order within the part.
                        foreach (var keyTopic in dicQuestion.Keys)
                        {
                            if (isStop) break;
                            string topic = keyTopic;
                            // A topic missing from the topic table is skipped without a message,
                            // so its requested questions are not reported as short.
                            DataRow[] drss = ds.Tables[0].Select("Ma='" + topic + "'");

                            if (drss.Length > 0)
                            {

                                string tenTep = drss[0]["TenTep"].ToString();
                                string pathAdd = Path.Combine(path, tenTep);
                                // LoaiCH as text; the values "1" and "0" select different parsing
                                // and key handling below.
                                string loaiCauHoi = drss[0]["LoaiCH"].ToString();
                                // Source documents are cached by file name; several topics may
                                // read the same file.
                                if (dicFileAdd.ContainsKey(tenTep))
                                {
                                    docAdd = dicFileAdd[tenTep];
                                }
                                else
                                {
                                    docAdd = new Document(pathAdd);
                                    dicFileAdd[tenTep] = docAdd;
                                }
                                //thêm nội dung vào đề gốc
                                Node nodeGocDS = AppHelper.GetBody(docAdd).GetChild(NodeType.Table, 0, true);
                                if (nodeGocDS != null)
                                {

                                    Table q = (Table)nodeGocDS;
                                    int rows = q.Rows.Count;
                                    Dictionary<string, List<object[]>> dicGroup = new Dictionary<string, List<object[]>>();
                                    // Parsed question tables are cached per topic, so the source
                                    // table is scanned only once across all original papers.
                                    if (dicFileQuestion.ContainsKey(keyTopic))
                                    {
                                        dicGroup = dicFileQuestion[keyTopic];
                                    }
                                    else
                                    {
                                        // Rows are scanned once per topic; the loop variable is
                                        // moved forward inside the body when a passage is read.
                                        for (int ii = 1; ii < rows; ii++)
                                        {
                                            Row row = q.Rows[ii];
                                            if (isStop) break;
                                            // For topics other than type 1 the content cell is
                                            // probed first; a row whose content cannot be read is
                                            // reported and skipped.
                                            if (loaiCauHoi != "1")
                                            {
                                                try
                                                {
                                                    var range = row.Cells[CONTENT_COL].Range;
                                                }
                                                catch (Exception ex)
                                                {
                                                    OnMessage?.Invoke($"Không đọc được dòng {ii + 1} trong tệp câu hỏi '{tenTep}': {ex.Message}");
                                                    continue;
                                                }
                                            }

                                            // Column 1 holds the question code. The row type in
                                            // column 4 is read only for type-1 topics, so other
                                            // topics store an empty type. Column 5 is the level,
                                            // and column 6 the answer hint for non-type-1 topics.
                                            string ma = RemoveControlChar(row.Cells[1].Range.Text).Trim();
                                            string type = "";
                                            string keyDicGroup = "";
                                            string answerHint = "";

                                            if (loaiCauHoi == "1")
                                            {
                                                type = LegacyShims.ConvertAsc(RemoveControlChar(row.Cells[4].Range.Text).Trim());
                                                if (row.Cells.Count >= 6)
                                                    keyDicGroup = RemoveControlChar(row.Cells[5].Range.Text).Trim().ToLower();
                                            }
                                            else
                                            {
                                                if (row.Cells.Count >= 6)
                                                    keyDicGroup = RemoveControlChar(row.Cells[5].Range.Text).Trim().ToLower();
                                                if (row.Cells.Count >= 7)
                                                    answerHint = RemoveControlChar(row.Cells[6].Range.Text).Trim();
                                            }

                                            // Rows without a level key are filed under the empty
                                            // key, which the structure parser never requests, so
                                            // such rows are not drawn.
                                            if (!dicGroup.ContainsKey(keyDicGroup))
                                                dicGroup.Add(keyDicGroup, new List<object[]>());

                                            if (TestHelper.IsPrCode(type) || TestHelper.IsPartHeaderCode(type))
                                            {
                                                // A passage or part header absorbs its following
                                                // sub-question rows; ii jumps to passageEnd so those
                                                // rows are not also added as standalone questions.
                                                int end = TestHelper.ReadPassageGroup(q, ii, 4, out passageLines, out passageEnd);
                                                // When the header row has no level code, the level
                                                // is taken from the first sub-question row so the
                                                // group is filed under a real key.
                                                if (keyDicGroup.Length == 0 && end > ii && q.Rows[ii + 1].Cells.Count >= 6)
                                                {
                                                    keyDicGroup = RemoveControlChar(q.Rows[ii + 1].Cells[5].Range.Text).Trim().ToLower();
                                                    if (!dicGroup.ContainsKey(keyDicGroup)) dicGroup.Add(keyDicGroup, new List<object[]>());
                                                }
                                                // The group entry runs from the header row to end,
                                                // which is used as the group's last row; e.g. a
                                                // header at row 4 with three sub-rows is stored as
                                                // {4, 7, ...}.
                                                dicGroup[keyDicGroup].Add(new object[] { ii, end, ma, loaiCauHoi, answerHint, type });
                                                ii = passageEnd;
                                            }
                                            else if (!(loaiCauHoi == "1" && TestHelper.IsEmptyEndRow(row)))
                                            {
                                                // Type-1 topics skip empty end rows; every other row
                                                // becomes a one-row entry with equal first and last
                                                // rows.
                                                dicGroup[keyDicGroup].Add(new object[] { ii, ii, ma, loaiCauHoi, answerHint, type });
                                            }
                                        }
                                        dicFileQuestion.Add(keyTopic, dicGroup);

                                    }

                                    // Each level requested for this topic is filled in turn; a
                                    // shortfall in any level stops the run at that level.
                                    foreach (string key in dicQuestion[keyTopic].Keys)
                                    {
                                        if (isStop) break;
                                        int socauyeucau = dicQuestion[keyTopic][key];
                                        int daco = 0;
                                        // A requested level with no parsed rows has daco 0, so any
                                        // request above 0 reports a shortage.
                                        if (dicGroup.ContainsKey(key))
                                        {
                                            foreach (object[] o in dicGroup[key])
                                            {
                                                // A passage group spans header row o[0] to last row
                                                // o[1]; the header itself is not a question, so a
                                                // group of rows 4..7 counts as 3 questions while a
                                                // single row counts as 1.
                                                int segment = Convert.ToInt32(o[1]) - Convert.ToInt32(o[0]) + 1;
                                                // Kept in step with fdSegment below: both treat a
                                                // multi-row group as (end - start) questions.
                                                if (segment > 1) segment--;
                                                daco += segment;
                                            }
                                        }
                                        // Checked before any drawing so a short topic stops the
                                        // run without partly filling this part.
                                        if (socauyeucau > daco)
                                        {
                                            // The message names the part by Ten, or by its
                                            // zero-based index when Ten is empty, and passes the
                                            // requested count as the last argument.
                                            string tenPhan = drs["Ten"].ToString();
                                            if (tenPhan.Length == 0)
                                            {
                                                tenPhan = string.Format(LanguageData.Instance.Get("part_index", "Phần số {0}"), iThuTuPhanCau);
                                            }
                                            OnMessage?.Invoke(string.Format(LanguageData.Instance.Get("not_enough_question_message", "Số lượng câu hỏi ở phần:{0}, mục {1} - {2} còn thiếu {3} câu hỏi"), tenPhan, topic, key, socauyeucau));
                                            isStop = true;
                                            break;
                                        }
                                        else
                                        {
                                            // listIndex starts as every entry index and shrinks
                                            // with each pick; it supplies the last-resort random
                                            // choice.
                                            List<int> listIndex = new List<int>();
                                            for (int odl = 0; odl < dicGroup[key].Count; odl++)
                                            {
                                                listIndex.Add(odl);
                                            }
                                            // listIndexHaveInQuestion and
                                            // listIndexHaveInQuestionRst are parallel lists
                                            // holding an entry index and its rank in UUtiencauhoi.
                                            List<int> listIndexHaveInQuestion = new List<int>();
                                            List<int> listIndexRst = new List<int>();
                                            List<int> listIndexHaveInQuestionRst = new List<int>();
                                            for (int odl = 0; odl < dicGroup[key].Count; odl++)
                                            {
                                                string questionCode = dicGroup[key][odl][2].ToString().ToLower();
                                                // Fixed codes are appended to this part's priority
                                                // list, which later topics and levels of the part
                                                // share, so a fixed question is taken ahead of any
                                                // random pick.
                                                if (QUESTION_USED_FIXED.Contains(questionCode))
                                                {
                                                    UUtiencauhoi.Add(questionCode);
                                                }

                                                // A question goes into the random pool when it is
                                                // absent from a non-empty UUTIEN or KHONGUUTIEN
                                                // list; with both lists empty the pool stays empty
                                                // and the fallback below fills it with every index.
                                                if (UUTIEN.Count > 0 && !UUTIEN.Contains(questionCode) || KHONGUUTIEN.Count > 0 && !KHONGUUTIEN.Contains(questionCode))
                                                {
                                                    listIndexRst.Add(odl);
                                                }
                                                if (UUtiencauhoi.Count > 0 && UUtiencauhoi.Contains(questionCode))
                                                {
                                                    listIndexHaveInQuestion.Add(odl);
                                                    listIndexHaveInQuestionRst.Add(UUtiencauhoi.IndexOf(questionCode));
                                                }
                                            }

                                            // Fallback when no question passed the filter: every
                                            // index becomes eligible, and those codes are dropped
                                            // from UUTIEN so later papers do not keep excluding
                                            // them.
                                            if (listIndexRst.Count == 0)
                                            {
                                                for (int odl = 0; odl < dicGroup[key].Count; odl++)
                                                {
                                                    string questionCode = dicGroup[key][odl][2].ToString().ToLower();
                                                    UUTIEN.RemoveAll(s => questionCode.Equals(s));
                                                    listIndexRst.Add(odl);
                                                }
                                            }
                                            // Prefer questions whose answer hint has not been used
                                            // yet in this paper; if that would leave nothing, the
                                            // unfiltered pool is kept.
                                            if (dicAnswerHintUsed.Count > 0)
                                            {
                                                // Filtering works on a copy so the pool can be
                                                // restored when every candidate's hint was already
                                                // used; an empty hint never removes a candidate.
                                                var tempListIndexRst = new List<int>(listIndexRst);
                                                for (int odl = 0; odl < tempListIndexRst.Count; odl++)
                                                {
                                                    object[] o = dicGroup[key][tempListIndexRst[odl]];
                                                    if (o[4].ToString() != "" && dicAnswerHintUsed.ContainsKey(o[4].ToString()))
                                                    {
                                                        // Removing while iterating, so the index is stepped
                                                        // back to avoid skipping the next element.
                                                        tempListIndexRst.RemoveAt(odl);
                                                        odl--;
                                                    }
                                                }
                                                if (tempListIndexRst.Count > 0) listIndexRst = tempListIndexRst;
                                            }

                                            // Sorts the priority picks by their position in the
                                            // priority list, swapping both parallel lists together
                                            // so each index stays paired with its rank.
                                            for (int ii = 0; ii < listIndexHaveInQuestionRst.Count - 1; ii++)
                                            {
                                                if (isStop) break;
                                                for (int j = ii + 1; j < listIndexHaveInQuestionRst.Count; j++)
                                                {
                                                    if (isStop) break;
                                                    if (listIndexHaveInQuestionRst[ii] > listIndexHaveInQuestionRst[j])
                                                    {
                                                        int index = listIndexHaveInQuestionRst[ii];
                                                        listIndexHaveInQuestionRst[ii] = listIndexHaveInQuestionRst[j];
                                                        listIndexHaveInQuestionRst[j] = index;

                                                        index = listIndexHaveInQuestion[ii];
                                                        listIndexHaveInQuestion[ii] = listIndexHaveInQuestion[j];
                                                        listIndexHaveInQuestion[j] = index;
                                                    }
                                                }
                                            }

                                            // Selection order: priority list first, then the
                                            // filtered pool, then any remaining index; each pick
                                            // is removed from every list so no question is drawn
                                            // twice for one key.
                                            while (dicGroup[key].Count > 0 && socauyeucau > 0)
                                            {
                                                // matCauHoi is the picked code; it names the
                                                // question in messages and in the error report.
                                                if (isStop) break;
                                                string matCauHoi = "";
                                                int pickedIndex = 0;
                                                // Drawn up front as the last-resort choice; it is
                                                // overridden when a priority or pool candidate
                                                // exists.
                                                int indexSelect = rand.Next(listIndex.Count);
                                                pickedIndex = listIndex[indexSelect];

                                                // Priority picks are taken in rank order, one per
                                                // loop pass, until they run out or the demand is
                                                // met.
                                                if (listIndexHaveInQuestion.Count > 0)
                                                {
                                                    isTronInGroup = true;
                                                    pickedIndex = listIndexHaveInQuestion[0];
                                                    matCauHoi = dicGroup[key][pickedIndex][2].ToString().Trim();
                                                    listIndexHaveInQuestion.Remove(pickedIndex);
                                                    listIndexRst.Remove(pickedIndex);
                                                    listIndex.Remove(pickedIndex);
                                                }
                                                else if (listIndexRst.Count > 0)
                                                {
                                                    // Pool picks are random among the remaining filtered
                                                    // indexes.
                                                    int poolPick = rand.Next(listIndexRst.Count);
                                                    pickedIndex = listIndexRst[poolPick];
                                                    matCauHoi = dicGroup[key][pickedIndex][2].ToString().Trim();
                                                    listIndexRst.Remove(pickedIndex);
                                                    listIndex.Remove(pickedIndex);
                                                }
                                                else
                                                {
                                                    // Last resort: the index drawn from listIndex above.
                                                    matCauHoi = dicGroup[key][pickedIndex][2].ToString().Trim();
                                                    listIndex.Remove(pickedIndex);
                                                }
                                                // Both lists record the code; testUsed drives UUTIEN
                                                // and the question lists.
                                                testMaterialUsed.Add(matCauHoi);
                                                testUsed.Add(dicGroup[key][pickedIndex][2].ToString().Trim());

                                                // Sub-question records for this pick, one per source
                                                // row, in row order.
                                                List<QuestionRangeContent> listData = new List<QuestionRangeContent>();

                                                // Registers the picked question's hint, even an
                                                // empty one, so later picks in this original avoid
                                                // repeating non-empty hints.
                                                if (!dicAnswerHintUsed.ContainsKey(dicGroup[key][pickedIndex][4].ToString().Trim()))
                                                {
                                                    dicAnswerHintUsed.Add(dicGroup[key][pickedIndex][4].ToString().Trim(), new List<string>());
                                                }
                                                // Start < end marks a passage group: its header row
                                                // is not numbered and has no answers of its own.
                                                bool isTronGroup = ((int)dicGroup[key][pickedIndex][0] < (int)dicGroup[key][pickedIndex][1]);

                                                int fdSegment = 1;
                                                if (isTronGroup)
                                                {
                                                    // For a group, the requested count drops by the
                                                    // number of sub-rows, not by one; e.g. a passage at
                                                    // rows 10..13 consumes 3 of socauyeucau.
                                                    fdSegment = (int)dicGroup[key][pickedIndex][1] - (int)dicGroup[key][pickedIndex][0];
                                                }

                                                // Walks every source row of the pick: one row for a
                                                // single question, or the header followed by its
                                                // sub-rows for a group.
                                                for (int odl = (int)dicGroup[key][pickedIndex][0]; odl <= (int)dicGroup[key][pickedIndex][1]; odl++)
                                                {
                                                    if (isStop) break;
                                                    QuestionRangeContent qrc = new QuestionRangeContent();
                                                    // The header row's type was read while parsing;
                                                    // sub-rows read theirs from column 4.
                                                    string qtype = odl == (int)dicGroup[key][pickedIndex][0] ? (string)dicGroup[key][pickedIndex][5] : LegacyShims.ConvertAsc(RemoveControlChar(q.Rows[odl].Cells[4].Range.Text).Trim());
                                                    // End codes are stored as an empty type.
                                                    qrc.qtype = TestHelper.IsEndCode(qtype) ? "" : qtype;
                                                    listData.Add(qrc);
                                                    // Each written source row gets a key-table row; for
                                                    // a group's header row that row stays unnumbered.
                                                    cauhoirow = new Row(cauhoitable.Document);
                                                    cauhoitable.Rows.Add(cauhoirow);
                                                    TestHelper.AddCells(cauhoirow, 3, true, true);
                                                    // isTronGroup is true only while the first row of a
                                                    // group is handled, because it is reset at the
                                                    // bottom of this loop. The header therefore goes
                                                    // unnumbered and answerless, while every sub-row is
                                                    // numbered and keyed like a single question.
                                                    if (!isTronGroup)
                                                    {
                                                        // iMaCauCha counts numbered questions across all
                                                        // parts of this original; e.g. with tuCau 1, the
                                                        // fifth numbered question reads label + "5".
                                                        iMaCauCha++;
                                                        // Type-1 questions show the score next to the
                                                        // number; other types put it in the score column.
                                                        if (loaiCauHoi == "1")
                                                        {
                                                            paragraph2 = (Paragraph)cauhoirow.Cells[0].FirstChild;
                                                            paragraph2.Runs[0].Text = tieuDeCau + (iMaCauCha + tuCau - 1) + diem;
                                                            paragraph2.ParagraphFormat.Style.Font.Bold = true;
                                                        }
                                                        else
                                                        {
                                                            paragraph2 = cauhoirow.Cells[0].FirstParagraph;
                                                            paragraph2.Runs[0].Text = tieuDeCau + (iMaCauCha + tuCau - 1);
                                                            paragraph2.Runs[0].Font.Bold = true;
                                                            paragraph2 = cauhoirow.Cells[2].FirstParagraph;
                                                            paragraph2.Runs[0].Text = diem;
                                                            paragraph2.Runs[0].Font.Bold = true;
                                                        }

                                                        AppHelper.BorderCell(cauhoirow.Cells[0]);
                                                        AppHelper.BorderCell(cauhoirow.Cells[1]);
                                                        AppHelper.BorderCell(cauhoirow.Cells[2]);

                                                        // The paper's label with number, score suffix and
                                                        // trailing text, bold and left aligned, is inserted
                                                        // before paperInsertPoint ahead of the question's
                                                        // content.
                                                        paragraph2 = AppHelper.AddParagraph(body, tieuDeCau + (iMaCauCha + tuCau - 1) + diem + tieuDeCauSau, paperInsertPoint);
                                                        paragraph2.Runs[0].Font.Bold = true;
                                                        paragraph2.ParagraphFormat.Alignment = ParagraphAlignment.Left;
                                                    }
                                                    // The source row being written, whether it is the
                                                    // header or a sub-row.
                                                    Row rowAdd = q.Rows[odl];

                                                    // The question list gets copies of up to six source
                                                    // cells, keeping source formatting.
                                                    dsCauHoiRow = new Row(dsCauHoiTable.Document);
                                                    dsCauHoiTable.Rows.Add(dsCauHoiRow);
                                                    TestHelper.AddCells(dsCauHoiRow, 6, false, false);
                                                    foreach (Cell cell in dsCauHoiRow.Cells)
                                                    {
                                                        AppHelper.BorderCell(cell);
                                                    }

                                                    for (int cellIdx = 0; cellIdx < 6 && cellIdx < rowAdd.Cells.Count; cellIdx++)
                                                    {
                                                        foreach (Node nd in rowAdd.Cells[cellIdx].GetChildNodes(NodeType.Any, false))
                                                        {
                                                            var node = docDeGocContent.ImportNode(nd, true, ImportFormatMode.KeepSourceFormatting);
                                                            dsCauHoiRow.Cells[cellIdx].GetChildNodes(NodeType.Any, false).Add(node);
                                                        }
                                                    }

                                                    // listPa[0] is the question part, written to the
                                                    // paper and the solution. listPa[1] is the solution
                                                    // part, written after the "Lời giải:" heading and
                                                    // used to fill the key table.
                                                    List<List<Node>> listPa = TestHelper.ParseQuestionContent(rowAdd.Cells[CONTENT_COL]);

                                                    // listQuestions holds the nodes as imported into the
                                                    // paper; these nodes, not the source ones, are split
                                                    // into stem and answers for MixTest.
                                                    List<Node> listQuestions = new List<Node>();
                                                    foreach (Node item in listPa[0])
                                                    {
                                                        Node importedNde = TestHelper.ImportNode(body, item, paperInsertPoint);
                                                        listQuestions.Add(importedNde);
                                                    }

                                                    if (!isTronGroup)
                                                    {
                                                        List<AnswerContent> answers = new List<AnswerContent>();
                                                        // Row type from the raw column 4 text, with
                                                        // cell-end, line-break and whitespace characters
                                                        // trimmed. It decides whether one bullet style or
                                                        // all of them are tried.
                                                        string rowType = rowAdd.Cells[4].GetText().Trim(new char[] { '\u0007', '\r', '\n', ' ', '\t' });
                                                        // Solution file: everything before the first answer
                                                        // bullet is the stem; the answers are laid out in a
                                                        // borderless table.
                                                        int defaultAnswerStart = FindAnswerFromSource(listPa[0], fixDapAn, answerEnd, rowType, answers);
                                                        if (defaultAnswerStart >= 0)
                                                        {
                                                            for (int iNode = 0; iNode < defaultAnswerStart; iNode++)
                                                            {
                                                                Node item = listPa[0][iNode];
                                                                Node node = TestHelper.ImportNode(bodyLoiGiai, item, solutionInsertPoint);
                                                                // The first stem node carries the number: a bold run
                                                                // is put in front of it when it is a paragraph, and
                                                                // otherwise a numbered paragraph is placed before
                                                                // it.
                                                                if (iNode == 0)
                                                                {
                                                                    if (node.NodeType == NodeType.Paragraph)
                                                                    {
                                                                        Run r = new Run(node.Document);
                                                                        r.Text = tieuDeCau + (iMaCauCha + tuCau - 1) + tieuDeCauSau;
                                                                        r.Font.Bold = true;
                                                                        ((Paragraph)node).Runs.Insert(0, r);
                                                                    }
                                                                    else
                                                                    {
                                                                        paragraph2 = AppHelper.AddParagraph(bodyLoiGiai, tieuDeCau + (iMaCauCha + tuCau - 1) + tieuDeCauSau, node);
                                                                        paragraph2.Runs[0].Font.Bold = true;
                                                                        paragraph2.ParagraphFormat.Alignment = ParagraphAlignment.Left;
                                                                    }
                                                                }
                                                            }
                                                            // Answers begin at the first node, so there is no
                                                            // stem to carry the number and a separate numbered
                                                            // line is added.
                                                            if (defaultAnswerStart == 0)
                                                            {
                                                                paragraph2 = AppHelper.AddParagraph(bodyLoiGiai, tieuDeCau + (iMaCauCha + tuCau - 1) + tieuDeCauSau, solutionInsertPoint);
                                                                paragraph2.Runs[0].Font.Bold = true;
                                                                paragraph2.ParagraphFormat.Alignment = ParagraphAlignment.Left;
                                                            }
                                                            // odl2 walks the answers through the table cells,
                                                            // left to right and then down.
                                                            int odl2 = 0;
                                                            double tableWeight = answerTableWeight;
                                                            int colsCount = CalculateAnswerColumnCount(answers, tableWeight, indentDapAn, rowType);
                                                            // Rows rounded up so every answer gets a cell; e.g.
                                                            // 5 answers in 2 columns needs 3 rows.
                                                            double rowsCount = Math.Ceiling(answers.Count * tableWeight / colsCount);
                                                            // Solution answer table: borderless, with light left
                                                            // padding and vertically centred cells.
                                                            Table newTableAdded = new Table(bodyLoiGiai.Document);

                                                            for (int odlRow = 0; odlRow < rowsCount; odlRow++)
                                                            {
                                                                if (odl2 >= answers.Count) break;
                                                                Row rowNew = new Row(bodyLoiGiai.Document);
                                                                newTableAdded.Rows.Add(rowNew);
                                                                TestHelper.AddCells(rowNew, colsCount, false, true);
                                                                foreach (Cell cell in rowNew.Cells)
                                                                {
                                                                    cell.CellFormat.Borders.LineStyle = LineStyle.None;
                                                                    cell.CellFormat.SetPaddings(2, 0, 0, 0);
                                                                    cell.CellFormat.VerticalAlignment = CellVerticalAlignment.Center;
                                                                }
                                                                for (int odlCol = 0; odlCol < colsCount; odlCol++)
                                                                {
                                                                    if (odl2 >= answers.Count) break;

                                                                    foreach (Node nd in answers[odl2].contents)
                                                                    {
                                                                        // A paragraph is copied only when it has a child
                                                                        // that is not a tab, or a tab whose text is not
                                                                        // blank, so empty and tab-only paragraphs are left
                                                                        // out.
                                                                        bool isAdd = true;
                                                                        if (nd.NodeType == NodeType.Paragraph)
                                                                        {
                                                                            isAdd = false;
                                                                            foreach (Node nd2 in ((Paragraph)nd).GetChildNodes(NodeType.Any, false))
                                                                            {
                                                                                if (nd2.NodeType == NodeType.Tab)
                                                                                {
                                                                                    if (nd2.GetText().Trim().Length > 0)
                                                                                    {
                                                                                        isAdd = true;
                                                                                        break;
                                                                                    }
                                                                                }
                                                                                else
                                                                                {
                                                                                    isAdd = true;
                                                                                    break;
                                                                                }
                                                                            }
                                                                        }
                                                                        if (isAdd) TestHelper.ImportNode(rowNew.Cells[odlCol], nd, null);
                                                                    }
                                                                    odl2++;
                                                                }
                                                            }
                                                            if (Math.Abs(indentDapAn) > 0.01)
                                                            {
                                                                newTableAdded.LeftIndent = indentDapAn;
                                                                // Width shrinks in proportion to the indent against
                                                                // a 525-point line; an indent of 52.5 gives 90%.
                                                                newTableAdded.PreferredWidth = PreferredWidth.FromPercent(100 - 100 * indentDapAn / 525);
                                                            }
                                                            else
                                                            {
                                                                newTableAdded.PreferredWidth = PreferredWidth.FromPercent(100);
                                                            }
                                                            bodyLoiGiai.InsertBefore(newTableAdded, solutionInsertPoint);
                                                        }
                                                        else
                                                        {
                                                            // No bullets found: the numbered label is followed
                                                            // by the whole question part, unchanged.
                                                            paragraph2 = AppHelper.AddParagraph(bodyLoiGiai, tieuDeCau + (iMaCauCha + tuCau - 1) + tieuDeCauSau, solutionInsertPoint);
                                                            paragraph2.Runs[0].Font.Bold = true;
                                                            paragraph2.ParagraphFormat.Alignment = ParagraphAlignment.Left;
                                                            foreach (Node item in listPa[0])
                                                            {
                                                                TestHelper.ImportNode(bodyLoiGiai, item, solutionInsertPoint);
                                                            }
                                                        }
                                                        // The heading and listPa[1] follow every numbered
                                                        // question, whether or not answers were found; a
                                                        // group's header row gets neither.
                                                        paragraph2 = AppHelper.AddParagraph(bodyLoiGiai, "Lời giải:", solutionInsertPoint);
                                                        paragraph2.Runs[0].Font.Bold = true;
                                                        paragraph2.ParagraphFormat.Alignment = ParagraphAlignment.Center;
                                                        foreach (Node item in listPa[1])
                                                        {
                                                            TestHelper.ImportNode(bodyLoiGiai, item, solutionInsertPoint);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Group header row: its question part goes into the
                                                        // solution file with no number and no heading.
                                                        foreach (Node item in listPa[0])
                                                        {
                                                            TestHelper.ImportNode(bodyLoiGiai, item, solutionInsertPoint);
                                                        }
                                                    }

                                                    // Answers are parsed for every row except essay
                                                    // types and the header row of a group.
                                                    if (loaiCauHoi != "0" && (!isTronGroup || odl != (int)dicGroup[key][pickedIndex][0]))
                                                    {
                                                        // Answers are found again on the imported nodes so
                                                        // the ranges point at paper nodes; the bullet style
                                                        // is chosen the same way as for the solution file.
                                                        qrc.answers = new List<AnswerContent>();
                                                        int answerStart = FindAnswerFromSource(listQuestions, fixDapAn, answerEnd, qrc.qtype, qrc.answers);
                                                        // True/false items may use lowercase bullets even
                                                        // when the paper uses uppercase; retried with 'a'
                                                        // and both endings.
                                                        if (qrc.qtype == "DS" && qrc.answers.Count == 0 && fixDapAn < 97)
                                                        {
                                                            answerStart = TestHelper.FindAnswer(listQuestions, fixDapAn + 32, ")", qrc.answers);
                                                            if (qrc.answers.Count == 0) answerStart = TestHelper.FindAnswer(listQuestions, fixDapAn + 32, ".", qrc.answers);
                                                        }
                                                        // The stem is the nodes before the first answer;
                                                        // e.g. answerStart 2 keeps nodes 0 and 1 as the
                                                        // stem.
                                                        if (answerStart >= 0)
                                                        {
                                                            qrc.contents = listQuestions.GetRange(0, answerStart);
                                                        }
                                                        else
                                                        {
                                                            // No bullets: the whole row becomes the stem with no
                                                            // answers, and MixTest writes it without an answer
                                                            // table.
                                                            qrc.contents = listQuestions;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Essay topics and group headers keep their whole
                                                        // content as stem, with no answers.
                                                        qrc.answers = new List<AnswerContent>();
                                                        qrc.contents = listQuestions;
                                                    }
                                                    // Key detail comes from the solution part when there
                                                    // is one, and otherwise from the source row or the
                                                    // merged rows below it.
                                                    if (listPa[1].Count > 0)
                                                    {
                                                        // Mode 0 means no scoring table; only essay topics
                                                        // (type 0) look for one in the solution part.
                                                        byte answerColumnMode = 0;
                                                        Table answerTable = null;
                                                        if (loaiCauHoi == "0")
                                                        {
                                                            answerTable = AppHelper.FindAnswerTable(listPa[1]);
                                                        }
                                                        if (answerTable != null)
                                                        {
                                                            try
                                                            {
                                                                // Mode 1: a two-cell total row followed by
                                                                // three-cell item rows; mode 2: three-cell rows
                                                                // throughout.
                                                                if (answerTable.Rows.Count > 1 && answerTable.Rows[0].Cells.Count == 2 && answerTable.Rows[1].Cells.Count == 3) answerColumnMode = 1;
                                                                else if (answerTable.Rows.Count > 1 && answerTable.Rows[0].Cells.Count == 3) answerColumnMode = 2;
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                OnMessage?.Invoke(string.Format(LanguageData.Instance.Get("msg_question_answer", "Câu hỏi '{0}' trong file nguồn có đáp án không đúng định dạng!"), matCauHoi) + " " + ex.Message);
                                                                isStop = true;
                                                            }
                                                        }
                                                        if (answerColumnMode > 0)
                                                        {
                                                            // Scores are rewritten only when the part score text
                                                            // yields a value above zero; otherwise the factor
                                                            // stays 1.
                                                            double diemChiaDapAn = 1;
                                                            double sumDiem = AppHelper.GetScoreFromText(diem);
                                                            if (sumDiem > 0)
                                                            {
                                                                double sumDiemDapAn = 0;

                                                                for (int iAns = 0; iAns < answerTable.Rows.Count; iAns++)
                                                                {
                                                                    Row answerRow = answerTable.Rows[iAns];
                                                                    // A leading two-cell row holds the total itself, so
                                                                    // the sum stops there; otherwise every row's last
                                                                    // cell is added up.
                                                                    if (answerRow.Cells.Count == 2 && iAns == 0)
                                                                    {
                                                                        sumDiemDapAn = AppHelper.GetScoreFromText(answerRow.Cells[answerRow.Cells.Count - 1].Range.Text);
                                                                        break;

                                                                    }
                                                                    else
                                                                    {
                                                                        double itemScore = AppHelper.GetScoreFromText(answerRow.Cells[answerRow.Cells.Count - 1].Range.Text);
                                                                        sumDiemDapAn += itemScore;
                                                                    }
                                                                }

                                                                if (sumDiemDapAn > 0)
                                                                {
                                                                    // Source item scores are rescaled so they sum to the
                                                                    // part score; e.g. part 2 points with items summing
                                                                    // to 4 gives a factor of 0.5.
                                                                    diemChiaDapAn = sumDiem / sumDiemDapAn;
                                                                }
                                                                // The question's own key row shows the part score as
                                                                // its total.
                                                                cauhoirow.Cells[2].FirstParagraph.Runs[0].Text = string.Format(LanguageData.Instance.Get("score_format", "{0} điểm"), sumDiem);
                                                            }

                                                            for (int iAns = 0; iAns < answerTable.Rows.Count; iAns++)
                                                            {
                                                                Row answerRow = answerTable.Rows[iAns];
                                                                // The two-cell total row fills the question's own
                                                                // key row: its first cell becomes the answer and its
                                                                // last cell the score, rescaled when the factor is
                                                                // not 1.
                                                                if (answerRow.Cells.Count == 2 && iAns == 0)
                                                                {
                                                                    ZalbeTra.Words.Range rg = answerRow.Cells[answerRow.Cells.Count - 1].Range;
                                                                    cauhoirow.Cells[1].GetChildNodes(NodeType.Any, false).Clear();
                                                                    foreach (Node nd in answerRow.Cells[0].GetChildNodes(NodeType.Any, false))
                                                                    {
                                                                        TestHelper.ImportNode(cauhoirow.Cells[1], nd, null);
                                                                    }
                                                                    // An empty score with a non-empty answer is reported
                                                                    // once per question code.
                                                                    if (string.IsNullOrEmpty(rg.Text))
                                                                    {
                                                                        if (!string.IsNullOrEmpty(answerRow.Cells[0].Range.Text) && !listQuestionErrorDone.Contains(matCauHoi))
                                                                        {
                                                                            listQuestionErrorDone.Add(matCauHoi);
                                                                            sbQuestionError.Append("<tr><td class='cell-l'>");
                                                                            sbQuestionError.Append(matCauHoi.Replace("<", "&lt;").Replace(">", "&gt;"));
                                                                            sbQuestionError.Append("</td><td class='cell'>");
                                                                            sbQuestionError.Append(string.Format(LanguageData.Instance.Get("answer_no_score", "No score for answer number {0}"), iAns.ToString()));
                                                                            sbQuestionError.Append("</td></tr>");
                                                                        }
                                                                    }
                                                                    else if (diemChiaDapAn != 1)
                                                                    {
                                                                        cauhoirow.Cells[2].FirstParagraph.Runs[0].Text = AppHelper.MultipleScoreInText(rg.Text, diemChiaDapAn);
                                                                    }
                                                                    else
                                                                    {
                                                                        cauhoirow.Cells[2].FirstParagraph.Runs[0].Text = rg.Text;

                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // Each item row becomes a new key row; three-cell
                                                                    // rows put their first cell in the number column and
                                                                    // their second in the answer column.
                                                                    cauhoirow = new Row(cauhoitable.Document);
                                                                    cauhoitable.Rows.Add(cauhoirow);
                                                                    TestHelper.AddCells(cauhoirow, 3, true, true);
                                                                    if (answerRow.Cells.Count == 3)
                                                                    {
                                                                        cauhoirow.Cells[1].GetChildNodes(NodeType.Any, false).Clear();
                                                                        foreach (Node nd in answerRow.Cells[1].GetChildNodes(NodeType.Any, false))
                                                                        {
                                                                            cauhoirow.Cells[1].AppendChild(cauhoitable.Document.ImportNode(nd, true, ImportFormatMode.KeepSourceFormatting));
                                                                        }

                                                                        cauhoirow.Cells[0].GetChildNodes(NodeType.Any, false).Clear();
                                                                        foreach (Node nd in answerRow.Cells[0].GetChildNodes(NodeType.Any, false))
                                                                        {
                                                                            cauhoirow.Cells[0].AppendChild(cauhoitable.Document.ImportNode(nd, true, ImportFormatMode.KeepSourceFormatting));
                                                                        }
                                                                    }
                                                                    // When the factor is 1 the score cell is copied node
                                                                    // by node and keeps its formatting; a rescaled score
                                                                    // is written as plain text.
                                                                    if (!string.IsNullOrEmpty(answerRow.Cells[answerRow.Cells.Count - 1].Range.Text))
                                                                    {
                                                                        if (diemChiaDapAn != 1)
                                                                        {
                                                                            cauhoirow.Cells[2].FirstParagraph.Runs[0].Text = AppHelper.MultipleScoreInText(answerRow.Cells[answerRow.Cells.Count - 1].Range.Text, diemChiaDapAn);
                                                                        }
                                                                        else
                                                                        {
                                                                            cauhoirow.Cells[2].GetChildNodes(NodeType.Any, false).Clear();
                                                                            foreach (Node nd in answerRow.Cells[answerRow.Cells.Count - 1].GetChildNodes(NodeType.Any, false))
                                                                            {
                                                                                cauhoirow.Cells[2].AppendChild(cauhoitable.Document.ImportNode(nd, true, ImportFormatMode.KeepSourceFormatting));
                                                                            }
                                                                        }
                                                                    }
                                                                    else if (!string.IsNullOrEmpty(answerRow.Cells[0].Range.Text) && !listQuestionErrorDone.Contains(matCauHoi))
                                                                    {
                                                                        listQuestionErrorDone.Add(matCauHoi);
                                                                        sbQuestionError.Append("<tr><td class='cell-l'>");
                                                                        sbQuestionError.Append(matCauHoi.Replace("<", "&lt;").Replace(">", "&gt;"));
                                                                        sbQuestionError.Append("</td><td class='cell'>");
                                                                        sbQuestionError.Append(string.Format(LanguageData.Instance.Get("answer_no_score", "No score for answer number {0}"), iAns.ToString()));
                                                                        sbQuestionError.Append("</td></tr>");
                                                                    }

                                                                    AppHelper.BorderCell(cauhoirow.Cells[0]);
                                                                    AppHelper.BorderCell(cauhoirow.Cells[1]);
                                                                    AppHelper.BorderCell(cauhoirow.Cells[2]);
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Without a scoring table, the solution part from
                                                            // its second node on becomes one key row numbered 1.
                                                            cauhoirow = new Row(cauhoitable.Document);
                                                            cauhoitable.Rows.Add(cauhoirow);
                                                            TestHelper.AddCells(cauhoirow, 3, true, true);

                                                            cauhoirow.Cells[0].FirstParagraph.Runs[0].Text = "1";

                                                            cauhoirow.Cells[1].GetChildNodes(NodeType.Any, false).Clear();
                                                            for (int iSol = 1; iSol < listPa[1].Count; iSol++)
                                                            {
                                                                cauhoirow.Cells[1].AppendChild(cauhoirow.Document.ImportNode(listPa[1][iSol], true, ImportFormatMode.KeepSourceFormatting));
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Type-1 topic with no solution part: the key's
                                                        // answer cell takes the whole content cell of the
                                                        // source row.
                                                        if (dicGroup[key][pickedIndex][3].ToString() == "1")
                                                        {
                                                            cauhoirow.Cells[1].GetChildNodes(NodeType.Any, false).Clear();

                                                            foreach (Node nd in rowAdd.Cells[CONTENT_COL].GetChildNodes(NodeType.Any, false))
                                                            {
                                                                cauhoirow.Cells[1].AppendChild(cauhoirow.Document.ImportNode(nd, true, ImportFormatMode.KeepSourceFormatting));
                                                            }
                                                        }
                                                        else
                                                        {
                                                            int addIndex = 0;
                                                            bool isNotGroup = true;
                                                            // Collects following answer rows linked by vertical
                                                            // cell merge into the key table; stops at the first
                                                            // unmerged row.
                                                            while (addIndex + odl < q.Rows.Count)
                                                            {
                                                                try
                                                                {
                                                                    Row addedRow = q.Rows[addIndex + odl];
                                                                    // The first row marked as a merge start reuses the
                                                                    // question's key row. Each following row marked as
                                                                    // continuing the merge adds a key row numbered by
                                                                    // its offset, so the third merged row gets 2. The
                                                                    // walk stops at the first row in neither state, or
                                                                    // at a second merge start.
                                                                    if ((addedRow.Cells[0].CellFormat.VerticalMerge == CellMerge.First && isNotGroup) || addedRow.Cells[0].CellFormat.VerticalMerge == CellMerge.Previous)
                                                                    {
                                                                        if (!isNotGroup)
                                                                        {
                                                                            cauhoirow = new Row(cauhoitable.Document);
                                                                            cauhoitable.Rows.Add(cauhoirow);
                                                                            TestHelper.AddCells(cauhoirow, 3, true, true);

                                                                            cauhoirow.Cells[0].FirstParagraph.Runs[0].Text = addIndex.ToString();
                                                                        }
                                                                        else
                                                                        {
                                                                            isNotGroup = false;
                                                                            cauhoirow = cauhoitable.Rows[cauhoitable.Rows.Count - 1];
                                                                        }

                                                                        cauhoirow.Cells[1].GetChildNodes(NodeType.Any, false).Clear();
                                                                        foreach (Node nd in addedRow.Cells[CONTENT_COL].GetChildNodes(NodeType.Any, false))
                                                                        {
                                                                            cauhoirow.Cells[1].AppendChild(cauhoirow.Document.ImportNode(nd, true, ImportFormatMode.KeepSourceFormatting));
                                                                        }

                                                                        // The score column takes the text of source column 3
                                                                        // as it is.
                                                                        cauhoirow.Cells[2].FirstParagraph.Runs[0].Text = addedRow.Cells[3].Range.Text;
                                                                    }
                                                                    else
                                                                    {
                                                                        break;
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    OnMessage?.Invoke($"Không đọc được dòng đáp án {addIndex + odl + 1} của câu hỏi '{matCauHoi}': {ex.Message}");
                                                                }
                                                                // addIndex advances even after a read error, so a
                                                                // bad row is skipped rather than retried.
                                                                addIndex++;
                                                            }
                                                        }
                                                    }
                                                    if (!isTronGroup)
                                                    {
                                                        string questionType = dicGroup[key][pickedIndex][5].ToString().ToUpper();
                                                        // Key entry: column 3 text without control
                                                        // characters, the picked entry's stored type
                                                        // upper-cased, the part score, and the number of
                                                        // answers parsed for this row. MixTest reads these
                                                        // as pa[0] to pa[3].
                                                        lsDapAn.Add(new string[] { RemoveControlChar(rowAdd.Cells[3].Range.Text).Trim(), questionType, dicPart[iThuTuPhanCau]["Diem"].ToString(), qrc.answers.Count.ToString() });
                                                    }
                                                    isTronGroup = false;
                                                }
                                                // Can go below zero when a group is larger than what
                                                // remained; the loop still ends because the test is
                                                // > 0.
                                                socauyeucau -= fdSegment;
                                                // One QuestionRange per pick, holding the qtype,
                                                // stem and answers of each written row; MixTest
                                                // writes papers from these, not from the source
                                                // table.
                                                dicRange[iThuTuPhanCau].Add(
                                                    new QuestionRange()
                                                    {
                                                        id = rangeId,
                                                        subQuestions = listData,
                                                        type = (string)dicGroup[key][pickedIndex][3],
                                                        level = key,
                                                        topic = topic,
                                                        score = diem
                                                    });
                                                // Ids step by the group size plus a gap of 5, so
                                                // ranges from different picks never share an id even
                                                // when a group spans several rows.
                                                rangeId += fdSegment + 5;
                                            }
                                            // Leftover demand means the bank ran out after
                                            // filtering; the run is stopped rather than writing a
                                            // short paper.
                                            if (socauyeucau > 0)
                                            {
                                                string tenPhan = drs["Ten"].ToString();
                                                if (tenPhan.Length == 0)
                                                {
                                                    tenPhan = string.Format(LanguageData.Instance.Get("part_index", "Phần số {0}"), iThuTuPhanCau);
                                                }

                                                OnMessage?.Invoke(string.Format(LanguageData.Instance.Get("not_enough_question_message", "Số lượng câu hỏi ở phần:{0}, mục {1} - {2} còn thiếu {3} câu hỏi"), tenPhan, topic, key, socauyeucau));
                                                isStop = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    iThuTuPhanCau++;
                }

                // Path of the last file written for this original; the merge path reuses it for
                // the key.
                string docSavePath = "";
                // A stopped paper leaves no files behind and is taken out of the result lists.
                if (isStop)
                {
                    foreach (string file in new string[] { docGocPath, docDeGocTablePath, dapAnGocPath })
                    {
                        if (File.Exists(file)) File.Delete(file);
                        generatedPaths.Remove(file);
                    }
                    ResultTestFiles.Remove(docGocPath);
                    ResultAnswerFiles.Remove(dapAnGocPath);
                }
                else if (!isMergeDapAn)
                {
                    // dicRange has an entry per part, so any original with at least one part goes
                    // on to writing versions.
                    if (dicRange.Count > 0)
                    {
                        // Columns of the two shared tables are set up once; the horizontal key
                        // also gets its rows here.
                        if (tblDapAnXls == null)
                        {
                            tblDapAnXls = new DataTable();
                            tblDapAnXls.Columns.Add("Câu hỏi").Caption = LanguageData.Instance.Get("question_col", "Câu hỏi");
                            // Horizontal key gets one row per question of the first original only;
                            // later originals reuse it.
                            for (int odl = 0; odl < lsDapAn.Count; odl++)
                            {
                                if (isStop) break;
                                DataRow dtr = tblDapAnXls.NewRow();
                                // With restart, the final tuCau no longer gives the first number,
                                // so rows count from 1; otherwise they count from tuCau.
                                dtr["Câu hỏi"] = odl + (restartEachCauTruc ? 1 : tuCau);
                                tblDapAnXls.Rows.Add(dtr);
                            }

                            tblTronDe = new DataTable();
                            tblTronDe.Columns.Add("Mã đề").Caption = LanguageData.Instance.Get("test_code", "Mã đề");
                            tblTronDe.Columns.Add("Câu hỏi").Caption = LanguageData.Instance.Get("question_col", "Câu hỏi");
                            tblTronDe.Columns.Add("Đáp án").Caption = LanguageData.Instance.Get("correct_col", "Đáp án");
                            tblTronDe.Columns.Add("Điểm").Caption = LanguageData.Instance.Get("score", "Điểm");
                        }
                        // Versions are numbered 1..soLuongDe and saved as
                        // "<original>.<version>_<code>.docx" in the output root.
                        for (int odl = 1; odl <= soLuongDe; odl++)
                        {
                            if (isStop) break;
                            // Counts versions across all originals. MixTest writes it to the MADE
                            // column and treats any value above 0 as a shuffled version.
                            currentTestNum++;
                            // The list indexer throws when listMaDe is shorter than the versions
                            // requested; the catch then removes the files still listed.
                            string maDeCon = listMaDe[maDeHD++];
                            docSavePath = Path.Combine(folder.ToString(), i.ToString() + "." + odl.ToString() + "_" + maDeCon.ToString() + ".docx");
                            // Listed while MixTest writes it, and removed once MixTest returns
                            // after saving.
                            generatedPaths.Add(docSavePath);
                            // Each shuffled version takes the next code in order, so listMaDe must
                            // hold at least originals x versions entries.
                            MixTest(docSavePath, currentTestNum, maDeCon, removeTable, all, restartEachCauTruc, tuCau, tieuDeCau, tieuDeCauSau, spaceTieuDeCau, spaceDapAn, indentDapAn, lineHeight, fixDapAn, dicHeader, dicPart, dicRange, listMadeThiHoanChinh, lsDapAn, duration, i, tblTronCauHoi, tblDapAnXls, tblTronDe, removeQuestionRgNoAnswer, removeQuestionRg, usedRandomList);
                            generatedPaths.Remove(docSavePath);
                        }
                        // The same guard covers the original, which MixTest rewrites from the
                        // template.
                        generatedPaths.Add(docGocPath);
                        // The original is rebuilt with the same layout but without shuffling
                        // (number 0), using copies so its rows do not enter the shared keys.
                        MixTest(docGocPath, 0, madethi, removeTable, all, restartEachCauTruc, tuCau, tieuDeCau, tieuDeCauSau, spaceTieuDeCau, spaceDapAn, indentDapAn, lineHeight, fixDapAn, dicHeader, dicPart, dicRange, listMadeThiHoanChinh, lsDapAn, duration, i, tblTronCauHoi, tblDapAnXls.Copy(), tblTronDe.Clone(), removeQuestionRgNoAnswer, removeQuestionRg, new List<int>());
                        generatedPaths.Remove(docGocPath);

                        docDeGocContent.UpdateFields();

                        // The solution file is saved only in this path, into the key folder as
                        // LoiGiai-<number>.docx.
                        docLoiGiai.Save(Path.Combine(Path.GetDirectoryName(dapAnGocPath), "LoiGiai-" + madethi + ".docx"));
                        docDeGocContent.UpdateFields();
                        generatedPaths.Add(docDeGocTablePath);
                        docDeGocContent.Save(docDeGocTablePath);
                        generatedPaths.Remove(docDeGocTablePath);

                        // Used questions go into UUTIEN so later originals prefer questions they
                        // have not used.
                        QUESTION_USED_DONE.Add(madethi + string.Join("", lsDapAn.Select(x => x[0]).ToArray()));
                        // Summary line for this original: its number followed by its question
                        // codes.
                        QUESTION_USED_DONE_RESULT.Add(madethi + string.Join(",", testUsed.ToArray()));
                        foreach (string item in testUsed)
                        {
                            if (isStop) break;
                            UUTIEN.Add(item.ToLower());
                        }
                        // Plain key rows, numbered from the first question number, with subject
                        // code TN.
                        for (int ii = 0; ii < lsDapAn.Count; ii++)
                        {
                            if (isStop) break;
                            DataRow dtr = tblDapAnAll.NewRow();
                            dtr["MAMON"] = "TN";
                            dtr["CAUHOI"] = ii + (restartEachCauTruc ? 1 : tuCau);
                            dtr["DAPAN"] = lsDapAn[ii][0];
                            tblDapAnAll.Rows.Add(dtr);
                        }
                        docDapAnDeGoc.UpdateFields();
                        // The filled key overwrites the template copy at dapAnGocPath; in this
                        // path that path is not added to ResultAnswerFiles.
                        docDapAnDeGoc.Save(dapAnGocPath);
                        generatedPaths.Remove(dapAnGocPath);

                        // Per-original spreadsheets; empty tables are not written.
                        if (tblTronCauHoi.Rows.Count > 0)
                        {
                            tblTronCauHoi.TableName = LanguageData.Instance.Get("mix_rule", "TronDe");
                            ExcelHelper.SaveExcel(Path.Combine(dapAnPath, LanguageData.Instance.Get("mix_rule", "TronDe") + "_" + i.ToString() + ".xlsx"), tblTronCauHoi);
                        }
                        if (tblDapAnAll.Rows.Count > 0)
                        {
                            tblDapAnAll.TableName = LanguageData.Instance.Get("answer_key", "DapAn");
                            ExcelHelper.SaveExcel(Path.Combine(dapAnPath, LanguageData.Instance.Get("answer_key", "DapAn") + "_" + i.ToString() + ".xlsx"), tblDapAnAll);
                        }
                        docDeGoc = null;
                        docDapAnDeGoc = null;
                        body = null;
                    }
                }
                else
                {
                    // Merge path: used codes still go into UUTIEN, so later originals prefer
                    // questions they have not used.
                    foreach (string item in testUsed)
                    {
                        if (isStop) break;
                        UUTIEN.Add(item.ToLower());
                    }
                    int triesSave = 4;
                    Exception lastSaveException = null;
                    bool originalSaved = false;
                    // Up to 4 attempts one second apart, for files briefly held by another
                    // process.
                    while (triesSave > 0)
                    {
                        try
                        {
                            docDeGoc.UpdateFields();
                            docDeGoc.Save(docGocPath);
                            originalSaved = true;
                            break;
                        }
                        catch (Exception ex)
                        {
                            lastSaveException = ex;
                            triesSave--;
                            if (triesSave > 0) System.Threading.Thread.Sleep(1000);
                        }
                    }
                    // After four failures the last error is wrapped and thrown. The outer catch
                    // then deletes the files still listed, including this original's paper.
                    if (!originalSaved) throw new IOException($"Không thể lưu đề gốc '{docGocPath}' sau 4 lần thử.", lastSaveException);
                    generatedPaths.Remove(docGocPath);
                    // Comma-joined codes of this original's questions, one file per original.
                    File.WriteAllText(Path.Combine(dsCauHoiPath, LanguageData.Instance.Get("question_list", "DS_CauHoi") + "_" + i.ToString() + ".txt"), string.Join(",", testUsed.ToArray()));

                    // The filled key is saved under the answer_key_original name in the key
                    // folder, separate from the template copy at dapAnGocPath.
                    docSavePath = Path.Combine(dapAnPath, LanguageData.Instance.Get("answer_key_original", "DA_DeGoc") + "_" + i.ToString() + ".docx");
                    generatedPaths.Add(docSavePath);
                    triesSave = 4;
                    lastSaveException = null;
                    bool answerSaved = false;
                    while (triesSave > 0)
                    {
                        try
                        {
                            docDapAnDeGoc.UpdateFields();
                            docDapAnDeGoc.Save(docSavePath);
                            answerSaved = true;
                            break;
                        }
                        catch (Exception ex)
                        {
                            triesSave--;
                            lastSaveException = ex;
                            if (triesSave > 0) System.Threading.Thread.Sleep(1000);
                        }
                    }
                    if (!answerSaved) throw new IOException($"Không thể lưu đáp án '{docSavePath}' sau 4 lần thử.", lastSaveException);
                    generatedPaths.Remove(docSavePath);

                    docDeGoc = null;
                    body = null;
                }

                // The matrix section is appended for every original reached, stopped ones
                // included.
                var body3 = AppHelper.GetBody(deGocDanhSachCauHoi);
                paragraph2 = AppHelper.AddParagraph(body3, string.Format(LanguageData.Instance.Get("original_test_index", "ĐỀ GỐC: {0}"), i), null);
                paragraph2.ParagraphFormat.Style.Font.Bold = true;
                // Up to 29 questions fit in one column pair; longer lists are split into about
                // four rows' worth per column pair.
                var phanMon = testUsed.Count < 30 ? testUsed.Count : (testUsed.Count / 4);
                // Number of cells per row, two per column pair. With 40 questions, phanMon is 40 /
                // 4 = 10 rows and phanLe is 2 × ceil(40 / 10) = 8 cells, i.e. four pairs; with 20
                // questions there is one pair of 20 rows.
                var phanLe = 2 * (int)((Math.Ceiling(testUsed.Count / (double)phanMon)));

                Table danhSachCauHoiTable = new Table(deGocDanhSachCauHoi);
                body3.AppendChild(danhSachCauHoiTable);
                // One header row plus phanMon question rows.
                for (int ii = 0; ii < phanMon + 1; ii++)
                {
                    Row row3 = new Row(deGocDanhSachCauHoi);
                    danhSachCauHoiTable.Rows.Add(row3);
                    TestHelper.AddCells(row3, phanLe, true, true);
                }
                for (int ii = 0; ii < phanLe / 2; ii++)
                {
                    ((Run)danhSachCauHoiTable.Rows[0].Cells[2 * ii].FirstParagraph.FirstChild).Text = LanguageData.Instance.Get("question_col", "Câu hỏi");
                    ((Run)danhSachCauHoiTable.Rows[0].Cells[2 * ii + 1].FirstParagraph.FirstChild).Text = LanguageData.Instance.Get("code", "Mã");
                }
                // Fills down one column pair, then moves two cells right; e.g. with 10 rows,
                // question 11 lands in row 1, cells 2 and 3.
                phanLe = 0;
                int phanMon2 = 1;
                for (int ii = 0; ii < testUsed.Count; ii++)
                {
                    // A row left short of cells by rounding gets another pair.
                    if (phanLe >= danhSachCauHoiTable.Rows[phanMon2].Cells.Count)
                    {
                        TestHelper.AddCells(danhSachCauHoiTable.Rows[phanMon2], 2, true, true);
                    }

                    ((Run)danhSachCauHoiTable.Rows[phanMon2].Cells[phanLe].FirstParagraph.FirstChild).Text = (ii + 1).ToString();
                    ((Run)danhSachCauHoiTable.Rows[phanMon2].Cells[phanLe + 1].FirstParagraph.FirstChild).Text = testUsed[ii];
                    phanMon2++;
                    if (phanMon2 == phanMon + 1)
                    {
                        phanLe += 2;
                        phanMon2 = 1;
                    }
                }
                for (int ii = 0; ii < danhSachCauHoiTable.Rows.Count; ii++)
                {
                    for (int odl = 0; odl < danhSachCauHoiTable.Rows[ii].Cells.Count; odl++)
                    {
                        AppHelper.BorderCell(danhSachCauHoiTable.Rows[ii].Cells[odl]);
                    }
                }
            }

            // Settings go into the config holder after the loop, whether or not the run was
            // stopped.
            StaticIO.Configs["LINE_HEIGHT"] = lineHeight.ToString();
            StaticIO.Configs["ANSWER_IN_TABLE"] = cbkAnswerInTableChecked ? "1" : "0";

            StaticIO.Configs["USED_RANDOM_LIST"] = string.Join(",", usedRandomList);

            StaticIO.SaveConfigs("configs.ini", StaticIO.Configs);
            // Summary files are written only when no original was stopped.
            if (!isStop)
            {
                // Horizontal key: one row per question of the first shuffle-path original and one
                // column per version.
                if (tblDapAnXls != null && !isMergeDapAn && !isStop)
                {
                    tblDapAnXls.TableName = LanguageData.Instance.Get("answer_key", "DapAn");
                    ExcelHelper.SaveExcel(Path.Combine(dapAnPath, LanguageData.Instance.Get("horizontal_answer_key", "DapAn_DeTron_Ngang") + ".xlsx"), tblDapAnXls);
                }
                if (tblTronDe != null && !isMergeDapAn && !isStop)
                {
                    tblTronDe.TableName = LanguageData.Instance.Get("answer_key", "DapAn");
                    ExcelHelper.SaveExcel(Path.Combine(dapAnPath, LanguageData.Instance.Get("vertical_answer_key", "DapAn_DeTron_Doc") + ".xlsx"), tblTronDe);

                    // Distinct codes from the vertical key, in first-seen order.
                    List<string> madethiTmp = new List<string>();
                    foreach (DataRow dataRow in tblTronDe.Rows)
                    {
                        string maDe = dataRow["Mã đề"].ToString();
                        if (!madethiTmp.Contains(maDe)) madethiTmp.Add(maDe);
                    }

                    // Codes are batched so each batch covers about 120 answer rows; e.g. 480 rows
                    // over 8 codes gives batches of 4 codes.
                    int divPath = Math.Max(1, (int)Math.Ceiling(tblTronDe.Rows.Count / 120.0));
                    divPath = madethiTmp.Count / divPath;
                    if (divPath <= 0) divPath = 1;
                    int indexProduct = 0;
                    while (indexProduct < madethiTmp.Count)
                    {
                        List<string> listCode = new List<string>();
                        List<string> output = new List<string>();

                        for (int maxProductIndex = 0; maxProductIndex < divPath; maxProductIndex++)
                        {
                            if (indexProduct + maxProductIndex >= madethiTmp.Count) break;
                            string code = madethiTmp[indexProduct + maxProductIndex];
                            listCode.Add(code);
                            var codeRows = tblTronDe.Select("[Mã đề]='" + code + "'").ToList();
                            List<string> detail = new List<string>();
                            foreach (var codeRow in codeRows)
                            {
                                var keyAnswer = codeRow["Đáp án"].ToString();
                                if (keyAnswer.Length == 0) detail.Add(" ");
                                else if (keyAnswer.Length > 1) detail.Add("|" + keyAnswer + "|");
                                else detail.Add(keyAnswer);
                            }
                            output.Add("\"" + code + "\":\"" + string.Join("", detail.ToArray()).Replace("||", "|").TrimStart('|').TrimEnd('|') + "\"");
                        }

                        indexProduct += divPath;
                    }
                }
                // Question-list summary, one line per original from the shuffle path, joined with
                // CRLF.
                File.WriteAllText(Path.Combine(dsCauHoiPath, LanguageData.Instance.Get("question_list", "DS_CauHoi") + ".txt"), string.Join("\r\n", QUESTION_USED_DONE_RESULT.ToArray()));
                if (listQuestionErrorDone.Count > 0)
                {
                    sbQuestionError.Append("</table></body>");
                    // The HTML report is loaded as a document and saved as .docx in the
                    // question-list folder.
                    using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(sbQuestionError.ToString())))
                    {
                        new Document(ms, new HtmlLoadOptions() { LoadFormat = LoadFormat.Html }).Save(Path.Combine(dsCauHoiPath, LanguageData.Instance.Get("error_question_list", "CauHoi_Loi") + ".docx"));
                    }
                }

                // Any existing matrix file is deleted first and then replaced.
                var docMaTran = Path.Combine(dsCauHoiPath, LanguageData.Instance.Get("picked_matrix", "MaTranDe") + ".docx");
                if (File.Exists(docMaTran)) File.Delete(docMaTran);
                deGocDanhSachCauHoi.Save(docMaTran);
                // The merge runs only when at least one paper is listed; keys are merged only when
                // their list is non-empty.
                if (cbMergeToOneDocChecked && listMadeThiHoanChinh.Count > 0 && !isStop)
                {
                    // The merged file keeps the extension of the first listed paper.
                    string docMergePath = Path.Combine(folder.ToString(), LanguageData.Instance.Get("tests", "DeThi") + Path.GetExtension(listMadeThiHoanChinh[0]));
                    if (File.Exists(docMergePath)) File.Delete(docMergePath);
                    // The first file becomes the merge base; the rest are appended and then
                    // deleted.
                    File.Move(listMadeThiHoanChinh[0], docMergePath);
                    var docFileMerge = new Document(docMergePath);
                    AppHelper.MergeDocs(docFileMerge, listMadeThiHoanChinh);
                    docFileMerge.Save(docMergePath);
                    if (listMadeThiKhongTronDapAnHoanChinh.Count > 0)
                    {
                        docMergePath = Path.Combine(dapAnPath, LanguageData.Instance.Get("answer_key", "DapAn") + Path.GetExtension(listMadeThiKhongTronDapAnHoanChinh[0]));
                        if (File.Exists(docMergePath)) File.Delete(docMergePath);
                        File.Move(listMadeThiKhongTronDapAnHoanChinh[0], docMergePath);
                        var docFileMerge2 = new Document(docMergePath);
                        AppHelper.MergeDocs(docFileMerge2, listMadeThiKhongTronDapAnHoanChinh);
                        docFileMerge2.Save(docMergePath);
                    }

                    // Parts are deleted one by one after merging; a failure is reported and does
                    // not stop the others. The first entry was moved, so no file remains under its
                    // old path.
                    foreach (var file in listMadeThiHoanChinh)
                    {
                        try { if (File.Exists(file)) File.Delete(file); }
                        catch (Exception ex) { OnMessage?.Invoke($"Không xóa được tệp đề tạm '{file}': {ex.Message}"); }
                    }
                    foreach (var file in listMadeThiKhongTronDapAnHoanChinh)
                    {
                        try { if (File.Exists(file)) File.Delete(file); }
                        catch (Exception ex) { OnMessage?.Invoke($"Không xóa được tệp đáp án tạm '{file}': {ex.Message}"); }
                    }
                }
            }

            if (isTronInGroup)
            {
                try
                {
                    if (rvs.Length > 0)
                    {
                        rvs[0]["CHECKED"] = true;
                    }
                    else
                    {
                        var dr = dsTemp.Tables[1].NewRow();
                        dr["Ma"] = currentCauTrucRow["Ma"].ToString();
                        dr["CHECKED"] = true;
                        dsTemp.Tables[1].Rows.Add(dr);
                    }
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the whole run: later originals are not built, and isStop makes
            // the success branch below skip.
            isDoIt = false;
            isStop = true;
            FailureException = ex;
            LegacyShims.LogError(ex.ToString());
            OnMessage?.Invoke(string.Format(LanguageData.Instance.Get("error_message", "Có lỗi xảy ra: {0}"), ex.Message));
            // Only files still listed as in progress are removed; finished files stay.
            foreach (var file in generatedPaths)
            {
                try { if (File.Exists(file)) File.Delete(file); }
                catch (Exception cleanup) { OnMessage?.Invoke($"Không xóa được tệp chưa hoàn chỉnh '{file}': {cleanup.Message}"); }
            }
        }
        // On success the step2 and step3 flags are switched, and successMessage gets versions ×
        // originals read again from the text fields; e.g. 3 versions of 2 originals gives 6.
        EnableControl(true);
        if (isDoIt && !isStop)
        {
            step2.Visible = false;
            step3.Visible = true;
            int sodeTmp = 0;
            int.TryParse(txtSoDeText, out sodeTmp);
            int sodegocTmp = 0;
            int.TryParse(txtDeGocText, out sodegocTmp);
            // successMessage is used as a format string with the total paper count.
            successMessage = string.Format(successMessage, sodeTmp * sodegocTmp);
        }
    }

    /// <summary>
    /// Writes one paper from the picked ranges. Version 0 keeps the original order and answers;
    /// versions above 0 shuffle parts, questions and answers and record the mapping.
    /// </summary>
    void MixTest(string stFile, int iMaDeCon, string stMaDeCon, bool removeTable, bool isTronAll, bool restartIndex, int tuCau, string tieuDeCau, string tieuDeCauSau, double spaceQ, double spaceA, double indentA, int lineHeight, int bullet, Dictionary<int, string> dicHeader, Dictionary<int, DataRow> dicPart, Dictionary<int, List<QuestionRange>> dicRange, List<string> listTestFiles, List<string[]> lsDapAn, string duration, int iMaDe, DataTable tblTronCauHoi, DataTable tblDapAnXls, DataTable tblTronDe, Regex regexFix, Regex regexFixOthers, List<int> usedRandomList)
    {
        // Each shuffled version adds its own column to the horizontal key.
        if (iMaDeCon > 0) tblDapAnXls.Columns.Add("Đề " + stMaDeCon).Caption = stMaDeCon;

        bool isTron = false;
        // cauHoi is the display number of the next question slot, counting from 1 across the whole
        // paper.
        int cauHoi = 1;
        // The template is copied over stFile, replacing any earlier file; only versions above 0
        // join the result list.
        File.Copy(txtMauDeThiText, stFile, true);
        Document docSave = new Document(stFile);
        if (iMaDeCon > 0) listTestFiles.Add(stFile);
        Paragraph paragraph3;
        AppHelper.ReplaceAll(docSave, "{MADE}", stMaDeCon, true);
        AppHelper.ReplaceAll(docSave, "{CODE}", stMaDeCon, true);
        AppHelper.ReplaceAll(docSave, "{DURATION}", duration, true);
        AppHelper.ReplaceAll(docSave, "{THOI_GIAN}", duration, true);
        BlankSubjectTokens(docSave);
        paragraph3 = AppHelper.GetParagraph(docSave, "{NOIDUNG}");
        if (paragraph3 == null) paragraph3 = AppHelper.GetParagraph(docSave, "{CONTENT}");
        CompositeNode parentNode = paragraph3.ParentNode;
        // node may be null when the marker was the last block; tables are then appended instead of
        // inserted.
        Node node = paragraph3.NextSibling;
        paragraph3.Remove();
        // Ranges in display order, built part by part and possibly shuffled as a whole afterwards.
        List<QuestionRange> data = new List<QuestionRange>();
        // Starts as the original keys in original order; each entry is overwritten at its display
        // position once the mapping is known.
        List<string> answersForSave = new List<string>();
        answersForSave.AddRange(lsDapAn.Select(x => x[0]));
        // phanNumber holds the first question number of each part in the order parts are written.
        // phanNumberRandomIndex holds, for each range in display order, the original number of its
        // first question.
        List<int> phanNumber = new List<int>();
        List<int> phanNumberRandomIndex = new List<int>();
        // Rows for this version start after the ones already in the table; all row indexes below
        // are offset by it.
        int dataLength = tblTronCauHoi.Rows.Count;

        // Rows added by this call, in original order; they are walked again when keys are
        // remapped.
        List<DataRow> dicTblTronCauHoiNg = new List<DataRow>();
        int maCauHoi = 1;
        // Original first-question number of a range → number of numbered questions it holds.
        Dictionary<int, int> dicLenCauHoi = new Dictionary<int, int>();
        bool isRandomQuestion = true;
        OnProgressValue?.Invoke(0);
        OnProgressMax?.Invoke(lsDapAn.Count);
        OnStatusText?.Invoke("Trộn đề số " + iMaDe + "-" + iMaDeCon + ":" + stMaDeCon + "...");
        // Part keys in the order the parts are written.
        var dicKeysRandom = new List<int>();
        if (!isTronAll)
        {
            // Parts with a NhomTron value go first, group by group, each part expanding to its
            // SoPhanCon consecutive parts; every other part follows in its own order.
            Dictionary<string, List<int>> dicPartMixGroup = new Dictionary<string, List<int>>();
            var keyRandoms = new List<int>(dicPart.Keys);
            foreach (int key in dicPart.Keys)
            {
                if (isStop) break;
                var dr = dicPart[key];
                if (!dr.IsNull("NhomTron") && dr["NhomTron"].ToString() != "")
                {
                    if (!dicPartMixGroup.ContainsKey(dr["NhomTron"].ToString()))
                    {
                        dicPartMixGroup[dr["NhomTron"].ToString()] = new List<int>();
                    }
                    dicPartMixGroup[dr["NhomTron"].ToString()].Add(key);
                }
            }
            foreach (string key in dicPartMixGroup.Keys)
            {
                var items = dicPartMixGroup[key];
                if (iMaDeCon > 0)
                {
                    // Parts in the same mixing group swap places between versions; the original
                    // keeps their order.
                    for (int oIndex = 0; oIndex < items.Count; oIndex++)
                    {
                        int otherIndex = rand.Next(items.Count);
                        int temp = items[otherIndex];
                        items[otherIndex] = items[oIndex];
                        items[oIndex] = temp;
                    }
                }

                foreach (int item in items)
                {
                    DataRow mdr = dicPart[item];
                    if (!mdr.IsNull("SoPhanCon"))
                    {
                        // SoPhanCon is parsed as a whole number; e.g. 3 takes this part and the
                        // next two parts in key order.
                        int mdrConQty = Int32.Parse(mdr["SoPhanCon"].ToString());
                        int mdrKeyIndex = keyRandoms.IndexOf(item);
                        for (int ii = 0; ii < mdrConQty; ii++)
                        {
                            // A part with child parts carries them along, so they must follow it
                            // in key order.
                            dicKeysRandom.Add(keyRandoms[mdrKeyIndex + ii]);
                        }
                    }
                    else
                    {
                        dicKeysRandom.Add(item);
                    }
                }
            }
            // Adds any part not yet placed, keeping the parts' own order.
            foreach (int key in dicPart.Keys)
            {
                if (!dicKeysRandom.Contains(key)) dicKeysRandom.Add(key);
            }
        }
        else
        {
            dicKeysRandom = new List<int>(dicPart.Keys);
        }
        foreach (int key in dicKeysRandom)
        {
            if (isStop) break;
            DataRow dr = dicPart[key];
            // The copy lets the shuffles here leave dicRange in selection order for the next
            // version.
            List<QuestionRange> qr = new List<QuestionRange>(dicRange[key]);
            List<int> questionSegments = new List<int>();
            phanNumber.Add(maCauHoi);
            // Whole-part shuffling applies only to versions above 0, and is turned off below if
            // the part holds a group.
            bool isTronPart = (iMaDeCon > 0);
            for (int ii = 0; ii < qr.Count; ii++)
            {
                if (isStop) break;
                // Display number of the range's first question, before any shuffle.
                questionSegments.Add(maCauHoi);
                // A group of n rows holds n-1 questions (header excluded); single questions count
                // 1.
                int len = qr[ii].subQuestions.Count > 1 ? qr[ii].subQuestions.Count - 1 : 1;
                if (len > 1)
                {
                    // A part containing a passage group is not shuffled as a whole.
                    isTronPart = false;
                }
                // Keyed by the range's first number, which differs for every range.
                dicLenCauHoi.Add(maCauHoi, len);
                for (int odl = 0; odl < len; odl++)
                {
                    if (isStop) break;
                    // Identity mapping row per numbered question. CAUHOI and CAUTRON both get the
                    // sequential number, offset by tuCau - 1 unless restart is on, and TRONCL1..8
                    // hold A..H. The steps below rewrite CAUHOI and, for shuffled answers, the
                    // TRONCL values.
                    DataRow dataRowTmp = tblTronCauHoi.NewRow();
                    tblTronCauHoi.Rows.Add(dataRowTmp);
                    dataRowTmp["MAMON"] = "TN";
                    dataRowTmp["MADE"] = iMaDeCon.ToString();
                    dataRowTmp["CAUHOI"] = maCauHoi + (restartIndex ? 0 : tuCau - 1);
                    dataRowTmp["CAUTRON"] = maCauHoi + (restartIndex ? 0 : tuCau - 1);
                    dataRowTmp["TRONCL1"] = "A";
                    dataRowTmp["TRONCL2"] = "B";
                    dataRowTmp["TRONCL3"] = "C";
                    dataRowTmp["TRONCL4"] = "D";
                    dataRowTmp["TRONCL5"] = "E";
                    dataRowTmp["TRONCL6"] = "F";
                    dataRowTmp["TRONCL7"] = "G";
                    dataRowTmp["TRONCL8"] = "H";
                    dicTblTronCauHoiNg.Add(dataRowTmp);
                    maCauHoi++;
                }
            }
            // Shuffles the part's ranges, moving each range's first number with it.
            if ((!dr.IsNull("Tron") && !isTronAll && (bool)dr["Tron"]) && isTronPart)
            {
                List<QuestionRange> lstTmp = new List<QuestionRange>();
                List<int> cauTmp = new List<int>(questionSegments);
                questionSegments = new List<int>();
                while (qr.Count > 0)
                {
                    int index = rand.Next(qr.Count);
                    lstTmp.Add(qr[index]);
                    qr.RemoveAt(index);
                    questionSegments.Add(cauTmp[index]);
                    cauTmp.RemoveAt(index);
                }
                qr = lstTmp;
            }
            else if ((!dr.IsNull("Tron") && !isTronAll && !(bool)dr["Tron"]))
            {
                // Parts without shuffling still shuffle within each topic and level, keeping the
                // groups in order.
                var topicGroups = qr.GroupBy(x => x.topic + "_" + x.level);
                List<QuestionRange> lsQuestion = new List<QuestionRange>();
                List<int> cauTmp = new List<int>(questionSegments);
                // rnd2 is seeded from the current millisecond and is separate from rand.
                Random rnd2 = new Random(DateTime.Now.Millisecond);
                // GroupBy yields groups in first-seen order, so the topic and level blocks keep
                // their sequence while their members are shuffled. This branch runs for version 0
                // as well.
                foreach (var topicGroup in topicGroups)
                {
                    var groupItems = topicGroup.ToList();
                    for (int pos = 0; pos < groupItems.Count; pos++)
                    {
                        int swapIndex = rnd2.Next(groupItems.Count);
                        if (swapIndex != pos)
                        {
                            var tmpItem = groupItems[swapIndex];
                            groupItems[swapIndex] = groupItems[pos];
                            groupItems[pos] = tmpItem;
                        }
                    }
                    lsQuestion.AddRange(groupItems);
                }
                questionSegments = new List<int>();
                foreach (QuestionRange item in lsQuestion)
                {
                    // Finds each item's old position in qr to carry its first number along.
                    int index = qr.IndexOf(item);
                    questionSegments.Add(cauTmp[index]);
                }


                qr = lsQuestion;
            }
            data.AddRange(qr);
            phanNumberRandomIndex.AddRange(questionSegments);
        }

        // The whole-paper shuffle reorders all ranges across parts, for versions only, moving
        // first numbers in step.
        if (isTronAll && iMaDeCon > 0)
        {
            List<QuestionRange> lsQuestion = new List<QuestionRange>();
            List<int> cauTmp = new List<int>();
            while (data.Count > 0)
            {
                int index = rand.Next(data.Count);
                lsQuestion.Add(data[index]);
                data.RemoveAt(index);
                cauTmp.Add(phanNumberRandomIndex[index]);
                phanNumberRandomIndex.RemoveAt(index);
            }
            phanNumberRandomIndex = cauTmp;
            data = lsQuestion;
        }

        int tronRowIndex = dataLength;
        // For example, a single question 1 and a three-question group 2..4 shown group first give
        // CAUHOI 2, 3, 4, 1 on rows whose CAUTRON stays 1, 2, 3, 4.
        for (int ii = 0; ii < phanNumberRandomIndex.Count; ii++)
        {
            if (isStop) break;
            int index = phanNumberRandomIndex[ii];
            // Writes the question's original number into each of its rows in new order, so CAUHOI
            // maps new to old.
            for (int subCount = dicLenCauHoi[index], i = 0; i < subCount; i++)
            {
                if (isStop) break;
                tblTronCauHoi.Rows[tronRowIndex]["CAUHOI"] = index + i + (restartIndex ? 0 : tuCau - 1);
                tronRowIndex++;
            }
        }

        for (int iOneTest = 0; iOneTest < data.Count; iOneTest++)
        {
            if (isStop) break;
            QuestionRange questionRange = data[iOneTest];
            List<QuestionRangeContent> qdata = data[iOneTest].subQuestions;

            // Within-part shuffles keep each part's size, so a part still begins at the number
            // stored in phanNumber; the header is looked up by that position.
            if (!isTronAll && phanNumber.Contains(cauHoi))
            {
                int vt = phanNumber.IndexOf(cauHoi);
                if (dicHeader.ContainsKey(vt) && dicHeader[vt] != null && dicHeader[vt].Trim().Length > 0)
                {
                    AppHelper.InsertRTFIntoDocument(parentNode, dicHeader[vt], node, lineHeight);
                    // Restart makes the first question after a header number 1.
                    if (restartIndex) tuCau = -cauHoi + 2;
                }
            }

            // A group writes its header content once, unnumbered, after a blank paragraph, and
            // then its sub-rows from index 1.
            int iFirst = qdata.Count > 1 ? qdata.Count : 1;
            int iFirstSta = 0;
            if (iFirst > 1)
            {
                iFirstSta = 1;
                AppHelper.AddParagraph(parentNode, "", node);
                foreach (Node item in qdata[0].contents)
                {
                    TestHelper.ImportNode(parentNode, item, node);
                }
            }
            for (int iSub = iFirstSta; iSub < iFirst; iSub++)
            {
                if (isStop) break;
                OnStatusText?.Invoke(string.Format(LanguageData.Instance.Get("mix_test_number", "Trộn đề {0}-{1}:{2} - Câu: {3}"), iMaDe, iMaDeCon, stMaDeCon, cauHoi));
                OnProgressValue?.Invoke(_progressValue++);
                int id = data[iOneTest].id;
                bool isHaveParaQuestion = qdata[iSub].contents.Count > 0;

                // leadingTable is set when the whole stem is one table with one or two columns,
                // either directly or as the first child of a single block.
                Table leadingTable = null;
                if (qdata[iSub].contents.Count == 1)
                {
                    if (qdata[iSub].contents[0] is Table)
                    {
                        Table tbTmp = (Table)qdata[iSub].contents[0];
                        if (tbTmp.FirstRow.Cells.Count == 1 || tbTmp.FirstRow.Cells.Count == 2)
                        {
                            leadingTable = tbTmp;
                        }
                    }
                    else if (qdata[iSub].contents[0] is CompositeNode)
                    {
                        CompositeNode pTmp = (CompositeNode)qdata[iSub].contents[0];
                        if (pTmp.FirstChild is Table)
                        {
                            Table tbTmp = (Table)pTmp.FirstChild;
                            if (tbTmp.FirstRow.Cells.Count == 1 || tbTmp.FirstRow.Cells.Count == 2)
                            {
                                leadingTable = tbTmp;
                            }
                        }
                    }
                }

                bool isFirstInsert = true;
                // A question that is only a 1- or 2-column table needs a blank line before it
                // after shuffled content.
                if (isTron && isHaveParaQuestion && leadingTable != null)
                {
                    AppHelper.AddParagraph(parentNode, "", node);
                }
                // A question with no stem skips the label paragraph here; its number goes into the
                // answer table's first column instead.
                if (isHaveParaQuestion)
                {

                    if (iFirst > 1 && iSub == iFirstSta)
                    {
                        AppHelper.AddParagraph(parentNode, "", node);
                    }
                    if (leadingTable == null)
                    {
                        // Label with number, score and trailing text, bold at 12 points; e.g. "Q
                        // ", 3 and score " (2 điểm)" give "Q 3 (2 điểm)".
                        paragraph3 = AppHelper.AddParagraph(parentNode, tieuDeCau + (cauHoi + tuCau - 1) + (string.IsNullOrWhiteSpace(questionRange.score) ? "" : " " + questionRange.score.Trim()) + tieuDeCauSau, node);
                        paragraph3.ParagraphFormat.Alignment = ParagraphAlignment.Left;
                        paragraph3.ParagraphFormat.SpaceBefore = (float)spaceQ;
                        paragraph3.ParagraphFormat.LineSpacingRule = LineSpacingRule.Exactly;
                        paragraph3.ParagraphFormat.LineSpacing = 12 + 6 * lineHeight;
                        paragraph3.ParagraphFormat.LeftIndent = 0;
                        paragraph3.ParagraphFormat.Style.Font.Bold = false;
                        paragraph3.Runs[0].Font.Bold = true;
                        paragraph3.Runs[0].Font.Size = 12;
                        paragraph3.Runs[0].Font.Name = "Times New Roman";
                    }
                    else
                    {
                        // A table stem gets a plain label without the score.
                        paragraph3 = AppHelper.AddParagraph(parentNode, tieuDeCau + (cauHoi + tuCau - 1) + tieuDeCauSau, node);
                        paragraph3.ParagraphFormat.SpaceBefore = (float)spaceQ;
                        paragraph3.ParagraphFormat.LineSpacingRule = LineSpacingRule.Exactly;
                        paragraph3.ParagraphFormat.LineSpacing = 12 + 6 * lineHeight;
                    }
                    foreach (Node item in qdata[iSub].contents)
                    {
                        // The first paragraph's children move into the label paragraph, so number
                        // and stem share a line; later nodes go in as separate blocks.
                        if (isFirstInsert && item is Paragraph)
                        {
                            // Nếu là câu hỏi ngắn text nối tiếp trong 1 paragraph, thì phải nối câu dưới đáp án luôn
                            foreach (Node item1 in ((Paragraph)item).GetChildNodes(NodeType.Any, false))
                            {
                                Node nodeTmp = TestHelper.ImportNode(paragraph3, item1, null);
                                if (nodeTmp.NodeType == NodeType.Paragraph)
                                {
                                    Paragraph pTmp = (Paragraph)nodeTmp;
                                    pTmp.ParagraphFormat.LineSpacingRule = LineSpacingRule.Exactly;
                                    pTmp.ParagraphFormat.LineSpacing = 12 + lineHeight * 6;
                                }
                            }
                        }
                        else
                        {
                            Node nodeTmp = TestHelper.ImportNode(parentNode, item, node);
                            if (nodeTmp.NodeType == NodeType.Paragraph)
                            {
                                Paragraph pTmp = (Paragraph)nodeTmp;
                                pTmp.ParagraphFormat.LineSpacingRule = LineSpacingRule.Exactly;
                                pTmp.ParagraphFormat.LineSpacing = 12 + lineHeight * 6;
                            }
                        }
                        isFirstInsert = false;
                    }
                }

                string qtype = qdata[iSub].qtype.ToUpper();
                // Types DT and CAL get no answer table; their TRONCL letters stay in original
                // order, one per parsed answer.
                if (qtype == "DT" || qtype == "CAL")
                {
                    List<string> answerTexts = new List<string>();
                    foreach (AnswerContent content in qdata[iSub].answers)
                    {
                        foreach (Node node1 in content.contents)
                        {
                            answerTexts.Add(node1.Range.Text);
                        }
                    }
                    for (int ii = 0; ii < qdata[iSub].answers.Count; ii++)
                    {
                        if (isStop) break;
                        if (!tblTronCauHoi.Columns.Contains("TRONCL" + (ii + 1)))
                        {
                            tblTronCauHoi.Columns.Add("TRONCL" + (ii + 1));
                        }
                        // Row dataLength + cauHoi - 1 is the mapping row of the question shown at
                        // number cauHoi.
                        tblTronCauHoi.Rows[dataLength + cauHoi - 1]["TRONCL" + (ii + 1)] = ((char)(bullet + ii)).ToString();
                    }
                }
                else
                {
                    List<AnswerContent> answerPositions = qdata[iSub].answers;
                    // Column count from answer lengths, or 1 for DS.
                    int colsCount = CalculateAnswerColumnCount(answerPositions, answerTableWeight, indentA, qdata[iSub].qtype);
                    int charIndex = bullet;
                    int answerColumn = 0;
                    int rowIndex = 0;
                    // listPreAnswerIndex[n] is the original index of the answer in slot n;
                    // listAutoAnswerIndex copies it in output order.
                    List<int> listPreAnswerIndex = new List<int>();
                    List<int> listAutoAnswerIndex = new List<int>();
                    for (int f = 0; f < answerPositions.Count; f++)
                    {
                        if (isStop) break;
                        listPreAnswerIndex.Add(f);
                    }

                    if (answerPositions.Count > 0)
                    {
                        Table newTableAdded2 = null;
                        // Rows are rounded up before any number column is added; e.g. 5 answers in
                        // 2 columns need 3 rows.
                        int rowCount = (int)Math.Ceiling(((float)answerPositions.Count / (float)colsCount));
                        if (!isHaveParaQuestion)
                        {
                            // With no stem, the first column holds the question number and answers
                            // start at column 1.
                            colsCount++;
                            answerColumn = 1; // Cột đầu tiên là số thứ tự
                        }
                        newTableAdded2 = new Table(parentNode.Document);
                        if (node != null)
                        {
                            parentNode.InsertBefore(newTableAdded2, node);
                        }
                        else
                        {
                            parentNode.AppendChild(newTableAdded2);
                        }

                        for (int iRow = 0; iRow < rowCount; iRow++)
                        {
                            Row rowNew2 = new Row(parentNode.Document);
                            newTableAdded2.Rows.Add(rowNew2);
                            TestHelper.AddCells(rowNew2, colsCount, true, true);
                            foreach (Cell itemCell in rowNew2.Cells)
                            {
                                itemCell.CellFormat.Borders.LineStyle = LineStyle.None;
                                itemCell.CellFormat.SetPaddings(2, 0, 0, 0);
                                itemCell.CellFormat.VerticalAlignment = CellVerticalAlignment.Center;
                            }
                        }
                        if (Math.Abs(indentA) > 0.01)
                        {
                            newTableAdded2.LeftIndent = indentA;
                            newTableAdded2.PreferredWidth = PreferredWidth.FromPercent(100 - 100 * indentA / 525);
                        }
                        else
                        {
                            newTableAdded2.PreferredWidth = PreferredWidth.FromPercent(100);
                        }

                        if (!isHaveParaQuestion)
                        {
                            Cell numberCell = newTableAdded2.Rows[0].Cells[0];
                            numberCell.GetChildNodes(NodeType.Any, false).Clear();
                            // The number column is made wide enough for the label: 40 plus 5 per
                            // label character, e.g. 50 for "Q ".
                            numberCell.CellFormat.PreferredWidth = PreferredWidth.FromPoints(40 + tieuDeCau.Length * 5);
                            paragraph3 = AppHelper.AddParagraph(numberCell, tieuDeCau + (cauHoi + tuCau - 1) + tieuDeCauSau, null);
                            paragraph3.Runs[0].Font.Bold = true;
                        }

                        // Shuffled copy; answerPositions keeps the parsed order.
                        List<AnswerContent> lsAnswerPosTmp = new List<AnswerContent>(answerPositions.ToArray());
                        // Only shuffled versions move answers; fixed answers and those referenced
                        // by letter stay put.
                        if (iMaDeCon > 0)
                        {
                            List<int> listFixedIndex = new List<int>();
                            List<int> listMixIndex = new List<int>();
                            for (int iAnswer = 0; iAnswer < lsAnswerPosTmp.Count; iAnswer++)
                            {
                                // Answers marked isFixed by the parser never move.
                                if (lsAnswerPosTmp[iAnswer].isFixed)
                                {
                                    listFixedIndex.Add(iAnswer);
                                }
                                else if (qdata[iSub].qtype != "DS")
                                {
                                    string answerText = "";
                                    foreach (Node item in lsAnswerPosTmp[iAnswer].contents)
                                    {
                                        answerText = answerText + " " + item.GetText();
                                    }
                                    // Single-letter words a–m are upper-cased after the rest is
                                    // lower-cased, so the letter patterns, which expect A–M, match
                                    // "a and b" as well as "A and B", while keywords are compared
                                    // in lower case.
                                    string[] words = answerText.ToLower().Split(' ');
                                    for (int iWord = 0; iWord < words.Length; iWord++)
                                    {
                                        if (words[iWord].Length == 1 && words[iWord][0] >= 'a' && words[iWord][0] <= 'm')
                                        {
                                            words[iWord] = words[iWord].ToUpper();
                                        }
                                    }
                                    answerText = string.Join(" ", words);
                                    Match match = regexFixOthers.Match(answerText);
                                    if (match.Success)
                                    {
                                        if (match.Groups.Count >= 2)
                                        {
                                            // Group 0 is the whole match and counts only if it is
                                            // a single letter; a letter beyond the answer count
                                            // never matches a slot.
                                            for (int iGroup = 0; iGroup < match.Groups.Count; iGroup++)
                                            {
                                                string groupValue = match.Groups[iGroup].Value;
                                                if (groupValue.Length == 1 && groupValue[0] >= 'A' && groupValue[0] <= 'M')
                                                {
                                                    // An answer naming other options pins both itself
                                                    // and the named ones; e.g. "A and B" fixes positions
                                                    // 0 and 1.
                                                    listFixedIndex.Add(groupValue[0] - 65);
                                                    listFixedIndex.Add(iAnswer);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        match = regexFix.Match(answerText);
                                        if (match.Success)
                                        {
                                            listFixedIndex.Add(iAnswer);
                                        }
                                    }
                                }
                            }
                            for (int iAnswer = 0; iAnswer < lsAnswerPosTmp.Count; iAnswer++)
                            {
                                if (!listFixedIndex.Contains(iAnswer)) listMixIndex.Add(iAnswer);
                            }
                            // Each movable answer swaps with a random movable slot; fixed answers
                            // keep their slots, and the index list is swapped in step.
                            for (int iMix = 0; iMix < listMixIndex.Count; iMix++)
                            {
                                int from = listMixIndex[iMix];
                                int to = listMixIndex[rand.Next(listMixIndex.Count)];
                                if (from != to)
                                {
                                    AnswerContent tmpAnswer = lsAnswerPosTmp[from];
                                    lsAnswerPosTmp[from] = lsAnswerPosTmp[to];
                                    lsAnswerPosTmp[to] = tmpAnswer;
                                    int tmpIndex = listPreAnswerIndex[from];
                                    listPreAnswerIndex[from] = listPreAnswerIndex[to];
                                    listPreAnswerIndex[to] = tmpIndex;
                                }
                            }
                        }

                        for (int iAnswer = 0; iAnswer < lsAnswerPosTmp.Count; iAnswer++)
                        {
                            if (isStop) break;
                            int answerIndex = listPreAnswerIndex[iAnswer];
                            listAutoAnswerIndex.Add(answerIndex);
                            // Wraps to the next table row; with a number column the answers
                            // restart at column 1 and the new row's number cell is set to 40.
                            if (answerColumn >= colsCount)
                            {
                                answerColumn = !isHaveParaQuestion ? 1 : 0;
                                rowIndex++;
                                if (!isHaveParaQuestion && rowIndex < newTableAdded2.Rows.Count)
                                {
                                    newTableAdded2.Rows[rowIndex].Cells[0].CellFormat.PreferredWidth = PreferredWidth.FromPoints(40);
                                }
                            }
                            Cell answerCell = newTableAdded2.Rows[rowIndex].Cells[answerColumn];
                            answerCell.CellFormat.VerticalAlignment = CellVerticalAlignment.Center;
                            // Widths as percentages with integer division. With a number column,
                            // label "Q " and 3 columns in all, each answer gets (97 - 4) / 2 = 46;
                            // otherwise each gets 100 / columns, e.g. 50 for two.
                            if (!isHaveParaQuestion)
                            {
                                answerCell.CellFormat.PreferredWidth = PreferredWidth.FromPercent((97 - tieuDeCau.Length * 2) / (colsCount - 1));
                            }
                            else
                            {
                                answerCell.CellFormat.PreferredWidth = PreferredWidth.FromPercent(100 / colsCount);
                            }
                            answerCell.GetChildNodes(NodeType.Any, false).Clear();
                            paragraph3 = AppHelper.AddParagraph(answerCell, "", null);
                            paragraph3.ParagraphFormat.SpaceBefore = (float)spaceA;
                            paragraph3.ParagraphFormat.LineSpacing = 12 + lineHeight * 6;
                            paragraph3.ParagraphFormat.LineSpacingRule = LineSpacingRule.Exactly;
                            List<Node> importedNodes = new List<Node>();
                            // Paragraph contents are merged into the answer's single paragraph;
                            // other nodes such as tables go into the cell after it.
                            foreach (Node item in lsAnswerPosTmp[iAnswer].contents)
                            {
                                if (item is Paragraph)
                                {
                                    foreach (Node item1 in (CompositeNode)item)
                                    {
                                        Node imported = paragraph3.Document.ImportNode(item1, true, ImportFormatMode.KeepSourceFormatting);
                                        paragraph3.AppendChild(imported);
                                        importedNodes.Add(imported);
                                    }
                                    continue;
                                }
                                Node importedNode = paragraph3.Document.ImportNode(item, true, ImportFormatMode.KeepSourceFormatting);
                                answerCell.AppendChild(importedNode);
                                importedNodes.Add(importedNode);
                            }

                            // The source's own bullet is stripped before a new one in display
                            // order is added.
                            if (!ConvertHelper.RemoveFirstText(paragraph3, new Regex("^\\s?" + (char)(65 + answerIndex) + "\\."), true))
                            {
                                ConvertHelper.RemoveFirstText(paragraph3, new Regex("^\\s?#" + (char)(65 + answerIndex) + "\\."), true);
                            }
                            // DS sources may use lowercase bullets with ')' or '.', with or
                            // without '#'; the first form found is removed.
                            if (qdata[iSub].qtype == "DS")
                            {
                                char lowerBullet = (char)(97 + answerIndex);
                                if (!ConvertHelper.RemoveFirstText(paragraph3, new Regex("^\\s?" + lowerBullet + "\\)"), true))
                                {
                                    if (!ConvertHelper.RemoveFirstText(paragraph3, new Regex("^\\s?" + lowerBullet + "\\."), true))
                                    {
                                        if (!ConvertHelper.RemoveFirstText(paragraph3, new Regex("^\\s?#" + lowerBullet + "\\)"), true))
                                        {
                                            ConvertHelper.RemoveFirstText(paragraph3, new Regex("^\\s?#" + lowerBullet + "\\."), true);
                                        }
                                    }
                                }
                            }

                            Run runBullet = new Run(paragraph3.Document);
                            // Non-DS answers use the next letter from bullet, followed by '.' or
                            // ')' according to style parity. DS answers use a lowercase letter
                            // with ')', so bullet 65 gives "b) " in the second slot.
                            runBullet.Text = qdata[iSub].qtype != "DS" ? (char)charIndex + (txtKieuDapAnSelectedIndex % 2 == 0 ? ". " : ") ") : (char)(charIndex + (charIndex >= 97 ? 0 : 32)) + ") ";
                            runBullet.Font.Bold = true;
                            paragraph3.GetChildNodes(NodeType.Any, false).Insert(0, runBullet);
                            // Trailing empty runs are trimmed, descending into nested nodes, but
                            // stopping at any run holding a shape.
                            while (importedNodes.Count > 0)
                            {
                                Node lastNode = importedNodes[importedNodes.Count - 1];
                                if (lastNode is Run)
                                {
                                    Run lastRun = (Run)lastNode;
                                    if (lastRun.Text.Trim().Length != 0 || lastRun.HasShape) break;
                                    lastNode.Remove();
                                    importedNodes.RemoveAt(importedNodes.Count - 1);
                                }
                                else
                                {
                                    if (!(lastNode is CompositeNode)) break;
                                    CompositeNode lastComposite = (CompositeNode)lastNode;
                                    if (lastComposite.GetChildNodes(NodeType.Any, true).OfType<Run>().Any(r => r.HasShape)) break;
                                    importedNodes = lastComposite.GetChildNodes(NodeType.Any, false).Cast<Node>().ToList();
                                }
                            }
                            charIndex++;
                            answerColumn++;
                        }

                        // Table form turned into one tab-stopped paragraph per row, with tabs at
                        // equal fractions of the text width.
                        if (removeTable && newTableAdded2.ParentNode != null)
                        {
                            foreach (Row row3 in newTableAdded2.Rows)
                            {
                                Paragraph paragraph = new Paragraph(newTableAdded2.Document); // noi cau hoi
                                paragraph.ParagraphFormat.SpaceAfter = spaceA;
                                paragraph.ParagraphFormat.SpaceBefore = spaceA;
                                paragraph.ParagraphFormat.LeftIndent = indentA;
                                paragraph.ParagraphFormat.LineSpacingRule = LineSpacingRule.Exactly;
                                paragraph.ParagraphFormat.LineSpacing = 12 + lineHeight * 6;

                                if (row3.Cells.Count > 1)
                                {
                                    var section = docSave.FirstSection;
                                    // Tab stops split the text width into equal columns; e.g. a
                                    // width of 450 and three cells give stops at 150 and 300.
                                    var contentW = (section.PageSetup.PageWidth - (section.PageSetup.LeftMargin + section.PageSetup.RightMargin));
                                    int cols = row3.Cells.Count;
                                    double stepW = contentW / cols;
                                    for (int iCell = 1; iCell < row3.Cells.Count; iCell++)
                                    {
                                        paragraph.ParagraphFormat.TabStops.Add(stepW * (iCell), TabAlignment.Left, TabLeader.None);
                                    }
                                }

                                // Each row's paragraph is inserted before the table, so rows keep
                                // their order; the table is removed afterwards.
                                newTableAdded2.ParentNode.InsertBefore(paragraph, newTableAdded2);
                                int cellIndexTemp = 0;
                                foreach (Cell cell in row3.Cells)
                                {
                                    foreach (Node nodeTmp in cell.GetChildNodes(NodeType.Any, false))
                                    {
                                        if (nodeTmp.NodeType == NodeType.Paragraph)
                                        {
                                            foreach (Node node2 in ((CompositeNode)nodeTmp).GetChildNodes(NodeType.Any, false))
                                            {
                                                paragraph.GetChildNodes(NodeType.Any, false).Add(node2.Clone(true));
                                            }
                                        }
                                        else
                                        {
                                            paragraph.GetChildNodes(NodeType.Any, false).Add(nodeTmp.Clone(true));
                                        }
                                    }
                                    cellIndexTemp++;
                                    // A tab run separates cells, with none after the last cell.
                                    if (row3.Cells.Count > 1 && cellIndexTemp != row3.Cells.Count)
                                    {
                                        // add \t
                                        paragraph.GetChildNodes(NodeType.Any, false).Add(new Run(newTableAdded2.Document) { Text = "\t" });
                                    }

                                }
                            }
                            newTableAdded2.Remove();
                        }
                        else
                        {
                            if (Math.Abs(indentA) > 0.01)
                            {
                                newTableAdded2.LeftIndent = indentA;
                                newTableAdded2.PreferredWidth = PreferredWidth.FromPercent(100 - 100 * indentA / 525);
                            }
                            else
                            {
                                newTableAdded2.PreferredWidth = PreferredWidth.FromPercent(100);
                            }
                        }

                        if (leadingTable == null || leadingTable.Rows[0].Cells.Count == 1)
                        {
                            isRandomQuestion = isHaveParaQuestion;
                        }
                        else
                        {
                            isRandomQuestion = true;
                        }
                    }

                    // For example, with bullet 65, if slot 1 shows original answer 2, TRONCL1
                    // becomes "C".
                    for (int ii = 0; ii < listAutoAnswerIndex.Count; ii++)
                    {
                        if (isStop) break;
                        if (!tblTronCauHoi.Columns.Contains("TRONCL" + (ii + 1)))
                        {
                            tblTronCauHoi.Columns.Add("TRONCL" + (ii + 1));
                        }
                        // TRONCLn holds the original letter now shown in position n.
                        tblTronCauHoi.Rows[dataLength + cauHoi - 1]["TRONCL" + (ii + 1)] = ((char)(bullet + listAutoAnswerIndex[ii])).ToString();
                    }
                }
                cauHoi++;
            }
            // Essay-type ranges (type 0) end with a blank paragraph.
            if (data[iOneTest].type == "0")
            {
                AppHelper.AddParagraph(parentNode, "", node);
            }
        }

        // Each row's CAUHOI (the original number, rewritten above) picks the original key, and
        // CAUTRON (the display number) picks the slot to save it in; both minus cauhoibd give
        // zero-based indexes.
        for (int ii = 0; ii < dicTblTronCauHoiNg.Count; ii++)
        {
            if (isStop) break;
            DataRow drt = dicTblTronCauHoiNg[ii];
            int mi = Int32.Parse(drt["CAUHOI"].ToString());
            int mac = Int32.Parse(drt["CAUTRON"].ToString());
            // With restart the numbers start at 1; otherwise they start at tuCau.
            int cauhoibd = restartIndex ? 1 : tuCau;
            // Rows are indexed by question number less the start number; a numbering mismatch
            // throws here.
            string[] pa = lsDapAn[mi - cauhoibd];
            string trueFalseKey;

            // DT and CAL keys are copied unchanged to the display slot.
            if (LegacyShims.ConvertAsc(pa[1]).ToUpper() == "DT" || LegacyShims.ConvertAsc(pa[1]).ToUpper() == "CAL")
            {
                answersForSave[mac - cauhoibd] = pa[0];
                if (iMaDeCon > 0)
                    tblDapAnXls.Rows[mac - cauhoibd]["Đề " + stMaDeCon] = pa[0];
            }
            else if (LegacyShims.ConvertAsc(pa[1]).ToUpper() == "DS" || LegacyShims.ConvertAsc(pa[1]).ToUpper() == "TF")
            {
                // True/false keys keep only D, S, T and F, reordered to match the shuffled
                // statements.
                char[] caX = LegacyShims.ConvertAsc(pa[0]).ToUpper().ToArray().Where(x => x == 'D' || x == 'S' || x == 'T' || x == 'F').ToArray();
                // For example, a key reading DSSD with TRONCL1..4 = C, A, D, B gives S, D, D, S,
                // written as "SĐĐS".
                char[] output = new char[caX.Length];
                for (int ii1 = 1; ii1 <= caX.Length; ii1++)
                {
                    if (!tblTronCauHoi.Columns.Contains("TRONCL" + ii1))
                    {
                        tblTronCauHoi.Columns.Add("TRONCL" + ii1);
                    }
                    if (drt["TRONCL" + ii1].ToString().Length > 0)
                    {
                        // Bullet letters in either case map to zero-based indexes into the key
                        // letters.
                        int index = char.ToUpper(drt["TRONCL" + ii1].ToString()[0]) - 'A';
                        output[ii1 - 1] = caX[index];
                    }
                }

                trueFalseKey = new string(output);
                trueFalseKey = trueFalseKey.Replace("D", "Đ");
                answersForSave[mac - cauhoibd] = trueFalseKey;
                if (iMaDeCon > 0)
                    tblDapAnXls.Rows[mac - cauhoibd]["Đề " + stMaDeCon] = trueFalseKey;
            }
            else
            {
                List<string> diemoi = new List<string>();
                // pa[3] is the answer count parsed from the source row. For example, key "A" with
                // TRONCL1..5 = C, D, A, B, E gives "C", since A now sits in the third position.
                int tongdapan = Int32.Parse(pa[3]);
                // At least five positions are checked even for fewer answers.
                if (tongdapan < 5) tongdapan = 5;
                for (int ii1 = 1; ii1 <= tongdapan; ii1++)
                {
                    if (isStop) break;

                    if (!tblTronCauHoi.Columns.Contains("TRONCL" + ii1))
                    {
                        tblTronCauHoi.Columns.Add("TRONCL" + ii1);
                    }
                    if (pa[0].ToUpper().Contains(drt["TRONCL" + ii1].ToString().ToUpper()))
                    {
                        diemoi.Add(((char)(ii1 + 64)).ToString());
                    }
                }
                // Only the first matching position is kept, so a multi-letter key becomes one
                // letter here.
                answersForSave[mac - cauhoibd] = diemoi.Count > 0 ? diemoi[0] : "";
                if (iMaDeCon > 0)
                    tblDapAnXls.Rows[mac - cauhoibd]["Đề " + stMaDeCon] = answersForSave[mac - cauhoibd];
            }

            // Vertical key row: code, display number, remapped key, and the part score or 1 when
            // the part has none.
            DataRow drAnw = tblTronDe.NewRow();
            drAnw["Mã đề"] = stMaDeCon;
            drAnw["Câu hỏi"] = mac;
            drAnw["Đáp án"] = answersForSave[mac - cauhoibd];
            if (string.IsNullOrEmpty(pa[2]))
            {
                drAnw["Điểm"] = 1;
            }
            else
            {
                drAnw["Điểm"] = pa[2];
            }
            tblTronDe.Rows.Add(drAnw);
        }

        docSave.UpdateFields();
        docSave.Save(stFile);
        docSave = null;
    }

    /// <summary>
    /// With no type given, tries each bullet style in turn and keeps the first that finds answers;
    /// answers is cleared between tries.
    /// </summary>
    int FindAnswerFromSource(List<Node> sourceNodes, int defaultBullet, string defaultAnswerEnd, string qtype, List<AnswerContent> answers)
    {
        // A non-blank type uses only the paper's own bullet style.
        if (!string.IsNullOrWhiteSpace(qtype))
            return TestHelper.FindAnswer(sourceNodes, defaultBullet, defaultAnswerEnd, answers);

        // Tries the default first and then the other three, keeping the first style that finds at
        // least one answer.
        foreach (var style in SourceAnswerBulletStyles(defaultBullet, defaultAnswerEnd))
        {
            answers.Clear();
            int start = TestHelper.FindAnswer(sourceNodes, style.Bullet, style.Ending, answers);
            if (start >= 0 && answers.Count > 0) return start;
        }
        // Returns -1 with answers empty when no style finds any.
        answers.Clear();
        return -1;
    }

    /// <summary>
    /// Yields the default style first, then each combination of uppercase or lowercase with '.' or
    /// ')' that differs from it; e.g. default (97, ")") yields (97, ")"), (65, "."), (97, "."),
    /// (65, ")").
    /// </summary>
    private static IEnumerable<(int Bullet, string Ending)> SourceAnswerBulletStyles(int defaultBullet, string defaultAnswerEnd)
    {
        yield return (defaultBullet, defaultAnswerEnd);
        foreach (var item in new[] { (65, "."), (97, ")"), (97, "."), (65, ")") })
            if (item.Item1 != defaultBullet || item.Item2 != defaultAnswerEnd) yield return item;
    }

    /// <summary>
    /// Column count from average answer length; at least 10 characters assumed, three columns
    /// reduced to two, long answers force one or two, never more than the answer count.
    /// </summary>
    int CalculateAnswerColumnCount(List<AnswerContent> lsAnswerPos, double answerTableWeight, double indentA, string qtype)
    {
        int colsCount = 1;
        // DS answers sit one per row.
        if (qtype != "DS")
        {
            float maxLengthAnsw = 0;
            float avgLengthAnsw = 0;
            for (int ii = 0; ii < lsAnswerPos.Count; ii++)
            {
                if (isStop) break;
                float lengthAnswer = 0;
                // Answer length in characters: run text for paragraphs, trimmed range text for
                // other nodes, plus one character per 6 points of shape width.
                foreach (Node node in lsAnswerPos[ii].contents)
                {
                    List<RectangleF> shapes = new List<RectangleF>();
                    AppHelper.GetShapes(node, shapes);
                    foreach (RectangleF rect in shapes)
                    {
                        // Shapes count as one character per 6 points of width.
                        lengthAnswer += (int)(rect.Width / 6d);
                    }
                    if (node is Paragraph)
                    {
                        foreach (Run run in ((Paragraph)node).Runs)
                        {
                            lengthAnswer += run.GetText().Length;
                        }
                    }
                    else
                    {
                        lengthAnswer += node.Range.Text.Trim().Length;
                    }
                }
                maxLengthAnsw = Math.Max(lengthAnswer, maxLengthAnsw);
                avgLengthAnsw += lengthAnswer;
            }
            if (lsAnswerPos.Count > 0)
            {
                avgLengthAnsw = avgLengthAnsw / lsAnswerPos.Count;
            }
            // Short answers count as 10, so four answers averaging under 10 characters give
            // ceil(80 / 10) = 8, which is then capped to 4 by the answer count.
            if (avgLengthAnsw < 10) avgLengthAnsw = 10;

            if (avgLengthAnsw > 0)
            {
                // For example, with no indent an average of 20 gives 4, while an average of 30
                // gives ceil(2.67) = 3, which drops to 2.
                colsCount = (int)Math.Ceiling((80 * answerTableWeight - indentA) / avgLengthAnsw);
                if (colsCount == 3)
                {
                    colsCount = 2;
                }
            }

            // A longest answer over 44 forces one column, and 22 or more caps the count at two;
            // with indent 20 these limits become 24 and 12.
            if (maxLengthAnsw > 44 * answerTableWeight - indentA)
            {
                colsCount = 1;
            }
            else if (maxLengthAnsw >= 22 * answerTableWeight - indentA / 2 && colsCount > 2)
            {
                colsCount = 2;
            }
            // Never more columns than answers; an empty list gives 0, and MixTest builds a table
            // only when answers exist.
            if (colsCount > lsAnswerPos.Count) colsCount = lsAnswerPos.Count;
        }
        return colsCount;
    }

    /// <summary>
    /// Drops every control character, including the cell-end mark that table cell text carries, so
    /// codes and keys compare as typed; null gives an empty string.
    /// </summary>
    static string RemoveControlChar(string ma)
    {
        if (ma == null)
            return "";
        char[] str = ma.ToCharArray();
        StringBuilder sb = new StringBuilder();

        for (int i = 0; i < str.Length; i++)
        {
            if (!char.IsControl(str[i]))
            {
                sb.Append(str[i]);
            }
        }
        return sb.ToString();
    }

    /// <summary>Mutable headless slot matching a panel's Visible property; nothing renders it.</summary>
    class PanelStub
    {
        public bool Visible { get; set; }
    }

    /// <summary>
    /// In-memory config holder: DoIt stores LINE_HEIGHT, ANSWER_IN_TABLE and USED_RANDOM_LIST and
    /// hands them to SaveConfigs with the file name configs.ini.
    /// </summary>
    static class StaticIO
    {
        /// <summary>
        /// Folder under the user's application data directory.
        /// </summary>
        public static string SettingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalbeTra");

        public class ConfigsType
        {
            readonly Dictionary<string, string> _data = new Dictionary<string, string>();
            public string this[string key]
            {
                // A missing key reads as an empty string rather than throwing.
                get { return _data.TryGetValue(key, out string v2) ? v2 : ""; }
                set { _data[key] = value; }
            }
        }

        public static readonly ConfigsType Configs = new ConfigsType();

        public static void SaveConfigs(string file, ConfigsType cfg)
        {
        }
    }
}
