/*
 * Declares the REST client for records, collections, files, stored procedures, messages and users,
 * with a settable logger and a read-only endpoint provider. Most operations come as a synchronous
 * method paired with a Task-returning Async twin that takes the same request type. Results are
 * untyped objects or sequences of them, which DynamicToType and DynamicListToType return as typed
 * values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NorriTia.RESTAPIWrapper.APIModels;

namespace NorriTia.RESTAPIWrapper
{
    public interface IPowerApiClient
    {
        ILogger Logger { get; set; }
        void ClearCache();
        object ChangeUserPassword(APIChangeUserPasswordRequest request);
        Task<object> ChangeUserPasswordAsync(APIChangeUserPasswordRequest request);
        /// <summary>
        /// Copy, table access checks, table data, file streams and file deletion exist only in
        /// asynchronous form.
        /// </summary>
        Task<IEnumerable<object>> CopyRecord(APICopyRequest query);
        /// <summary>
        /// Takes a user token string beside the table name instead of a request object.
        /// </summary>
        Task<IEnumerable<object>> CheckUserTableAccess(string userToken, string tableName);
        object DeleteRecord(APIDeleteRequest request);
        Task<object> DeleteRecordAsync(APIDeleteRequest request);
        /// <summary>
        /// Record and collection variants share one request type; the collection form returns a
        /// sequence instead of a single object.
        /// </summary>
        IEnumerable<object> DeleteCollection(APIDeleteRequest request);
        Task<IEnumerable<object>> DeleteCollectionAsync(APIDeleteRequest request);
        IEnumerable<T> DynamicListToType<T>(IEnumerable<object> obj);
        T DynamicToType<T>(object obj);
        /// <summary>
        /// Stored procedure results are nested, a sequence of object sequences rather than one flat
        /// list.
        /// </summary>
        IEnumerable<IEnumerable<object>> ExecuteStoredProcedure(APIStoredProcRequest request);
        Task<IEnumerable<IEnumerable<object>>> ExecuteStoredProcedureAsync(APIStoredProcRequest request);
        /// <summary>
        /// Takes a RecurrencePattern, whose BuildQuery always emits $type and adds other parameters
        /// only when they are set.
        /// </summary>
        IEnumerable<DateTime> GenerateSequence(RecurrencePattern model);
        IEnumerable<object> GetCollection(APIQueryRequest query);
        Task<IEnumerable<object>> GetCollectionAsync(APIQueryRequest query);
        IEnumerable<object> GetCollectionPost(APIPostQueryRequest query);
        Task<IEnumerable<object>> GetCollectionPostAsync(APIPostQueryRequest query);
        /// <summary>
        /// GetFile returns whole bytes while GetFileStreamAsync returns a Stream; DeleteFileAsync
        /// reuses APIGetFileRequest.
        /// </summary>
        byte[] GetFile(APIGetFileRequest request);
        Task<byte[]> GetFileAsync(APIGetFileRequest request);
        Task<Stream> GetFileStreamAsync(APIGetFileRequest request);
        Task<object> DeleteFileAsync(APIGetFileRequest request);
        object GetRecord(APIQueryRequest query);
        Task<object> GetRecordAsync(APIQueryRequest query);
        IEnumerable<object> GetRecordFiles(APIFileQueryRequest request);
        Task<IEnumerable<object>> GetRecordFilesAsync(APIFileQueryRequest request);
        Task<IEnumerable<object>> GetTableDataAsync(APITableSearchRequest query);
        object PostFile(APIFilePostRequest request);
        Task<object> PostFileAsync(APIFilePostRequest request);
        IEnumerable<object> PostCollection(APICreateRequest request);
        Task<IEnumerable<object>> PostCollectionAsync(APICreateRequest request);
        object PostRecord(APICreateRequest request);
        Task<object> PostRecordAsync(APICreateRequest request);
        IEnumerable<object> PutCollection(APIUpdateRequest request);
        Task<IEnumerable<object>> PutCollectionAsync(APIUpdateRequest request);
        object PutRecord(APIUpdateRequest request);
        Task<object> PutRecordAsync(APIUpdateRequest request);
        object SendCommunication(APICommunicationRequest request);
        Task<object> SendCommunicationAsync(APICommunicationRequest request);
        object SendMessage(APISimpleMessageRequest request);
        Task<object> SendMessageAsync(APISimpleMessageRequest request);
        /// <summary>
        /// UpdateUser and UpdateUsers share APIUserUpdateRequest, while UpdateUserPassword takes
        /// APIUserPasswordRequest.
        /// </summary>
        object UpdateUser(APIUserUpdateRequest request);
        Task<object> UpdateUserAsync(APIUserUpdateRequest request);
        IEnumerable<object> UpdateUsers(APIUserUpdateRequest request);
        Task<IEnumerable<object>> UpdateUsersAsync(APIUserUpdateRequest request);
        object UpdateUserPassword(APIUserPasswordRequest request);
        Task<object> UpdateUserPasswordAsync(APIUserPasswordRequest request);
        IEndpointProvider EndpointProvider { get; }
    }
}
