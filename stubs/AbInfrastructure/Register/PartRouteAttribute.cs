// Stand-in for the maker's register framework (AbInfrastructure.Register), which is not a served package.

using System;
using System.Web.Http;
using System.Web.Http.Routing;

namespace AbInfrastructure.Register
{
    /// <summary>
    /// The route of an action of the part controller bases, read by a direct route provider that
    /// looks at inherited attributes. It is allowed once per action, so an action a controller
    /// inherits unchanged yields its route once (Mono returns an inherited RouteAttribute, which
    /// may be repeated, twice).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    internal sealed class PartRouteAttribute : Attribute, IDirectRouteFactory
    {
        private readonly RouteAttribute route;

        public PartRouteAttribute(string template)
        {
            route = new RouteAttribute(template);
        }

        public string Template => route.Template;

        RouteEntry IDirectRouteFactory.CreateRoute(DirectRouteFactoryContext context)
        {
            return ((IDirectRouteFactory)route).CreateRoute(context);
        }
    }
}
