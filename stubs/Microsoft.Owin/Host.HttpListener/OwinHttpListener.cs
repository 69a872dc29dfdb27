// Stand-in for Katana's HttpListener server (Microsoft.Owin.Host.HttpListener): turns each
// HttpListener request into an OWIN environment, runs the pipeline, then sends the response. The
// request body and the response body are buffered in memory, so middleware may still change the
// status code and headers after a later middleware has written the body (as the project's Startup
// classes do with the "Status" entry).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Owin.Host.HttpListener
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    internal sealed class OwinHttpListener : IDisposable
    {
        readonly System.Net.HttpListener _listener = new System.Net.HttpListener();
        readonly AppFunc _app;
        readonly string _pathBase;
        readonly CancellationTokenSource _stopping = new CancellationTokenSource();

        OwinHttpListener(string url, AppFunc app)
        {
            _app = app;
            if (!url.EndsWith("/")) url += "/";
            // "http://*:8080/viewer/" -> "/viewer"; the host part may be '*' or '+', which Uri rejects.
            int hostStart = url.IndexOf("://", StringComparison.Ordinal) + 3;
            _pathBase = url.Substring(url.IndexOf('/', hostStart)).TrimEnd('/');
            _listener.Prefixes.Add(url);
        }

        public static OwinHttpListener Start(string url, AppFunc app)
        {
            var server = new OwinHttpListener(url, app);
            server._listener.Start();
            Task.Run(server.AcceptLoop);
            return server;
        }

        async Task AcceptLoop()
        {
            while (!_stopping.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (_stopping.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Trace.TraceError("HttpListener: " + ex);
                    if (!_listener.IsListening) return;
                    continue;
                }
                var ignored = Task.Run(() => Process(context));
            }
        }

        async Task Process(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var env = await CreateEnvironment(request).ConfigureAwait(false);
                int status;
                try
                {
                    await _app(env).ConfigureAwait(false);
                    status = env[OwinKeys.ResponseStatusCode] is int ? (int)env[OwinKeys.ResponseStatusCode] : 200;
                }
                catch (Exception ex)
                {
                    Trace.TraceError("OWIN pipeline: " + ex);
                    status = 500;
                    env[OwinKeys.ResponseHeaders] = new HeaderDictionary();
                    env[OwinKeys.ResponseBody] = new MemoryStream();
                }
                var headers = (IDictionary<string, string[]>)env[OwinKeys.ResponseHeaders];
                var body = (MemoryStream)env[OwinKeys.ResponseBody];

                response.StatusCode = status;
                foreach (var header in headers)
                {
                    if (header.Value == null) continue;
                    // Taken from the buffered body below.
                    if (string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        response.ContentType = header.Value.Length > 0 ? header.Value[0] : null;
                        continue;
                    }
                    foreach (var value in header.Value)
                        response.Headers.Add(header.Key, value);
                }
                if (status != 204)
                {
                    response.ContentLength64 = body.Length;
                    if (body.Length > 0)
                        await response.OutputStream.WriteAsync(body.GetBuffer(), 0, (int)body.Length).ConfigureAwait(false);
                }
                response.Close();
            }
            catch (Exception ex)
            {
                Trace.TraceError("HttpListener response: " + ex);
                try { response.Abort(); } catch (Exception) { }
            }
        }

        async Task<IDictionary<string, object>> CreateEnvironment(HttpListenerRequest request)
        {
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            var pathBase = _pathBase;
            if (path.StartsWith(pathBase, StringComparison.OrdinalIgnoreCase))
            {
                pathBase = path.Substring(0, pathBase.Length);
                path = path.Substring(pathBase.Length);
            }

            var requestHeaders = new HeaderDictionary();
            foreach (string name in request.Headers.AllKeys)
                requestHeaders[name] = new[] { request.Headers.Get(name) };

            var requestBody = new MemoryStream();
            if (request.HasEntityBody)
            {
                // The whole request body is read into memory before the pipeline runs; Katana
                // hands the pipeline the listener's input stream instead.
                await request.InputStream.CopyToAsync(requestBody).ConfigureAwait(false);
                requestBody.Position = 0;
            }

            // Only these keys are set; unlike Katana's listener, there is no owin.CallCancelled,
            // owin.Version or local address entry.
            var env = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { OwinKeys.RequestMethod, request.HttpMethod },
                { OwinKeys.RequestScheme, request.Url.Scheme },
                { OwinKeys.RequestPathBase, pathBase },
                { OwinKeys.RequestPath, path },
                { OwinKeys.RequestQueryString, request.Url.Query.TrimStart('?') },
                { OwinKeys.RequestHeaders, requestHeaders },
                { OwinKeys.RequestBody, requestBody },
                { OwinKeys.ResponseStatusCode, 200 },
                { OwinKeys.ResponseHeaders, new HeaderDictionary() },
                { OwinKeys.ResponseBody, new MemoryStream() },
                { OwinKeys.RemoteIpAddress, request.RemoteEndPoint?.Address.ToString() },
            };
            return env;
        }

        public void Dispose()
        {
            _stopping.Cancel();
            try
            {
                _listener.Stop();
                _listener.Close();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
