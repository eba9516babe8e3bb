/*
 * Serves exactly one HTTP request on a free loopback port, from a task started in the constructor.
 * It records the request's path with its query and its body, then replies with the fixed status
 * and bytes. Received is stored before the response is sent, so it is set by the time the client
 * call returns. Dispose waits up to five seconds for that request before closing the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Norvavan.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 that answers one request with a fixed status and body, and keeps the body it was sent.
    /// </summary>
    internal sealed class FakeServer : IDisposable
    {
        private readonly HttpListener Listener = new HttpListener();
        private readonly Task Served;

        internal string Url { get; }
        internal string RequestPath { get; private set; }
        internal byte[] Received { get; private set; }

        internal FakeServer(HttpStatusCode status, byte[] reply)
        {
            Url = $"http://127.0.0.1:{FreePort()}";
            Listener.Prefixes.Add(Url + "/");
            Listener.Start();
            // Only one GetContext is made. Any request after the first gets no answer.
            Served = Task.Run(() =>
            {
                var context = Listener.GetContext();
                using (var body = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(body);
                    Received = body.ToArray();
                }
                RequestPath = context.Request.Url.PathAndQuery;
                context.Response.StatusCode = (int)status;
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            });
        }

        /// <summary>
        /// Port 0 lets the system pick a free port, and the probe is stopped so the listener can
        /// bind that port. Tests also use it as an address where nothing answers.
        /// </summary>
        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            // The bounded wait keeps a test whose request never arrived from hanging. Close then
            // ends the pending GetContext.
            Served.Wait(TimeSpan.FromSeconds(5));
            Listener.Close();
        }
    }
}
