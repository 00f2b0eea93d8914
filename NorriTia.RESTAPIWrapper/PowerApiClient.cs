/*
 * Wraps the platform's REST API. Each public method builds a relative URL from its request object.
 * SendAsync joins that URL to the endpoint provider's service address, sends it with a bearer
 * token (a given user token or the provider's access token), turns failure statuses into
 * HttpRequestException, and parses the reply body as JSON. AsList flattens the parsed JSON into a
 * list of tokens, and the single-record methods take the first of them. GET queries marked Cached
 * are kept in the static Cache under a key that starts with the domain's host name, and ClearCache
 * removes those keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NorriTia.RESTAPIWrapper.APIModels;

namespace NorriTia.RESTAPIWrapper
{
    /// <summary>
    /// Sends each request to the domain's service address with the client's bearer token and
    /// returns the JSON answers as dynamic objects.
    /// </summary>
    public class PowerApiClient : IPowerApiClient
    {
        /// <summary>
        /// The start of every cache key. With the host name and "_" appended, each domain's entries
        /// stay apart: host "a" gives "PowerApiClient_a_", which a key for host "ab" does not start
        /// with.
        /// </summary>
        private const string CACHE_PREFIX = "PowerApiClient_";

        /// <summary>
        /// When set, each HttpClient is built on a LoggingHandler that wraps this logger. When
        /// null, requests go out without a logging handler.
        /// </summary>
        public ILogger Logger { get; set; }

        public IEndpointProvider EndpointProvider { get; private set; }

        /// <summary>
        /// Every address, token and cache key comes from the endpoint provider, so it is checked
        /// for null once, here.
        /// </summary>
        public PowerApiClient(IEndpointProvider endpointProvider)
        {
            if (endpointProvider == null)
            {
                throw new ArgumentNullException("endpointProvider");
            }
            EndpointProvider = endpointProvider;
        }

        /// <summary>
        /// Removes every cached query of this client's domain.
        /// </summary>
        public void ClearCache()
        {
            var prefix = CachePrefix();
            // The matching keys are gathered into a list first, so the removals don't change the
            // collection while it is being enumerated.
            foreach (var key in Cache.InternalCache.Select(i => i.Key).Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
            {
                Cache.InternalCache.Remove(key);
            }
        }

        #region Records

        public IEnumerable<object> GetCollection(APIQueryRequest query)
        {
            // Like every synchronous member here, this blocks the caller until the async call
            // ends. Any failure comes out wrapped in an AggregateException.
            return GetCollectionAsync(query).Result;
        }

        public async Task<IEnumerable<object>> GetCollectionAsync(APIQueryRequest query)
        {
            var url = query.BuildUrl();
            // The key is the domain prefix plus the full relative URL, so the same query sent to
            // another domain, or with another filter, is cached separately.
            var key = CachePrefix() + url;
            if (query.Cached)
            {
                // Only a null result counts as a miss. An empty result is stored as an empty list,
                // so it is served from the cache too.
                var cached = Cache.Get<List<object>>(key);
                if (cached != null)
                {
                    return cached;
                }
            }
            var result = AsList(await SendAsync(HttpMethod.Get, url).ConfigureAwait(false));
            if (query.Cached)
            {
                Cache.Set(key, result);
            }
            return result;
        }

        public object GetRecord(APIQueryRequest query)
        {
            return GetRecordAsync(query).Result;
        }

        /// <summary>
        /// The record the query names, or the first that matches its filter; null when none does.
        /// </summary>
        public async Task<object> GetRecordAsync(APIQueryRequest query)
        {
            // FirstOrDefault gives null for an empty list, which also covers an empty reply body.
            return (await GetCollectionAsync(query).ConfigureAwait(false)).FirstOrDefault();
        }

        public IEnumerable<object> GetCollectionPost(APIPostQueryRequest query)
        {
            return GetCollectionPostAsync(query).Result;
        }

        public async Task<IEnumerable<object>> GetCollectionPostAsync(APIPostQueryRequest query)
        {
            // The query's parameters are sent as the JSON body of a POST instead of in the URL.
            return AsList(await SendAsync(HttpMethod.Post, query.BuildUrl(), query.BuildParameters()).ConfigureAwait(false));
        }

        public object PostRecord(APICreateRequest request)
        {
            return PostRecordAsync(request).Result;
        }

        public async Task<object> PostRecordAsync(APICreateRequest request)
        {
            // The single record is wrapped in a one-element array, the same body shape that
            // PostCollectionAsync sends, and the first record of the reply is returned.
            return AsList(await SendAsync(HttpMethod.Post, request.BuildURL(), new[] { request.Record }).ConfigureAwait(false)).FirstOrDefault();
        }

        public IEnumerable<object> PostCollection(APICreateRequest request)
        {
            return PostCollectionAsync(request).Result;
        }

        public async Task<IEnumerable<object>> PostCollectionAsync(APICreateRequest request)
        {
            return AsList(await SendAsync(HttpMethod.Post, request.BuildURL(), request.Records).ConfigureAwait(false));
        }

        public object PutRecord(APIUpdateRequest request)
        {
            return PutRecordAsync(request).Result;
        }

        public async Task<object> PutRecordAsync(APIUpdateRequest request)
        {
            return AsList(await SendAsync(HttpMethod.Put, request.BuildURL(), new[] { request.Record }).ConfigureAwait(false)).FirstOrDefault();
        }

        public IEnumerable<object> PutCollection(APIUpdateRequest request)
        {
            return PutCollectionAsync(request).Result;
        }

        public async Task<IEnumerable<object>> PutCollectionAsync(APIUpdateRequest request)
        {
            return AsList(await SendAsync(HttpMethod.Put, request.BuildURL(), request.Records).ConfigureAwait(false));
        }

        public object DeleteRecord(APIDeleteRequest request)
        {
            return DeleteRecordAsync(request).Result;
        }

        public async Task<object> DeleteRecordAsync(APIDeleteRequest request)
        {
            return AsList(await SendAsync(HttpMethod.Delete, request.BuildURL()).ConfigureAwait(false)).FirstOrDefault();
        }

        public IEnumerable<object> DeleteCollection(APIDeleteRequest request)
        {
            return DeleteCollectionAsync(request).Result;
        }

        public async Task<IEnumerable<object>> DeleteCollectionAsync(APIDeleteRequest request)
        {
            return AsList(await SendAsync(HttpMethod.Delete, request.BuildURL()).ConfigureAwait(false));
        }

        public async Task<IEnumerable<object>> CopyRecord(APICopyRequest query)
        {
            return AsList(await SendAsync(HttpMethod.Post, query.BuildUrl(), query.Pattern).ConfigureAwait(false));
        }

        /// <summary>
        /// Converts through JToken, so a token from AsList or a plain object maps onto T. A null
        /// gives default(T), for example 0 for int.
        /// </summary>
        public T DynamicToType<T>(object obj)
        {
            return obj == null ? default(T) : JToken.FromObject(obj).ToObject<T>();
        }

        public IEnumerable<T> DynamicListToType<T>(IEnumerable<object> obj)
        {
            // ToList converts every item now, so a record that fails to convert throws here rather
            // than during later enumeration.
            return obj.Select(DynamicToType<T>).ToList();
        }

        #endregion

        #region Files

        public object PostFile(APIFilePostRequest request)
        {
            return PostFileAsync(request).Result;
        }

        public async Task<object> PostFileAsync(APIFilePostRequest request)
        {
            // The request builds its own HttpContent, which SendAsync sends as is. The parsed
            // reply is returned without going through AsList.
            return await SendAsync(HttpMethod.Post, request.BuildURL(), request.AsHttpContent()).ConfigureAwait(false);
        }

        public IEnumerable<object> GetRecordFiles(APIFileQueryRequest request)
        {
            return GetRecordFilesAsync(request).Result;
        }

        public async Task<IEnumerable<object>> GetRecordFilesAsync(APIFileQueryRequest request)
        {
            return AsList(await SendAsync(HttpMethod.Get, request.BuildURL()).ConfigureAwait(false));
        }

        public byte[] GetFile(APIGetFileRequest request)
        {
            return GetFileAsync(request).Result;
        }

        public async Task<byte[]> GetFileAsync(APIGetFileRequest request)
        {
            // The whole file is copied into memory. GetFileStreamAsync avoids that copy for large
            // files.
            using (var stream = await GetFileStreamAsync(request).ConfigureAwait(false))
            using (var ms = new MemoryStream())
            {
                await stream.CopyToAsync(ms).ConfigureAwait(false);
                return ms.ToArray();
            }
        }

        public async Task<Stream> GetFileStreamAsync(APIGetFileRequest request)
        {
            // Neither the client nor the response is disposed here: the stream reads from them.
            var response = await CreateClient(null).GetAsync(BuildAddress(request.BuildURL()), HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            // With ResponseHeadersRead the call returns once the headers arrive, so the status is
            // checked before the body is read. The caller must dispose the returned stream, as
            // GetFileAsync does.
            await EnsureSuccess(response).ConfigureAwait(false);
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        public async Task<object> DeleteFileAsync(APIGetFileRequest request)
        {
            return await SendAsync(HttpMethod.Delete, request.BuildURL()).ConfigureAwait(false);
        }

        #endregion

        #region Procedures, messages, users

        public IEnumerable<IEnumerable<object>> ExecuteStoredProcedure(APIStoredProcRequest request)
        {
            return ExecuteStoredProcedureAsync(request).Result;
        }

        public async Task<IEnumerable<IEnumerable<object>>> ExecuteStoredProcedureAsync(APIStoredProcRequest request)
        {
            // The reply is an array of result sets, and each set goes through AsList as well. A
            // set that is not an array becomes a one-element list, and a null set becomes an empty
            // list.
            return AsList(await SendAsync(HttpMethod.Get, request.BuildURL()).ConfigureAwait(false)).Select(AsList).ToList();
        }

        public object SendMessage(APISimpleMessageRequest request)
        {
            return SendMessageAsync(request).Result;
        }

        public async Task<object> SendMessageAsync(APISimpleMessageRequest request)
        {
            return await SendAsync(HttpMethod.Post, request.BuildURL(), request.Message).ConfigureAwait(false);
        }

        public object SendCommunication(APICommunicationRequest request)
        {
            return SendCommunicationAsync(request).Result;
        }

        public async Task<object> SendCommunicationAsync(APICommunicationRequest request)
        {
            return await SendAsync(HttpMethod.Post, request.BuildUrl(), request.Communication).ConfigureAwait(false);
        }

        public object UpdateUser(APIUserUpdateRequest request)
        {
            return UpdateUserAsync(request).Result;
        }

        public async Task<object> UpdateUserAsync(APIUserUpdateRequest request)
        {
            return AsList(await SendAsync(HttpMethod.Put, request.BuildURL(), new[] { request.Record }).ConfigureAwait(false)).FirstOrDefault();
        }

        public IEnumerable<object> UpdateUsers(APIUserUpdateRequest request)
        {
            return UpdateUsersAsync(request).Result;
        }

        public async Task<IEnumerable<object>> UpdateUsersAsync(APIUserUpdateRequest request)
        {
            return AsList(await SendAsync(HttpMethod.Put, request.BuildURL(), request.Records).ConfigureAwait(false));
        }

        public object UpdateUserPassword(APIUserPasswordRequest request)
        {
            return UpdateUserPasswordAsync(request).Result;
        }

        public async Task<object> UpdateUserPasswordAsync(APIUserPasswordRequest request)
        {
            return await SendAsync(HttpMethod.Post, request.BuildURL(), request.AsHttpContent()).ConfigureAwait(false);
        }

#pragma warning disable 618
        public object ChangeUserPassword(APIChangeUserPasswordRequest request)
        {
            return ChangeUserPasswordAsync(request).Result;
        }

        public async Task<object> ChangeUserPasswordAsync(APIChangeUserPasswordRequest request)
        {
            return await SendAsync(HttpMethod.Post, request.BuildURL(), request.AsHttpContent()).ConfigureAwait(false);
        }
#pragma warning restore 618

        public IEnumerable<DateTime> GenerateSequence(RecurrencePattern model)
        {
            // This is synchronous only and blocks on SendAsync directly. Each returned token is
            // converted to DateTime through DynamicToType.
            return AsList(SendAsync(HttpMethod.Get, "recurrence/sequence" + model.BuildQuery()).Result).Select(DynamicToType<DateTime>).ToList();
        }

        public async Task<IEnumerable<object>> GetTableDataAsync(APITableSearchRequest query)
        {
            return AsList(await SendAsync(HttpMethod.Get, query.BuildUrl()).ConfigureAwait(false));
        }

        public async Task<IEnumerable<object>> CheckUserTableAccess(string userToken, string tableName)
        {
            // Sends the given user token instead of the provider's access token, so the reply
            // reflects that user's access to the table.
            return AsList(await SendAsync(HttpMethod.Get, new APITableSearchRequest { search = tableName }.BuildUrl(), null, userToken).ConfigureAwait(false));
        }

        #endregion

        #region Transport

        private string CachePrefix()
        {
            // Reads the host name on each call, so the prefix follows the provider's current
            // domain.
            return CACHE_PREFIX + EndpointProvider.Domain.HostName + "_";
        }

        private string BuildAddress(string relativeUrl)
        {
            // Trailing slashes are trimmed so that exactly one slash joins the two parts: a
            // service address ending in "api/" and "tables/X" give "…api/tables/X". A relative URL
            // that starts with "/" would still give a double slash.
            return EndpointProvider.ServiceAddress.ToString().TrimEnd('/') + "/" + relativeUrl;
        }

        private HttpClient CreateClient(string token)
        {
            var client = Logger == null ? new HttpClient() : new HttpClient(new LoggingHandler(Logger));
            // A null token falls back to the provider's access token, which is requested again for
            // each new client.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token ?? EndpointProvider.GetAccessToken());
            return client;
        }

        /// <summary>
        /// Sends the request; body is HttpContent as is, or any other object as JSON.
        /// </summary>
        private async Task<JToken> SendAsync(HttpMethod method, string relativeUrl, object body = null, string token = null)
        {
            // Each call makes its own HttpClient and request message and disposes both when the
            // reply has been read.
            using (var client = CreateClient(token))
            using (var request = new HttpRequestMessage(method, BuildAddress(relativeUrl)))
            {
                if (body != null)
                {
                    // HttpContent bodies are passed through unchanged. Any other object is
                    // serialized to UTF-8 JSON with Json.NET.
                    request.Content = body as HttpContent ?? new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                }
                using (var response = await client.SendAsync(request).ConfigureAwait(false))
                {
                    await EnsureSuccess(response).ConfigureAwait(false);
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // An empty or whitespace-only body gives null, which AsList turns into an
                    // empty list.
                    return string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
                }
            }
        }

        private static async Task EnsureSuccess(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }
            // On failure the body is read as an ApiError. A body that is not valid JSON, or one
            // with no message, falls back to the reason phrase; a 404 whose body is an HTML page,
            // for example, throws with "Not Found".
            ApiError error = null;
            try
            {
                error = JsonConvert.DeserializeObject<ApiError>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            catch (JsonException)
            {
            }
            throw new HttpRequestException(error != null && !string.IsNullOrEmpty(error.Message) ? error.Message : response.ReasonPhrase);
        }

        private static List<object> AsList(object token)
        {
            var array = token as JArray;
            if (array != null)
            {
                // A JSON array gives one list entry per element.
                return array.Cast<object>().ToList();
            }
            // Any other token becomes a one-element list, while null or a JSON null gives an empty
            // list. The cast means a non-null argument must be a JToken.
            return token == null || ((JToken)token).Type == JTokenType.Null ? new List<object>() : new List<object> { token };
        }

        #endregion
    }
}
