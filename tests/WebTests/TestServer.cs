using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Microsoft.Owin.Hosting;

namespace WebTests
{
    /// <summary>Starts a Startup class through WebApp.Start on 127.0.0.1 at a free port under /viewer/, as DICOMApp does.</summary>
    sealed class TestServer : IDisposable
    {
        readonly IDisposable _app;

        TestServer(IDisposable app, string baseUrl)
        {
            _app = app;
            BaseUrl = baseUrl;
        }

        public string BaseUrl { get; }

        public static TestServer Start<TStartup>()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var url = "http://127.0.0.1:" + port + "/viewer/";
            return new TestServer(WebApp.Start<TStartup>(url), url);
        }

        public HttpClient CreateClient(CookieContainer cookies = null)
        {
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip,
                AllowAutoRedirect = false,
                CookieContainer = cookies ?? new CookieContainer(),
            };
            return new HttpClient(handler) { BaseAddress = new Uri(BaseUrl) };
        }

        public void Dispose()
        {
            _app.Dispose();
        }
    }
}
