/*
 * Groups a program's basic preview, its purpose and its list of priorities into one container that
 * holds data only.
 */
using LanriZa.Portal.Preview.Models.Program;
using LanriZa.ProgramModule.Models;
using System.Collections.Generic;

namespace LanriZa.Portal.Preview.Models
{
    public class ProgramPreview
    {
        public ProgramBasicPreview ProgramBasicPreview { get; set; }
        public ProgramPurpose ProgramPurpose { get; set; }
        public IEnumerable<ProgramPriority> ProgramPriorities { get; set; }
    }
}
