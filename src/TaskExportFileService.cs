/*
 * Exports tasks to an Excel file built from a template. GetTaskFile fetches the tasks, opens the
 * template through ExcelFileHandler, fills the first worksheet and saves the result to a separate
 * path. BuildWorksheet writes one row per task and looks up project, user and role names to fill
 * the cells. Project and user lookups are batched before the row loop, while roles are resolved
 * one at a time inside it. The template file is deleted once the export ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.Models;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.ITHelpdesk.ExtendBusiness.Helper;
using GALREVAN.ProjectManagement.Models;
using Syncfusion.XlsIO;

namespace GALREVAN.ProjectManagement.ITHelpdesk.ExtendBusiness
{
    public class TaskExportFileService : ITaskExportFileService
    {
        private readonly ITaskService _taskService;
        private readonly IProjectService _projectService;
        private readonly IUserService _userService;
        private readonly IRoleService _roleService;

        public TaskExportFileService(ITaskService taskService, IProjectService projectService,
            IRoleService roleService, IUserService userService)

        {
            _taskService = taskService;
            _projectService = projectService;
            _roleService = roleService;
            _userService = userService;
        }

        /// <summary>
        /// The template at pathVirtualFile is always deleted afterwards, whether or not the export
        /// succeeded; any failure is rethrown to the caller.
        /// </summary>
        public async Task GetTaskFile(Guid applicationId, string pathVirtualFile, string filePath, TaskQueryModel queryModel, RequestUser actor)
        {
            // Declared outside the try so the finally block disposes it only when construction got
            // that far.
            ExcelFileHandler handler = null;
            
            try
            {
                // Tasks are fetched before the template is opened, so a failed query leaves no
                // handler to clean up.
                var data = await ListAllTasks(applicationId, queryModel, actor);

                handler = new ExcelFileHandler(pathVirtualFile, FileMode.Open);
                
                // Must run before BuildWorksheet, because it loads the workbook that GetWorksheet
                // reads.
                handler.DefaultConfigureExcel();
                
                await BuildWorksheet(applicationId, handler, data, actor);
                
                handler.SaveFileStream(filePath);
            }
            finally
            {
                // Disposing first releases the handler's stream on the template before the
                // template file is deleted.
                handler?.Dispose();

                File.Delete(pathVirtualFile);
            }
        }

        private async Task BuildWorksheet(Guid applicationId, ExcelFileHandler handler, List<TaskViewModel> tasks, RequestUser actor)
        {
            // With no tasks, the template's worksheet is saved unchanged.
            if (!tasks.Any())
            {
                return;
            }

            var sheet = handler.GetWorksheet(0);

            ProjectViewModel project = null;
            
            var projectListId = tasks.Select(x => x.ProjectId ?? Guid.NewGuid()).Distinct();
            
            var projects = await ListAllProjects(applicationId, projectListId, actor);

            var userIds = new List<Guid>();

            // User ids from every task are gathered, duplicates included, so all users come back
            // in one call instead of one call per task.
            tasks.ForEach(x =>
            {
                foreach (var s in x.ManagementObj)
                {
                    if (Guid.TryParse(s, out var userId))
                    {
                        userIds.Add(userId);
                    }
                }
            });
            
            var users = await ListAllUsers(applicationId, userIds);
            
            for (var i = 0; i < tasks.Count; i++)
            {
                // Reset on each row so a task without a ProjectId leaves column E empty instead of
                // reusing the previous task's project.
                project = null;

                if (tasks[i].ProjectId.HasValue)
                {
                    project = projects.FirstOrDefault(x => x.Id == tasks[i].ProjectId.Value);
                }

                var userRequest = string.Empty;

                // Entries that parse as a Guid are treated as user ids; anything else is looked up
                // as a role by that string. Unknown users or roles add nothing.
                foreach (var s in tasks[i].ManagementObj)
                {
                    if (Guid.TryParse(s, out var userId))
                    {
                        var user = users.FirstOrDefault(x => x.Id == userId);
                        if (user != null)
                        {
                            userRequest = $"{userRequest}, {user.Name}";
                        }
                    }
                    else
                    {
                        var role = await _roleService.FindRoleAsync(applicationId, s);

                        if (role != null)
                        {
                            userRequest = $"{userRequest}, {role.Name}";
                        }
                    }
                }

                // Each name is appended as ", name", so the result starts with a separator;
                // e.g. ", Ann, Admin" becomes "Ann, Admin".
                if (userRequest != string.Empty)
                {
                    userRequest = userRequest[2..];
                }

                // Data starts at row 2, and column A holds a 1-based number: task index 0 goes to
                // row 2 with "1", and index 4 goes to row 6 with "5".
                sheet.Range[$"A{i + 2}"].Text = $"{i + 1}";
                sheet.Range[$"B{i + 2}"].Text = ItHelpdeskExtendHelper.DateToString(tasks[i].FromDate);
                sheet.Range[$"C{i + 2}"].Text = tasks[i].Name;
                sheet.Range[$"D{i + 2}"].Text = userRequest;
                sheet.Range[$"E{i + 2}"].Text = project == null ? string.Empty : project.Name;
                sheet.Range[$"F{i + 2}"].Text = tasks[i].StatusObj.PMStatusEnumToString();
                sheet.Range[$"G{i + 2}"].Text = ItHelpdeskExtendHelper.DateToString(tasks[i].ToDate);
                sheet.Range[$"H{i + 2}"].Text = ItHelpdeskExtendHelper.DateToString(tasks[i].FinishDate);
                sheet.Range[$"I{i + 2}"].Text = tasks[i].Description.ConvertHtmlToPlainText();
                sheet.Range[$"J{i + 2}"].Text = tasks[i].RootCause.ConvertHtmlToPlainText();
                sheet.Range[$"K{i + 2}"].Text = tasks[i].Solution.ConvertHtmlToPlainText();
            }

            handler.GetStyleTableRowCenter();

            // The left-aligned style covers every written cell; with 3 tasks the range is A2:K4.
            sheet.Range[$"A2:K{tasks.Count + 1}"].CellStyle = handler.CreateStyleTableRowLeft();
        }

        private async Task<IEnumerable<IdmUser>> ListAllUsers(Guid applicationId, IEnumerable<Guid>? userIds)
        {
            // Forwards the collected ids, which may repeat, to the user service.
            return await _userService.ListUsersAsync(applicationId,userIds);
        }

        private async Task<List<ProjectViewModel>> ListAllProjects(Guid applicationId, IEnumerable<Guid> projectIds, RequestUser actor)
        {
            // Requests page 1 with a page size of 9999, restricted to the given ids; a null result
            // or empty content yields an empty list.
            var criteria = new ProjectQueryModel
            {
                ApplicationId = applicationId,
                CurrentPage = 1,
                PageSize = 9999,
                ListId = projectIds,
            };
            
            var projects = await _projectService.GetAllAsync(applicationId, criteria, actor);

            if (projects == null || !projects.Content.Any())
            {
                return new List<ProjectViewModel>();
            }

            return projects.Content.ToList();
        }

        private async Task<List<TaskViewModel>> ListAllTasks(Guid applicationId, TaskQueryModel? queryModel,RequestUser actor)
        {
            // Sets the application, page and page size on the caller's own query object, so the
            // caller sees these values afterwards. Page 1 with a page size of 9999 is requested,
            // and a null result or empty content yields an empty list.
            queryModel.ApplicationId = applicationId;
            queryModel.PageSize = 9999;
            queryModel.CurrentPage = 1;

            var models = await _taskService.GetAllAsync(applicationId, queryModel, actor);
            
            if (models == null || !models.Content.Any())
            {
                return new List<TaskViewModel>();
            }

            return models.Content.ToList();
        }
    }
}
