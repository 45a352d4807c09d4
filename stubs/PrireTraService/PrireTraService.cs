// Stand-in for the prireTra service (accounting drafts API), for tests and local runs only.
// Listens on 127.0.0.1, keeps drafts in memory, checks the API key (header X-API-KEY) and
// validates new drafts. Endpoints (all under api/v1/duel/accounting-drafts):
//   POST  .                        create a draft (400 + ProblemDetails with errors), 201 + {"id": ...}
//   GET   .?pageSize=N             list drafts
//   GET   ./{id}, DELETE ./{id}    get / delete one draft (404 for an unknown id)
//   POST  ./{id}/set-as-completed  complete a draft (404 for an unknown id)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace WelreNex.MikroKasa.Stubs
{
    public sealed class PrireTraService : IDisposable
    {
        public const string API_KEY_HEADER = "X-API-KEY";
        private const string DRAFTS_PATH = "/api/v1/duel/accounting-drafts";
        private const string TIME_FORMAT = "yyyy-MM-ddTHH:mm:ss'Z'";
        private static readonly string[] s_vatRateTypes = { "BASIC", "REDUCED", "SECONDREDUCED", "ZERO", "UNDETERMINED", "EMPTY" };
        private static readonly string[] s_typeCash = { "UNDETERMINED", "INCOME", "DISPENSING" };

        private readonly List<JsonObject> m_drafts = new List<JsonObject>();
        private readonly string m_apiKey;
        private readonly HttpListener m_listener = new HttpListener();

        private PrireTraService(string apiKey)
        {
            m_apiKey = apiKey;
        }

        public int Port { get; private set; }

        public string Url
        {
            get { return "http://127.0.0.1:" + Port + "/"; }
        }

        /// <summary>Starts listening on 127.0.0.1:port; port 0 takes a free port.</summary>
        public static PrireTraService Start(int port, string apiKey)
        {
            PrireTraService service = new PrireTraService(apiKey);
            service.Port = port != 0 ? port : FindFreePort();
            service.m_listener.Prefixes.Add(service.Url);
            service.m_listener.Start();
            Task.Run(service.ListenAsync);
            return service;
        }

        public void Stop()
        {
            m_listener.Close();
        }

        public void Dispose()
        {
            Stop();
        }

        private static int FindFreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task ListenAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await m_listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    // One request at a time, so the draft list needs no lock.
                    Handle(context);
                }
                catch (Exception e) when (e is not HttpListenerException)
                {
                    Write(context, 500, Problem(500, "Internal error", e.Message, null));
                }
                catch (HttpListenerException)
                {
                    // The caller went away; serve the next request.
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            if (string.IsNullOrEmpty(request.Headers[API_KEY_HEADER]) || request.Headers[API_KEY_HEADER] != m_apiKey)
            {
                Write(context, 401, Problem(401, "Unauthorized", "Missing or invalid API key.", null));
                return;
            }

            string path = request.Url.AbsolutePath.TrimEnd('/');
            string[] parts = path.StartsWith(DRAFTS_PATH + "/") ? path.Substring(DRAFTS_PATH.Length + 1).Split('/') : new string[0];
            Guid id;
            JsonObject draft = parts.Length > 0 && Guid.TryParse(parts[0], out id) ? m_drafts.FirstOrDefault(d => (string)d["id"] == id.ToString("D")) : null;

            if (path == DRAFTS_PATH && request.HttpMethod == "POST")
            {
                Create(context);
            }
            else if (path == DRAFTS_PATH && request.HttpMethod == "GET")
            {
                int pageSize;
                if (!int.TryParse(request.QueryString["pageSize"], out pageSize) || pageSize < 1) pageSize = 50;
                JsonArray items = new JsonArray(m_drafts.Take(pageSize).Select(d => d.DeepClone()).ToArray());
                Write(context, 200, new JsonObject { ["items"] = items, ["totalCount"] = m_drafts.Count });
            }
            else if (parts.Length == 0 || parts.Length > 2 || (parts.Length == 2 && parts[1] != "set-as-completed"))
            {
                Write(context, 404, Problem(404, "Not Found", "Unknown path " + path + ".", null));
            }
            else if (draft == null)
            {
                Write(context, 404, Problem(404, "Not Found", "Accounting draft " + parts[0] + " does not exist.", null));
            }
            else if (parts.Length == 2 && request.HttpMethod == "POST")
            {
                draft["isCompleted"] = true;
                Write(context, 200, draft);
            }
            else if (parts.Length == 1 && request.HttpMethod == "GET")
            {
                Write(context, 200, draft);
            }
            else if (parts.Length == 1 && request.HttpMethod == "DELETE")
            {
                m_drafts.Remove(draft);
                Write(context, 204, null);
            }
            else
            {
                Write(context, 405, Problem(405, "Method Not Allowed", null, null));
            }
        }

        private void Create(HttpListenerContext context)
        {
            JsonObject body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                try
                {
                    body = JsonNode.Parse(reader.ReadToEnd()) as JsonObject;
                }
                catch (JsonException)
                {
                    body = null;
                }
            }

            Dictionary<string, List<string>> errors = new Dictionary<string, List<string>>();
            if (body == null)
            {
                AddError(errors, "", "The request body is not a JSON object.");
            }
            else
            {
                Validate(body, errors);
            }
            if (errors.Count > 0)
            {
                Write(context, 400, Problem(400, "One or more validation errors occurred.", null, errors));
                return;
            }

            body["id"] = Guid.NewGuid().ToString("D");
            body["isCompleted"] = false;
            body["isProcessed"] = false;
            body["createDate"] = DateTime.UtcNow.ToString(TIME_FORMAT, CultureInfo.InvariantCulture);
            m_drafts.Add(body);
            Write(context, 201, new JsonObject { ["id"] = (string)body["id"], ["isCompleted"] = false, ["isProcessed"] = false, ["createDate"] = (string)body["createDate"] });
        }

        private static void Validate(JsonObject body, Dictionary<string, List<string>> errors)
        {
            DateTime date;
            string dateOfIssue = GetString(body, "dateOfIssue");
            if (dateOfIssue == null || !DateTime.TryParseExact(dateOfIssue, TIME_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                AddError(errors, "dateOfIssue", "The dateOfIssue field is required in the format yyyy-MM-ddTHH:mm:ssZ.");
            }
            if (body["total"] == null || body["total"].GetValueKind() != JsonValueKind.Number)
            {
                AddError(errors, "total", "The total field is required and must be a number.");
            }
            string typeCash = GetString(body, "typeCash");
            if (typeCash != null && !s_typeCash.Contains(typeCash))
            {
                AddError(errors, "typeCash", "Unknown value '" + typeCash + "'.");
            }

            JsonArray items = body["items"] as JsonArray;
            if (items == null || items.Count == 0)
            {
                AddError(errors, "items", "At least one item is required.");
                return;
            }
            for (int i = 0; i < items.Count; i++)
            {
                JsonObject item = items[i] as JsonObject;
                string vatRateType = item == null ? null : GetString(item, "vatRateType");
                if (item == null)
                {
                    AddError(errors, "items[" + i + "]", "The item must be an object.");
                }
                else if (vatRateType != null && !s_vatRateTypes.Contains(vatRateType))
                {
                    AddError(errors, "items[" + i + "].vatRateType", "Unknown value '" + vatRateType + "'.");
                }
            }
        }

        private static string GetString(JsonObject body, string name)
        {
            JsonNode node = body[name];
            return node != null && node.GetValueKind() == JsonValueKind.String ? (string)node : null;
        }

        private static void AddError(Dictionary<string, List<string>> errors, string field, string message)
        {
            List<string> messages;
            if (!errors.TryGetValue(field, out messages)) errors[field] = messages = new List<string>();
            messages.Add(message);
        }

        private static JsonObject Problem(int status, string title, string detail, Dictionary<string, List<string>> errors)
        {
            JsonObject problem = new JsonObject { ["title"] = title, ["status"] = status };
            if (detail != null) problem["detail"] = detail;
            if (errors != null)
            {
                JsonObject map = new JsonObject();
                foreach (KeyValuePair<string, List<string>> error in errors)
                {
                    map[error.Key] = new JsonArray(error.Value.Select(m => (JsonNode)JsonValue.Create(m)).ToArray());
                }
                problem["errors"] = map;
            }
            return problem;
        }

        private static void Write(HttpListenerContext context, int status, JsonObject body)
        {
            HttpListenerResponse response = context.Response;
            response.StatusCode = status;
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
                response.ContentType = status >= 400 ? "application/problem+json" : "application/json";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }
    }
}
