// Stand-in for Owin.IAppBuilder (OWIN interface assembly), written from the project's Startup classes.
// A middleware given to Use is a Func<AppFunc, AppFunc>, where AppFunc is
// Func<IDictionary<string, object>, Task> over the OWIN environment.
using System;

namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>Adds a middleware (a Func&lt;AppFunc, AppFunc&gt;) to the end of the pipeline.</summary>
        IAppBuilder Use(object middleware);

        /// <summary>A new, empty builder, for a branch.</summary>
        IAppBuilder New();

        /// <summary>Composes the pipeline into an AppFunc (the only returnType asked for).</summary>
        object Build(Type returnType);
    }
}
