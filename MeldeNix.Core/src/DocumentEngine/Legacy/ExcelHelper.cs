/*
 * Reads and writes spreadsheets through NPOI, using the OOXML reader for .xlsx and the binary
 * reader for any other extension. ReadSheets scans each sheet's header row into an ExcelSheetInfo
 * whose StartRowIndex ends one past that header. ReadSheetData takes that info back and pulls one
 * string per header column from every following row, and can add fixed cell values and extra
 * sheets with the same layout. Every cell passes through GetCellValue, so all output is text.
 * SaveExcel goes the other way and writes a DataTable into a new .xlsx as a header row plus string
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using NPOI.HSSF.Util;
using NPOI.HSSF.UserModel;
using NPOI.SS.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace MeldeNix.Core.DocumentEngine.Legacy
{
	public class ExcelHelper
	{
		/// <summary>
		/// The workbook reads the whole file while it is built, so the stream is closed on return and
		/// when the file cannot be read.
		/// Extensions other than .xlsx are read as the older binary format.
		/// </summary>
		public static IWorkbook OpenWorkBook(string fileName)
		{
			IWorkbook workbook;
			using FileStream fileStream = new FileStream(fileName, FileMode.Open);
			fileStream.Position = 0;
			// The extension check ignores case, so "Book.XLSX" is also opened as .xlsx.
			if (Path.GetExtension(fileName).ToLower() == ".xlsx")
			{
				workbook = new XSSFWorkbook(fileStream);
			}
			else
			{
				workbook = new HSSFWorkbook(fileStream);
			}
			return workbook;
		}

		public static IWorkbook OpenWorkBook(Stream stream, string fileName)
		{
			// Rewinds so that a stream already read or written is parsed from its start, which
			// needs a seekable stream; the stream is left open for the caller to dispose.
			stream.Position = 0;
			IWorkbook workbook;

			if (Path.GetExtension(fileName).ToLower() == ".xlsx")
			{
				workbook = new XSSFWorkbook(stream);
			}
			else
			{
				workbook = new HSSFWorkbook(stream);
			}
			return workbook;
		}

		//Read TopLine of each sheet
		public static List<ExcelSheetInfo> ReadSheets(string fileName, int startRow = 1)
		{
			var retList = new List<ExcelSheetInfo>();
			try
			{
				using (FileStream stream = new FileStream(fileName, FileMode.Open))
				{
					stream.Position = 0;
					IWorkbook workbook = OpenWorkBook(stream, fileName);
					for (int j = 0; j < workbook.NumberOfSheets; j++)
					{
						var sheet = workbook.GetSheetAt(j);
						// Sheets whose LastRowNum is 0, such as a sheet whose only row is its
						// first, are left out, so list positions and SheetIndex can differ.
						if (sheet.LastRowNum == 0) continue;
						ExcelSheetInfo sheetinfo = new ExcelSheetInfo();
						sheetinfo.Name = sheet.SheetName;
						sheetinfo.Columns = new List<ExcelColumnInfo>();
						sheetinfo.SheetIndex = j;

						// startRow is 1-based and is clamped to the first stored row: startRow 1
						// on a sheet whose rows begin at index 2 gives 2, while startRow 5 gives
						// 4.
						sheetinfo.StartRowIndex = (startRow - 1) >= sheet.FirstRowNum ? (startRow - 1) : sheet.FirstRowNum;

						// An error while reading one sheet's header drops only that sheet, and a
						// sheet with no row at the start index adds no entry either.
						try
						{
							var firstRow = sheet.GetRow(sheetinfo.StartRowIndex);
							if (firstRow != null)
							{
								// Index keeps the raw cell number, so blank header cells leave
								// gaps instead of shifting later columns: headers in A and C give
								// Index 0 and 2.
								for (var i = firstRow.FirstCellNum; i < firstRow.LastCellNum; i++)
								{
									try
									{
										// A missing cell converts to an empty string and is
										// skipped; line breaks inside a header are removed, but
										// surrounding spaces stay in Name.
										string value = Convert.ToString(firstRow.GetCell(i)).Replace("\r", "").Replace("\n", "");
										if (value != null && value.Trim() != "")
										{
											sheetinfo.Columns.Add(new ExcelColumnInfo { Index = i, Name = value });
										}
									}
									catch
									{
										// A failure on one header cell ends the scan for this
										// sheet and keeps the columns collected so far.
										break;
									}
								}
								// From here StartRowIndex names the first data row, and
								// ReadSheetData finds the header again at StartRowIndex - 1.
								sheetinfo.StartRowIndex++;
								retList.Add(sheetinfo);
							}
						}
						catch
						{
						}

					}
				}
			}
			catch (Exception ex)
			{
				// An unopenable file or other outer error is logged, and the sheets read before
				// the failure are returned, so callers get an empty or partial list instead of an
				// exception.
				LegacyShims.LogError(ex.ToString());
			}
			return retList;
		}

		/// <summary>
		/// Unreadable or null cells yield "". A formula cell yields its last computed value. Date-formatted
		/// numbers use dateFormat and fall back to the cell's default text.
		/// </summary>
		static string GetCellValue(ICell cell, string dateFormat)
		{
			if (cell != null)
			{
				try
				{
					CellType cellType = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
					// Blank and error cells match no branch and reach the final return of "".
					if (cellType == CellType.String)
					{
						return cell.StringCellValue.ToString();
					}
					else if (cellType == CellType.Boolean)
					{
						return cell.BooleanCellValue.ToString();
					}
					else if (cellType == CellType.Numeric)
					{
						if (DateUtil.IsCellDateFormatted(cell))
						{
							try
							{
								// A date cell with no value yields ""; a dateFormat that .NET
								// rejects throws and falls back to the cell's own text.
								return cell.DateCellValue?.ToString(dateFormat) ?? "";
							}
							catch
							{
								return cell.ToString();
							}
						}
						else
						{
							// Plain numbers are formatted with the current culture, so the decimal
							// separator depends on the machine.
							return cell.NumericCellValue.ToString();
						}
					}
				}
				catch (Exception ex)
				{
					LegacyShims.LogError(ex.ToString());
				}
			}
			return "";
		}
		public static List<string[]> ReadSheetData(string fileName, ExcelSheetInfo sheetInfo, string dateFormat, List<int> otherSheets = null, List<string> otherCells = null)
		{
			var retList = new List<string[]>();
			using (FileStream fileStream = new FileStream(fileName, FileMode.Open))
			{
				fileStream.Position = 0;
				var workbook = OpenWorkBook(fileStream, fileName);
				retList = ReadSheetData(workbook, sheetInfo, dateFormat, otherSheets, otherCells);
			}
			return retList;
		}

		public static List<string[]> ReadSheetData(IWorkbook workbook, ExcelSheetInfo sheetInfo, string dateFormat, List<int> otherSheets = null, List<string> otherCells = null)
		{
			List<string[]> retList = new List<string[]>();
			// The primary sheet comes first, then otherSheets in the given order. All of them use
			// the primary sheet's header columns and start row, and a repeated index is read
			// again.
			List<int> sheets = new List<int>() { sheetInfo.SheetIndex };
			if (otherSheets != null)
			{
				sheets.AddRange(otherSheets);
			}
			foreach (var index in sheets)
			{
				List<string[]> subList = new List<string[]>();
				if (index >= workbook.NumberOfSheets) continue;
				var sheet = workbook.GetSheetAt(index);

				//get columns index
				var columnDict = new Dictionary<int, int[]>();
				for (var i = 0; i < sheetInfo.Columns.Count; i++)
				{
					// The header sits one row above StartRowIndex. When its cell is merged, the
					// column takes every cell that the merged region spans.
					var cell = sheet.GetRow(sheetInfo.StartRowIndex - 1)?.GetCell(sheetInfo.Columns[i].Index);
					if (cell != null && cell.IsMergedCell)
					{
						for (var mr = 0; mr < sheet.NumMergedRegions; mr++)
						{
							CellRangeAddress range = sheet.GetMergedRegion(mr);
							if (range.FirstRow <= cell.RowIndex && range.LastRow >= cell.RowIndex && range.FirstColumn <= cell.ColumnIndex && range.LastColumn >= cell.ColumnIndex)
							{
								// A header merged over C1:E1 yields columns {2, 3, 4}, whose
								// values are later joined with spaces into one field.
								var columns = new int[range.LastColumn - range.FirstColumn + 1];
								for (int c = range.FirstColumn; c <= range.LastColumn; c++)
								{
									columns[c - range.FirstColumn] = c;
								}
								columnDict.Add(i, columns);
								break;
							}
						}
					}
					else
					{
						columnDict.Add(i, new int[] { sheetInfo.Columns[i].Index });
					}
				}

				// get line datas
				for (var rowindex = sheetInfo.StartRowIndex; rowindex <= sheet.LastRowNum; rowindex++)
				{
					// Rows missing from the sheet produce no array, so list positions do not map
					// one-to-one to sheet rows.
					IRow row = sheet.GetRow(rowindex);
					if (row != null)
					{
						// One slot per header column, then one per otherCells entry; the extra
						// slots are filled after all rows are read.
						string[] nowData = new string[sheetInfo.Columns.Count + (otherCells != null ? otherCells.Count : 0)];
						for (var i = 0; i < sheetInfo.Columns.Count; i++)
						{
							var temp = new List<string>();
							foreach (var index2 in columnDict[i])
							{
								var cell = row.GetCell(index2);
								temp.Add(GetCellValue(cell, dateFormat));
							}
							// Empty values are removed, so blanks add no extra spaces to the join.
							temp.RemoveAll(v => v == "");
							nowData[i] = string.Join(" ", temp);
						}
						subList.Add(nowData);
					}
				}

				if (otherCells != null)
				{
					for (int i = 0; i < otherCells.Count; i++)
					{
						var cell = otherCells[i];
						// GET COLUMN INDEX
						int indexc = 0;
						int indexr = 0;
						// Letters count in base 26 with A as 1, and the digits give a 1-based row.
						// "AB12" gives indexc 28 and indexr 11, which are read as zero-based
						// column 27 and row 11. Lower-case letters work, and a tail that is not a
						// number makes Int32.Parse throw.
						for (var j = 0; j < cell.Length; j++)
						{
							if (char.IsLetter(cell[j]))
							{
								indexc = indexc * 26 + (char.ToUpperInvariant(cell[j]) - 64);
							}
							else
							{
								indexr = Int32.Parse(cell.Substring(j)) - 1;
								break;
							}
						}
						// With no letters indexc stays 0, and Math.Max keeps the column at 0. The
						// value comes from the current sheet and is copied into every row from
						// that sheet.
						var value = GetCellValue(sheet.GetRow(indexr)?.GetCell(Math.Max(indexc - 1, 0)), dateFormat);
						foreach (var data in subList)
						{
							data[sheetInfo.Columns.Count + i] = value;
						}
					}
				}

				// Trailing rows whose header columns are all empty are trimmed, whatever fixed cell values
				// they got. Inner empty rows are kept.
				while (subList.Count > 0)
				{
					bool flag = false;
					for (int i = 0; i < sheetInfo.Columns.Count; i++)
					{
						if (!string.IsNullOrEmpty(subList[subList.Count - 1][i]))
						{
							flag = true;
							break;
						}
					}
					if (flag) break;
					subList.RemoveAt(subList.Count - 1);
				}
				retList.AddRange(subList);
			}

			return retList;
		}

		public static List<string[]> ReadSheetData(string fileName, int sheetIndex, string dateFormat)
		{
			List<string[]> retList = new List<string[]>();
			using (FileStream fileStream = new FileStream(fileName, FileMode.Open))
			{
				fileStream.Position = 0;
				var workbook = OpenWorkBook(fileStream, fileName);
				// Unlike the header-based overload, this returns every stored row from FirstRowNum
				// with all its cells, without header detection or trimming.
				var sheet = workbook.GetSheetAt(sheetIndex);
				for (var i = sheet.FirstRowNum; i <= sheet.LastRowNum; i++)
				{
					var row = sheet.GetRow(i);
					if (row != null)
					{
						// Indexing uses the raw cell number, so cells before FirstCellNum stay null.
						string[] subList = new string[row.LastCellNum + 1];
						for (var j = row.FirstCellNum; j < row.LastCellNum; j++)
						{
							subList[j] = GetCellValue(row.GetCell(j), dateFormat);
						}
						retList.Add(subList);
					}
				}
			}
			return retList;
		}

		public static void SaveExcel(string filePath, DataTable table)
		{
			// FileMode.Create replaces any existing file at this path.
			using (FileStream stream = new FileStream(filePath, FileMode.Create))
			{
				SaveExcel(stream, table);
			}
		}

		public static void SaveExcel(Stream stream, DataTable table)
		{
			IWorkbook workbook = new XSSFWorkbook();
			ISheet sheet = workbook.CreateSheet(String.IsNullOrWhiteSpace(table.TableName) ? "Sheet1" : table.TableName);

			List<String> columns = new List<string>();

			IRow row = sheet.CreateRow(0);
			var columnIndex = 0;
			foreach (DataColumn column in table.Columns)
			{
				columns.Add(column.ColumnName);
				// The Caption labels the header cell, while ColumnName is kept to look up each
				// row's value.
				row.CreateCell(columnIndex).SetCellValue(String.IsNullOrWhiteSpace(column.Caption) ? column.ColumnName : column.Caption);

				columnIndex++;
			}
			var rowIndex = 1;
			foreach (DataRow dsrow in table.Rows)
			{
				row = sheet.CreateRow(rowIndex);

				int cellIndex = 0;
				foreach (String col in columns)
				{
					// Every value is written as text through ToString, so numbers and dates become
					// string cells, and DBNull gives an empty string.
					row.CreateCell(cellIndex).SetCellValue(dsrow[col].ToString());
					cellIndex++;
				}

				rowIndex++;
			}
			workbook.Write(stream);
		}
	}

	/// <summary>
	/// Produced by ReadSheets and consumed by ReadSheetData. StartRowIndex is the zero-based first
	/// data row, with the header just above it, and each column's Index is the zero-based header
	/// cell number.
	/// </summary>
	public class ExcelSheetInfo
	{
		public int StartRowIndex { get; set; }
		public int SheetIndex { get; set; }
		public string Name { get; set; }
		public List<ExcelColumnInfo> Columns { get; set; }
	}

	public class ExcelColumnInfo
	{
		public string Name { get; set; }
		public int Index { get; set; }
	}
}
