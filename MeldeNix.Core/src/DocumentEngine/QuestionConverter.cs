/*
 * Turns a free-format question bank document into an exam document whose first table holds a
 * header row followed by question and answer rows. Convert tries the four answer-label styles in
 * turn through TryConvert. TryConvert loads the source, runs it through ConvertHelper, counts the
 * rows of the produced table and rewrites the codes in column 1. IsBetter keeps the strongest
 * attempt, and HasEnoughMultipleChoiceAnswers can end the search early. Only the chosen document
 * is saved, with warnings about what was or was not detected.
 */
using System.Text.RegularExpressions;
using ZalbeTra.Words;
using ZalbeTra.Words.Tables;
using MeldeNix.Core.DocumentEngine.Legacy;
using Document = ZalbeTra.Words.Document;

namespace MeldeNix.Core.DocumentEngine;

public static class QuestionConverter
{
	public class Result
	{
		public bool Success { get; init; }
		public string? Error { get; init; }
		public string OutputPath { get; init; } = "";
		public int QuestionCount { get; init; }
		public int AnswerCount { get; init; }
		public int MultipleChoiceQuestionCount { get; init; }
		public int DetectedAnswerStyle { get; init; }
		public List<string> Warnings { get; init; } = new();
		public List<string> Trace { get; init; } = new();
	}

	/// <summary>
	/// Converts a question bank *.docx (free format, paragraphs starting with "Câu N" / "Câu hỏi N" / "Question N")
	/// into an exam *.docx with a single table: header row then question+answer rows.
	/// </summary>
	public static Result Convert(string inputPath, string outputPath, string codePrefix = "CH", int kieuDapAn = 0, string? lang = null)
	{
		if (!File.Exists(inputPath))
			return new Result { Success = false, Error = $"Không tìm thấy tệp đầu vào: {inputPath}" };

		var warnings = new List<string>();
		var errors = new List<string>();
		ConvertAttempt? best = null;
		// The requested style is tried first; a failed attempt only records its error under the
		// style label and the search goes on.
		foreach (var style in AnswerStyleOrder(kieuDapAn))
		{
			var attempt = TryConvert(inputPath, codePrefix, style, lang ?? "vi");
			if (!attempt.Success)
			{
				if (!string.IsNullOrEmpty(attempt.Error))
					errors.Add($"{AnswerStyleLabel(style)}: {attempt.Error}");
				continue;
			}

			if (best == null || IsBetter(attempt, best))
				best = attempt;
			// The search stops at the first successful attempt that found questions and either has
			// no multiple-choice rows or has at least one answer.
			if (HasEnoughMultipleChoiceAnswers(attempt))
				break;
		}

		if (best?.OutputDocument == null)
		{
			string errorDetail = errors.Count > 0 ? string.Join(Environment.NewLine, errors) : "Không chuyển đổi được tệp.";
			return new Result { Success = false, Error = errorDetail, Warnings = warnings };
		}

		// Only the winning attempt's document is written; the others are discarded.
		best.OutputDocument.Save(outputPath);

		if (best.QuestionCount == 0)
			warnings.Add("Không phát hiện được câu hỏi nào (mong đợi paragraph bắt đầu \"Câu N\" hoặc dạng ZalbeTra \"#\").");
		if (best.MultipleChoiceQuestionCount > 0 && best.AnswerCount == 0)
			warnings.Add("Đã tách được câu hỏi nhưng chưa phát hiện được đáp án đúng; vui lòng kiểm tra định dạng đáp án trong tệp gốc.");
		// The comparison uses the clamped request, so kieuDapAn 7 counts as 3, and a winning style
		// 3 gives no warning.
		if (best.AnswerStyle != Math.Clamp(kieuDapAn, 0, 3))
			warnings.Add("Tự động nhận dạng kiểu đáp án đầu vào: " + AnswerStyleLabel(best.AnswerStyle) + ".");

		return new Result
		{
			Success = true,
			OutputPath = outputPath,
			QuestionCount = best.QuestionCount,
			AnswerCount = best.AnswerCount,
			MultipleChoiceQuestionCount = best.MultipleChoiceQuestionCount,
			DetectedAnswerStyle = best.AnswerStyle,
			Warnings = warnings,
			Trace = best.Trace,
		};
	}

	/// <summary>
	/// The token only stops the task from starting; Convert does not check it once it runs.
	/// </summary>
	public static Task<Result> ConvertAsync(string inputPath, string outputPath, string codePrefix = "CH", int kieuDapAn = 0, CancellationToken ct = default, string? lang = null)
		=> Task.Run(() => Convert(inputPath, outputPath, codePrefix, kieuDapAn, lang), ct);

	private sealed class ConvertAttempt
	{
		public bool Success { get; init; }
		public string? Error { get; init; }
		public Document? OutputDocument { get; init; }
		public int QuestionCount { get; init; }
		public int AnswerCount { get; init; }
		public int MultipleChoiceQuestionCount { get; init; }
		public int AnswerStyle { get; init; }
		public List<string> Trace { get; init; } = new();
	}

	private static ConvertAttempt TryConvert(string inputPath, string codePrefix, int kieuDapAn, string lang)
	{
		Document src;
		try
		{
			// Each attempt loads its own copy of the input, so processing for one style does not
			// carry into the next.
			src = new Document(inputPath);
		}
		catch (Exception ex)
		{
			return new ConvertAttempt { Success = false, Error = $"Lỗi mở tệp: {ex.Message}", AnswerStyle = kieuDapAn };
		}

		try
		{
			ConvertHelper.ConvertBulletToText(src);
			ConvertHelper.NormalizeTags(src);

			// These follow AnswerStyleLabel: style 3 ("a)") gives hang 1 and ngau ")", while style
			// 0 ("A.") gives hang 0 and ngau ".".
			int hang = kieuDapAn >= 2 ? 1 : 0;
			string ngau = (kieuDapAn % 2 == 1) ? ")" : ".";

			string questionTitle = DetectQuestionTitle(src);
			var helper = new ConvertHelper();
			Document dest = helper.ConvertDeThi(src, questionTitle, hang, ngau, lang);

			int count = 0;
			int answerCount = 0;
			int multipleChoiceCount = 0;
			Table? firstTable = dest.GetChild(NodeType.Table, 0, true) as Table;
			if (firstTable != null)
			{
				// Row 0 is the header. The counts are taken before the codes are rewritten.
				count = firstTable.Rows.Cast<Row>()
					.Skip(1)
					.Count(QuestionCounter.IsQuestionRow);
				var answerStats = CountMultipleChoiceAnswers(firstTable);
				multipleChoiceCount = answerStats.MultipleChoice;
				answerCount = answerStats.Answer;
			}

			if (!string.IsNullOrEmpty(codePrefix))
				RewriteCodes(dest, codePrefix);

			return new ConvertAttempt
			{
				Success = true,
				OutputDocument = dest,
				QuestionCount = count,
				AnswerCount = answerCount,
				MultipleChoiceQuestionCount = multipleChoiceCount,
				AnswerStyle = kieuDapAn,
				Trace = helper.logs,
			};
		}
		catch (Exception ex)
		{
			return new ConvertAttempt { Success = false, Error = ex.Message, AnswerStyle = kieuDapAn };
		}
	}

	private static bool IsBetter(ConvertAttempt candidate, ConvertAttempt current)
	{
		// With no multiple-choice rows on either side, only question counts matter. Otherwise
		// answers found outrank multiple-choice rows, which outrank questions, so 10 answers beat
		// 8 whatever the question counts. Ties return false, so the style that came earlier in
		// AnswerStyleOrder is kept.
		if (candidate.MultipleChoiceQuestionCount == 0 && current.MultipleChoiceQuestionCount == 0)
			return candidate.QuestionCount > current.QuestionCount;

		if (candidate.AnswerCount != current.AnswerCount)
			return candidate.AnswerCount > current.AnswerCount;

		if (candidate.MultipleChoiceQuestionCount != current.MultipleChoiceQuestionCount)
			return candidate.MultipleChoiceQuestionCount > current.MultipleChoiceQuestionCount;

		return candidate.QuestionCount > current.QuestionCount;
	}

	private static bool HasEnoughMultipleChoiceAnswers(ConvertAttempt attempt)
		=> attempt.QuestionCount > 0 && (attempt.MultipleChoiceQuestionCount == 0 || attempt.AnswerCount > 0);

	private static IEnumerable<int> AnswerStyleOrder(int preferred)
	{
		// Out-of-range input is clamped, and the other styles follow in the order 0, 3, 2, 1.
		// Preferred 2 gives 2, 0, 3, 1, so four distinct styles are always yielded.
		preferred = Math.Clamp(preferred, 0, 3);
		yield return preferred;
		foreach (var style in new[] { 0, 3, 2, 1 })
			if (style != preferred)
				yield return style;
	}

	private static string AnswerStyleLabel(int kieuDapAn) => kieuDapAn switch
	{
		1 => "A)",
		2 => "a.",
		3 => "a)",
		_ => "A."
	};

	private static (int MultipleChoice, int Answer) CountMultipleChoiceAnswers(Table table)
	{
		int multipleChoiceCount = 0;
		int answerCount = 0;

		// A row counts as multiple-choice when it has more than 4 cells and its cell 4 is empty
		// after trimming the cell mark and whitespace. It counts as answered when cell 3 has text.
		for (int r = 1; r < table.Rows.Count; r++)
		{
			var row = table.Rows[r];
			if (row.Cells.Count <= 4)
				continue;

			string typeText = row.Cells[4].GetText().Trim('\a', '\r', '\n', ' ', '\t');
			if (typeText.Length > 0)
				continue;

			multipleChoiceCount++;
			if (row.Cells[3].GetText().Trim('\a', '\r', '\n', ' ', '\t').Length > 0)
				answerCount++;
		}

		return (multipleChoiceCount, answerCount);
	}

	private static string DetectQuestionTitle(Document src)
	{
		string[] candidates = ["Câu", "Câu hỏi", "Question"];
		// Candidates are tried in order, and the first that starts a paragraph and is followed by
		// whitespace and a digit wins. "Question 12" selects "Question"; if none matches, "" is
		// returned.
		foreach (string candidate in candidates)
		{
			var regex = new Regex("^" + Regex.Escape(candidate) + @"[ | |\s|	]+[0-9]");
			if (TestHelper.FindParagraph(src, regex) != null)
				return candidate;
		}
		return "";
	}

	private static void RewriteCodes(Document doc, string prefix)
	{
		// Find the question table and rewrite TestId cells so mã đề match `prefix.NNNN`.
		Table? table = doc.GetChild(NodeType.Table, 0, true) as Table;
		if (table == null) return;

		// Paired codes take precedence because the single pattern also accepts hyphens, which
		// would turn "X.0001-Y.0002" into one code ending .0002. With prefix CH, "#AB.0012"
		// becomes "#CH.0012" and the pair becomes "CH.0001-CH.0002"; cells matching neither
		// pattern are left alone.
		var singleCodeRegex = new Regex(@"^(#?)[A-Za-z0-9._-]+\.(\d{4})$");
		var pairedCodeRegex = new Regex(@"^[A-Za-z0-9._]+\.(\d{4})-[A-Za-z0-9._]+\.(\d{4})$");
		var changedCodes = new List<(string OldCode, string NewCode)>();

		for (int r = 1; r < table.Rows.Count; r++)
		{
			var row = table.Rows[r];
			if (row.Cells.Count <= 1) continue;
			var idCell = row.Cells[1];
			string oldCode = idCell.GetText().Trim('\a', '\r', '\n', ' ', '\t');
			var pairedMatch = pairedCodeRegex.Match(oldCode);
			var singleMatch = singleCodeRegex.Match(oldCode);
			if (!pairedMatch.Success && !singleMatch.Success) continue;
			string newCode = pairedMatch.Success
				? $"{prefix}.{pairedMatch.Groups[1].Value}-{prefix}.{pairedMatch.Groups[2].Value}"
				: singleMatch.Groups[1].Value + prefix + "." + singleMatch.Groups[2].Value;
			// The cell's content is replaced by one plain paragraph, so any formatting it had is
			// dropped.
			idCell.GetChildNodes(NodeType.Any, false).Clear();
			var para = new Paragraph(doc);
			idCell.AppendChild(para);
			para.AppendChild(new Run(doc, newCode));
			changedCodes.Add((oldCode, newCode));
		}
		// The old and new code pairs are handed over once every row has been rewritten.
		TestHelper.RenameClozeCodes(table, changedCodes);
	}
}
