/*
 * Audit record of a single action. It holds when the action happened, the caller's address, the
 * HTTP verb and path, and the user. It can also point to the lot it concerns through any of eleven
 * nullable foreign-key and navigation pairs. ParentId nests records that were created while
 * another record's context was open, and Note holds free text.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.OrganizationModule;
using LanriZa.ScientistModule;
using LanriZa.ProjectModule.Models;
using LanriZa.PurposeModule.Models;
using LanriZa.ResultModule.Models;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.ProgramModule.Models;
using LanriZa.CompetitionModule.Models;
using LanriZa.ComplexModule.Models;
using LanriZa.FinancedOrganizationModule.Models;
using LanriZa.FinancedPersonModule.Models;
using System.ComponentModel.DataAnnotations.Schema;
using System;

namespace LanriZa.ActionWorkflows.Models
{
    public class ActionWorkflow : IConcurrency, IEntity
    {
        public int Id { get; set; }

        public int Version { get; set; }

        /// <summary>
        /// Set by ActionWorkflowService.Create from DateTime.UtcNow, so it is UTC and not server
        /// local time.
        /// </summary>
        public DateTime EventDate { get; set; }

        /// <summary>
        /// Holds the raw X-Forwarded-For header text when that header is not blank, which may list
        /// several addresses. Otherwise it holds the connection's host address, and it stays null
        /// when the record is created outside an HTTP request.
        /// </summary>
        public string Ip { get; set; }

        public string Verb { get; set; }

        public string Url { get; set; }

        public int? UserId { get; set; }

        /// <summary>
        /// NotMapped, so only UserId is persisted and this navigation is never filled by the entity
        /// mapping.
        /// </summary>
        [NotMapped]
        public User User { get; set; }

        public int? OrganizationLotId { get; set; }

        public OrganizationLot OrganizationLot { get; set; }

        public int? ScientistLotId { get; set; }

        public ScientistLot ScientistLot { get; set; }

        public int? ProjectLotId { get; set; }

        public ProjectLot ProjectLot { get; set; }

        public int? PurposeLotId { get; set; }

        public PurposeLot PurposeLot { get; set; }

        public int? ResultLotId { get; set; }

        public ResultLot ResultLot { get; set; }

        public int? FinancingOrganizationLotId { get; set; }

        public FinancingOrganizationLot FinancingOrganizationLot { get; set; }

        public int? ProgramLotId { get; set; }

        public ProgramLot ProgramLot { get; set; }

        public int? CompetitionLotId { get; set; }

        public CompetitionLot CompetitionLot { get; set; }

        public int? ComplexLotId { get; set; }

        public ComplexLot ComplexLot { get; set; }

        public int? FinancedOrganizationLotId { get; set; }

        public FinancedOrganizationLot FinancedOrganizationLot { get; set; }

        public int? FinancedPersonLotId { get; set; }

        public FinancedPersonLot FinancedPersonLot { get; set; }

        /// <summary>
        /// Id of the enclosing record, taken from the innermost open context in
        /// ActionWorkflowService; it stays null for top-level records.
        /// </summary>
        public int? ParentId { get; set; }

        public string Note { get; set; }
    }
}
