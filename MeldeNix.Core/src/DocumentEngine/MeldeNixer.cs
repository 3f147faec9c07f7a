using MeldeNix.Core.DocumentEngine.Legacy;
using MeldeNix.Core.Services;

namespace MeldeNix.Core.DocumentEngine;

/// <summary>
/// Mixes a question table (or a free-text question file, which the engine converts first) into
/// coded versions with their answer keys: one <see cref="TestHelper"/> run per call on a worker thread.
/// </summary>
public static class MeldeNixer
{
	public const string TestTemplateName = "TEST_TEMPLATE.docx";
	public const string KeyTemplateName = "KEY_TEMPLATE.docx";

	public class Options
	{
		public string SourceFile { get; set; } = "";
		public string OutputFolder { get; set; } = "";
		public string TemplateFolder { get; set; } = "";
		public int TestCount { get; set; } = 1;
		public List<string> TestCodes { get; set; } = new();
		public string Language { get; set; } = "vi";
		public string ParentOrg { get; set; } = "";
		public string Organization { get; set; } = "";
		public string ExamTitle { get; set; } = "";
		public string Subject { get; set; } = "";
		public int DurationMinutes { get; set; }
		public string QuestionTitle { get; set; } = "Câu ";
		public string QuestionTitleSuffix { get; set; } = ": ";
		public double SpaceQ { get; set; }
		public double SpaceA { get; set; }
		public double IndentA { get; set; }
		/// <summary>Index of the line-height choice: default, 1.0, 1.15, 1.5, 2.0.</summary>
		public int LineHeight { get; set; }
		public bool MergeToOneDoc { get; set; }
		public bool AnswerInTable { get; set; }
		public bool ResetIndexAtPart { get; set; }
		public bool ShuffleParts { get; set; }
	}

	public class Result
	{
		public bool Success { get; init; }
		public string? Error { get; init; }
	}

	/// <summary>Never throws: a failure comes back as <see cref="Result.Success"/> false with its message.</summary>
	public static Task<Result> MixAsync(Options options, IProgress<string>? progress = null)
		=> Task.Run(() =>
		{
			var helper = new TestHelper { ShuffleParts = options.ShuffleParts };
			helper.onReport = (_, _) => progress?.Report(helper.statusText);
			try
			{
				var testTemplate = Path.Combine(options.TemplateFolder, TestTemplateName);
				var keyTemplate = Path.Combine(options.TemplateFolder, KeyTemplateName);
				TestTemplateProvisioner.EnsureTemplates(testTemplate, keyTemplate);
				var src = new ZalbeTra.Words.Document(options.SourceFile);
				helper.DoIt(src, !options.AnswerInTable, options.OutputFolder, testTemplate, keyTemplate,
					options.ParentOrg, options.Organization, options.ExamTitle, options.Subject, options.DurationMinutes,
					options.MergeToOneDoc, options.ResetIndexAtPart, options.QuestionTitle, options.QuestionTitleSuffix,
					options.SpaceQ, options.SpaceA, options.IndentA, EngineLineHeight(options.LineHeight),
					options.TestCount, options.Language, options.TestCodes);
				if (!helper.isSucceeded)
					return new Result { Success = false, Error = helper.statusText };
				// The engine reports success even when it found no questions and wrote no versions.
				if (!VariantsWritten(options, helper))
					return new Result { Success = false, Error = Localizer.Instance.T("mix_msg_no_questions", "Không tìm thấy câu hỏi nào trong tệp.") };
				return new Result { Success = true };
			}
			catch (Exception ex)
			{
				return new Result { Success = false, Error = ex.Message };
			}
		});

	/// <summary>The engine spaces lines at 12 + 6n points: default, 1.0 and 1.15 give single spacing, 1.5 gives 1, 2.0 gives 2.</summary>
	private static int EngineLineHeight(int index) => index switch { 3 => 1, 4 => 2, _ => 0 };

	/// <summary>Versions are written as "1.k_code.docx"; merged into one file they are listed in ResultTestFiles, then deleted.</summary>
	private static bool VariantsWritten(Options options, TestHelper helper)
	{
		if (options.MergeToOneDoc)
			return helper.ResultTestFiles.Count == options.TestCount;
		for (int k = 1; k <= options.TestCount; k++)
		{
			var code = k - 1 < options.TestCodes.Count ? options.TestCodes[k - 1] : TestHelper.FixLength(k.ToString(), 3, 0, new List<int>());
			if (!File.Exists(Path.Combine(options.OutputFolder, $"1.{k}_{code}.docx")))
				return false;
		}
		return true;
	}
}
