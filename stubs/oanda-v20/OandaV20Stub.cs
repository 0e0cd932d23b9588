// A stand-in for the OANDA v20 REST server, which can't be had here; not OANDA's code. It serves
// the latest snapshot in books.json at or before the time asked. Args: <prefix> <token> [books.json]
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace oanda_v20 {
    public static class OandaV20Stub {

        public static void Main(string[] args) {
            Start(args[0], args[1], args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "books.json"));
            Console.WriteLine("OANDA v20 stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string prefix, string token, string booksPath) {
            var books = JsonNode.Parse(File.ReadAllText(booksPath));
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() => {
                try {
                    while (true) {
                        var context = listener.GetContext();
                        var (status, body) = Answer(context.Request, token, books);
                        context.Response.StatusCode = status;
                        context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body.ToJsonString()));
                        context.Response.Close();
                    }
                } catch (HttpListenerException) {
                    // closed
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static (int, JsonObject) Answer(HttpListenerRequest request, string token, JsonNode books) {
            // Only the one token given to Start is accepted here, unlike the OANDA v20 service,
            // which accepts any token it has issued.
            if (request.Headers["Authorization"] != "Bearer " + token) {
                return (401, new JsonObject { ["errorMessage"] = "Insufficient authorization to perform request." });
            }
            // Only the last two path segments are read, so any path ending in instrument and book
            // kind is served, unlike the v20 service, which serves books only under
            // /v3/instruments/.
            var parts = request.Url.AbsolutePath.Split('/'); // .../<instrument>/<kind>
            var time = request.QueryString["time"];
            var snapshot = (books[parts[^1]] as JsonArray)?
                .Where(book => (string)book["instrument"] == parts[^2] && (time == null || Time(book) <= DateTimeOffset.Parse(time)))
                .MaxBy(Time);
            if (snapshot == null) {
                return (404, new JsonObject { ["errorMessage"] = "No snapshot for " + request.Url });
            }
            return (200, new JsonObject { [parts[^1]] = snapshot.DeepClone() });
        }

        private static DateTimeOffset Time(JsonNode book) {
            return DateTimeOffset.Parse((string)book["time"]);
        }
    }
}
