/*
 * Pairs a scientist's name with faculty names; the constructor starts the list empty rather than
 * null.
 */
using System.Collections.Generic;

namespace LanriZa.Lots.ScientistModule.Dtos
{
    public class ScientistFacultiesDto
    {
        public string ScientistName { get; set; }

        public List<string> FacultiesNames { get; set; }

        public ScientistFacultiesDto()
        {
            FacultiesNames = new List<string>();
        }
    }
}
