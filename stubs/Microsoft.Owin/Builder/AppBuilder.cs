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

        public IAppBuilder Use(object middleware)
        {
            _middlewares.Add((Func<AppFunc, AppFunc>)middleware);
            return this;
        }

        public IAppBuilder New()
        {
            return new AppBuilder();
        }

        public object Build(Type returnType)
        {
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
