/*
 * Serves the attribute-routed Web API controllers over a plain HttpListener with no separate host.
 * Start builds the pipeline and opens the listener. A background loop then passes each incoming
 * context to Handle, which copies the request into an HttpRequestMessage, runs it through the
 * in-memory HttpServer and copies the status, headers and body back. Main prints the address and
 * keeps the process alive.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace order_hub_ionic_windows_app
{
    public static class Program
    {
        public static void Main()
        {
            Console.WriteLine("Listening on " + Start());
            // Start returns once the loop runs on a background task, so the main thread must block
            // or the process would exit.
            Thread.Sleep(Timeout.Infinite);
        }

        // Hosts the Web API controllers on an HttpListener at the configured address.
        public static string Start()
        {
            var config = new HttpConfiguration();
            config.MapHttpAttributeRoutes();
            var server = new HttpMessageInvoker(new HttpServer(config));

            var address = ConfigurationManager.AppSettings["address"];
            var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            Task.Run(async () =>
            {
                // Handle is awaited before the next GetContextAsync, so requests are served one at
                // a time in arrival order.
                while (true)
                {
                    await Handle(server, await listener.GetContextAsync());
                }
            });
            return address;
        }

        private static async Task Handle(HttpMessageInvoker server, HttpListenerContext context)
        {
            try
            {
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url)
                {
                    Content = new StreamContent(context.Request.InputStream)
                };
                foreach (var name in context.Request.Headers.AllKeys)
                {
                    var values = context.Request.Headers.GetValues(name);
                    // The request refuses headers such as Content-Type because they belong to the
                    // content, so they are retried on the content headers.
                    if (!request.Headers.TryAddWithoutValidation(name, values))
                    {
                        request.Content.Headers.TryAddWithoutValidation(name, values);
                    }
                }

                var response = await server.SendAsync(request, CancellationToken.None);
                var body = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync();
                context.Response.StatusCode = (int)response.StatusCode;
                foreach (var header in response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers))
                {
                    // The length is taken from the bytes actually read and is set through
                    // ContentLength64 below.
                    if (header.Key != "Content-Length")
                    {
                        context.Response.AddHeader(header.Key, string.Join(", ", header.Value));
                    }
                }
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            finally
            {
                // Closing in finally sends the response even after an exception, so the client is
                // not left waiting.
                context.Response.Close();
            }
        }
    }
}
