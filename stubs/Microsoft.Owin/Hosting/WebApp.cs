// Stand-in for Katana's WebApp (Microsoft.Owin.Hosting): WebApp.Start<TStartup>(url) builds the
// pipeline with TStartup.Configuration(IAppBuilder) and serves it over System.Net.HttpListener at url
// (e.g. "http://*:8080/viewer/"; the path of url becomes the request PathBase). Disposing the result
// stops the server.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Owin.Builder;
using Microsoft.Owin.Host.HttpListener;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            var configuration = typeof(TStartup).GetMethod("Configuration", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(IAppBuilder) }, null);
            if (configuration == null)
                throw new MissingMethodException(typeof(TStartup).FullName, "Configuration(IAppBuilder)");
            var builder = new AppBuilder();
            configuration.Invoke(Activator.CreateInstance(typeof(TStartup)), new object[] { builder });
            var app = (Func<IDictionary<string, object>, Task>)builder.Build(typeof(Func<IDictionary<string, object>, Task>));
            return OwinHttpListener.Start(url, app);
        }
    }
}
