using System.Collections.Concurrent;
using System.Text;
using GalroBex.Models.HttpInceptor;
using GalroBex.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Newtonsoft.Json;

namespace GalroBex.Middleware
{
    /// <summary>
    /// The HTTP inceptor: while a tunnel's inceptor is on, each request to its hosts is sent to the
    /// server as HttpInceptor with the response's status.
    /// </summary>
    public class RequestTrackingMiddleware
    {
        /// <summary>
        /// Tunnel ids whose inceptor is on. Only the key is read, and the value is always true.
        /// </summary>
        public static ConcurrentDictionary<Guid, bool> trackedTunnels = new();

        private readonly RequestDelegate _next;

        public RequestTrackingMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // A request to an unknown host or to an untracked tunnel passes through unbuffered.
            if (!YarpService.allHost.TryGetValue(context.Request.Host.Host, out Guid tunnelId) || !trackedTunnels.ContainsKey(tunnelId))
            {
                await _next(context);
                return;
            }

            // Buffering lets the body be read here and then read again by the proxy.
            context.Request.EnableBuffering();
            using var reader = new StreamReader(context.Request.Body, Encoding.UTF8, false, 4096, leaveOpen: true);
            var request = new ReplayRequestModel
            {
                TunnelId = tunnelId,
                Method = context.Request.Method,
                Url = context.Request.GetDisplayUrl(),
                Headers = context.Request.Headers.ToDictionary(x => x.Key, x => x.Value.ToString()),
                Body = await reader.ReadToEndAsync()
            };
            // Rewound so the next handler gets the whole body.
            context.Request.Body.Position = 0;

            await _next(context);

            // Taken after the pipeline has run, so it is the status actually returned. A send
            // failure is swallowed by Send.
            request.StatusCode = context.Response.StatusCode;
            await SocketClientToWeb.Send("HttpInceptor", JsonConvert.SerializeObject(request));
        }
    }
}
