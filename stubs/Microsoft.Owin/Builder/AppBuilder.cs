// Stand-in for Katana's app builder (Microsoft.Owin): keeps the middleware list of a pipeline and
// composes it into one AppFunc. Written from what the project's Startup classes call.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Builder
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    internal sealed class AppBuilder : IAppBuilder
    {
        readonly List<Func<AppFunc, AppFunc>> _middlewares = new List<Func<AppFunc, AppFunc>>();

        public AppBuilder() : this(new Dictionary<string, object>())
        {
        }

        AppBuilder(IDictionary<string, object> properties)
        {
            Properties = properties;
        }

        public IDictionary<string, object> Properties { get; }

        public IAppBuilder Use(object middleware, params object[] args)
        {
            var m = middleware as Func<AppFunc, AppFunc>;
            if (m == null || (args != null && args.Length > 0))
                throw new NotSupportedException("Only Func<AppFunc, AppFunc> middleware without arguments is supported.");
            _middlewares.Add(m);
            return this;
        }

        public IAppBuilder New()
        {
            return new AppBuilder(Properties);
        }

        public object Build(Type returnType)
        {
            if (returnType != typeof(AppFunc))
                throw new NotSupportedException("Only " + typeof(AppFunc) + " can be built.");
            // Nothing answered the request: 404.
            AppFunc app = env =>
            {
                env[OwinKeys.ResponseStatusCode] = 404;
                return Task.FromResult(0);
            };
            for (int i = _middlewares.Count - 1; i >= 0; i--)
                app = _middlewares[i](app);
            return app;
        }
    }
}
