/*
 * Reads and writes evaluation reports through the RisDbContext: filtered listing, loading one
 * report with its indexes and organization name, creating a draft with one empty index per index
 * type, editing its basic data and index values, and marking it submitted. Organization data is
 * not joined directly; it is looked up by lot id among organization commits in the Consistent or
 * Approved state. Add and UpdateBasic first reject a second report for the same organization lot,
 * department and year.
 */
using LanriZa.EvaluationModule.Dtos;
using LanriZa.EvaluationModule.Enums;
using LanriZa.EvaluationModule.Models;
using LanriZa.EvaluationModule.Nomenclatures.Models;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Nomenclatures.Models;
using LanriZa.OrganizationModule;
using LanriZa.OrganizationModule.Models;
using System.Data.Entity;
using System.Linq;
using AbInfrastructure.Register;

namespace LanriZa.EvaluationModule
{
    public class EvaluationReportService
    {
        private readonly RisDbContext context;

        private readonly DomainValidator validator;

        public EvaluationReportService(RisDbContext context, DomainValidator validator)
        {
            this.context = context;
            this.validator = validator;
        }

        /// <summary>
        /// Builds a deferred query. Each text filter below adds a further Where, so giving both
        /// OrganizationName and Uic keeps only reports whose lot matches both.
        /// </summary>
        public IQueryable<EvaluationReport> GetFiltered(EvaluationReportFilterDto filter)
        {
            var result = context.EvaluationReports
                .Include(e => e.Basic.Department)
                .Include(e => e.Basic.ScienceArea)
                .Where(filter.GetPredicate());

            if (!string.IsNullOrWhiteSpace(filter.OrganizationName))
            {
                // Matching is a trimmed, case-insensitive substring test, so "abc" matches an
                // organization named " XABCY ". Commits in other states are ignored.
                var fromQuery = context.OrganizationCommits
                    .Include(e => e.OrganizationBasicPart)
                    .Include(e => e.OrganizationBasicPart.Entity)
                    .Where(e => e.OrganizationBasicPart.Entity.Name.Trim().ToLower().Contains(filter.OrganizationName.Trim().ToLower()) &&
                        (e.State == CommitState.Consistent || e.State == CommitState.Approved));

                // The lot ids are loaded into memory here so the report query can use them as a
                // Contains list.
                var ids = fromQuery.Select(f => f.LotId).ToList();

                result = result.Where(e => ids.Contains(e.Basic.OrganizationLotId));
            }

            if (!string.IsNullOrWhiteSpace(filter.Uic))
            {
                var fromQuery = context.OrganizationCommits
                    .Include(e => e.OrganizationBasicPart)
                    .Include(e => e.OrganizationBasicPart.Entity)
                    .Where(e => e.OrganizationBasicPart.Entity.Uic.Trim().ToLower().Contains(filter.Uic.Trim().ToLower()) &&
                        (e.State == CommitState.Consistent || e.State == CommitState.Approved));

                var ids = fromQuery.Select(f => f.LotId).ToList();

                result = result.Where(e => ids.Contains(e.Basic.OrganizationLotId));
            }

            // Newest submission comes first.
            return result.OrderByDescending(e => e.SubmissionDate);
        }

        public EvaluationReport GetById(int id)
        {
            var result = context.EvaluationReports
                .Include(e => e.Basic.Department)
                .Include(e => e.Basic.ScienceArea)
                .Include(e => e.Indexes)
                .Include(e => e.Indexes.Select(t => t.Type))
                .Where(e => e.Id == id)
                .Single();

            // Single requires exactly one Consistent or Approved commit for the report's lot, and
            // throws on none or several.
            var commit = context.OrganizationCommits
                .Include(e => e.OrganizationBasicPart)
                .Include(e => e.OrganizationBasicPart.Entity)
                .Where(e => e.LotId == result.Basic.OrganizationLotId &&
                (e.State == CommitState.Consistent || e.State == CommitState.Approved))
                .Single();

            // Organization is filled in memory from the commit, giving the caller the lot id and
            // name without a stored relation.
            result.Basic.Organization = new EvaluationOrganizationDto
            {
                Id = commit.LotId,
                Name = commit.OrganizationBasicPart.Entity.Name
            };

            return result;
        }

        public EvaluationReport Add(EvaluationReportBasic model,int userId)
        {
            // Passing false means every existing report counts as a possible duplicate.
            CheckIfReportExist(model, false);

            var entity = new EvaluationReport 
            {
                SubmissionDate = System.DateTime.Now,
                State = EvaluationReportState.Draft,
                PublicUserId = userId
            };

            // The report is saved first so the database assigns its Id, which the basic part then
            // reuses as its own key.
            context.EvaluationReports.Add(entity);
            context.SaveChanges();

            var basic = new EvaluationReportBasic
            {
                Id = entity.Id,
                OrganizationLotId = model.OrganizationLotId,
                DepartmentId = model.DepartmentId,
                ScienceAreaId = model.ScienceAreaId,
                Year = model.Year
            };

            entity.Basic = basic;

            // One empty index is created for every index type, in the order of criterion and then
            // view order.
            var types = context.EvaluationIndexTypes.OrderBy(e => (int)e.Criterion).ThenBy(e => e.ViewOrder).ToList();

            for (int i = 0; i < types.Count; i++)
            {
                var type = types[i];

                var item = new EvaluationIndex 
                { 
                    EvaluationReportId = entity.Id, 
                    Type = type 
                };

                context.EvaluationIndexes.Add(item);
            }

            context.SaveChanges();
            return entity;
        }

        public void UpdateBasic(EvaluationReportBasic model)
        {
            CheckIfReportExist(model, true);
            
            var entity = context.EvaluationReportBasics.Single(e => e.Id == model.Id);

            entity.OrganizationLotId = model.OrganizationLotId;
            entity.DepartmentId = model.DepartmentId;
            entity.ScienceAreaId = model.ScienceAreaId;
            entity.Year = model.Year;
        }

        public void UpdateIndexes(System.Collections.Generic.List<EvaluationIndex> list)
        {
            // The report is taken from the first item, so all items are expected to belong to one
            // report.
            var reportId = list[0].EvaluationReportId;

            var originalItems = context.EvaluationIndexes.Where(e => e.EvaluationReportId == reportId).ToList();

            // Only items whose Value differs from the stored one are copied onto the tracked
            // entity. Each item's Id must match exactly one stored index of that report, or Single
            // throws.
            foreach (var item in list.Where(e => e.Value != originalItems.Single(l => l.Id == e.Id).Value).ToList())
            {
                context.SetValues(originalItems.Single(e => e.Id == item.Id), item);
            }
        }

        public EvaluationReport Save(int id)
        {
            // Marks the report Submitted, then reloads it through GetById so the result carries
            // its indexes and organization name.
            context.EvaluationReports.Single(e => e.Id == id).State = EvaluationReportState.Submitted;
            context.SaveChanges();

            return GetById(id);
        }

        private void CheckIfReportExist(EvaluationReportBasic model, bool isUpdate)
        {
            // On update the report's own Id is excluded, so re-saving unchanged basic data passes.
            // Example: a report for lot 5, department 2 and some year blocks any other report with
            // those same three values.
            var exist = context.EvaluationReports.Any(e => (isUpdate ? e.Id != model.Id : true) &&
                e.Basic.OrganizationLotId == model.OrganizationLotId && e.Basic.DepartmentId.Value == model.DepartmentId.Value && e.Basic.Year == model.Year);

            if (exist)
            {
                validator.ThrowErrorMessage(SystemErrorCode.EvaluationReport_Exist);
            }
        }
    }
}
