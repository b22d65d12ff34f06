/*
 * Looks up one Ems.Doc by an optional id through the injected EmsDbContext, returning null when no
 * id is given or no row matches.
 */
using System.Linq;

namespace LanriZa.Integrations.EmsIntegration
{
    public class DocService
    {
        private readonly EmsDbContext context;

        public DocService(EmsDbContext context)
        {
            this.context = context;
        }

        public Ems.Doc Get(int? id)
        {
            if (!id.HasValue)
            {
                return null;
            }

            return context.Docs.SingleOrDefault(e => e.Id == id);
        }
    }
}
