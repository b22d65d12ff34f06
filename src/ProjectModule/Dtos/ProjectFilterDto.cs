/*
 * Turns a project search form into a LINQ expression over ProjectCommit. It starts from an
 * always-true predicate and adds one condition for each filter that has a value, so an empty
 * filter matches every commit.
 */
using LanriZa.Infrastructure.Linq;
using LanriZa.Lots.ProjectModule.Enums;
using LanriZa.ProjectModule.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace LanriZa.ProjectModule.Dtos
{
    public class ProjectFilterDto
    {
        public int Offset { get; set; }

        public int Limit { get; set; }

        public string ProjectName { get; set; }

        public string ProjectKeywords { get; set; }

        public string ProjectDescription { get; set; }

        public int? ProjectTypeId { get; set; }

        public int? OrganizationLotId { get; set; }

        public DateTime? StartDateFrom { get; set; }

        public DateTime? StartDateTo { get; set; }

        public DateTime? EndDateFrom { get; set; }

        public DateTime? EndDateTo { get; set; }

        public ProjectStatus? ProjectStatus { get; set; }

        public int? LotNumber { get; set; }

        public string FirstLetter { get; set; }

        public Expression<Func<ProjectCommit, bool>> GetPredicate()
        {
            var predicate = PredicateBuilder.True<ProjectCommit>();

            if (!string.IsNullOrWhiteSpace(ProjectName))
            {
                // Name text is checked against both the primary and Alt name fields through a
                // single AndOrStringContains call; the keyword and description blocks below follow
                // the same pattern.
                ICollection<Expression<Func<ProjectCommit, string>>> fields = new List<Expression<Func<ProjectCommit, string>>>();
                fields.Add(e => e.ProjectBasicPart.Entity.Name);
                fields.Add(e => e.ProjectBasicPart.Entity.NameAlt);

                predicate = predicate.AndOrStringContains(fields, ProjectName);
            }

            if (!string.IsNullOrWhiteSpace(ProjectKeywords))
            {
                ICollection<Expression<Func<ProjectCommit, string>>> fields = new List<Expression<Func<ProjectCommit, string>>>();
                fields.Add(e => e.ProjectBasicPart.Entity.KeyWords);
                fields.Add(e => e.ProjectBasicPart.Entity.KeyWordsAlt);
                predicate = predicate.AndOrStringContains(fields, ProjectKeywords);
            }

            if (!string.IsNullOrWhiteSpace(ProjectDescription))
            {
                ICollection<Expression<Func<ProjectCommit, string>>> fields = new List<Expression<Func<ProjectCommit, string>>>();
                fields.Add(e => e.ProjectBasicPart.Entity.Description);
                fields.Add(e => e.ProjectBasicPart.Entity.DescriptionAlt);
                predicate = predicate.AndOrStringContains(fields, ProjectDescription);
            }

            if (ProjectTypeId.HasValue)
            {
                // The nullable ProjectTypeId is passed as is, and this call only runs when it has
                // a value.
                predicate = predicate.AndEquals<ProjectCommit, int>(e => e.ProjectBasicPart.Entity.ProjectTypeId, ProjectTypeId);
            }

            if (OrganizationLotId.HasValue)
            {
                predicate = predicate.AndEquals<ProjectCommit, int>(e => e.ProjectBasicPart.Entity.OrganizationLotId, OrganizationLotId);
            }

            if (LotNumber.HasValue)
            {
                // The lambda captures this DTO, so LotNumber.Value is read when the expression is
                // evaluated or translated, not at this point; changing LotNumber afterwards
                // changes the filter.
                predicate = predicate.And(e => e.Lot.Number == LotNumber.Value);
            }

            // For example, ProjectName "solar" with ProjectTypeId 3 gives true AND the name check
            // for "solar" AND type id equals 3.
            return predicate;
        }
    }
}
