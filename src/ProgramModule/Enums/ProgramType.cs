namespace LanriZa.ProgramModule.Enums
{
    using System.ComponentModel;

    /// <summary>
    /// The Description for National differs in wording from its summary; code that reads the
    /// attribute gets the Description text.
    /// </summary>
    public enum ProgramType
    {
        /// <summary>
        /// Международни програми.
        /// </summary>
        [Description("Международна програма")]
        International = 1,

        /// <summary>
        /// Национални програми.
        /// </summary>
        [Description("Програма, финансирана от държавата")]
        National = 2,
    }
}
