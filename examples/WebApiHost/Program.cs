// Example host of the LIAM Web API controller: does the Matrix42 web server's part and no more.
// Loads the platform's data file (Matrix42Data.xml beside the program) into the Matrix42 stand-in,
// maps the attribute routes into an in-memory HttpServer, sends the one request given on the
// command line and prints its status and body.
// Usage: WebApiHost VERB ROUTE [JSON-BODY]
//   e.g. WebApiHost POST api/LORDALIXLiamWebApi/encryptPassword '"secret"'
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Web.Http;

namespace WebApiHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: WebApiHost VERB ROUTE [JSON-BODY]");
                return 2;
            }
            using (var client = new HttpClient(CreateServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Matrix42Data.xml"))))
            {
                var request = new HttpRequestMessage(new HttpMethod(args[0].ToUpperInvariant()), "http://localhost/" + args[1].TrimStart('/'));
                if (args.Length > 2)
                    request.Content = new StringContent(args[2], Encoding.UTF8, "application/json");
                HttpResponseMessage response = client.SendAsync(request).Result;
                Console.WriteLine("{0} {1}", (int)response.StatusCode, response.StatusCode);
                Console.WriteLine(response.Content?.ReadAsStringAsync().Result);
                return response.IsSuccessStatusCode ? 0 : 1;
            }
        }

        /// <summary>The web server: the platform's data from the data file, the controller's attribute routes.</summary>
        public static HttpServer CreateServer(string dataFile)
        {
            Matrix42.StandIn.DataStore.Load(dataFile);
            // loads the controller's assembly, where Web API looks for controllers
            GC.KeepAlive(typeof(LORDALIX.LIAM.LiamM42WebApiController));
            var config = new HttpConfiguration();
            config.MapHttpAttributeRoutes();
            config.EnsureInitialized();
            return new HttpServer(config);
        }
    }
}
