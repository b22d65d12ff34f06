namespace LanriZa.Infrastructure.Owin
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Http.Controllers;
    using System.Web.Http.Routing;

    /// <summary>
    /// Поставщик маршрутов для контроллеров.
    /// </summary>
    public class CustomDirectRouteProvider : DefaultDirectRouteProvider
    {
        /// <summary>
        /// Получает фабрики маршрута.
        /// </summary>
        /// <returns>
        /// Фабрики маршрута.
        /// </returns>
        protected override IReadOnlyList<IDirectRouteFactory> GetActionRouteFactories(HttpActionDescriptor actionDescriptor)
        {
            // Mono reports an inherited attribute once per level of the hierarchy; equal copies count once.
            return actionDescriptor.GetCustomAttributes<IDirectRouteFactory>(inherit: true).Distinct().ToList();
        }
    }
}
