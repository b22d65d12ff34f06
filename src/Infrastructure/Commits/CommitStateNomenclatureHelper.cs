/*
 * Extension method that maps a CommitState to a display label, already wrapped in parentheses with
 * a leading space so it can be appended straight after a name.
 */
using AbInfrastructure.Register;

namespace LanriZa.Infrastructure.Commits
{
    public static class CommitStateNomenclatureHelper
    {
        public static string GetStateName(this CommitState state)
        {
            // Any state not listed below keeps this empty string.
            string stateName = "";

            switch (state)
            {
                case CommitState.Tentative:
                    stateName = " (Чернова)";
                    break;
                case CommitState.Invalidated:
                    stateName = " (Заличена)";
                    break;
                case CommitState.Actual:
                    stateName = " (Актуално състояние)";
                    break;
                case CommitState.ActualBeingModified:
                    stateName = " (Актуално в процес на промяна)";
                    break;
                case CommitState.Historic:
                    stateName = " (История)";
                    break;
                // These three states share one label.
                case CommitState.Current:
                case CommitState.BeingModified:
                case CommitState.ReadyForApproval:
                    stateName = " (В процес на промяна)";
                    break;
            }

            return stateName;
        }
    }
}
