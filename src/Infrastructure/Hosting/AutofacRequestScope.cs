using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Dependencies;
using System.Web.Http.Hosting;
using Autofac;
using Autofac.Core.Lifetime;

namespace LanriZa.Infrastructure.Hosting
{
    /// <summary>
    /// Web API dependency scope over an Autofac lifetime scope.
    /// </summary>
    public class AutofacDependencyScope : IDependencyScope
    {
        public AutofacDependencyScope(ILifetimeScope scope)
        {
            Scope = scope;
        }

        public ILifetimeScope Scope { get; }

        public object GetService(Type serviceType) => Scope.ResolveOptional(serviceType);

        public IEnumerable<object> GetServices(Type serviceType) =>
            ((IEnumerable<object>)Scope.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType))).ToList();

        public void Dispose() => Scope.Dispose();
    }

    /// <summary>
    /// Dependency resolver whose scopes carry Autofac's request tag, so InstancePerRequest registrations resolve.
    /// </summary>
    public class AutofacDependencyResolver : AutofacDependencyScope, IDependencyResolver
    {
        public AutofacDependencyResolver(ILifetimeScope container) : base(container)
        {
        }

        public IDependencyScope BeginScope() =>
            new AutofacDependencyScope(Scope.BeginLifetimeScope(MatchingScopeLifetimeTags.RequestLifetimeScopeTag));

        /// <summary>
        /// Opens the request's scope with the HttpRequestMessage registered in it (the user context is read from it).
        /// </summary>
        public IDependencyScope BeginScope(HttpRequestMessage request) =>
            new AutofacDependencyScope(Scope.BeginLifetimeScope(MatchingScopeLifetimeTags.RequestLifetimeScopeTag,
                builder => builder.RegisterInstance(request).ExternallyOwned()));
    }

    /// <summary>
    /// First handler of the pipeline: gives each request its own scope before any controller is resolved.
    /// </summary>
    public class RequestScopeHandler : DelegatingHandler
    {
        private readonly AutofacDependencyResolver resolver;

        public RequestScopeHandler(AutofacDependencyResolver resolver)
        {
            this.resolver = resolver;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var scope = resolver.BeginScope(request);
            request.Properties[HttpPropertyKeys.DependencyScope] = scope;
            request.RegisterForDispose(scope);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
