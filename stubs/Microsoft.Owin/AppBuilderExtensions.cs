// Stand-in for Katana's IAppBuilder extensions Use(Func<IOwinContext, Func<Task>, Task>) and
// Map(string, Action<IAppBuilder>) (Microsoft.Owin), written from the project's Startup classes.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class AppBuilderExtensions
    {
        /// <summary>Adds an inline middleware; calling next runs the rest of the pipeline.</summary>
        public static IAppBuilder Use(this IAppBuilder app, Func<IOwinContext, Func<Task>, Task> handler)
        {
            return app.Use(new Func<AppFunc, AppFunc>(next => env => handler(new OwinContext(env), () => next(env))));
        }

        /// <summary>
        /// Requests whose path is pathMatch or starts with pathMatch + "/" (ignoring case) go to the
        /// branch built by configuration, with pathMatch moved from the path to the path base;
        /// other requests go on down this pipeline.
        /// </summary>
        public static IAppBuilder Map(this IAppBuilder app, string pathMatch, Action<IAppBuilder> configuration)
        {
            var branchBuilder = app.New();
            configuration(branchBuilder);
            var branch = (AppFunc)branchBuilder.Build(typeof(AppFunc));

            return app.Use(new Func<AppFunc, AppFunc>(next => async env =>
            {
                var path = env[OwinKeys.RequestPath] as string ?? "";
                bool match = path.Equals(pathMatch, StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith(pathMatch + "/", StringComparison.OrdinalIgnoreCase);
                if (!match)
                {
                    await next(env).ConfigureAwait(false);
                    return;
                }
                var pathBase = env[OwinKeys.RequestPathBase] as string ?? "";
                env[OwinKeys.RequestPathBase] = pathBase + path.Substring(0, pathMatch.Length);
                env[OwinKeys.RequestPath] = path.Substring(pathMatch.Length);
                try
                {
                    await branch(env).ConfigureAwait(false);
                }
                finally
                {
                    env[OwinKeys.RequestPathBase] = pathBase;
                    env[OwinKeys.RequestPath] = path;
                }
            }));
        }
    }
}
