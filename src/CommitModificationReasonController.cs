/*
 * Exposes the shared nomenclature endpoints for CommitModificationReason entries under
 * api/Nomenclature/CommitModificationReason by handing the context and view-order service to the
 * base controller.
 */
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.Infrastructure;
using LanriZa.Nomenclatures;
using System.Web.Http;

namespace LanriZa
{
	[RoutePrefix("api/Nomenclature/CommitModificationReason")]
	public class CommitModificationReasonController : NomenclatureController<CommitModificationReason>
	{
		public CommitModificationReasonController(RisDbContext context, IViewOrderService<CommitModificationReason> viewOrderService)
: base(context, viewOrderService)
		{

		}
	}
}
