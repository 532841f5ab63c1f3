/*
 * These xUnit tests run the extension inside the in-memory host. Each test instance builds its own
 * provider with two users (one without email), one role, one project and mail captured in a
 * StringWriter. Tests save tasks through ITaskService or the repository, export through
 * ITaskExportFileService, and read the result back with ClosedXML. The handler tests drive
 * ExcelFileHandler directly on workbooks made by Template.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.Models;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.ITHelpdesk.ExtendBusiness.Interceptors;
using GALREVAN.ProjectManagement.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALREVAN.ProjectManagement.ITHelpdesk.ExtendBusiness.Tests
{
    public class ExtensionTests
    {
        private static readonly IdmUser Ann = new IdmUser(Guid.NewGuid(), "Ann", "ann@example.com");
        private static readonly IdmUser Bob = new IdmUser(Guid.NewGuid(), "Bob", null);
        private static readonly ProjectViewModel Network = new ProjectViewModel(Guid.NewGuid(), "Network");
        /// <summary>
        /// App is shared by every test, but each host gets a freshly named in-memory database, so
        /// tasks saved in one test never appear in another.
        /// </summary>
        private static readonly Guid App = Guid.NewGuid();
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with an empty mail log.
        /// </summary>
        private readonly StringWriter _mail = new StringWriter();
        private readonly ServiceProvider _host;

        public ExtensionTests()
        {
            _host = new ServiceCollection()
                .AddProjectManagementHost(new[] { Ann, Bob }, new[] { new IdmRole("Admin") }, new[] { Network }, _mail)
                .RegisterITHelpdeskExtendComponents()
                .BuildServiceProvider();
        }

        [Fact]
        public void Start_ResolvesTheExtensionParts()
        {
            // Each extension interface must resolve to the extension's own class once
            // RegisterITHelpdeskExtendComponents has run.
            Assert.IsType<TaskExportFileService>(_host.GetRequiredService<ITaskExportFileService>());
            Assert.IsType<EFTaskITHelpdeskRepository>(_host.GetRequiredService<ITaskRepository>());
            Assert.IsType<SendEmailTaskAfterSaveInterceptor>(_host.GetRequiredService<ITaskAfterSavedInterceptor>());
        }

        [Fact]
        public async Task Export_WritesARowPerSavedTaskAndMailsTheRequesters()
        {
            var tasks = _host.GetRequiredService<ITaskService>();
            // Printer is saved first but has the later FromDate. Its ManagementObj mixes a user id
            // with a role name, and its Description holds HTML.
            await tasks.SaveAsync(App, new TaskViewModel
            {
                Name = "Printer", ProjectId = Network.Id, ManagementObj = { Ann.Id.ToString(), "Admin" }, StatusObj = PMStatusEnum.InProgress,
                FromDate = new DateTime(2026, 3, 9), ToDate = new DateTime(2026, 3, 12), Description = "<b>Jam</b><br>Tray &amp; roller",
            }, new RequestUser());
            // VPN produces no mail: Bob has no email, and "Nobody" is not a Guid.
            await tasks.SaveAsync(App, new TaskViewModel
            {
                Name = "VPN", ManagementObj = { Bob.Id.ToString(), "Nobody" }, StatusObj = PMStatusEnum.Done,
                FromDate = new DateTime(2026, 2, 1), FinishDate = new DateTime(2026, 2, 3), Solution = "<p>Reset</p>",
            }, new RequestUser());
            var (template, output) = (Template(), TempPath());

            await ExportAsync(template, output);

            var sheet = new XLWorkbook(output).Worksheet(1);
            // This reads the first 11 cells of a row as strings, where empty cells give "".
            string[] Row(int row) => Enumerable.Range(1, 11).Select(x => sheet.Cell(row, x).GetString()).ToArray();
            // VPN is in row 2 because the export orders tasks by FromDate (1 Feb before 9 Mar),
            // not by save order. Column 1 is a running number, dates are dd/MM/yyyy, "Nobody"
            // matches no user or role and is left out, and "<p>Reset</p>" becomes plain text.
            Assert.Equal(new[] { "1", "01/02/2026", "VPN", "Bob", "", "Done", "", "03/02/2026", "", "", "Reset" }, Row(2));
            // "Admin" is listed by its role name. "<b>Jam</b><br>Tray &amp; roller" becomes
            // "Jam\nTray & roller": br gives a newline, tags go and the entity is decoded.
            // InProgress is shown as "In progress".
            Assert.Equal(new[] { "2", "09/03/2026", "Printer", "Ann, Admin", "Network", "In progress", "12/03/2026", "", "Jam\nTray & roller", "", "" }, Row(3));
            // Row 1 is the template's header and the two tasks fill rows 2 and 3. The unlicensed
            // notice sits on its own sheet, so Worksheet(1) is the template sheet.
            Assert.Equal(3, sheet.LastRowUsed().RowNumber());
            // The export removes the template file it was given.
            Assert.False(File.Exists(template));
            // Only Ann gets mail; Trim drops the blank line the mail writer adds at the end.
            Assert.Equal("To: ann@example.com\nSubject: Task Printer\nThe task Printer is now In progress.", _mail.ToString().Trim());
        }

        [Fact]
        public async Task Export_WithoutTasksSavesTheTemplateAndWithoutTemplateFailsAndWritesNothing()
        {
            // The missing path is never created, so it stands for a template that does not exist.
            var (template, output, missing) = (Template(), TempPath(), TempPath());

            await ExportAsync(template, output);
            // A missing template raises FileNotFoundException, and the output path differs from
            // the template path so the two cannot be confused.
            await Assert.ThrowsAsync<FileNotFoundException>(() => ExportAsync(missing, missing + ".xlsx"));

            // With no tasks, only the template's header row is used.
            Assert.Equal(1, new XLWorkbook(output).Worksheet(1).LastRowUsed().RowNumber());
            // The template is deleted even when there are no tasks, and a failed export leaves no
            // output file behind.
            Assert.False(File.Exists(template) || File.Exists(missing + ".xlsx"));
        }

        [Fact]
        public async Task Repository_UpdatesKnownTasksAndPagesTheApplicationsOwnByFromDate()
        {
            // The repository is called directly, so nothing stamps ApplicationId and no
            // interceptor runs; each task sets its ApplicationId itself.
            var repository = _host.GetRequiredService<ITaskRepository>();
            var task = new TaskViewModel { ApplicationId = App, Name = "T1", FromDate = new DateTime(2026, 1, 1) };
            // T1 has no Id, so the repository adds it and gives it a new one, which task.Id then
            // holds for the update below.
            await repository.SaveAsync(task);
            await repository.SaveAsync(new TaskViewModel { ApplicationId = Guid.NewGuid(), Name = "Other" });
            await repository.SaveAsync(new TaskViewModel { ApplicationId = App, Name = "T2", FromDate = new DateTime(2026, 1, 2) });
            await repository.SaveAsync(new TaskViewModel { Id = task.Id, ApplicationId = App, Name = "T1 moved", FromDate = new DateTime(2026, 1, 3) });

            // App's tasks by FromDate are T2 (2 Jan) and T1 moved (3 Jan), while Other belongs to
            // another application. Page 2 of size 1 skips (2-1)*1 = 1 and takes one task. A
            // duplicated T1 instead of an update would make this page T2.
            var page = await repository.GetAllAsync(App, new TaskQueryModel { CurrentPage = 2, PageSize = 1 });

            Assert.Equal("T1 moved", Assert.Single(page.Content).Name);
        }

        [Fact]
        public void Handler_StoresTheUploadOpensItAndSaves()
        {
            var (template, path, output) = (Template(), TempPath(), TempPath());
            var bytes = File.ReadAllBytes(template);
            using (var handler = new ExcelFileHandler(path, new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", "template.xlsx")))
            {
                // The workbook is opened only by DefaultConfigureExcel, so asking for a sheet
                // before that throws.
                Assert.Throws<InvalidOperationException>(() => handler.GetWorksheet(0));
                handler.DefaultConfigureExcel();
                handler.GetWorksheet(0).Range["B2"].Text = "saved";
                // SaveMemoryStream gives the edited workbook without writing a file.
                Assert.Equal("saved", new XLWorkbook(handler.SaveMemoryStream()).Worksheet(1).Cell("B2").GetString());
                handler.SaveFileStream(output);
            }

            // The stored upload keeps the exact uploaded bytes; the edit reached only the saved
            // copies.
            Assert.Equal(bytes, File.ReadAllBytes(path));
            Assert.Equal("saved", new XLWorkbook(output).Worksheet(1).Cell("B2").GetString());
        }

        [Fact]
        public void Handler_StylesSetBordersFontsAlignmentAndFill()
        {
            // With FileMode.Open, the handler opens an existing file instead of storing an upload.
            using var handler = new ExcelFileHandler(Template(), FileMode.Open);
            handler.DefaultConfigureExcel();
            var sheet = handler.GetWorksheet(0);
            sheet.Range["A1"].CellStyle = handler.StyleHeader();
            sheet.Range["A2:B3"].CellStyle = handler.GetStyleTableRowCenter();
            sheet.Range["A4"].CellStyle = handler.CreateStyleTableRowLeft();
            sheet.Range["A5"].CellStyle = handler.CreateStyleTableRowRight();
            // StyleHeader adds a named style, so a second call on the same handler throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => handler.StyleHeader());

            var saved = new XLWorkbook(handler.SaveMemoryStream()).Worksheet(1);
            string Describe(IXLStyle x) => string.Join(" ", x.Font.FontName, x.Font.FontSize, x.Font.Bold, x.Alignment.WrapText, x.Alignment.Vertical,
                x.Alignment.Horizontal, x.Border.LeftBorder, x.Border.RightBorder, x.Border.TopBorder, x.Border.BottomBorder, x.Fill.PatternType);
            // All four styles share Times New Roman 12, wrapping, vertical centre and thin borders
            // on every edge. Only the header is bold with a solid fill, and the row styles differ
            // only in horizontal alignment. B3 checks that a range style reaches the last cell of
            // A2:B3.
            Assert.Equal(new[]
            {
                "Times New Roman 12 True True Center Center Thin Thin Thin Thin Solid", "Times New Roman 12 False True Center Center Thin Thin Thin Thin None",
                "Times New Roman 12 False True Center Left Thin Thin Thin Thin None", "Times New Roman 12 False True Center Right Thin Thin Thin Thin None",
            }, new[] { "A1", "B3", "A4", "A5" }.Select(x => Describe(saved.Cell(x).Style)));
            Assert.Equal(XLColor.FromArgb(255, 255, 0), saved.Cell("A1").Style.Fill.BackgroundColor);
        }

        [Fact]
        public void Handler_CommentStyleSetsTheCommentFontAndFillsItsCell()
        {
            // Only A1 carries a comment.
            using var handler = new ExcelFileHandler(Template(x => x.Cell("A1").CreateComment().AddText("Check this")), FileMode.Open);
            handler.DefaultConfigureExcel();
            handler.DefaultCommentStyle(handler.GetWorksheet(0).Range["A1"]);
            // B1 has no comment; the call still must not throw, and its fill stays empty.
            handler.DefaultCommentStyle(handler.GetWorksheet(0).Range["B1"]);

            var saved = new XLWorkbook(handler.SaveMemoryStream()).Worksheet(1);
            // Every text run of the comment gets the comment font.
            Assert.All(saved.Cell("A1").GetComment(), x => Assert.Equal(("Times New Roman", 12.0), (x.FontName, x.FontSize)));
            Assert.Equal(XLColor.Red, saved.Cell("A1").Style.Fill.BackgroundColor);
            Assert.Equal(XLFillPatternValues.None, saved.Cell("B1").Style.Fill.PatternType);
        }

        /// <summary>
        /// This saves a one-sheet workbook with "No" in A1 to a new temp path. The fill callback
        /// lets a test add content before saving.
        /// </summary>
        private static string Template(Action<IXLWorksheet> fill = null)
        {
            using var book = new XLWorkbook();
            var (sheet, path) = (book.AddWorksheet(), TempPath());
            sheet.Cell("A1").Value = "No";
            fill?.Invoke(sheet);
            book.SaveAs(path);
            return path;
        }

        /// <summary>
        /// Each call gives a unique path, and the file itself is not created.
        /// </summary>
        private static string TempPath() => Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.xlsx");

        /// <summary>
        /// Every export uses App and a default query.
        /// </summary>
        private Task ExportAsync(string template, string output) =>
            _host.GetRequiredService<ITaskExportFileService>().GetTaskFile(App, template, output, new TaskQueryModel(), new RequestUser());
    }
}
