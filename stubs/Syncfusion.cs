// Stand-in for Syncfusion.XlsIO and Syncfusion.Licensing, over ClosedXML. No licence key is valid here,
// so every workbook it opens gets an extra, last worksheet saying an unlicensed copy made it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static string LicenseKey { get; private set; }

        public static void RegisterLicense(string licenseKey) => LicenseKey = licenseKey;
    }
}

namespace Syncfusion.Drawing
{
    public static class Color
    {
        public static System.Drawing.Color FromArgb(int alpha, int red, int green, int blue) =>
            System.Drawing.Color.FromArgb(alpha, red, green, blue);
    }
}

namespace Syncfusion.XlsIO
{
    public enum ExcelVersion { Xlsx }
    public enum ExcelVAlign { VAlignCenter }
    public enum ExcelHAlign { HAlignCenter, HAlignLeft, HAlignRight }
    public enum ExcelBordersIndex { EdgeLeft, EdgeRight, EdgeTop, EdgeBottom }
    public enum ExcelLineStyle { Thin }
    public enum ExcelKnownColors { Red }

    public class ExcelEngine : IDisposable
    {
        public ExcelApplication Excel { get; } = new ExcelApplication();

        /// <summary>
        /// Dispose does nothing in this stub, so a workbook's ClosedXML book is disposed only
        /// through Close. Syncfusion's ExcelEngine.Dispose releases the engine and the workbooks it
        /// opened.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ExcelApplication
    {
        public ExcelVersion DefaultVersion { get; set; }

        public ExcelApplication Workbooks => this;

        public IWorkbook Open(Stream stream)
        {
            var book = new XLWorkbook(stream);
            book.AddWorksheet($"Unlicensed {book.Worksheets.Count + 1}").Cell(1, 1).Value =
                "Created with an unlicensed copy of the XlsIO stand-in.";
            return new Workbook(book);
        }
    }

    public interface IWorkbook
    {
        IReadOnlyList<IWorksheet> Worksheets { get; }
        WorkbookStyles Styles { get; }
        void SaveAs(Stream stream);
        void Close();
        ExcelFont CreateFont();
    }

    public interface IWorksheet
    {
        IWorksheet Range { get; }
        IRange this[string address] { get; }
    }

    public interface IRange
    {
        string Text { set; }
        IStyle CellStyle { get; set; }
        RangeComment Comment { get; }
    }

    public interface IStyle
    {
        StyleBorders Borders { get; }
        ExcelFont Font { get; }
        bool WrapText { set; }
        ExcelVAlign VerticalAlignment { set; }
        ExcelHAlign HorizontalAlignment { set; }
        System.Drawing.Color Color { set; }
        ExcelKnownColors ColorIndex { set; }
    }

    public class Workbook : IWorkbook
    {
        private readonly XLWorkbook _book;

        public Workbook(XLWorkbook book) => _book = book;

        public IReadOnlyList<IWorksheet> Worksheets => _book.Worksheets.Select(x => new Worksheet(x)).ToList();
        public WorkbookStyles Styles { get; } = new WorkbookStyles();
        public void SaveAs(Stream stream) => _book.SaveAs(stream);
        public void Close() => _book.Dispose();
        public ExcelFont CreateFont() => new ExcelFont(XLWorkbook.DefaultStyle.Font);
    }

    public class Worksheet : IWorksheet
    {
        private readonly IXLWorksheet _sheet;

        public Worksheet(IXLWorksheet sheet) => _sheet = sheet;

        public IWorksheet Range => this;
        public IRange this[string address] => new Range(_sheet.Range(address));
    }

    public class WorkbookStyles
    {
        private readonly HashSet<string> _names = new HashSet<string>();

        /// <summary>
        /// Add only records the name and returns a style built on ClosedXML's default, which
        /// reaches the file only when assigned to a range. Syncfusion's Styles.Add also puts the
        /// named style into the workbook.
        /// </summary>
        public IStyle Add(string name) =>
            _names.Add(name) ? new Style(XLWorkbook.DefaultStyle) : throw new ArgumentException($"The style {name} already exists.");
    }

    public class Range : IRange
    {
        private readonly IXLRange _range;

        public Range(IXLRange range) => _range = range;

        public string Text { set => _range.Value = value; }

        public IStyle CellStyle
        {
            get => new Style(_range.Style);
            set => _range.Style = ((Style)value).XLStyle;
        }

        public RangeComment Comment =>
            _range.FirstCell().HasComment ? new RangeComment(_range.FirstCell().GetComment()) : null;
    }

    public class RangeComment
    {
        private readonly IXLComment _comment;

        public RangeComment(IXLComment comment) => _comment = comment;

        public string Text => _comment.Text;
        public RangeComment RichText => this;

        public void SetFont(int start, int length, ExcelFont font)
        {
            foreach (var run in _comment.Substring(start, length))
            {
                (run.FontName, run.FontSize, run.Bold) = (font.XLFont.FontName, font.XLFont.FontSize, font.XLFont.Bold);
            }
        }
    }

    public class ExcelFont
    {
        public ExcelFont(IXLFontBase font) => XLFont = font;

        public IXLFontBase XLFont { get; }
        public string FontName { set => XLFont.FontName = value; }
        public double Size { set => XLFont.FontSize = value; }
        public bool Bold { set => XLFont.Bold = value; }
    }

    public class StyleBorders
    {
        private readonly IXLBorder _border;
        private readonly ExcelBordersIndex _index;

        public StyleBorders(IXLBorder border, ExcelBordersIndex index = default)
        {
            _border = border;
            _index = index;
        }

        public StyleBorders this[ExcelBordersIndex index] => new StyleBorders(_border, index);

        // EdgeLeft sets LeftBorder, and so on.
        public ExcelLineStyle LineStyle
        {
            set => typeof(IXLBorder).GetProperty(_index.ToString()[4..] + "Border")
                .SetValue(_border, Enum.Parse<XLBorderStyleValues>(value.ToString()));
        }
    }

    public class Style : IStyle
    {
        public Style(IXLStyle style) => XLStyle = style;

        public IXLStyle XLStyle { get; }
        public StyleBorders Borders => new StyleBorders(XLStyle.Border);
        public ExcelFont Font => new ExcelFont(XLStyle.Font);
        public bool WrapText { set => XLStyle.Alignment.WrapText = value; }
        // VAlignCenter sets Center, HAlignLeft Left, and so on.
        public ExcelVAlign VerticalAlignment { set => XLStyle.Alignment.Vertical = Enum.Parse<XLAlignmentVerticalValues>(value.ToString()[6..]); }
        public ExcelHAlign HorizontalAlignment { set => XLStyle.Alignment.Horizontal = Enum.Parse<XLAlignmentHorizontalValues>(value.ToString()[6..]); }
        // Excel fills have no alpha.
        public System.Drawing.Color Color { set => XLStyle.Fill.BackgroundColor = XLColor.FromArgb(value.R, value.G, value.B); }
        public ExcelKnownColors ColorIndex { set => XLStyle.Fill.BackgroundColor = XLColor.FromName(value.ToString()); }
    }
}
