// Stand-in for Owin.IAppBuilder (OWIN interface assembly), written from the project's Startup classes.
// A middleware given to Use is a Func<AppFunc, AppFunc>, where AppFunc is
// Func<IDictionary<string, object>, Task> over the OWIN environment.
using System;
using System.Collections.Generic;

namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>Values shared by the builder and its branches.</summary>
        IDictionary<string, object> Properties { get; }

        /// <summary>Adds a middleware (a Func&lt;AppFunc, AppFunc&gt;) to the end of the pipeline.</summary>
        IAppBuilder Use(object middleware, params object[] args);

        /// <summary>A new, empty builder sharing Properties, for a branch.</summary>
        IAppBuilder New();

        /// <summary>Composes the pipeline into an AppFunc (the only returnType supported).</summary>
        object Build(Type returnType);
    }
}
