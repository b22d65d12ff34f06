/*
 * Monthly job that creates reminder e-mails. It finds the distinct users owning group
 * modifications in Draft or Declined state whose InitialDate is at least 30 days old. Each is
 * looked up among active users in emsContext, and CreateEmailService queues one reminder per
 * active user found. Errors are logged, not thrown.
 */
using System;
using System.Data.Entity;
using System.Linq;
using LanriZa.Infrastructure.Jobs;
using LanriZa.Infrastructure.Logger;
using AbInfrastructure.EntityData;
using LanriZa.Infrastructure.EmailSender.Services;
using Autofac.Features.OwnedInstances;
using LanriZa.AuthorizedRepresentative.GroupModificationModule.Models;

namespace LanriZa.Infrastructure.EmailSender.Jobs
{
    public class EmailGroupModificationsJob : IJob
    {
        private readonly Func<Owned<IDbContext>> contextFactory;
        private readonly ICustomLogger logger;
        private readonly CreateEmailService emailService;
        private readonly EmsDbContext emsContext;
        

        public EmailGroupModificationsJob(
            Func<Owned<IDbContext>> contextFactory,
            ICustomLogger logger,
            CreateEmailService emailService,
            EmsDbContext emsContext
            
            )
        {
            this.contextFactory = contextFactory;
            this.logger = logger;
            this.emailService = emailService;
            this.emsContext = emsContext;

        }

        public string Name => "EmailGroupModificationsJob";

        /// <summary>
        /// Recomputed on each read as the time left until midnight on the first of next month, e.g.
        /// 16.5 days at noon on the 15th of a 31-day month.
        /// </summary>
        public TimeSpan Period => TimeSpan.FromDays(CalculateDaysUntilNextMonth());

        public void Action()
        {
            try
            {
                using (var context = contextFactory())
                {
                    var usersIds = context.Value.Set<GroupModification>().Where(e =>
                        (e.State == GroupModificationState.Draft || e.State == GroupModificationState.Declined)
                        && e.InitialDate <= DbFunctions.AddDays(DateTime.Now, -30)).Select(e => e.UserId).Distinct()
                        .ToList();
                   
                    foreach (var userId in usersIds)
                    {
                        // Inactive or unknown users are skipped without an e-mail.
                        var user = emsContext.Users.SingleOrDefault(e => e.Id == userId && e.IsActive);
                        
                        if (user != null)
                        {
                            emailService.CreateNotFinishedGroupModificationEmail(user.Email);
                        }
                    }

                  
                }
            }
            catch (Exception e)
            {
               logger.LogException("General error: " + logger.GetDetailedExceptionInfo(e));
            }
        }

        private static double CalculateDaysUntilNextMonth()
        {
            var now = DateTime.Now;
            // AddMonths handles the year change, so a time in December yields the first of January
            // of the next year.
            var nextMonth = new DateTime(now.AddMonths(1).Year, now.AddMonths(1).Month, 1);

            return (nextMonth - now).TotalDays;
        }
    }
}
