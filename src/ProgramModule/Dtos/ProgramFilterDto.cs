using LanriZa.Infrastructure.Dtos;
using LanriZa.Infrastructure.Linq;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using LanriZa.ProgramModule.Models;

namespace LanriZa.ProgramModule.Dtos
{
    public class ProgramFilterDto
    {
        /// <summary>
        /// Пропускане на N записа
        /// </summary>
        public int Offset { set; get; }

        /// <summary>
        /// Върнат резултат до N количество
        /// </summary>
        public int Limit { set; get; }

        /// <summary>
        /// Име на програма
        /// </summary>
        public string ProgramName { get; set; }

        /// <summary>
        /// Начална дата период от
        /// </summary>
        public DateTime? StartDateFrom { get; set; }

        /// <summary>
        /// Начална дата период до
        /// </summary>
        public DateTime? StartDateTo { get; set; }

        /// <summary>
        /// Крайна дата период от
        /// </summary>
        public DateTime? EndDateFrom { get; set; }

        /// <summary>
        /// Крайна дата период до
        /// </summary>
        public DateTime? EndDateTo { get; set; }

        /// <summary>
        /// Буква от азбуката
        /// </summary>
        public string FirstLetter { get; set; }

        /// <summary>
        /// Уникален номер
        /// </summary>
        public int? LotNumber { get; set; }

        /// <summary>
        /// Starts from an always-true predicate, so an empty filter matches every commit.
        /// </summary>
        public Expression<Func<ProgramCommit, bool>> GetPredicate()
        {
            var result = Infrastructure.Linq.PredicateBuilder.True<ProgramCommit>();

            // An empty or whitespace-only name adds no condition.
            if (!string.IsNullOrWhiteSpace(ProgramName))
            {
                // The name is searched in both the main and the alternate program name.
                var queriesBindTo = new List<Expression<Func<ProgramCommit, string>>>
                {
                    (e => e.ProgramBasicPart.Entity.Name),
                    (e => e.ProgramBasicPart.Entity.NameAlt)
                };
                result = result.AndOrStringContains(queriesBindTo, ProgramName);
            }

            if (LotNumber.HasValue)
            {
                // LotNumber is compared with the lot's sequential number, not with its key.
                result = result.And(e => e.Lot.Number == LotNumber.Value);
            }
            return result;
        }
    }
}
