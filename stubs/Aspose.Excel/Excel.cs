// STAND-IN for the Aspose.Excel library, which no registry here serves. It is not Aspose.Excel: it has
// only the members InkExcelGeneration calls, and hands the real work to NPOI, which writes the
// Excel 97-2003 workbook (HSSF). It knows no licence key and unlocks nothing.
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace Aspose.Excel
{
	/// <summary>
	/// Mimics the Aspose.Excel workbook classes on top of one NPOI HSSF workbook. Worksheets.Add
	/// makes an NPOI sheet named "SheetN". Cells creates the NPOI row and cell on first use and
	/// caches the wrapper under a key that packs row and column. A Cell's Style stays a plain
	/// object until Excel.Save. Save turns the Style of every cached cell into an NPOI cell style,
	/// with cells whose settings give the same key sharing one style, and then writes the file.
	/// </summary>
	public enum FileFormatType { Excel2003 }
	public enum BorderType { LeftBorder, RightBorder, TopBorder, BottomBorder }
	public enum CellBorderType { None, Thin, Dash, DashLargeGap }
	public enum TextAlignmentType { General, Center }
	public enum BackgroundType { None, Solid }

	public class License
	{
		public void SetLicense(Stream stream)
		{
		}
	}

	public class Excel
	{
		private HSSFWorkbook workbook = new HSSFWorkbook();
		public Worksheets Worksheets;

		public Excel()
		{
			Worksheets = new Worksheets(workbook);
		}

		public void Save(string fileName, FileFormatType type)
		{
			Dictionary<string, ICellStyle> styles = new Dictionary<string, ICellStyle>();
			foreach (Worksheet sheet in Worksheets.sheets)
				foreach (Cell cell in sheet.Cells.cells.Values)
					cell.cell.CellStyle = cell.Style.Create(workbook, styles);
			using (FileStream file = File.Create(fileName))
				workbook.Write(file);
		}
	}

	public class Worksheets
	{
		private HSSFWorkbook workbook;
		internal List<Worksheet> sheets = new List<Worksheet>();

		internal Worksheets(HSSFWorkbook workbook)
		{
			this.workbook = workbook;
		}

		public int Add()
		{
			sheets.Add(new Worksheet(workbook, workbook.CreateSheet("Sheet" + (sheets.Count + 1))));
			return sheets.Count - 1;
		}

		public Worksheet this[int index]
		{
			get { return sheets[index]; }
		}
	}

	public class Worksheet
	{
		private HSSFWorkbook workbook;
		private ISheet sheet;
		public Cells Cells;

		internal Worksheet(HSSFWorkbook workbook, ISheet sheet)
		{
			this.workbook = workbook;
			this.sheet = sheet;
			Cells = new Cells(sheet);
		}

		// NPOI checks the name against Excel's sheet name rules.
		public string Name
		{
			get { return sheet.SheetName; }
			set { workbook.SetSheetName(workbook.GetSheetIndex(sheet), value); }
		}
	}

	public class Cells
	{
		private ISheet sheet;
		internal Dictionary<long, Cell> cells = new Dictionary<long, Cell>();

		internal Cells(ISheet sheet)
		{
			this.sheet = sheet;
		}

		public Cell this[int row, int column]
		{
			get
			{
				long key = ((long)row << 16) | (uint)column;
				Cell cell;
				if (!cells.TryGetValue(key, out cell))
				{
					cell = new Cell((sheet.GetRow(row) ?? sheet.CreateRow(row)).CreateCell(column));
					cells[key] = cell;
				}
				return cell;
			}
		}

		public void Merge(int firstRow, int firstColumn, int rowCount, int columnCount)
		{
			sheet.AddMergedRegion(new CellRangeAddress(firstRow, firstRow + rowCount - 1, firstColumn, firstColumn + columnCount - 1));
		}

		/// <summary>Width in characters.</summary>
		public void SetColumnWidth(int column, double width)
		{
			sheet.SetColumnWidth(column, (int)(width * 256));
		}

		/// <summary>Height in points.</summary>
		public void SetRowHeight(int row, double height)
		{
			(sheet.GetRow(row) ?? sheet.CreateRow(row)).HeightInPoints = (float)height;
		}
	}

	public class Cell
	{
		internal ICell cell;
		public Style Style = new Style();

		internal Cell(ICell cell)
		{
			this.cell = cell;
		}

		public void PutValue(string value)
		{
			cell.SetCellValue(value);
		}

		public void PutValue(int value)
		{
			cell.SetCellValue(value);
		}

		public void PutValue(double value)
		{
			cell.SetCellValue(value);
		}
	}

	/// <summary>
	/// One cell's own look. BackgroundColor fills the cell when Pattern is Solid; ForegroundColor
	/// colours its text. Number is a built-in number format index.
	/// </summary>
	public class Style
	{
		public Font Font = new Font();
		public Borders Borders = new Borders();
		public TextAlignmentType HorizontalAlignment;
		public BackgroundType Pattern;
		public Color BackgroundColor;
		public Color ForegroundColor;
		public int Number;

		// Cells that look alike share one workbook style, since a workbook holds only about 4000.
		internal ICellStyle Create(HSSFWorkbook workbook, Dictionary<string, ICellStyle> styles)
		{
			string key = string.Join("|", Font.IsBold, Font.Size, Borders[BorderType.LeftBorder].LineStyle, Borders[BorderType.RightBorder].LineStyle,
				Borders[BorderType.TopBorder].LineStyle, Borders[BorderType.BottomBorder].LineStyle, HorizontalAlignment, Pattern, BackgroundColor.ToArgb(), ForegroundColor.ToArgb(), Number);
			ICellStyle style;
			if (styles.TryGetValue(key, out style))
				return style;
			style = workbook.CreateCellStyle();
			IFont font = workbook.CreateFont();
			font.IsBold = Font.IsBold;
			font.FontHeightInPoints = Font.Size;
			if (!ForegroundColor.IsEmpty)
				font.Color = ColorIndex(workbook, ForegroundColor);
			style.SetFont(font);
			style.BorderLeft = LineStyle(Borders[BorderType.LeftBorder]);
			style.BorderRight = LineStyle(Borders[BorderType.RightBorder]);
			style.BorderTop = LineStyle(Borders[BorderType.TopBorder]);
			style.BorderBottom = LineStyle(Borders[BorderType.BottomBorder]);
			if (HorizontalAlignment == TextAlignmentType.Center)
				style.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;
			if (Pattern == BackgroundType.Solid)
			{
				style.FillPattern = FillPattern.SolidForeground;
				style.FillForegroundColor = ColorIndex(workbook, BackgroundColor);
			}
			style.DataFormat = (short)Number;
			styles[key] = style;
			return style;
		}

		static short ColorIndex(HSSFWorkbook workbook, Color color)
		{
			return workbook.GetCustomPalette().FindSimilarColor(color.R, color.G, color.B).Indexed;
		}

		static BorderStyle LineStyle(Border border)
		{
			switch (border.LineStyle)
			{
				case CellBorderType.Thin: return BorderStyle.Thin;
				case CellBorderType.Dash: return BorderStyle.Dashed;
				case CellBorderType.DashLargeGap: return BorderStyle.MediumDashed;
				default: return BorderStyle.None;
			}
		}
	}

	public class Font
	{
		public bool IsBold;
		public int Size = 10;
	}

	public class Borders
	{
		private Dictionary<BorderType, Border> borders = new Dictionary<BorderType, Border>();

		public Border this[BorderType type]
		{
			get
			{
				Border border;
				if (!borders.TryGetValue(type, out border))
					borders[type] = border = new Border();
				return border;
			}
		}
	}

	public class Border
	{
		public CellBorderType LineStyle;
	}
}
