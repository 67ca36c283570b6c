/*
 * Wraps Jellyfin's user manager in simpler helpers. Extension blocks add Name, DateCreated and
 * Users. Static extension methods read a user's policy and configuration through the user DTO, and
 * they write changes back by blocking on the manager's async calls. Before any policy write or
 * user creation, empty authentication and password-reset provider ids are filled from an existing
 * policy.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Users;

namespace Cashier.Platform
{
    /// <summary>
    /// Shim pentru API-ul de utilizatori care difera intre versiunile Jellyfin: acces, populare si denumire.
    /// </summary>
    public static class JellyfinUserCompat
    {
        extension(User user)
        {
            public string Name
                => user.Username;

            // Always DateTimeOffset.MinValue; nothing is read from the user.
            public DateTimeOffset DateCreated
                => DateTimeOffset.MinValue;
        }

        extension(IUserManager users)
        {
            public IEnumerable<User> Users
                => users.GetUsers();
        }

        /// <summary>
        /// Falls back to a fresh default policy when the DTO carries none.
        /// </summary>
        public static UserPolicy GetUserPolicy(this IUserManager users, User user)
            => users.GetUserDto(user).Policy ?? new UserPolicy();

        public static UserConfiguration GetUserConfiguration(this IUserManager users, User user)
            => users.GetUserDto(user).Configuration ?? new UserConfiguration();

        public static void UpdateUserPolicy(this IUserManager users, Guid userId, UserPolicy policy)
        {
            // The user is looked up only when an id is missing. An unknown userId leaves existing
            // null, so the missing ids are set to null.
            if (string.IsNullOrEmpty(policy.AuthenticationProviderId) || string.IsNullOrEmpty(policy.PasswordResetProviderId))
            {
                var existing = users.GetUserById(userId) is { } u ? users.GetUserPolicy(u) : null;

                FillProviderIds(policy, existing);
            }

            // Blocks the calling thread until the async policy update completes.
            users.UpdatePolicyAsync(userId, policy).GetAwaiter().GetResult();
        }

        public static void UpdateConfiguration(this IUserManager users, User user, UserConfiguration configuration)
            => users.UpdateConfigurationAsync(user.Id, configuration).GetAwaiter().GetResult();

        public static async Task<User> CreateUser(this IUserManager users, string name, UserPolicy policy)
        {
            // The user is created first so its default policy can supply the provider ids before
            // the caller's policy is saved.
            var user = await users.CreateUserAsync(name).ConfigureAwait(false);

            // The new user's defaults supply provider ids the caller left null or empty.
            var defaults = users.GetUserPolicy(user);

            FillProviderIds(policy, defaults);

            await users.UpdatePolicyAsync(user.Id, policy).ConfigureAwait(false);

            // Returns the user reloaded after the policy update, or the created instance if the
            // lookup yields null.
            return users.GetUserById(user.Id) ?? user;
        }

        /// <summary>Gives each provider id that is null or empty the one <paramref name="from"/> holds.</summary>
        private static void FillProviderIds(UserPolicy policy, UserPolicy? from)
        {
            // Only null or empty ids are replaced; ids the caller set are kept even when from
            // differs.
            if (string.IsNullOrEmpty(policy.AuthenticationProviderId))
            {
                policy.AuthenticationProviderId = from?.AuthenticationProviderId;
            }

            if (string.IsNullOrEmpty(policy.PasswordResetProviderId))
            {
                policy.PasswordResetProviderId = from?.PasswordResetProviderId;
            }
        }

        public static Task ChangePassword(this IUserManager users, User user, string password)
            => users.ChangePassword(user.Id, password);

        public static Task DeleteUser(this IUserManager users, User user)
            => users.DeleteUserAsync(user.Id);
    }
}
