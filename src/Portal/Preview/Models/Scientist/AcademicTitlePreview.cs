/*
 * Splits a scientist's academic titles into current ones and occupied ones, held as two separate
 * sequences.
 */
using System.Collections.Generic;

namespace LanriZa.Portal.Preview.Models.Scientist
{
    public class AcademicTitlePreview
    {
        public IEnumerable<ScientistAcademicTitlePreview> ScientistAcademicTitlePreviews { get; set; }
        public IEnumerable<ScientistAcademicTitlePreview> ScientistOccupiedAcademicTitlePreviews { get; set; }

        /// <summary>
        /// Both lists start empty, so a new instance never exposes null collections.
        /// </summary>
        public AcademicTitlePreview()
        {
            ScientistAcademicTitlePreviews = new List<ScientistAcademicTitlePreview>();
            ScientistOccupiedAcademicTitlePreviews = new List<ScientistAcademicTitlePreview>();
        }
    }
}
