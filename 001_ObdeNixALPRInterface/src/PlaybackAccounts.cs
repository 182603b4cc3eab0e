namespace ObdeNix.ALPR.Interface;

using ObdeNix.ALPR.Repository.Models;
using ObdeNix.ALPR.Repository.Repositories;
using ObdeNix.ALPR.WebServer.Playback.Contracts;
using ObdeNix.ALPR.WebServer.Playback.Security;

/// <summary>The program's users as playback accounts; found by the web server's PluginLocator.</summary>
public sealed class PlaybackAccounts : IPlaybackAccounts
{
    public PlaybackAccount Authenticate(string username, string password)
    {
        User user = new UserRepository().GetByUsername(username);
        if (user == null || !user.Enabled || user.PasswordHash != UserRepository.HashPassword(password))
        {
            return null;
        }
        return ToAccount(user);
    }

    /// <summary>The user still exists, is enabled, has the same password and may still use the web.</summary>
    public bool StillAllowed(PlaybackAccount account)
    {
        User user = new UserRepository().GetById(account.Id);
        return user != null && user.Enabled && user.PasswordHash == account.CredentialStamp
            && PlaybackPermission.IsAllowed(ToAccount(user));
    }

    private static PlaybackAccount ToAccount(User user)
    {
        return new PlaybackAccount
        {
            Id = user.Id,
            Name = user.Name,
            Username = user.Username,
            IsAdmin = user.IsAdmin,
            Permission = user.Permission,
            UsesDefaultPassword = user.UsesDefaultPassword,
            // The stored hash changes with the password, so a new password ends open sessions.
            CredentialStamp = user.PasswordHash
        };
    }
}
