using System;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.DB;
using GALREVAN.ProjectManagement.Models;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.ProjectManagement.ITHelpdesk.ExtendBusiness
{
    public class EFTaskITHelpdeskRepository : ITaskRepository
    {
        private readonly ProjectManagementDbContext _dbContext;

        public EFTaskITHelpdeskRepository(ProjectManagementDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// The application's tasks by FromDate, one page; CurrentPage counts from 1.
        /// </summary>
        public async Task<PagedResult<TaskViewModel>> GetAllAsync(Guid applicationId, TaskQueryModel query)
        {
            var tasks = await _dbContext.Tasks.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId)
                .OrderBy(x => x.FromDate)
                .Skip((query.CurrentPage - 1) * query.PageSize)
                .Take(query.PageSize)
                .ToListAsync();

            return new PagedResult<TaskViewModel>(tasks);
        }

        /// <summary>
        /// Adds a task the store does not know, giving it a new Id when it has none; updates a known one.
        /// </summary>
        public async Task SaveAsync(TaskViewModel task)
        {
            var known = await _dbContext.Tasks.FindAsync(task.Id);

            if (known == null)
            {
                _dbContext.Tasks.Add(task);
            }
            else
            {
                _dbContext.Entry(known).CurrentValues.SetValues(task);
            }

            await _dbContext.SaveChangesAsync();
        }
    }
}
