/*
 * Registers this assembly's components with an Autofac container. Controllers, repositories and
 * services are found by type-name suffix, and the generic repositories and services, database
 * contexts, portal, reporting, authentication, validation and logging types are registered one by
 * one. Lifetimes follow each type's role: repositories and services get a new instance per
 * resolve, contexts are shared per lifetime scope, and the bearer provider and code generator are
 * single instances. The email jobs and sender are registered only when configuration enables the
 * emails job at load time.
 */
using LanriZa.Infrastructure.DomainValidation;

namespace LanriZa
{
    using System.Data.Entity;
    using System.Net.Http;
    using AbInfrastructure.EntityData;
    using AbInfrastructure.EntityData.Nomenclature;
    using AbInfrastructure.Register;
    using ActionWorkflows.Services;
    using Autofac;
    using Autofac.Core;
    using FilesStorage.Configurations;
    using LanriZa.Infrastructure.ExcelProcessor;
    using LanriZa.Infrastructure.Jobs;
    using LanriZa.Infrastructure.Logger;
    using LanriZa.Infrastructure.OAuth;
    using LanriZa.Infrastructure.Permissions;
    using LanriZa.Portal.Application;
    using LanriZa.Portal.Application.Generator;
    using LanriZa.Portal.PublicSearch;
    using LanriZa.Portal.PublicSearch.Services;
    using LanriZa.Reports;
    using System.Web.Http;
    using LanriZa.Infrastructure.Configuration;
    using LanriZa.Infrastructure.EmailSender;
    using LanriZa.Infrastructure.EmailSender.Jobs;

    /// <summary>
    /// Модуль контейнера Autofac.
    /// </summary>
    public class LanriZaModule : Module
    {
        /// <summary>
        /// Загрузка модуля в контейнер.
        /// </summary>
        protected override void Load(ContainerBuilder moduleBuilder)
        {
            // Scanning is limited to the assembly that defines this module.
            var thisAssembly = typeof(LanriZaModule).Assembly;

            // Any type whose name ends in Controller is registered as its own type, with one
            // instance per lifetime scope.
            moduleBuilder.RegisterAssemblyTypes(thisAssembly)
                .Where(t => t.Name.EndsWith("Controller"))
                .AsSelf().InstancePerLifetimeScope();

            // Types matched by suffix are registered only as their own type, not as their
            // interfaces, and a new instance is created on every resolve.
            moduleBuilder.RegisterAssemblyTypes(thisAssembly)
                .Where(t => t.Name.EndsWith("Repository"))
                .AsSelf().InstancePerDependency();

            moduleBuilder.RegisterAssemblyTypes(thisAssembly)
                .Where(t => t.Name.EndsWith("Service"))
                .AsSelf().InstancePerDependency();

            // Open generics close on demand: resolving IGenericRepository<Country> yields a new
            // GenericRepository<Country>.
            moduleBuilder.RegisterGeneric(typeof(GenericRepository<>)).As(typeof(IGenericRepository<>))
                .InstancePerDependency();

            moduleBuilder.RegisterGeneric(typeof(UpdateCollectionService<>)).AsSelf().InstancePerDependency();

            moduleBuilder.RegisterGeneric(typeof(LotService<,>)).AsSelf().InstancePerDependency();

            moduleBuilder.RegisterGeneric(typeof(ViewOrderService<>)).As(typeof(IViewOrderService<>)).InstancePerDependency();

            moduleBuilder.RegisterType<ActionWorkflowService>().AsSelf().InstancePerRequest();
            // One RisDbContext is shared per lifetime scope, so everything resolved in that scope
            // saves through the same context; it is also exposed as IDbContext.
            moduleBuilder.RegisterType<RisDbContext>().AsSelf().As<IDbContext>().InstancePerLifetimeScope();
            moduleBuilder.RegisterType<EmsDbContext>().AsSelf().InstancePerLifetimeScope();
                
            moduleBuilder.RegisterType<ApplicationService>().As<IApplicationService>()
                .AsSelf().InstancePerLifetimeScope();

            // PublicLotService is registered both as an IPublicLotService and as a keyed service
            // under its type name.
            moduleBuilder.RegisterType<PublicLotService>().As<IPublicLotService>()
                .Named<IPublicLotService>(typeof(PublicLotService).Name)
                .InstancePerLifetimeScope();

            // Because this registration comes later, it becomes the default IPublicLotService, and
            // its constructor receives the keyed PublicLotService, so it wraps that
            // implementation.
            moduleBuilder.RegisterType<EfPublicLotService>().As<IPublicLotService>()
                .WithParameter(
                    ResolvedParameter.ForKeyed<IPublicLotService>(typeof(PublicLotService).Name))
                .InstancePerLifetimeScope();

            moduleBuilder.RegisterAssemblyTypes(thisAssembly)
                .Where(t => t.Name.EndsWith("Repository"))
                .AsSelf().InstancePerDependency();

            moduleBuilder.RegisterType<ExcelProcessorReport>().AsSelf().InstancePerLifetimeScope();

            moduleBuilder.RegisterModule<FilesStorageModule>();

            // Resolves the current HttpRequestMessage and reads its user context; the result is
            // created once per request and can only be resolved inside a request scope.
            moduleBuilder.Register(c => c.Resolve<HttpRequestMessage>().GetUserContext()).InstancePerRequest();
            // A single bearer provider instance serves as the OWIN OAuth bearer authentication
            // provider.
            moduleBuilder.RegisterType<OAuthBearerProvider>()
                .As<Microsoft.Owin.Security.OAuth.IOAuthBearerAuthenticationProvider>().SingleInstance();
            moduleBuilder.RegisterType<CodeGenerator>().AsSelf().SingleInstance();

            // Excel.
            moduleBuilder.RegisterType<ExcelProcessor>().As<IExcelProcessor>()
                .InstancePerLifetimeScope();

            moduleBuilder.RegisterType<DomainValidator>()
                .AsSelf()
                .InstancePerLifetimeScope();

            moduleBuilder.RegisterType<CustomLogger>().As<ICustomLogger>().InstancePerDependency();
            moduleBuilder.RegisterType<EnumUtility>().As<IEnumUtility>().InstancePerDependency();

            moduleBuilder.RegisterType<PermissionVerificator>()
                .AsSelf()
                .InstancePerLifetimeScope();
            
            // The flag is read once, when the module loads; changing it afterwards does not affect
            // this container.
            if (ConfigurationProvider.Configuration.EnableEmailsJob)
            {
                // ExternallyOwned stops the container from disposing the jobs, so their disposal
                // is left to whoever resolves them; both jobs are registered as IJob, so resolving
                // all IJob services returns both.
                moduleBuilder.RegisterType<EmailsJob>()
                    .As<IJob>()
                    .ExternallyOwned();

                moduleBuilder.RegisterType<EmailGroupModificationsJob>()
                    .As<IJob>()
                    .ExternallyOwned();

                // No lifetime is given, so EmailSender gets Autofac's default of a new instance
                // per resolve.
                moduleBuilder.RegisterType<EmailSender>()
                    .As<IEmailSender>();
            }
        }
    }
}
