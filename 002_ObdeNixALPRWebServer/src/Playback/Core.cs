/*
 * Wires the playback portal together. PlaybackContext holds the host services plus one session
 * store and one login throttle. Each module turns that context into handlers, and PlaybackApp
 * gathers the handlers from all modules into one router that answers each request. The session
 * store and throttle are created once per context, so every handler built from a context, and its
 * router, share the same sessions and failure counts.
 */
using System;
using System.Collections.Generic;
using ObdeNix.ALPR.WebServer.Playback.Assets;
using ObdeNix.ALPR.WebServer.Playback.Contracts;
using ObdeNix.ALPR.WebServer.Playback.Http;
using ObdeNix.ALPR.WebServer.Playback.Security;
using ObdeNix.ALPR.WebServer.Playback.Util;

namespace ObdeNix.ALPR.WebServer.Playback
{
    /// <summary>A service provider supplied by the host.</summary>
    public sealed class PlaybackContext
    {
        public IPlaybackAccounts Accounts { get; private set; }
        public IPlaybackCatalog Catalog { get; private set; }
        public IPlaybackLog Log { get; private set; }
        public IAssetSource Assets { get; private set; }
        public IClock Clock { get; private set; }
        public SessionStore Sessions { get; private set; }
        public LoginThrottle Throttle { get; private set; }

        public PlaybackContext(IPlaybackAccounts accounts, IPlaybackCatalog catalog,
            IPlaybackLog log, IAssetSource assets, IClock clock)
        {
            Accounts = accounts;
            Catalog = catalog;
            Log = log;
            Assets = assets;
            Clock = clock;
            // Sessions end after 30 minutes without a request or 12 hours after login, whichever
            // comes first.
            Sessions = new SessionStore(clock, TimeSpan.FromMinutes(30), TimeSpan.FromHours(12));
            // Each key gets five attempts within a five-minute window; the next attempt locks the
            // key for five minutes.
            Throttle = new LoginThrottle(clock, 5, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
        }
    }

    /// <summary>A module supplies handlers given the context.</summary>
    public sealed class CoreModule : IPlaybackModule
    {
        public IEnumerable<IPlaybackHandler> CreateHandlers(PlaybackContext context)
        {
            var login = new LoginService(context.Accounts, context.Sessions, context.Throttle, context.Log);
            yield return new Assets.StaticAssetHandler(context.Assets);
            // The login handler is given a delegate that blocks the calling thread for the given
            // number of milliseconds.
            yield return new Handlers.LoginHandler(login, ms => System.Threading.Thread.Sleep(ms), context.Log);
            yield return new Handlers.LogoutHandler(context.Sessions);
            yield return new Handlers.MeHandler(context.Catalog);
            yield return new Handlers.CamerasHandler(context.Catalog);
            yield return new Handlers.DaysHandler(context.Catalog);
        }
    }

    /// <summary>Composes a router.</summary>
    public sealed class PlaybackApp
    {
        private readonly PlaybackRouter _router;

        private PlaybackApp(PlaybackRouter router)
        {
            _router = router;
        }

        public static PlaybackApp Create(PlaybackContext context, IEnumerable<IPlaybackModule> modules)
        {
            var handlers = new List<IPlaybackHandler>();
            foreach (var module in modules)
            {
                handlers.AddRange(module.CreateHandlers(context));
            }
            // The router gets the same SessionStore as the handlers, so a session created at login
            // is found on later requests.
            return new PlaybackApp(new PlaybackRouter(handlers, context.Sessions, context.Log, context.Accounts));
        }

        public PlaybackReply Handle(IPlaybackRequest request)
        {
            return _router.Route(request);
        }
    }
}
