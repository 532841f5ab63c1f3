// Plays the host. Arguments, all optional: data file, template, output path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.Models;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.ITHelpdesk.ExtendBusiness;
using GALREVAN.ProjectManagement.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

var dataPath = args.Length > 0 ? args[0] : "example/data.json";
var templatePath = args.Length > 1 ? args[1] : "example/template.xlsx";
// The path is made absolute so the final message shows exactly where the workbook went. By default
// it is tasks.xlsx in the temp folder.
var outputPath = Path.GetFullPath(args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "tasks.xlsx"));

// Web defaults match camelCase JSON names without regard to case, and the enum converter lets
// StatusObj be written by name, such as "InProgress".
var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
var data = JsonSerializer.Deserialize<HostData>(File.ReadAllText(dataPath), options);
var host = new ServiceCollection()
    .AddProjectManagementHost(data.Users, data.Roles, data.Projects, Console.Out)
    .RegisterITHelpdeskExtendComponents()
    .BuildServiceProvider();
// The same id is used for saving and exporting. The repository returns only tasks whose
// ApplicationId matches, and SaveAsync stamps that id onto each task.
var (applicationId, actor) = (Guid.NewGuid(), new RequestUser());

foreach (var task in data.Tasks)
{
    // Tasks are saved one after another, and each save also mails the requesters it names to
    // Console.Out.
    await host.GetRequiredService<ITaskService>().SaveAsync(applicationId, task, actor);
}

var uploadPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.xlsx");
using (var template = File.OpenRead(templatePath))
{
    // GetTaskFile deletes the template file it is given. So the handler first stores the uploaded
    // template at the temporary uploadPath, and the file at templatePath survives the export.
    new ExcelFileHandler(uploadPath, new FormFile(template, 0, template.Length, "file", Path.GetFileName(templatePath))).Dispose();
}

await host.GetRequiredService<ITaskExportFileService>().GetTaskFile(applicationId, uploadPath, outputPath, new TaskQueryModel(), actor);
Console.WriteLine($"Workbook written to {outputPath}");

public record HostData(List<IdmUser> Users, List<IdmRole> Roles, List<ProjectViewModel> Projects, List<TaskViewModel> Tasks);
