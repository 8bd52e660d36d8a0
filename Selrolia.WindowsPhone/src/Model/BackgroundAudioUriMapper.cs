/*
 * Redirects launch uris that carry a query. A deeplink of nowplaying, play, new or recent goes to
 * the now-playing page with the same query, or to the video player when mediatype is video. Every
 * other uri is returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Navigation;
using Selrolia.WindowsPhone.Extensions;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Views;

namespace Selrolia.WindowsPhone.Model
{
    /// <summary>
    /// We have to intercept the startup mechanisms of the default app to
    /// navigate to the player when requested.
    /// https://blogs.windows.com/buildingapps/2015/02/05/an-updated-solution-for-passing-parameters-to-windows-phone-apps-from-background-audio/
    /// </summary>
    public class BackgroundAudioUriMapper : UriMapperBase
    {
        private readonly IMessenger messenger;
        private Uri lastUri;

        public BackgroundAudioUriMapper(IMessenger messenger)
        {
            this.messenger = messenger;
        }

        /// <summary>
        /// For example, ?deeplink=play&amp;mediatype=video maps to NowPlayingVideo with that query
        /// string, while ?deeplink=other returns the uri as given.
        /// </summary>
        public override Uri MapUri(Uri uri)
        {
            if (uri.HasQuery())
            {
                var duplicate = uri == lastUri;
                lastUri = uri;

                IDictionary<string, string> query = uri.GetQueryValues();

                // ForceAbsolute makes Query readable for a relative launch uri. The raw query,
                // including its leading '?', is passed on so the player page receives the original
                // arguments.
                var args = uri.ForceAbsolute().Query;

                var nowPlayingUri = ViewUris.NowPlaying(args);
                
                if (query.ContainsKey("mediatype") && query["mediatype"] == "video")
                {
                    nowPlayingUri = ViewUris.NowPlayingVideo(args);
                }

                if (query.ContainsKey("deeplink"))
                {
                    var deeplink = query["deeplink"];
                    if (deeplink == "nowplaying" || deeplink == "play" || deeplink == "new" || deeplink == "recent")
                    {
                        Debug.WriteLine("BackgroundAudioUriMapper is hijacking uri " + uri);
                        return nowPlayingUri;
                    }
                }
            }
            return uri;
        }
    }
}
