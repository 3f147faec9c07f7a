/*
 * Counts rows in a document's first table, giving a total and a count per key. The key is the
 * lower-cased, trimmed text of column 5, or empty when the row lacks that column. Count first
 * decides whether the table is wide enough to count at all, then applies a row rule that depends
 * on loaiCH. IsQuestionRow is also used by QuestionConverter.
 */
using ZalbeTra.Words;
using MeldeNix.Core.DocumentEngine.Legacy;

namespace MeldeNix.Core.DocumentEngine;

/// <summary>Counts actual question rows in an exam table. The optional Skill column is counted when present.</summary>
public static class QuestionCounter
{
	public class Result
	{
		public bool Success { get; init; }
		public int Total { get; init; }
		public Dictionary<string, int> BySkill { get; init; } = new();
		public string? Error { get; init; }
	}

	private const int CotMTN = 5;
	private const int CotLoai = 4;

	public static Result Count(string filePath, int loaiCH)
	{
		if (!File.Exists(filePath))
			return new Result { Success = false, Error = $"File not found: {filePath}" };

		try
		{
			var doc = new ZalbeTra.Words.Document(filePath);
			var table = doc.GetChild(NodeType.Table, 0, true) as ZalbeTra.Words.Tables.Table;
			if (table == null)
				return new Result { Success = true, Total = 0 };

			var dict = new Dictionary<string, int>();
			int total = 0;
			int maxCell = table.FirstRow?.Cells.Count ?? 0;
			// && binds before ||, so a first row of more than 5 cells always qualifies, while 4 or
			// 5 cells qualify only for loaiCH 0; any other table yields a total of 0.
			var dungMaCotSo = (maxCell > CotMTN || loaiCH == 0 && maxCell > 3);
			if (!dungMaCotSo) return new Result { Success = true, Total = 0 };

			for (int r = 1; r < table.Rows.Count; r++)
			{
				var row = table.Rows[r];

				// Outside type 1, a row is skipped when reading its second cell throws.
				if (loaiCH != 1)
					try
					{
						var _ = row.Cells[1].Range;
					}
					catch
					{
						continue;
					}

				// Type 1 counts only real question rows that have a skill column. Other types
				// count every row with more than 5 cells, or more than 3 in a table of 4 or 5
				// columns (counted under ""), without calling IsQuestionRow.
				if (loaiCH == 1)
				{
					if (row.Cells.Count > CotMTN)
					{
						var maMTN = RemoveControlChars(row.Cells[CotMTN].Range.Text).ToLowerInvariant().Trim();
						if (IsQuestionRow(row))
						{
							Increment(dict, maMTN);
							total++;
						}
					}
					continue;
				}

				if (row.Cells.Count > CotMTN || maxCell <= CotMTN && row.Cells.Count > 3)
				{
					var maMTN = row.Cells.Count > CotMTN ? RemoveControlChars(row.Cells[CotMTN].Range.Text).ToLowerInvariant().Trim() : "";
					Increment(dict, maMTN);
					total++;
				}

			}

			return new Result { Success = true, Total = total, BySkill = dict };
		}
		catch (Exception ex)
		{
			return new Result { Success = false, Error = ex.Message };
		}
	}

	public static bool IsQuestionRow(ZalbeTra.Words.Tables.Row row)
	{
		// Rows too short to reach cell 4 are never questions. Otherwise the type text, with
		// control characters removed, must be rejected by neither IsPrCode nor IsPartHeaderCode,
		// and IsEmptyEndRow must be false.
		if (row.Cells.Count <= CotLoai)
			return false;

		var typeCell = RemoveControlChars(row.Cells[CotLoai].Range.Text).Trim();
		return !TestHelper.IsPrCode(typeCell) &&
			!TestHelper.IsPartHeaderCode(typeCell) &&
			!TestHelper.IsEmptyEndRow(row);
	}

	private static void Increment(Dictionary<string, int> dict, string key)
	{
		if (dict.ContainsKey(key)) dict[key]++;
		else dict[key] = 1;
	}

	private static string RemoveControlChars(string input)
	{
		// Drops every control character, such as \a and \r, so cell text "abc\r\a" gives "abc".
		if (string.IsNullOrEmpty(input)) return string.Empty;
		var sb = new System.Text.StringBuilder(input.Length);
		foreach (char c in input)
			if (!char.IsControl(c)) sb.Append(c);
		return sb.ToString();
	}
}
