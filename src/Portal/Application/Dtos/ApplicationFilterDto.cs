/*
 * Turns optional search criteria into one Entity Framework filter expression for applications with
 * a code. GetPredicate starts from an always-true predicate and ANDs in one clause for each
 * criterion that is set, so an empty filter matches every row. Limit and Offset default to 10 and
 * 0, but GetPredicate does not read them.
 */
using System;
using System.Linq.Expressions;
using AbInfrastructure.EntityData.Linq;
using LanriZa.Ems.Dtos;
using LanriZa.Portal.Application.Models;
using LanriZa.Portal.Application.Enums;


namespace LanriZa.Portal.Application.Dtos
{
    public class ApplicationFilterDto 
    {
        public ApplicationFilterDto()
        {
            Limit = 10;
            Offset = 0;
        }

        public int Limit { get; set; }

        public int Offset { get; set; }

        public string Code { get; set; }

        public DateTime? SubmissionDateFrom { get; set; }

        public DateTime? SubmissionDateTo { get; set; }

        public string ApplicantName { get; set; }

        public string ApplicantUin { get; set; }

        public ApplicationState? State { get; set; }

        public ApplicationType? Type { get; set; }


        /// <summary>
        /// The lambdas capture this object, so property values are read when the query runs, while
        /// the choice of clauses is fixed here. A property cleared after this call still keeps its
        /// clause.
        /// </summary>
        public Expression<Func<ApplicationWithCode, bool>> GetPredicate()
        {
            var predicate = PredicateBuilder.True<ApplicationWithCode>();

            if (!string.IsNullOrWhiteSpace(Code))
            {
                predicate = predicate.And(e => e.Code == Code);
            }

            if (SubmissionDateFrom.HasValue)
            {
                // TruncateTime drops the time part on both sides, so dates compare by day and a
                // submission at any hour of the To day still matches. It works only inside a LINQ
                // to Entities query, not in memory.
                predicate = predicate.And(e => System.Data.Entity.DbFunctions.TruncateTime(e.SubmissionDate) >= System.Data.Entity.DbFunctions.TruncateTime(SubmissionDateFrom.Value));
            }

            if (SubmissionDateTo.HasValue)
            {
                predicate = predicate.And(e => System.Data.Entity.DbFunctions.TruncateTime(e.SubmissionDate) <= System.Data.Entity.DbFunctions.TruncateTime(SubmissionDateTo.Value));
            }

            if (!string.IsNullOrWhiteSpace(ApplicantName))
            {
                // Name matches on a substring; Code and Uin must match exactly.
                predicate = predicate.And(e =>e.ApplicantName.Contains(ApplicantName));
            }

            if (!string.IsNullOrWhiteSpace(ApplicantUin))
            {
                predicate = predicate.And(e => e.ApplicantUin == ApplicantUin);
            }

            if (State.HasValue)
            {
                predicate = predicate.And(e => e.State == State.Value);
            }

            if (Type.HasValue)
            {
                predicate = predicate.And(e => e.Type == Type.Value);
            }



            return predicate;
        }
    }
}
