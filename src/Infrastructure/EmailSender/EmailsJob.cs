/*
 * Scheduled job that sends queued e-mails. Each run opens an owned database context and loads up
 * to the configured number of pending addressees with their e-mail and type. If there are any, it
 * builds one SMTP client from configuration and shares it with a fresh sender per addressee. The
 * returned status is written back and saved after each send. Any exception ends the run and is
 * only logged, so addressees not yet handled stay pending for a later run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using System.Net;
using System.Net.Mail;
using Autofac.Features.OwnedInstances;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Infrastructure.Jobs;
using LanriZa.Infrastructure.Logger;
using AbInfrastructure.EntityData;

namespace LanriZa.Infrastructure.EmailSender
{
    public class EmailsJob : IJob
    {
        private readonly Func<Owned<IDbContext>> contextFactory;
        private readonly Func<Owned<IEmailSender>> emailSenderFactory;
        private readonly ICustomLogger logger;

        public EmailsJob(Func<Owned<IDbContext>> contextFactory, Func<Owned<IEmailSender>> emailSenderFactory,
            ICustomLogger logger)
        {
            this.contextFactory = contextFactory;
            this.emailSenderFactory = emailSenderFactory;
            this.logger = logger;
        }

        #region Implementation of IJob

        public string Name => "EmailsJob";

        /// <summary>
        /// Read from configuration on each access; a setting of 60 gives one minute.
        /// </summary>
        public TimeSpan Period => TimeSpan.FromSeconds(ConfigurationProvider.Configuration.EmailConfiguration.EmailsJobIntervalInSeconds);

        public void Action()
        {
            try
            {
                var emailAddreses = new List<EmailAddressee>();
                using (var context = contextFactory())
                {
                    // No ordering is applied, so which pending rows are picked when more than the
                    // limit are waiting depends on the database.
                    emailAddreses = context.Value.Set<EmailAddressee>()
                        .Include(e => e.Email)
                        .Include(e => e.Email.EmailAddressees)
                        .Include(e => e.Email.EmailType)
                        .Where(e => e.EmailStatus == EmailStatus.Pending)
                        .Take(ConfigurationProvider.Configuration.EmailConfiguration.MailsToBeSentCount)
                        .ToList();

                    if (emailAddreses.Any())
                    {
                        var smptClient = new SmtpClient();
                        smptClient.Host = ConfigurationProvider.Configuration.EmailConfiguration.SmtpClientHost;
                        smptClient.Port = ConfigurationProvider.Configuration.EmailConfiguration.SmtpClientPort;
                        smptClient.Credentials = new NetworkCredential
                        {
                            UserName = ConfigurationProvider.Configuration.EmailConfiguration
                                .SmtpNetworkCredentialName,
                            Password = ConfigurationProvider.Configuration.EmailConfiguration
                                .SmtpNetworkCredentialPassword,
                            Domain = ConfigurationProvider.Configuration.EmailConfiguration
                                .SmtpNetworkCredentialDomain,
                        };
                        smptClient.EnableSsl = ConfigurationProvider.Configuration.EmailConfiguration
                            .SmtpNetworkCredentialEnableSsl;

                        foreach (var emailAddress in emailAddreses)
                        {
                            // A new sender is resolved and disposed for each addressee, while the
                            // SMTP client is the same one every time.
                            using (var emailSender = emailSenderFactory())
                            {
                                emailSender.Value.SmtpClient = smptClient;
                                var status = emailSender.Value.Send(emailAddress);
                                emailAddress.EmailStatus = status;
                                // SentDate is stamped only on delivery; other statuses leave it
                                // unchanged.
                                if (status == EmailStatus.Delivered)
                                {
                                    emailAddress.SentDate = DateTime.Now;
                                }

                                // Saving inside the loop keeps earlier results stored even if a
                                // later send throws and ends the run.
                                context.Value.SaveChanges();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the job's caller does not see them.
                logger.LogException("General error: " + logger.GetDetailedExceptionInfo(e));
            }
        }

        #endregion
    }
}
