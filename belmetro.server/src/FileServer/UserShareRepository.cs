/*
 * Keeps the shares each session has published, indexed both by session and by share id, with one
 * lock guarding both dictionaries. PutShares replaces a session's whole set and issues fresh ids,
 * ClearShares drops it, and lookups go by session or by id alone; GetShares returns a copy of the
 * list.
 */
namespace belmetro.server.FileServer;

using System;
using System.Collections.Generic;
using System.Linq;

public class UserShareRepository
{
    private readonly object _lock = new();
    private readonly Dictionary<string, List<FileShare>> _shares = new();

    /// <summary>
    /// Must hold exactly the shares in the session lists, so both methods that change a session
    /// remove its old ids here before anything else.
    /// </summary>
    private readonly Dictionary<string, FileShare> _sharesById = new();

    public void ClearShares(string sessionId)
    {
        lock (_lock)
        {
            if (!_shares.TryGetValue(sessionId, out var shares))
                return;
            foreach (var fileShare in shares)
                _sharesById.Remove(fileShare.Id);

            _ = _shares.Remove(sessionId);
        }
    }

    public void PutShares(string sessionId, string userName, List<FileShare> shares)
    {
        lock (_lock)
        {
            if (_shares.TryGetValue(sessionId, out var sessionShares))
            {
                foreach (var fileShare in sessionShares)
                    _sharesById.Remove(fileShare.Id);

                sessionShares.Clear();
            }
            else
            {
                sessionShares = new List<FileShare>();
                _shares.Add(sessionId, sessionShares);
            }

            foreach (var fileShare in shares)
            {
                // Any id a share arrived with is overwritten by a new GUID, so ids from an earlier
                // set stop resolving, and Add never meets a duplicate key.
                fileShare.Id = Guid.NewGuid().ToString();
                _sharesById.Add(fileShare.Id, fileShare);
                sessionShares.Add(fileShare);
            }
        }
    }

    public List<FileShare> GetShares(string userName, string sessionId)
    {
        lock (_lock)
        {
            return _shares.TryGetValue(sessionId, out var shares) ? shares.ToList() : new List<FileShare>();
        }
    }

    public FileShare? GetFileShare(string? sessionId, string? shareId)
    {
        if (sessionId == null)
            return null;
        if (shareId == null)
            return null;

        lock (_lock)
        {
            return _shares.TryGetValue(sessionId, out var shares) ? shares.FirstOrDefault(s => s.Id == shareId) : null;
        }
    }

    public FileShare? GetFileShare(string? shareId)
    {
        if (shareId == null)
            return null;


        lock (_lock)
        {
            return _sharesById.TryGetValue(shareId, out var share) ? share : null;
        }
    }
}
