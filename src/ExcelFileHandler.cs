/*
 * Wraps a Syncfusion XlsIO engine around a workbook file on disk. A constructor either writes an
 * uploaded file to a path or opens an existing one. DefaultConfigureExcel then loads the workbook
 * from that stream, and the save, style and accessor methods act on the loaded workbook. Workbook
 * stays null until DefaultConfigureExcel runs, so it must be called first. Dispose closes the
 * workbook, then releases the engine and the file stream the handler owns.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Http;
using Syncfusion.XlsIO;

namespace GALREVAN.ProjectManagement.ITHelpdesk.ExtendBusiness
{
    public class ExcelFileHandler : IDisposable
    {
        private ExcelEngine ExcelEngine { get; set; }
        private FileStream FileStream { get; set; }
        private IWorkbook Workbook { get; set; }
        
        public ExcelFileHandler(string path, IFormFile source)
        {
            // FileMode.Create overwrites any existing file at path, so the upload replaces
            // whatever was there.
            FileStream = new FileStream(path, FileMode.Create);
            ExcelEngine = new ExcelEngine();
            
            try
            {
                source.CopyTo(FileStream);
            }
            catch (Exception)
            {
                // The caller never receives an instance to dispose when construction fails, so the
                // stream and engine are released here before the exception is rethrown.
                Dispose();
                throw;
            }
        }

        public ExcelFileHandler(string fileVirtualPath, FileMode fileMode)
        {
            // The caller picks the mode; the export service passes FileMode.Open, which requires
            // the file to exist already.
            FileStream = new FileStream(fileVirtualPath, fileMode);
            ExcelEngine = new ExcelEngine();
        }

        public MemoryStream SaveMemoryStream()
        {
            var memoryStream = new MemoryStream();

            Workbook.SaveAs(memoryStream);
            
            // Rewinds after saving so a reader starts at the first byte; the caller owns and must
            // dispose the returned stream.
            memoryStream.Position = 0;

            return memoryStream;
        }

        public void SaveFileStream(string fileName)
        {
            // Writes to a separate file and leaves the handler's own stream untouched; any file
            // already at fileName is removed first.
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
            
            using (var fileStream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite))
            {
                Workbook.SaveAs(fileStream);
            }
        }

        public void DefaultConfigureExcel()
        {
            // The upload constructor leaves the stream positioned at its end after CopyTo, so it
            // is rewound before the workbook is read.
            FileStream.Position = 0;
            
            var application = ExcelEngine.Excel;
            
            application.DefaultVersion = ExcelVersion.Xlsx;
            
            Workbook = application.Workbooks.Open(FileStream);
        }
        
        public IWorkbook GetWorkbook()
        {
            if (Workbook == null)
            {
                throw new InvalidOperationException("");
            }

            return Workbook;
        }

        public IWorksheet GetWorksheet(int index)
        {
            if (Workbook == null)
            {
                throw new InvalidOperationException("");
            }

            return Workbook.Worksheets[index];
        }
        
        //Disposes unmanaged resources.
        public void Dispose()
        {
            // The workbook is closed before the engine that created it is disposed; the file
            // stream goes last, which releases the file handle.
            Workbook?.Close();
            ExcelEngine?.Dispose();
            FileStream?.Dispose();
        }

        public IStyle GetStyleTableRowCenter()
        {
            // Each style method registers a style under a fixed name on the loaded workbook and
            // returns it for assignment to ranges.
            var tableRow = Workbook.Styles.Add("TableRowCenter");

            StyleBase(tableRow);
            
            tableRow.VerticalAlignment = ExcelVAlign.VAlignCenter;
            tableRow.HorizontalAlignment = ExcelHAlign.HAlignCenter;
            
            return tableRow;
        }
        
        public IStyle StyleHeader()
        {
            var tableRow = Workbook.Styles.Add("HeaderRowCenter");

            StyleBase(tableRow);
            
            tableRow.Font.Bold = true;
            tableRow.VerticalAlignment = ExcelVAlign.VAlignCenter;
            tableRow.HorizontalAlignment = ExcelHAlign.HAlignCenter;
            tableRow.Color = Syncfusion.Drawing.Color.FromArgb(0x00, 0xff, 0xff,0x00);
            
            return tableRow;
        }
        
        public IStyle CreateStyleTableRowLeft()
        {
            var tableRow = Workbook.Styles.Add("TableRowLeft");

            StyleBase(tableRow);
            
            tableRow.VerticalAlignment = ExcelVAlign.VAlignCenter;
            tableRow.HorizontalAlignment = ExcelHAlign.HAlignLeft;
            
            return tableRow;
        }
        
        public IStyle CreateStyleTableRowRight()
        {
            var tableRow = Workbook.Styles.Add("TableRowRight");

            StyleBase(tableRow);
            
            tableRow.VerticalAlignment = ExcelVAlign.VAlignCenter;
            tableRow.HorizontalAlignment = ExcelHAlign.HAlignRight;
            
            return tableRow;
        }
        
        public void DefaultCommentStyle(IRange range)
        {
            // Cells without a comment are left unchanged. Otherwise the font covers the whole
            // comment text, from index 0 for Text.Length characters, and the cell's style colour
            // is set to red.
            if (range.Comment == null)
            {
                return;
            }
            
            var commentRichText = range.Comment.RichText;
        
            var commentFont = Workbook.CreateFont();
            
            commentFont.FontName = "Times New Roman";
            commentFont.Size = 12;
        
            commentRichText.SetFont(0, range.Comment.Text.Length, commentFont);
            
            range.CellStyle.ColorIndex = ExcelKnownColors.Red;
        }

        private static void StyleBase(IStyle tableRow)
        {
            // Shared by every style method: thin borders on all four edges, 12-point Times New
            // Roman and wrapped text.
            tableRow.Borders[ExcelBordersIndex.EdgeLeft].LineStyle = ExcelLineStyle.Thin;
            tableRow.Borders[ExcelBordersIndex.EdgeRight].LineStyle = ExcelLineStyle.Thin;
            tableRow.Borders[ExcelBordersIndex.EdgeTop].LineStyle = ExcelLineStyle.Thin;
            tableRow.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = ExcelLineStyle.Thin;
            
            tableRow.Font.FontName = "Times New Roman";
            tableRow.Font.Size = 12;
            tableRow.WrapText = true;
        }
        
    }
}
