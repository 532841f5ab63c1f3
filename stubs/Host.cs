// Plain stand-in for the host application that loads the extension: its types and services that src/
// uses, in memory, for one application.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.Models;
using GALREVAN.ProjectManagement.DB;
using GALREVAN.ProjectManagement.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.Framework.Business
{
    public record PagedResult<T>(IEnumerable<T> Content);

    public interface IEmailService
    {
        Task SendAsync(string to, string subject, string body);
    }

    public class EmailService : IEmailService
    {
        private readonly TextWriter _writer;

        public EmailService(TextWriter writer) => _writer = writer;

        public Task SendAsync(string to, string subject, string body) =>
            _writer.WriteLineAsync($"To: {to}\nSubject: {subject}\n{body}\n");
    }
}

namespace GALREVAN.Framework.Common
{
    public static class StringExtension
    {
        public static string ConvertHtmlToPlainText(this string html) =>
            WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html ?? "", @"<br\s*/?>|</p>", "\n", RegexOptions.IgnoreCase), "<[^>]*>", "")).Trim();
    }
}

namespace GALREVAN.Identity.DB.Entities
{
    public record IdmUser(Guid Id, string Name, string Email);

    public record IdmRole(string Name);
}

namespace GALREVAN.Identity.Models.Models
{
    public record RequestUser(Guid Id = default);
}

namespace GALREVAN.Identity.Business
{
    public interface IUserService
    {
        Task<IEnumerable<IdmUser>> ListUsersAsync(Guid applicationId, IEnumerable<Guid> ids);
    }

    public interface IRoleService
    {
        Task<IdmRole> FindRoleAsync(Guid applicationId, string name);
    }
}

namespace GALREVAN.ProjectManagement.Models
{
    public enum PMStatusEnum { New, InProgress, Done, Cancelled }

    public static class PMStatusEnumExtension
    {
        public static string PMStatusEnumToString(this PMStatusEnum status) =>
            status == PMStatusEnum.InProgress ? "In progress" : status.ToString();
    }

    public class TaskViewModel
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string Name { get; set; }
        public Guid? ProjectId { get; set; }
        public List<string> ManagementObj { get; set; } = new List<string>();
        public PMStatusEnum StatusObj { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public DateTime? FinishDate { get; set; }
        public string Description { get; set; }
        public string RootCause { get; set; }
        public string Solution { get; set; }
    }

    public record ProjectViewModel(Guid Id, string Name);

    public class TaskQueryModel
    {
        public Guid ApplicationId { get; set; }
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
    }

    public class ProjectQueryModel : TaskQueryModel
    {
        public IEnumerable<Guid> ListId { get; set; }
    }
}

namespace GALREVAN.ProjectManagement.DB
{
    public class ProjectManagementDbContext : DbContext
    {
        public ProjectManagementDbContext(DbContextOptions<ProjectManagementDbContext> options) : base(options)
        {
        }

        public DbSet<TaskViewModel> Tasks { get; set; }
    }
}

namespace GALREVAN.ProjectManagement.Business
{
    public interface ITaskExportFileService
    {
        Task GetTaskFile(Guid applicationId, string pathVirtualFile, string filePath, TaskQueryModel queryModel, RequestUser actor);
    }

    public interface ITaskRepository
    {
        Task<PagedResult<TaskViewModel>> GetAllAsync(Guid applicationId, TaskQueryModel query);
        Task SaveAsync(TaskViewModel task);
    }

    public interface ITaskAfterSavedInterceptor
    {
        Task InterceptAsync(Guid applicationId, TaskViewModel task, RequestUser actor);
    }

    public interface ITaskService
    {
        Task<PagedResult<TaskViewModel>> GetAllAsync(Guid applicationId, TaskQueryModel query, RequestUser actor);
        Task SaveAsync(Guid applicationId, TaskViewModel task, RequestUser actor);
    }

    public interface IProjectService
    {
        Task<PagedResult<ProjectViewModel>> GetAllAsync(Guid applicationId, ProjectQueryModel query, RequestUser actor);
    }

    public class TaskService : ITaskService
    {
        private readonly ITaskRepository _repository;
        private readonly IEnumerable<ITaskAfterSavedInterceptor> _interceptors;

        public TaskService(ITaskRepository repository, IEnumerable<ITaskAfterSavedInterceptor> interceptors)
        {
            _repository = repository;
            _interceptors = interceptors;
        }

        public Task<PagedResult<TaskViewModel>> GetAllAsync(Guid applicationId, TaskQueryModel query, RequestUser actor) =>
            _repository.GetAllAsync(applicationId, query);

        public async Task SaveAsync(Guid applicationId, TaskViewModel task, RequestUser actor)
        {
            task.ApplicationId = applicationId;
            await _repository.SaveAsync(task);
            foreach (var interceptor in _interceptors)
            {
                await interceptor.InterceptAsync(applicationId, task, actor);
            }
        }
    }

    public class HostDirectory : IUserService, IRoleService, IProjectService
    {
        private readonly IEnumerable<IdmUser> _users;
        private readonly IEnumerable<IdmRole> _roles;
        private readonly IEnumerable<ProjectViewModel> _projects;

        public HostDirectory(IEnumerable<IdmUser> users, IEnumerable<IdmRole> roles, IEnumerable<ProjectViewModel> projects)
        {
            (_users, _roles, _projects) = (users, roles, projects);
        }

        public Task<IEnumerable<IdmUser>> ListUsersAsync(Guid applicationId, IEnumerable<Guid> ids) =>
            Task.FromResult(_users.Where(x => ids.Contains(x.Id)));

        public Task<IdmRole> FindRoleAsync(Guid applicationId, string name) =>
            Task.FromResult(_roles.FirstOrDefault(x => x.Name == name));

        public Task<PagedResult<ProjectViewModel>> GetAllAsync(Guid applicationId, ProjectQueryModel query, RequestUser actor) =>
            Task.FromResult(new PagedResult<ProjectViewModel>(_projects.Where(x => query.ListId.Contains(x.Id))
                .Skip((query.CurrentPage - 1) * query.PageSize).Take(query.PageSize).ToList()));
    }

    public static class HostServiceCollectionExtension
    {
        // The host's part; the extension adds the repository, the interceptor and the export.
        public static IServiceCollection AddProjectManagementHost(this IServiceCollection services, IEnumerable<IdmUser> users,
            IEnumerable<IdmRole> roles, IEnumerable<ProjectViewModel> projects, TextWriter mail)
        {
            var (databaseName, directory) = (Guid.NewGuid().ToString(), new HostDirectory(users, roles, projects));
            return services.AddDbContext<ProjectManagementDbContext>(x => x.UseInMemoryDatabase(databaseName))
                .AddSingleton<IUserService>(directory)
                .AddSingleton<IRoleService>(directory)
                .AddSingleton<IProjectService>(directory)
                .AddSingleton<IEmailService>(new EmailService(mail))
                .AddTransient<ITaskService, TaskService>();
        }
    }
}
