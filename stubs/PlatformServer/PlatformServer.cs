// Stand-in for the platform's sign-in service and REST API, which can't be had here: a plain
// in-memory server on HttpListener, started as "PlatformServer.exe <port> [seed.json]".
// It serves the OAuth discovery document, token, authorize and userinfo endpoints, and the REST
// routes PowerApiClient calls under /api/. A record's key is its table name less a trailing "s",
// plus "_ID" (Contacts -> Contact_ID).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PlatformServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var server = new PlatformServer(int.Parse(args[0], CultureInfo.InvariantCulture), args.Length > 1 ? args[1] : null))
            {
                server.Start();
                Console.WriteLine("Platform stand-in listening on port " + args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }

    public sealed class PlatformServer : IDisposable
    {
        private sealed class ApiException : Exception
        {
            public HttpStatusCode Status { get; }
            public ApiException(HttpStatusCode status, string message) : base(message) { Status = status; }
        }

        private sealed class Token
        {
            public string ClientId;
            public JObject User;
            public DateTime Expires;
        }

        private static readonly string[] Scopes = { "openid", "offline_access", "http://www.platform.example/dataplatform/scopes/all" };
        private readonly object _sync = new object();
        private readonly HttpListener _listener = new HttpListener();
        private volatile bool _stopped;
        private readonly Dictionary<string, List<JObject>> _tables = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, byte[]> _fileData = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, Token> _tokens = new Dictionary<string, Token>();
        private readonly Dictionary<string, Token> _refreshTokens = new Dictionary<string, Token>();
        private readonly Dictionary<string, Tuple<Token, string>> _codes = new Dictionary<string, Tuple<Token, string>>();
        private readonly JArray _clients;
        private readonly JObject _procs;

        public PlatformServer(int port, string seedFile)
        {
            var seed = seedFile == null ? new JObject() : (JObject)Parse(File.ReadAllText(seedFile));
            _clients = (JArray)seed["clients"] ?? new JArray();
            _procs = (JObject)seed["procs"] ?? new JObject();
            foreach (var table in (JObject)seed["tables"] ?? new JObject())
            {
                _tables[table.Key] = table.Value.Cast<JObject>().ToList();
            }
            _listener.Prefixes.Add(string.Format(CultureInfo.InvariantCulture, "http://*:{0}/", port));
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (!_stopped)
                {
                    try
                    {
                        var context = _listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                    catch (Exception) when (_stopped)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _stopped = true;
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                object result;
                lock (_sync)
                {
                    result = Route(context.Request, response);
                }
                if (result is byte[] bytes)
                {
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else if (result != null)
                {
                    Write(response, HttpStatusCode.OK, result);
                }
            }
            catch (ApiException e)
            {
                // Failures come back as a JSON object holding only Message. Token errors such as
                // invalid_grant or invalid_client therefore arrive there, with status 400, rather
                // than in the error member that RFC 6749 defines for token error responses.
                Write(response, e.Status, new JObject { ["Message"] = e.Message });
            }
            catch (Exception e)
            {
                Write(response, HttpStatusCode.InternalServerError, new JObject { ["Message"] = e.Message });
            }
            response.Close();
        }

        private static void Write(HttpListenerResponse response, HttpStatusCode status, object body)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            response.StatusCode = (int)status;
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private static JToken Parse(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.ReadFrom(reader);
            }
        }

        private object Route(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var query = HttpUtility.ParseQueryString(request.Url.Query);
            var method = request.HttpMethod;
            if (path.EndsWith("/.well-known/openid-configuration", StringComparison.Ordinal))
            {
                var root = request.Url.GetLeftPart(UriPartial.Authority);
                // The document has no issuer or jwks_uri, which OpenID Connect Discovery requires
                // of a provider. The advertised end_session_endpoint has no route: a request there
                // gets 401 without a valid bearer token and 404 with one.
                return new JObject
                {
                    ["authorization_endpoint"] = root + "/oauth/authorize",
                    ["token_endpoint"] = root + "/oauth/token",
                    ["userinfo_endpoint"] = root + (path.StartsWith("/legacy/", StringComparison.Ordinal) ? "/oauth/me" : "/oauth/userinfo"),
                    ["end_session_endpoint"] = root + "/oauth/logout",
                    ["scopes_supported"] = new JArray(Scopes)
                };
            }
            if (path == "/oauth/token" && method == "POST")
            {
                // The token response is written without the Cache-Control: no-store header that
                // RFC 6749 requires on token responses.
                return IssueToken(ReadForm(request));
            }
            if (path == "/oauth/authorize")
            {
                // Signs in the first Users row with no login step, where RFC 6749 has the
                // authorization endpoint authenticate the resource owner. response_type and scope
                // are not read, and redirect_uri is not compared with any address registered for
                // the client.
                var user = Rows("Users").FirstOrDefault() ?? throw new ApiException(HttpStatusCode.BadRequest, "No user to sign in.");
                var code = Guid.NewGuid().ToString("N");
                _codes[code] = Tuple.Create(new Token { ClientId = FindClient(query["client_id"], null)["client_id"].ToString(), User = user }, query["redirect_uri"]);
                // Only code is appended to the redirect. A state value sent with the request is
                // dropped, while RFC 6749 requires the server to return it unchanged.
                response.Redirect(query["redirect_uri"] + (query["redirect_uri"].Contains("?") ? "&" : "?") + "code=" + code);
                return null;
            }
            var token = Authorize(request);
            if (path == "/oauth/userinfo" || path == "/oauth/me")
            {
                return UserInfo(token.User ?? throw new ApiException(HttpStatusCode.Unauthorized, "The token has no user."), path == "/oauth/me");
            }
            if (!path.StartsWith("/api/", StringComparison.Ordinal))
            {
                throw new ApiException(HttpStatusCode.NotFound, "No route for " + path);
            }
            var segments = path.Substring(5).Split('/');
            switch (segments[0])
            {
                case "tables":
                    return Tables(method, segments, query, request);
                case "files":
                    return Files(method, segments, request, response);
                case "procs":
                    return Procedure(segments[1], query);
                case "messages":
                case "communications":
                    return Create(segments[0], new JArray(ReadJson(request)))[0];
                case "users":
                    if (segments.Length == 3 && segments[2] == "set-password")
                    {
                        return SetPassword(Find("Users", segments[1]), ReadForm(request));
                    }
                    return Update("Users", (JArray)ReadJson(request));
                case "recurrence":
                    return new JArray(Sequence(k => query[k]).Select(d => d.ToString("s", CultureInfo.InvariantCulture)));
            }
            throw new ApiException(HttpStatusCode.NotFound, "No route for " + path);
        }

        #region Sign-in

        private JObject FindClient(string clientId, string secret)
        {
            var client = _clients.Cast<JObject>().FirstOrDefault(c => (string)c["client_id"] == clientId && (secret == null || (string)c["client_secret"] == secret));
            return client ?? throw new ApiException(HttpStatusCode.BadRequest, "invalid_client");
        }

        private JObject IssueToken(NameValueCollection form)
        {
            // Client credentials are read only from the form body. RFC 6749 requires servers to
            // accept them by HTTP Basic as well, so a client that sends only an Authorization
            // header gets invalid_client.
            var client = FindClient(form["client_id"], form["client_secret"]);
            var token = new Token { ClientId = (string)client["client_id"] };
            switch (form["grant_type"])
            {
                case "client_credentials":
                    break;
                case "password":
                    token.User = Rows("Users").FirstOrDefault(u => string.Equals((string)u["User_Name"], form["username"], StringComparison.OrdinalIgnoreCase) && (string)u["Password"] == form["password"]);
                    break;
                case "refresh_token":
                    // Refresh tokens are single-use here. This stub does not check that the token
                    // was issued to the client now presenting it, which RFC 6749 requires, and
                    // scope is not read.
                    token.User = Take(_refreshTokens, form["refresh_token"])?.User;
                    break;
                case "authorization_code":
                    var grant = Take(_codes, form["code"]);
                    token.User = grant != null && grant.Item2 == form["redirect_uri"] && grant.Item1.ClientId == token.ClientId ? grant.Item1.User : null;
                    break;
                default:
                    throw new ApiException(HttpStatusCode.BadRequest, "unsupported_grant_type");
            }
            if (token.User == null && form["grant_type"] != "client_credentials")
            {
                throw new ApiException(HttpStatusCode.BadRequest, "invalid_grant");
            }
            var lifetime = (int?)client["token_lifetime"] ?? 3600;
            token.Expires = DateTime.UtcNow.AddSeconds(lifetime);
            var accessToken = Guid.NewGuid().ToString("N");
            _tokens[accessToken] = token;
            // No id_token is ever returned, though the discovery document offers the openid scope.
            // An OpenID Connect provider includes one in the token response for a code grant that
            // requested that scope.
            var result = new JObject { ["access_token"] = accessToken, ["token_type"] = "Bearer", ["expires_in"] = lifetime };
            if (token.User != null)
            {
                var refreshToken = Guid.NewGuid().ToString("N");
                _refreshTokens[refreshToken] = token;
                result["refresh_token"] = refreshToken;
            }
            return result;
        }

        private static T Take<T>(Dictionary<string, T> store, string key) where T : class
        {
            if (key == null || !store.TryGetValue(key, out T value))
            {
                return null;
            }
            store.Remove(key);
            return value;
        }

        private Token Authorize(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"] ?? string.Empty;
            // The Bearer scheme is matched case-sensitively here, though HTTP treats
            // authentication scheme names as case-insensitive.
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !_tokens.TryGetValue(header.Substring(7), out Token token) || token.Expires < DateTime.UtcNow)
            {
                throw new ApiException(HttpStatusCode.Unauthorized, "Authorization has been denied for this request.");
            }
            return token;
        }

        private static JObject UserInfo(JObject user, bool legacy)
        {
            var info = new JObject
            {
                ["userid"] = user["User_ID"],
                ["sub"] = user["User_GUID"],
                ["email"] = user["Email"],
                ["given_name"] = user["First_Name"],
                ["family_name"] = user["Last_Name"],
                ["nickname"] = user["Nickname"],
                ["roles"] = user["Roles"] ?? new JArray()
            };
            if (legacy)
            {
                info["additional_properties"] = new JObject { ["Contact_ID"] = user["Contact_ID"], ["Display_Name"] = user["Display_Name"] };
            }
            else
            {
                info["name"] = user["User_Name"];
                info["ext_Contact_ID"] = user["Contact_ID"];
                info["ext_Display_Name"] = user["Display_Name"];
            }
            return info;
        }

        private static JObject SetPassword(JObject user, NameValueCollection form)
        {
            if (form["$oldPassword"] != null && form["$oldPassword"] != (string)user["Password"])
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The old password is incorrect.");
            }
            user["Password"] = form["$newPassword"];
            return new JObject { ["User_ID"] = user["User_ID"] };
        }

        #endregion

        #region Tables

        private static string KeyOf(string table)
        {
            return (table.EndsWith("s", StringComparison.OrdinalIgnoreCase) ? table.Substring(0, table.Length - 1) : table) + "_ID";
        }

        private List<JObject> Rows(string table)
        {
            if (!_tables.TryGetValue(table, out List<JObject> rows))
            {
                _tables[table] = rows = new List<JObject>();
            }
            return rows;
        }

        private JObject Find(string table, string id)
        {
            var row = Rows(table).FirstOrDefault(r => (string)r[KeyOf(table)] == id);
            return row ?? throw new ApiException(HttpStatusCode.NotFound, string.Format(CultureInfo.InvariantCulture, "Record {0} not found in {1}.", id, table));
        }

        private object Tables(string method, string[] segments, NameValueCollection query, HttpListenerRequest request)
        {
            if (segments.Length == 1)
            {
                var search = query["$search"] ?? string.Empty;
                return new JArray(_tables.Keys.Where(t => t.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).Select(t => new JObject { ["Table_Name"] = t }));
            }
            var table = segments[1];
            if (segments.Length == 4 && segments[3] == "copy" && method == "POST")
            {
                var source = Find(table, segments[2]);
                var body = ReadJson(request);
                var pattern = body.Type == JTokenType.Object ? body.ToObject<Dictionary<string, string>>().ToDictionary(p => "$" + p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase) : null;
                var dates = pattern != null ? Sequence(k => pattern.TryGetValue(k, out string v) ? v : null) : new List<DateTime> { DateTime.Today };
                return Select(Create(table, new JArray(dates.Select(d => source.DeepClone()))), query["$select"]);
            }
            if (segments.Length == 3 && segments[2] == "get" && method == "POST")
            {
                var body = (JObject)ReadJson(request);
                var ids = body["Ids"]?.Select(i => (string)i).ToList();
                var rows = Query(table, (string)body["Filter"], (string)body["OrderBy"], (int?)body["Skip"], (int?)body["Top"]).Where(r => ids == null || ids.Contains((string)r[KeyOf(table)]));
                return Select(rows, (string)body["Select"]);
            }
            switch (method)
            {
                case "GET":
                    if (segments.Length == 3)
                    {
                        return Select(new[] { Find(table, segments[2]) }, query["$Select"]);
                    }
                    return Select(Query(table, query["$Filter"], query["$OrderBy"], ToInt(query["$Skip"]), ToInt(query["$Top"])), query["$Select"]);
                case "POST":
                    return Select(Create(table, AsArray(ReadJson(request))), query["$select"]);
                case "PUT":
                    return Select(Update(table, AsArray(ReadJson(request))), query["$select"]);
                case "DELETE":
                    var deleted = (segments.Length == 3 ? new[] { segments[2] } : query.GetValues("id") ?? new string[0]).Select(id => Find(table, id)).ToList();
                    deleted.ForEach(r => Rows(table).Remove(r));
                    return new JArray(deleted);
            }
            throw new ApiException(HttpStatusCode.MethodNotAllowed, method + " is not allowed here.");
        }

        private static int? ToInt(string value)
        {
            return value == null ? (int?)null : int.Parse(value, CultureInfo.InvariantCulture);
        }

        private static JArray AsArray(JToken body)
        {
            return body as JArray ?? new JArray(body);
        }

        private IEnumerable<JObject> Query(string table, string filter, string orderBy, int? skip, int? top)
        {
            IEnumerable<JObject> rows = Rows(table).Where(Filter(filter));
            foreach (var order in (orderBy ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Reverse())
            {
                var parts = order.Trim().Split(' ');
                var field = LastPart(parts[0]);
                rows = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase)
                    ? rows.OrderByDescending(r => r[field], JTokenComparer.Instance)
                    : rows.OrderBy(r => r[field], JTokenComparer.Instance);
            }
            return rows.Skip(skip ?? 0).Take(top ?? int.MaxValue);
        }

        private sealed class JTokenComparer : IComparer<JToken>
        {
            public static readonly JTokenComparer Instance = new JTokenComparer();
            public int Compare(JToken x, JToken y)
            {
                return Comparer<object>.Default.Compare((x as JValue)?.Value, (y as JValue)?.Value);
            }
        }

        private static string LastPart(string name)
        {
            return name.Trim().Split('.').Last();
        }

        /// <summary>
        /// Field='text' or Field=number terms joined by AND; a dotted name matches its last part.
        /// </summary>
        private static Func<JObject, bool> Filter(string filter)
        {
            var tests = new List<Func<JObject, bool>>();
            foreach (var term in Regex.Split(filter ?? string.Empty, @"\s+AND\s+", RegexOptions.IgnoreCase).Where(t => !string.IsNullOrWhiteSpace(t)))
            {
                var match = Regex.Match(term, @"^\s*([\w\.]+)\s*=\s*(?:'((?:[^']|'')*)'|(-?\d+(?:\.\d+)?))\s*$");
                if (!match.Success)
                {
                    throw new ApiException(HttpStatusCode.BadRequest, "Unsupported filter term: " + term);
                }
                var field = LastPart(match.Groups[1].Value);
                if (match.Groups[2].Success)
                {
                    var text = match.Groups[2].Value.Replace("''", "'");
                    tests.Add(r => string.Equals((string)r[field], text, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    var number = decimal.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                    tests.Add(r => r[field] != null && r[field].Type != JTokenType.Null && (decimal)r[field] == number);
                }
            }
            return r => tests.All(t => t(r));
        }

        private static JArray Select(IEnumerable<JToken> rows, string select)
        {
            if (string.IsNullOrWhiteSpace(select))
            {
                return new JArray(rows.ToList());
            }
            var fields = select.Split(',').Select(LastPart).ToList();
            return new JArray(rows.Select(r => new JObject(fields.Select(f => new JProperty(f, r[f])))));
        }

        private JArray Create(string table, JArray records)
        {
            var rows = Rows(table);
            var key = KeyOf(table);
            var created = new JArray();
            foreach (JObject record in records)
            {
                var row = (JObject)record.DeepClone();
                row[key] = rows.Select(r => (int?)r[key] ?? 0).DefaultIfEmpty(0).Max() + 1;
                rows.Add(row);
                created.Add(row);
            }
            return created;
        }

        private JArray Update(string table, JArray records)
        {
            var updated = new JArray();
            foreach (JObject record in records)
            {
                var row = Find(table, (string)record[KeyOf(table)]);
                row.Merge(record);
                updated.Add(row);
            }
            return updated;
        }

        #endregion

        #region Files, procedures, recurrence

        private object Files(string method, string[] segments, HttpListenerRequest request, HttpListenerResponse response)
        {
            if (segments.Length == 3)
            {
                if (method == "GET")
                {
                    return new JArray(Rows("Files").Where(f => (string)f["Table_Name"] == segments[1] && (string)f["Record_ID"] == segments[2]));
                }
                var content = new StreamContent(request.InputStream);
                content.Headers.TryAddWithoutValidation("Content-Type", request.ContentType);
                var files = new JArray();
                foreach (var part in content.ReadAsMultipartAsync().Result.Contents)
                {
                    var data = part.ReadAsByteArrayAsync().Result;
                    var file = (JObject)Create("Files", new JArray(new JObject
                    {
                        ["Unique_Name"] = Guid.NewGuid().ToString(),
                        ["File_Name"] = part.Headers.ContentDisposition.FileName.Trim('"'),
                        ["Content_Type"] = part.Headers.ContentType?.ToString(),
                        ["File_Size"] = data.Length,
                        ["Table_Name"] = segments[1],
                        ["Record_ID"] = int.Parse(segments[2], CultureInfo.InvariantCulture),
                        ["Default_Image"] = HttpUtility.ParseQueryString(request.Url.Query)["$default"] == "true"
                    }))[0];
                    _fileData[(string)file["File_ID"]] = data;
                    files.Add(file);
                }
                return files.Count == 1 ? files[0] : files;
            }
            var stored = Rows("Files").FirstOrDefault(f => (string)f["File_ID"] == segments[1] || (string)f["Unique_Name"] == segments[1]);
            if (stored == null)
            {
                throw new ApiException(HttpStatusCode.NotFound, "File " + segments[1] + " not found.");
            }
            if (method == "DELETE")
            {
                Rows("Files").Remove(stored);
                _fileData.Remove((string)stored["File_ID"]);
                return stored;
            }
            response.ContentType = (string)stored["Content_Type"];
            return _fileData[(string)stored["File_ID"]];
        }

        /// <summary>
        /// A procedure named in the seed returns one result set per table it lists, holding the
        /// rows whose fields equal the @parameters given.
        /// </summary>
        private JArray Procedure(string name, NameValueCollection query)
        {
            var tables = _procs[name] ?? throw new ApiException(HttpStatusCode.NotFound, "Procedure " + name + " not found.");
            var parameters = query.AllKeys.Where(k => k != null && k.StartsWith("@", StringComparison.Ordinal)).ToDictionary(k => k.Substring(1), k => query[k]);
            return new JArray(tables.Select(t => new JArray(Rows((string)t).Where(r => parameters.All(p => r[p.Key] == null || (string)r[p.Key] == p.Value)))));
        }

        /// <summary>
        /// Dates from $startdate (default 1 January this year) every $interval days, weeks, months
        /// or years by $type, up to $enddate (default 31 December) or $totalOccurrences.
        /// </summary>
        private static List<DateTime> Sequence(Func<string, string> get)
        {
            var interval = ToInt(get("$interval")) ?? 1;
            var start = get("$startdate") == null ? new DateTime(DateTime.Today.Year, 1, 1) : DateTime.Parse(get("$startdate"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            var end = get("$enddate") == null ? new DateTime(start.Year, 12, 31) : DateTime.Parse(get("$enddate"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            var total = ToInt(get("$totalOccurrences")) ?? int.MaxValue;
            Func<DateTime, int, DateTime> step;
            switch ((get("$type") ?? string.Empty).ToLowerInvariant())
            {
                case "daily": step = (d, n) => d.AddDays(n * interval); break;
                case "weekly": step = (d, n) => d.AddDays(7 * n * interval); break;
                case "monthly": step = (d, n) => d.AddMonths(n * interval); break;
                case "yearly": step = (d, n) => d.AddYears(n * interval); break;
                default: throw new ApiException(HttpStatusCode.BadRequest, "Unknown recurrence type: " + get("$type"));
            }
            var dates = new List<DateTime>();
            for (var n = 0; n < total && n < 1000 && step(start, n) <= end; n++)
            {
                dates.Add(step(start, n));
            }
            return dates;
        }

        #endregion

        private static NameValueCollection ReadForm(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return HttpUtility.ParseQueryString(reader.ReadToEnd());
            }
        }

        private static JToken ReadJson(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                var text = reader.ReadToEnd();
                return string.IsNullOrWhiteSpace(text) ? JValue.CreateNull() : Parse(text);
            }
        }
    }
}
