/*
 * Answers the page script's storage queries. The next queued member name picks a StorageService
 * figure (free, total or used), which is wrapped by ToJSResult in a completed task; any other name
 * throws MissingMemberException.
 */
using System.Collections.Specialized;

namespace GalreBex.WebJSAPI
{
    /// <summary>
    /// Device and app storage figures, in bytes.
    /// </summary>
    public class StorageAPI : IJSInvokeable
    {
        public Task<JSResult> HandleRequest(Queue<string> invocationList, NameValueCollection args, MimetraAPI caller = null)
        {
            invocationList.TryDequeue(out var next);
            return Task.FromResult(next switch
            {
                "getFreeSpace" => StorageService.GetFreeSpace().ToJSResult(),
                "getTotalSpace" => StorageService.GetTotalSpace().ToJSResult(),
                "getUsedSpace" => StorageService.GetUsedSpace().ToJSResult(),
                _ => throw new MissingMemberException("StorageAPI does not contain member: " + next)
            });
        }
    }
}
