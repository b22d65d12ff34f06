/*
 * Collects the parts of a competition preview: its basic preview, application, assistance and
 * status, plus the sequence of people involved. It only carries data and has no logic.
 */
using LanriZa.CompetitionModule;
using LanriZa.CompetitionModule.Models;
using LanriZa.Portal.Preview.Models.Competition;
using System.Collections.Generic;

namespace LanriZa.Portal.Preview.Models
{
    public class CompetitionPreview
    {
        public CompetitionBasicPreview CompetitionBasicPreview { get; set; }
        public CompetitionApplication CompetitionApplication { get; set; }
        public CompetitionAssistance CompetitionAssistance { get; set; }
        public CompetitionStatus CompetitionStatus { get; set; }
        public IEnumerable<CompetitionPerson> CompetitionPeople { get; set; }
    }
}
