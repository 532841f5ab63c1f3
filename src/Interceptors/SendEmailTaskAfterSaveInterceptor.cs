/*
 * After a task is saved, this interceptor mails the users the task names as requesters. It parses
 * the Guid entries of ManagementObj and looks those users up through the user service for the
 * application. Each user it finds who has a non-empty email gets one message with the task name
 * and its status text.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Models.Models;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Models;

namespace GALREVAN.ProjectManagement.ITHelpdesk.ExtendBusiness.Interceptors
{
    public class SendEmailTaskAfterSaveInterceptor : ITaskAfterSavedInterceptor
    {
        private readonly IUserService _userService;
        private readonly IEmailService _emailService;

        public SendEmailTaskAfterSaveInterceptor(IUserService userService, IEmailService emailService)
        {
            _userService = userService;
            _emailService = emailService;
        }

        /// <summary>
        /// Mails each requesting user, named by a Guid in ManagementObj, who has an email.
        /// </summary>
        public async Task InterceptAsync(Guid applicationId, TaskViewModel task, RequestUser actor)
        {
            // Entries that are not Guids, such as a role name, are dropped before Guid.Parse runs.
            // For example, { Ann's id, "Admin" } yields only Ann's id.
            var userIds = task.ManagementObj.Where(x => Guid.TryParse(x, out _)).Select(Guid.Parse);

            var users = await _userService.ListUsersAsync(applicationId, userIds);

            // A user who is found but has no email, such as Bob with null, is skipped, so no send
            // gets an empty address.
            foreach (var user in users.Where(x => !string.IsNullOrEmpty(x.Email)))
            {
                // For task Printer with status InProgress, this gives subject "Task Printer" and
                // body "The task Printer is now In progress.".
                await _emailService.SendAsync(user.Email, $"Task {task.Name}",
                    $"The task {task.Name} is now {task.StatusObj.PMStatusEnumToString()}.");
            }
        }
    }
}
