/*
 * Tracks a column-loading task's state in session storage for each client list. Every public call
 * first passes the list id through BuildSessionId, so send, read and clear use the same key form.
 */
using System;
using System.Threading.Tasks;

namespace web_core.Models.List;

public class NoCacheColumnsLoadStateProgressSession: TaskStateProgressSession
{
    private readonly string listCacheIdPrefix = "ncl_";
    public NoCacheColumnsLoadStateProgressSession(string clientId, ISessionStorage storage) :
                        base(clientId, storage, default, "NoCacheColumnsLoaded")
    {
       
    }
    
    public void SendTaskFinishState(string clientListId)
    {
        SendTaskFinishState(BuildSessionId(clientListId), clientListId);
    }
    
    public async Task<string> GetTaskState(string clientListId)
    {
        return await GetTaskState<string>(BuildSessionId(clientListId));
    }

    public override async Task ClearTaskState(string clientListId)
    {
        await base.ClearTaskState(BuildSessionId(clientListId));
    }

    /// <summary>
    /// A null id becomes a fresh GUID string, and a longer id keeps only its first 36 characters,
    /// the length of a hyphenated GUID; a 40-character id is cut to 36.
    /// </summary>
    private string BuildSessionId(string clientListId)
    {
        if (clientListId == null)
        {
            clientListId = Guid.NewGuid().ToString();
        }
        if (clientListId.Length > 36)
        {
            clientListId = clientListId.Substring(0, 36);
        }
        return clientListId;
    }
}
