/*
 * Stores one year's support staff figures for an organization. For each of four groups (student
 * support, health and social care, administrative, and support staff) it holds a full-time and a
 * half-time count. OrganizationSupportStaff is the stored entity, OrganizationSupportStaffDto
 * mirrors it with State and InitialPartId added, and OrganizationSupportStaffPart wraps it in a
 * Part.
 */
namespace LanriZa.Lots.OrganizationModule.Models.Parts
{
    using System.Data.Entity;
    using System.Linq;
    using AbInfrastructure.EntityData;
    using AbInfrastructure.EntityData.Models;
    using AbInfrastructure.Register;
    using LanriZa.Application.Interfaces;

    public class OrganizationSupportStaffPart : Part<OrganizationSupportStaff>, IEntityIncludes<OrganizationSupportStaffPart>
    {
        /// <summary>
        /// Returns an unexecuted query over all these parts with Entity loaded; the entity has no
        /// navigation properties of its own, so nothing deeper is included.
        /// </summary>
        public IQueryable<OrganizationSupportStaffPart> GetAggregateRootIncludes(IDbContext context)
        {
            var query = context.Set<OrganizationSupportStaffPart>().AsQueryable();
            query = query.Include(t => t.Entity);
            return query;
        }
    }

    public class OrganizationSupportStaff : Entity
    {
        /// <summary>
        /// Year is required, while each count is nullable, so an unreported count stays null
        /// instead of becoming zero.
        /// </summary>
        public int Year { get; set; }

        public int? StudentSupportFulltimeCount { get; set; }

        public int? StudentSupportHalftimeCount { get; set; }

        public int? HealthAndSocialCareFulltimeCount { get; set; }

        public int? HealthAndSocialCareHalftimeCount { get; set; }

        public int? AdministrativeFulltimeCount { get; set; }

        public int? AdministrativeHalftimeCount { get; set; }

        public int? SupportFulltimeCount { get; set; }

        public int? SupportHalftimeCount { get; set; }
    }

    public class OrganizationSupportStaffDto : IApplicationInitialPartId, IApplicationState
    {
        public int Year { get; set; }

        public int? StudentSupportFulltimeCount { get; set; }

        public int? StudentSupportHalftimeCount { get; set; }

        public int? HealthAndSocialCareFulltimeCount { get; set; }

        public int? HealthAndSocialCareHalftimeCount { get; set; }

        public int? AdministrativeFulltimeCount { get; set; }

        public int? AdministrativeHalftimeCount { get; set; }

        public int? SupportFulltimeCount { get; set; }

        public int? SupportHalftimeCount { get; set; }

        [SkipUpdate]
        public PartState? State { get; set; }

        [SkipUpdate]
        public int? InitialPartId { get; set; }
    }
}
