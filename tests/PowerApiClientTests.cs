/*
 * Exercises the REST wrapper's client against the local platform server that Platform starts on
 * port 18080. Each test builds or reuses a client for the "testhost" domain, calls one area of the
 * API and checks what comes back: domain resolution, tokens, record CRUD, caching, files, stored
 * procedures, messages, users and logging. All tests share one server and its seeded data, and the
 * assembly attribute in Platform makes them run one at a time. The constructor calls
 * Platform.Ensure before any client is created, so the server is up when the client resolves its
 * domain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NorriTia.RESTAPIWrapper;
using NorriTia.RESTAPIWrapper.APIModels;
using Xunit;

namespace BackEnd.Tests
{
    public class PowerApiClientTests
    {
        /// <summary>
        /// Built anew for each test, since xUnit creates a new instance of the class for every test
        /// method.
        /// </summary>
        private readonly IPowerApiClient _api;

        public PowerApiClientTests()
        {
            // Touching Platform runs its static constructor, which starts the server before this
            // client looks up its domain.
            Platform.Ensure();
            // The host name is looked up in the test domains' customer.config; RemotePrintingTests
            // uses the same name.
            _api = PowerApi.CreateApiClient("testhost");
        }

        /// <summary>
        /// Captures every line the client logs, so a test can search them after a call.
        /// </summary>
        private sealed class ListLogger : ILogger
        {
            public readonly List<string> Lines = new List<string>();
            public void Write(string logMessage) { Lines.Add(logMessage); }
        }

        /// <summary>
        /// Target type for DynamicToType and DynamicListToType; its property names match the
        /// Contacts columns the server returns, which is how the conversion is expected to fill
        /// them.
        /// </summary>
        public class Contact
        {
            public int Contact_ID { get; set; }
            public string Display_Name { get; set; }
        }

        [Fact]
        public void Domains_ResolveFromCustomerConfigAndDiscovery()
        {
            // Both addresses come from the configured domain and sit under Platform.Root: the
            // token at /oauth/token and the API at /api/ with its trailing slash.
            Assert.Equal(new Uri(Platform.Root + "/oauth/token"), _api.EndpointProvider.Domain.TokenUrl);
            Assert.Equal(new Uri(Platform.Root + "/api/"), _api.EndpointProvider.ServiceAddress);

            // This Domain is built in code with only an OAuth base address that points at the
            // discovery document, so the user-info address has to be read from that document.
            var direct = PowerApi.CreateApiClient(new Domain { HostName = "direct", OAuthBaseAddress = new Uri(Platform.Root + "/oauth/.well-known/openid-configuration") });
            Assert.Equal(new Uri(Platform.Root + "/oauth/userinfo"), direct.EndpointProvider.UserInfoAddress);

            // A host that shadow-copies its assemblies, as a web app's does, still finds the domain.
            var shadowed = AppDomain.CreateDomain("shadowed", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ShadowCopyFiles = "true" });
            // The finally block unloads the extra AppDomain even when the callback throws, so a
            // failed lookup does not leave it loaded.
            try
            {
                // DoCallBack runs a static method inside the other domain; if the domain
                // configuration can't be found there, the exception comes back here and fails the
                // test.
                shadowed.DoCallBack(CreateTestHostClient);
            }
            finally
            {
                AppDomain.Unload(shadowed);
            }
        }

        /// <summary>
        /// Runs inside the shadow-copying AppDomain, where the assemblies are loaded from a copy.
        /// </summary>
        private static void CreateTestHostClient()
        {
            PowerApi.CreateApiClient("testhost");
        }

        [Fact]
        public void UnconfiguredHost_IsRefused()
        {
            // An unknown host name throws ApplicationException, while a name that is only
            // whitespace throws ArgumentNullException.
            Assert.Throws<ApplicationException>(() => PowerApi.CreateApiClient("nosuchhost"));
            Assert.Throws<ArgumentNullException>(() => PowerApi.CreateApiClient(" "));
        }

        [Fact]
        public void ClientToken_IsReusedUntilTwoMinutesBeforeExpiry()
        {
            // Two separate clients for the same domain return the same access token, so the token
            // is held beyond a single client instance.
            Assert.Equal(_api.EndpointProvider.GetAccessToken(), PowerApi.CreateApiClient("testhost").EndpointProvider.GetAccessToken());

            // The stand-in gives this domain's client 60-second tokens, already inside the skew.
            var shortLived = PowerApi.CreateApiClient("shortlived").EndpointProvider;
            // The 60-second lifetime is already inside the two-minute margin, so each token counts
            // as expiring at once and every call fetches a new one.
            Assert.NotEqual(shortLived.GetAccessToken(), shortLived.GetAccessToken());
        }

        [Fact]
        public void Records_CreateQueryUpdateCopyDelete()
        {
            // PostRecord returns the stored record with its generated key; Event_ID is read
            // dynamically because the result has no static type.
            var created = (dynamic)_api.PostRecord(new APICreateRequest { Table = "Events", Record = new { Event_Title = "Picnic", Room = "A" } });
            int id = created.Event_ID;
            // Records is filled by a collection initializer, so both rows go to the server in one
            // PostCollection call.
            _api.PostCollection(new APICreateRequest { Table = "Events", Records = { new { Event_Title = "Choir", Room = "B" }, new { Event_Title = "Lunch", Room = "A" } } });

            // Filtering, ordering and field selection all happen on the server. Of Picnic, Choir
            // and Lunch, only two are in room A, and descending title order puts Picnic before
            // Lunch.
            var inRoomA = _api.GetCollection(new APIQueryRequest { Table = "Events", Filter = "Events.Room='A'", OrderBy = "Event_Title desc", SelectFields = "Event_Title" });
            Assert.Equal(new[] { "Picnic", "Lunch" }, inRoomA.Select(r => (string)((dynamic)r).Event_Title));

            // Only the key and the changed column are sent; the read-back confirms that Room
            // became C.
            _api.PutRecord(new APIUpdateRequest { Table = "Events", Record = new { Event_ID = id, Room = "C" } });
            Assert.Equal("C", (string)((dynamic)_api.GetRecord(new APIQueryRequest { Table = "Events", RecordID = id })).Room);

            // After the update Picnic is in room C, so this query sent as a POST finds only Lunch
            // in room A, and Top = 1 limits the result to one row.
            var posted = _api.GetCollectionPost(new APIPostQueryRequest { Table = "Events", Filter = "Room='A'", Top = 1 });
            Assert.Equal("Lunch", (string)((dynamic)posted.Single()).Event_Title);

            // A weekly pattern with three occurrences yields three copies, each keeping the source
            // record's title.
            var copies = _api.CopyRecord(new APICopyRequest { Table = "Events", RecordID = id, Pattern = new RecurrencePattern { Type = "Weekly", StartDate = new DateTime(2027, 1, 4), TotalOccurrences = 3 } }).Result;
            Assert.Equal(3, copies.Count());
            Assert.All(copies, c => Assert.Equal("Picnic", (string)((dynamic)c).Event_Title));

            // Deleting the copies by their ID list returns one entry for each deleted row, here 3.
            var deleted = _api.DeleteCollection(new APIDeleteRequest { Table = "Events", RecordIDs = copies.Select(c => (int)((dynamic)c).Event_ID).ToArray(), UserID = 1 });
            Assert.Equal(3, deleted.Count());
            _api.DeleteRecord(new APIDeleteRequest { Table = "Events", RecordID = id });
            // With a filter that matches nothing, GetRecord returns null rather than throwing,
            // unlike the RecordID lookup in FailedCall_SurfacesThePlatformsMessage.
            Assert.Null(_api.GetRecord(new APIQueryRequest { Table = "Events", Filter = "Event_Title='Picnic'" }));
        }

        [Fact]
        public void DynamicResults_ConvertToTypes()
        {
            // Ordering by Contact_ID fixes the sequence, so the two seeded contacts come back as
            // Doe, then Roe.
            var contacts = _api.DynamicListToType<Contact>(_api.GetCollection(new APIQueryRequest { Table = "Contacts", OrderBy = "Contact_ID" }));
            Assert.Equal(new[] { "Doe, Jane", "Roe, Rick" }, contacts.Select(c => c.Display_Name));
            Assert.Equal(8, _api.DynamicToType<Contact>(_api.GetRecord(new APIQueryRequest { Table = "Contacts", Filter = "Contact_ID=8" })).Contact_ID);
        }

        [Fact]
        public void CachedQuery_IsServedFromCacheUntilCleared()
        {
            // Cached = true makes the client keep the first result; the same request object is
            // reused so that later calls hit that entry.
            var query = new APIQueryRequest { Table = "Rooms", Cached = true };
            Assert.Empty(_api.GetCollection(query));
            _api.PostRecord(new APICreateRequest { Table = "Rooms", Record = new { Room_Name = "Hall" } });
            // Still empty after the insert, because the answer comes from the cache and not from
            // the server.
            Assert.Empty(_api.GetCollection(query));

            _api.ClearCache();
            // ClearCache drops the stored result, so the next query reaches the server and sees
            // the Hall row.
            Assert.Single(_api.GetCollection(query));
        }

        /// <summary>
        /// Like an ASP.NET request's context: what is posted to it waits for the calling thread,
        /// which is blocked in the call.
        /// </summary>
        private sealed class CallingThreadContext : SynchronizationContext
        {
            /// <summary>
            /// Posted callbacks are only queued and never run, so any continuation that tries to
            /// resume on this context would hang.
            /// </summary>
            public readonly Queue<Action> Pending = new Queue<Action>();
            /// <summary>
            /// The lock guards the queue because Post can be called from thread-pool threads.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) { lock (Pending) { Pending.Enqueue(() => d(state)); } }
        }

        [Fact]
        public void BlockingCall_ReturnsUnderTheCallersContext()
        {
            var logger = new ListLogger();
            _api.Logger = logger;
            // LongRunning gives the call its own thread, so setting a synchronization context on
            // it does not affect a pool thread shared with other work.
            var call = Task.Factory.StartNew(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new CallingThreadContext());
                return _api.GetCollection(new APIQueryRequest { Table = "Contacts" }).Count();
            }, TaskCreationOptions.LongRunning);
            // The 10-second limit turns a deadlock into a test failure: if the client's async code
            // resumed on the captured context, the result would never arrive.
            Assert.True(call.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(2, call.Result);
            // The logger set on the client also receives lines from this blocking call.
            Assert.NotEmpty(logger.Lines);
        }

        [Fact]
        public void FailedCall_SurfacesThePlatformsMessage()
        {
            // The failure arrives as an AggregateException whose inner exception carries the
            // server's message text unchanged.
            var error = Assert.Throws<AggregateException>(() => _api.GetRecord(new APIQueryRequest { Table = "Contacts", RecordID = 999 }));
            Assert.Equal("Record 999 not found in Contacts.", error.InnerException.Message);
        }

        [Fact]
        public void Files_UploadListDownloadDelete()
        {
            var bytes = Encoding.UTF8.GetBytes("hello file");
            // The upload is multipart, and the returned file record repeats the file name and the
            // default-image flag.
            var file = (dynamic)_api.PostFile(new APIFilePostRequest { TableName = "Contacts", RecordID = 7, FileName = "note.txt", ContentType = "text/plain", MultipartData = bytes, defaultImage = false });
            Assert.Equal("note.txt", (string)file.File_Name);
            Assert.False((bool)file.Default_Image);

            var listed = _api.GetRecordFiles(new APIFileQueryRequest { TableName = "Contacts", RecordID = 7 });
            Assert.Equal((int)file.File_ID, (int)((dynamic)listed.Single()).File_ID);
            // A file can be fetched as bytes by its numeric ID, or as a stream by its Unique_Name
            // GUID; both must return the uploaded text.
            Assert.Equal(bytes, _api.GetFile(new APIGetFileRequest { FileId = (int)file.File_ID }));
            // The using block disposes the stream, which releases the response.
            using (var stream = _api.GetFileStreamAsync(new APIGetFileRequest { FileGuid = Guid.Parse((string)file.Unique_Name) }).Result)
            {
                Assert.Equal("hello file", new StreamReader(stream).ReadToEnd());
            }

            // Wait blocks until the deletion has finished, so the listing that follows no longer
            // shows the file.
            _api.DeleteFileAsync(new APIGetFileRequest { FileId = (int)file.File_ID }).Wait();
            Assert.Empty(_api.GetRecordFiles(new APIFileQueryRequest { TableName = "Contacts", RecordID = 7 }));
        }

        [Fact]
        public void StoredProcedure_ReturnsOneListPerResultSet()
        {
            // Parameters is a single string in @Name=value form; each result set of the procedure
            // becomes its own list in the returned sequence.
            var sets = _api.ExecuteStoredProcedure(new APIStoredProcRequest { StoredProcedure = "api_Contact_Details", Parameters = "@Household_ID=4" }).ToList();
            // There are two result sets, the contact row and then the household row, in that
            // order.
            Assert.Equal(2, sets.Count);
            Assert.Equal("Roe, Rick", (string)((dynamic)sets[0].Single()).Display_Name);
            Assert.Equal("Roe", (string)((dynamic)sets[1].Single()).Household_Name);
        }

        [Fact]
        public void MessagesAndCommunications_AreStored()
        {
            // Message and Communication are used without being assigned, so the request
            // constructors create them.
            var message = new APISimpleMessageRequest();
            message.Message.Subject = "Hello";
            message.Message.ToAddresses.Add(new System.Net.Mail.MailAddress("a@example.com"));
            _api.SendMessage(message);
            var communication = new APICommunicationRequest();
            communication.Communication.Subject = "Weekly";
            communication.Communication.Contacts.Add(7);
            _api.SendCommunicationAsync(communication).Wait();

            // The stored message keeps ToAddresses as a list of objects with an Address field,
            // read here dynamically.
            Assert.Equal("a@example.com", (string)((dynamic)_api.GetRecord(new APIQueryRequest { Table = "Messages", Filter = "Subject='Hello'" })).ToAddresses[0].Address);
            Assert.Equal(7, (int)((dynamic)_api.GetRecord(new APIQueryRequest { Table = "Communications", Filter = "Subject='Weekly'" })).Contacts[0]);
        }

        [Fact]
        public void Users_UpdateAndSetPassword()
        {
            _api.UpdateUser(new APIUserUpdateRequest { Record = new { User_ID = 1, Nickname = "Janie" } });
            Assert.Equal("Janie", (string)((dynamic)_api.GetRecord(new APIQueryRequest { Table = "Users", RecordID = 1 })).Nickname);

#pragma warning disable 618
            var change = new APIChangeUserPasswordRequest { userId = 1, oldPassword = "pass1", newPassword = "pass2" };
            // The new password must not appear in the URL this request builds.
            Assert.DoesNotContain("pass2", change.BuildURL());
            _api.ChangeUserPassword(change);
#pragma warning restore 618
            // Sets the password back to pass1, which GetUserAccessToken in
            // TableSearch_AndUserTableAccess signs in with.
            var request = new APIUserPasswordRequest { UserId = 1, OldPassword = "pass2", NewPassword = "pass1" };
            Assert.DoesNotContain("pass1", request.BuildURL());
            _api.UpdateUserPassword(request);
        }

        [Fact]
        public void GenerateSequence_FollowsThePattern()
        {
            // Daily with Interval 2 from day 1 to day 6 gives days 1, 3 and 5; the next one, day
            // 7, is past the end date.
            var dates = _api.GenerateSequence(new RecurrencePattern { Type = "Daily", Interval = 2, StartDate = new DateTime(2027, 3, 1), EndDate = new DateTime(2027, 3, 6) });
            Assert.Equal(new[] { 1, 3, 5 }, dates.Select(d => d.Day));
        }

        [Fact]
        public void TableSearch_AndUserTableAccess()
        {
            // The search matches table names that contain "house", and only Households does.
            var tables = _api.GetTableDataAsync(new APITableSearchRequest { search = "house" }).Result;
            Assert.Equal("Households", (string)((dynamic)tables.Single()).Table_Name);
            // A term containing '#' must reach the server whole and match no table; a raw '#' in a
            // URL would start a fragment and cut the query short.
            Assert.Empty(_api.GetTableDataAsync(new APITableSearchRequest { search = "house#2" }).Result);

            // A user token is obtained with the seeded user's name and password and is separate
            // from the client's own token.
            var userToken = _api.EndpointProvider.GetUserAccessToken("jdoe", "pass1");
            // One access entry for Contacts comes back for that user.
            Assert.Single(_api.CheckUserTableAccess(userToken, "Contacts").Result);
            // A token the server never issued is refused, and the refusal text contains "denied".
            var refused = Assert.Throws<AggregateException>(() => _api.CheckUserTableAccess("not-issued", "Contacts").Result);
            Assert.Contains("denied", refused.InnerException.Message);
        }

        [Fact]
        public void Logger_ReceivesRequestsAndResponses()
        {
            var logger = new ListLogger();
            _api.Logger = logger;
            _api.PostRecord(new APICreateRequest { Table = "Notes", Record = new { Text = "logged" } });
            // Request lines start with "Request: Method:" and response lines with "Response:
            // StatusCode:"; the request body is logged as well.
            Assert.Contains(logger.Lines, l => l.StartsWith("Request: Method: POST", StringComparison.Ordinal));
            Assert.Contains(logger.Lines, l => l.Contains("logged"));
            Assert.Contains(logger.Lines, l => l.StartsWith("Response: StatusCode: 200", StringComparison.Ordinal));

            // A body that can be read only once, such as an upload's stream, is sent and logged.
            using (var client = new HttpClient(new LoggingHandler(logger)))
            using (var request = new HttpRequestMessage(HttpMethod.Post, Platform.Root + "/api/tables/Notes") { Content = new StreamContent(new OneWayStream(Encoding.UTF8.GetBytes("[{\"Text\":\"streamed\"}]"))) })
            {
                // The request bypasses the client, so the client token is set by hand.
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _api.EndpointProvider.GetAccessToken());
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                // Success shows that the handler leaves a non-seekable body still readable for
                // sending after it has logged it.
                Assert.True(client.SendAsync(request).Result.IsSuccessStatusCode);
            }
            // The log also holds the streamed body's text.
            Assert.Contains(logger.Lines, l => l.Contains("streamed"));
        }

        /// <summary>
        /// A MemoryStream that reports CanSeek as false, so code that checks CanSeek treats it like
        /// a network stream that can be read only once.
        /// </summary>
        private sealed class OneWayStream : MemoryStream
        {
            public OneWayStream(byte[] data) : base(data) { }
            public override bool CanSeek => false;
        }
    }
}
