/*
 * Holds the criteria of a scientist search and turns them into one Entity Framework filter over
 * ScientistCommit. GetPredicate starts from an always-true predicate and ANDs in one condition for
 * each criterion that is set, reaching into the commit's basic part, other part, lot, academic
 * title parts and academic rank parts. Text criteria go through the string helpers of
 * Infrastructure.Linq; the others are lambdas that EF translates to SQL. The active-state
 * condition is added in every call.
 */
namespace LanriZa.ScientistModule.Dtos
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Linq;
    using System.Linq.Expressions;

    using AbInfrastructure.EntityData.Models;

    using Infrastructure.Linq;

    /// <summary>
    /// The scientist filter dto.
    /// </summary>
    public class ScientistFilterDto
    {
        /// <summary>
        /// Gets or sets the offset.
        /// </summary>
        public int Offset { get; set; }

        /// <summary>
        /// Gets or sets the limit.
        /// </summary>
        public int Limit { get; set; }

        /// <summary>
        /// Gets or sets the scientist name.
        /// </summary>
        public string ScientistName { get; set; }

        /// <summary>
        /// Gets or sets the uic.
        /// </summary>
        public string Uic { get; set; }

        /// <summary>
        /// Gets or sets the scientist keywords.
        /// </summary>
        public string ScientistKeywords { get; set; }

        /// <summary>
        /// Gets or sets the organization lot id.
        /// </summary>
        public int? OrganizationLotId { get; set; }

        /// <summary>
        /// Gets or sets the research area id.
        /// </summary>
        public int? ResearchAreaId { get; set; }

        /// <summary>
        /// Gets or sets the lot number.
        /// </summary>
        public int? LotNumber { get; set; }

        /// <summary>
        /// Gets or sets the first letter.
        /// </summary>
        public string FirstLetter { get; set; }

        /// <summary>
        /// Gets or sets the gender id.
        /// </summary>
        public int? GenderId { get; set; }

        /// <summary>
        /// Gets or sets the academic title id.
        /// </summary>
        public int? AcademicTitleId { get; set; }

        /// <summary>
        /// Gets or sets the academic rank id.
        /// </summary>
        public int? AcademicRankId { get; set; }

        /// <summary>
        /// Gets or sets the show inactive.
        /// </summary>
        public bool ShowInactive { get; set; }

        /// <summary>
        /// Gets or sets the age from.
        /// </summary>
        public int? AgeFrom { get; set; }

        /// <summary>
        /// Gets or sets the age to.
        /// </summary>
        public int? AgeTo { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to search in occupied academic titles.
        /// </summary>
        public bool SearchInOccupiedAcademicTitle { get; set; }

        public int? AcademicRankTypeId { get; set; }

        public int? AcademicDegreeTypeId { get; set; }

        public ICollection<int?> OrganizationLotIds { get; set; }

        /// <summary>
        /// Get-only and initialized to true, so it is true on every instance.
        /// </summary>
        public bool IsRnd { get; } = true;

        public ScientistFilterDto()
        {
            // Starts the lot id collection empty rather than null, so callers can add to it
            // straight away.
            OrganizationLotIds = new List<int?>();
        }


        /// <summary>
        /// The get predicate.
        /// </summary>
        /// <returns>
        /// The <see cref="Expression"/>.
        /// </returns>
        public Expression<Func<ScientistCommit, bool>> GetPredicate()
        {
            // All conditions are joined with And, so a commit must meet every criterion that is
            // set. The lambdas capture this dto, so the values they use are read when EF
            // translates the query; changing the dto before the query runs changes the filter.
            var resultPredicate = PredicateBuilder.True<ScientistCommit>();

            // Null, empty and whitespace-only text adds no condition; the same test guards
            // keywords and UIC.
            if (!string.IsNullOrWhiteSpace(ScientistName))
            {
                var expressions = new List<Expression<Func<ScientistCommit, string>>>
                                      {
                                          e => e.ScientistBasicPart.Entity.Name,
                                          e => e.ScientistBasicPart.Entity.NameAlt
                                      };

                // Both the name and the alternate name are passed, so the search text can match
                // either field.
                resultPredicate = resultPredicate.AndOrStringContainsSeparate(expressions, ScientistName);
            }

            if (!string.IsNullOrWhiteSpace(ScientistKeywords))
            {
                var expressions = new List<Expression<Func<ScientistCommit, string>>>
                {
                    e => e.ScientistOtherPart.Entity.KeyWords,
                    e => e.ScientistOtherPart.Entity.KeyWordsAlt
                };

                resultPredicate = resultPredicate.AndOrStringContains(expressions, ScientistKeywords);
            }

            if (!string.IsNullOrWhiteSpace(Uic))
            {
                resultPredicate = resultPredicate.AndStringContains(e => e.ScientistBasicPart.Entity.Uic, Uic);
            }

            if (LotNumber.HasValue)
            {
                resultPredicate = resultPredicate.And(e => e.Lot.Number == LotNumber.Value);
            }

            if (GenderId.HasValue)
            {
                resultPredicate = resultPredicate.And(e => e.ScientistBasicPart.Entity.GenderId == GenderId);
            }

            // The branches cover title with organization, title only, and organization only;
            // neither set adds nothing. The combined case must come first because each else-if
            // below handles one value alone. Each branch uses a single Any, so one title part must
            // meet every test at once. For example, AcademicTitleId 3 with OrganizationLotId 7
            // needs one part with title 3 at lot 7, not title 3 on one part and lot 7 on another.
            if (AcademicTitleId.HasValue && OrganizationLotId.HasValue)
            {
                // When SearchInOccupiedAcademicTitle is true, the IsCurrent test is dropped and
                // past title parts count too. When it is false, the default, only parts flagged
                // current match. The same switch applies in all three branches.
                if (SearchInOccupiedAcademicTitle)
                {
                    // An organization matches when it equals either the part's organization lot or
                    // its faculty lot.
                    resultPredicate = resultPredicate.And(
                        e => e.ScientistAcademicTitleParts.Any(
                            s => s.Entity.AcademicTitleId == AcademicTitleId &&
                                (s.Entity.OrganizationLotId == OrganizationLotId || s.Entity.OrganizationFacultyLotId == OrganizationLotId)));
                }
                else
                {
                    resultPredicate = resultPredicate.And(
                        e => e.ScientistAcademicTitleParts.Any(s => s.Entity.IsCurrent &&
                            s.Entity.AcademicTitleId == AcademicTitleId &&
                            (s.Entity.OrganizationLotId == OrganizationLotId || s.Entity.OrganizationFacultyLotId == OrganizationLotId)));
                }
            }
            else if (AcademicTitleId.HasValue)
            {
                if (SearchInOccupiedAcademicTitle)
                {
                    resultPredicate = resultPredicate.And(
                        e => e.ScientistAcademicTitleParts.Any(s => s.Entity.AcademicTitleId == AcademicTitleId));
                }
                else
                {
                    resultPredicate = resultPredicate.And(
                        e => e.ScientistAcademicTitleParts.Any(s => s.Entity.IsCurrent && s.Entity.AcademicTitleId == AcademicTitleId));
                }
            }
            else if (OrganizationLotId.HasValue)
            {
                if (SearchInOccupiedAcademicTitle)
                {
                    resultPredicate = resultPredicate.And(
                        e => e.ScientistAcademicTitleParts.Any(s => s.Entity.OrganizationLotId == OrganizationLotId
                                                                        || s.Entity.OrganizationFacultyLotId == OrganizationLotId));
                }
                else
                {
                    resultPredicate = resultPredicate.And(
                        e => e.ScientistAcademicTitleParts.Any(s => s.Entity.IsCurrent && (s.Entity.OrganizationLotId == OrganizationLotId
                                                                                               || s.Entity.OrganizationFacultyLotId == OrganizationLotId)));
                }
            }

            // Rank parts are tested without any current-state or organization condition, so any
            // rank part of the commit matches.
            if (AcademicRankId.HasValue)
            {
                resultPredicate = resultPredicate.And(
                    e => e.ScientistAcademicRankParts.Any(s => s.Entity.AcademicRankId == AcademicRankId));
            }

            // This is a separate Any over the title parts, so the research area may come from a
            // different title part than the one matched above. It also ignores IsCurrent.
            if (ResearchAreaId.HasValue)
            {
                resultPredicate = resultPredicate.And(
                    e => e.ScientistAcademicTitleParts.Any(s => s.Entity.ResearchAreaId == ResearchAreaId));
            }


            // Each bound becomes a birth-date cutoff counted back from now and compared by
            // calendar day. With AgeFrom 30 and AgeTo 40, the birth date must be on or before the
            // day 30 years ago and on or after the day 40 years ago. An unset bound still computes
            // a date from zero years, but the conditional inside the expression replaces its test
            // with true.
            if (AgeFrom.HasValue || AgeTo.HasValue)
            {
                // DateTime.Now is read once, in the local time of the running machine, when
                // GetPredicate runs. A predicate kept for later use keeps these cutoffs.
                DateTime? validDateFrom = DateTime.Now.AddYears(AgeFrom.HasValue ? -AgeFrom.Value : 0);
                DateTime? validDateTo = DateTime.Now.AddYears(AgeTo.HasValue ? -AgeTo.Value : 0);

                resultPredicate = resultPredicate.And(
                        e => (AgeFrom.HasValue ? DbFunctions.TruncateTime(e.ScientistBasicPart.Entity.BirthDate) <= DbFunctions.TruncateTime(validDateFrom) : true) &&
                             (AgeTo.HasValue ? DbFunctions.TruncateTime(e.ScientistBasicPart.Entity.BirthDate) >= DbFunctions.TruncateTime(validDateTo) : true));
            }

            // Always added. With ShowInactive false only active scientists pass, and with true
            // only inactive ones pass, because IsActive must equal the negated flag. No setting
            // returns both.
            resultPredicate = resultPredicate.And(e => e.ScientistBasicPart.Entity.IsActive.Equals(!ShowInactive));

            return resultPredicate;
        }
    }
}
