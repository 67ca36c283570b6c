using System;
using System.Collections.Concurrent;
using Cashier.Platform;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Controller.Library;
using Microsoft.Extensions.Logging;

namespace Cashier.Billing;

/// <summary>
/// Aplică statusul de plată la contul Jellyfin: activ sau nu.
/// </summary>
public sealed class PolicyApplier
{
    private readonly IUserManager _users;
    private readonly ILogger _logger;

    /// <summary>Userii a căror politică o scriem noi, ca să nu reacționăm la propriile scrieri.</summary>
    private readonly ConcurrentDictionary<long, byte> _updating = new();

    public PolicyApplier(IUserManager users, ILogger logger)
    {
        _users = users;
        _logger = logger;
    }

    public User? Find(string userId)
        => Guid.TryParse(userId, out var g) ? _users.GetUserById(g) : null;

    public bool IsAdmin(User user)
        => JellyfinUserCompat.GetUserPolicy(_users, user).IsAdministrator;

    /// <summary>Activează/dezactivează contul; <c>devices</c> merge la sesiunile active maxime (0 = neschimbat).</summary>
    public bool Apply(string userId, bool allow, int devices)
    {
        var user = Find(userId);
        if (user is null)
        {
            return false;
        }

        var policy = JellyfinUserCompat.GetUserPolicy(_users, user);
        if (policy.IsAdministrator)
        {
            // Administratorii Jellyfin nu se taxează și nu se suspendă.
            return false;
        }

        var changed = false;
        // IsDisabled equal to allow means the current state is the opposite of the wanted one.
        if (policy.IsDisabled == allow)
        {
            policy.IsDisabled = !allow;
            changed = true;
        }

        // The session cap is only raised or lowered while granting access. Suspending leaves
        // MaxActiveSessions as it was.
        if (allow && devices > 0 && policy.MaxActiveSessions != devices)
        {
            policy.MaxActiveSessions = devices;
            changed = true;
        }

        if (!changed)
        {
            return false;
        }

        // The marker covers only the synchronous update call, so OnUserUpdated raised inside it
        // sees IsOwnUpdate as true. The removal in finally means a failed update leaves no stale
        // marker.
        _updating.TryAdd(user.InternalId, 0);
        try
        {
            JellyfinUserCompat.UpdateUserPolicy(_users, user.Id, policy);
        }
        finally
        {
            _updating.TryRemove(user.InternalId, out _);
        }

        _logger.LogInformation("Cashier: contul {0} {1}", user.Username,
            allow ? $"activ, {devices} redări simultane" : "suspendat");
        return true;
    }

    /// <summary>Deletes the Jellyfin account; false when it is missing or an administrator's.</summary>
    public async Task<bool> DeleteAsync(string userId)
    {
        var user = Find(userId);
        if (user is null || IsAdmin(user))
        {
            return false;
        }

        await JellyfinUserCompat.DeleteUser(_users, user).ConfigureAwait(false);
        return true;
    }

    /// <summary>Dacă actualizarea politicii vine chiar de la noi.</summary>
    public bool IsOwnUpdate(User user) => _updating.ContainsKey(user.InternalId);
}
