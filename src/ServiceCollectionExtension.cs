/*
 * Registers the helpdesk extension services with the dependency injection container. It first
 * registers the Syncfusion license, then adds transient bindings for the task export service, the
 * task repository and an interceptor that runs after a task is saved. It returns the same
 * collection so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.ITHelpdesk.ExtendBusiness.Interceptors;
using Syncfusion.Licensing;

namespace GALREVAN.ProjectManagement.ITHelpdesk.ExtendBusiness
{
    public static class ServiceCollectionExtension
    {
        public static IServiceCollection RegisterITHelpdeskExtendComponents(this IServiceCollection services)
        {
            SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");
            services.AddTransient<ITaskExportFileService, TaskExportFileService>();
            
            services.AddTransient<ITaskRepository, EFTaskITHelpdeskRepository>();
            
            services.AddTransient<ITaskAfterSavedInterceptor, SendEmailTaskAfterSaveInterceptor>();
            return services;
        }
    }
}
