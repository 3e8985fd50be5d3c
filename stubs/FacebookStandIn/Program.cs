// Stand-in for facebook.com, which these machines can't reach. It serves static pages that carry
// only the markup the library looks up, over https on 127.0.0.1:8443 with a self-signed
// certificate made at start; Chromium is pointed at it by the flags in stubs/chromium-flags.
// A page is sites/<host>/<path>/index.html, or sites/<host>/<path>/<query>.html where the query
// picks the page. It checks no account and keeps no data: small scripts in the pages act.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace FacebookStandIn
{
    public static class Program
    {
        public const int Port = 8443;
        static WebApplication _App;
        static readonly object _Lock = new object();

        /// <summary>
        /// Serves until stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            Build().Run();
        }

        /// <summary>
        /// Starts the one instance of this process in the background; later calls do nothing.
        /// </summary>
        public static void Start()
        {
            lock (_Lock)
            {
                if (_App != null)
                    return;
                _App = Build();
                _App.StartAsync().Wait();
            }
        }

        static WebApplication Build()
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            var certificate = MakeCertificate();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, Port, l => l.UseHttps(certificate)));

            var app = builder.Build();
            app.Run(async context =>
            {
                var file = PageFile(context.Request);
                if (!File.Exists(file))
                {
                    context.Response.StatusCode = 404;
                    return;
                }
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.SendFileAsync(file);
            });
            return app;
        }

        static string PageFile(HttpRequest request)
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "sites", request.Host.Host.ToLowerInvariant(),
                request.Path.Value.ToLowerInvariant().Trim('/'));
            var query = Regex.Replace(request.QueryString.Value.ToLowerInvariant().TrimStart('?'), "[^a-z0-9_=.-]", "_");
            var byQuery = Path.Combine(folder, query + ".html");
            return query != "" && File.Exists(byQuery) ? byQuery : Path.Combine(folder, "index.html");
        }

        static X509Certificate2 MakeCertificate()
        {
            using (var key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=facebook.com", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
            }
        }
    }
}
