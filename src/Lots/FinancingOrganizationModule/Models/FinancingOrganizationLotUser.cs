/*
 * Lot user type for financing organization lots; it adds nothing to LotUser.
 */
using LanriZa.AuthorizedRepresentative;

namespace LanriZa.Lots.FinancingOrganizationModule.Models {
    public class FinancingOrganizationLotUser : LotUser {
        public FinancingOrganizationLotUser() {
        }
    }
}
