/*
 * Creates and caches two WebView2 environments, each with its own profile folder under local
 * application data. One connects directly, and the other routes through a SOCKS5 proxy taken from
 * the settings. Each environment is created at most once per process, behind its own semaphore
 * with a second check inside, so callers that arrive at the same time share one instance. The
 * media profile folder also receives a generated YouTube player page, and TryGetPlayUrl maps watch
 * links to player or embed URLs. The remaining helpers classify navigation URIs and hand http(s)
 * links to the system shell.
 */
using System.IO;
using GarviRia.Operator.Services;
using Microsoft.Web.WebView2.Core;

namespace GarviRia.Operator.UI.Browser;

internal static class BrowserEnvironment
{
    /// <summary>
    /// Dedicated profile with direct egress (no proxy).
    /// </summary>
    private const string VipProfileTag = "v9-vip-direct";

    /// <summary>
    /// Profile for media playback through the SOCKS5 proxy of the settings (direct without one).
    /// </summary>
    private const string MediaProfileTag = "v8-media-socks";

    /// <summary>
    /// Null until the first successful CreateAsync in GetVipAsync, then returned for the rest of
    /// the process. If creation throws, the field stays null and the next call tries again.
    /// </summary>
    private static CoreWebView2Environment? _vipEnv;
    private static CoreWebView2Environment? _mediaEnv;
    /// <summary>
    /// Each profile has its own one-permit semaphore, so at most one CreateAsync runs per profile.
    /// A semaphore is used rather than a lock because the creation is awaited while the permit is
    /// held.
    /// </summary>
    private static readonly SemaphoreSlim VipGate = new(1, 1);
    private static readonly SemaphoreSlim MediaGate = new(1, 1);

    /// <summary>
    /// Hosts that bypass the proxy (the proxy's own host is added to them).
    /// </summary>
    private const string ProxyBypassList =
        "<-loopback>;" +
        "google.com;www.google.com;*.google.com;" +
        "google.ru;www.google.ru;*.google.ru;" +
        "*.googleapis.com;*.gstatic.com;*.googleusercontent.com;*.ggpht.com;" +
        "*.googleadservices.com;" +
        "yandex.ru;www.yandex.ru;*.yandex.ru;" +
        "yandex.com;www.yandex.com;*.yandex.com;" +
        "yandex.net;*.yandex.net;" +
        "ya.ru;www.ya.ru;*.ya.ru;" +
        "yastatic.net;*.yastatic.net;*.captcha.yandex.net;*.captcha.ftstatic.com";

    /// <summary>
    /// Both environments get these switches. In the media profile they come after the proxy
    /// switches.
    /// </summary>
    private const string CommonBrowserArgs =
        "--disable-features=ThirdPartyStoragePartitioning,TrackingProtection3pcd";

    /// <summary>
    /// Points at the direct profile, not the media profile used by GetMediaAsync.
    /// </summary>
    public static string UserDataFolder => VipUserDataFolder;

    public static string VipUserDataFolder
    {
        get
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GarviRia", "browser", VipProfileTag);
            // CreateDirectory does nothing when the folder already exists, so every read returns a
            // folder that exists on disk.
            Directory.CreateDirectory(root);
            return root;
        }
    }

    public static string MediaUserDataFolder
    {
        get
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GarviRia", "browser", MediaProfileTag);
            Directory.CreateDirectory(root);
            return root;
        }
    }

    public static async Task<CoreWebView2Environment> GetVipAsync(CancellationToken ct = default)
    {
        // This fast path skips the semaphore once the environment exists. The repeated check after
        // WaitAsync covers a caller that waited while another caller finished creating it.
        if (_vipEnv is not null) return _vipEnv;

        // If the token cancels, WaitAsync throws before the try block, so Release is never called
        // for a permit that was not taken.
        await VipGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_vipEnv is not null) return _vipEnv;
            var options = new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = CommonBrowserArgs,
            };
            // A null browser folder lets WebView2 use the installed runtime. Only the profile
            // folder and the arguments differ between the two environments.
            _vipEnv = await CoreWebView2Environment.CreateAsync(null, VipUserDataFolder, options).ConfigureAwait(false);
            return _vipEnv;
        }
        finally
        {
            VipGate.Release();
        }
    }

    /// <summary>
    /// This returns the media profile that uses the proxy, not the direct one. UserDataFolder, by
    /// contrast, points at the direct profile. Without a proxy in the settings it goes direct too.
    /// </summary>
    public static async Task<CoreWebView2Environment> GetMediaAsync(CancellationToken ct = default)
    {
        if (_mediaEnv is not null) return _mediaEnv;

        await MediaGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_mediaEnv is not null) return _mediaEnv;

            // The bypass list is quoted because it contains semicolons and a leading token in
            // angle brackets.
            // The proxy ("host:port") comes from the settings; none means a direct connection.
            var proxy = AppSettings.Load().MediaProxy?.Trim();
            var extra = string.IsNullOrEmpty(proxy)
                ? CommonBrowserArgs
                : $"--proxy-server=socks5://{proxy} " +
                  $"--proxy-bypass-list=\"{ProxyBypassList};{proxy.Split(':')[0]}\" " +
                  CommonBrowserArgs;

            var options = new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = extra,
            };

            _mediaEnv = await CoreWebView2Environment.CreateAsync(null, MediaUserDataFolder, options).ConfigureAwait(false);
            return _mediaEnv;
        }
        finally
        {
            MediaGate.Release();
        }
    }

    public static string EnsurePlayerHostFiles()
    {
        // The page lives inside the media profile folder and is rewritten on every call, so it
        // always matches the markup below. The method returns the folder, not the file.
        var dir = Path.Combine(MediaUserDataFolder, "player_host");
        Directory.CreateDirectory(dir);
        // The page reads v, once (default 1), shorts, w and h from its query, and w and h have
        // floors of 160 and 90. It starts playback muted, then unmutes at 80 and 400 ms and
        // retries play at 300 and 900 ms. With once=1 it polls every 200 ms and rewinds to 0,
        // paused, when playback nears the end or jumps back after passing the midpoint.
        File.WriteAllText(Path.Combine(dir, "yt.html"), """
            <!DOCTYPE html>
            <html><head>
            <meta charset="utf-8"/>
            <meta name="viewport" content="width=device-width,initial-scale=1,maximum-scale=1,user-scalable=no"/>
            <style>
            html,body{margin:0;height:100%;width:100%;overflow:hidden;background:#080C12}
            #player{position:absolute;inset:0;width:100%;height:100%;overflow:hidden}
            /* Force YT iframe to fill the host — letterbox #000 was reading as a black artifact */
            #player iframe{
              position:absolute!important;top:0!important;left:0!important;
              width:100%!important;height:100%!important;border:0!important
            }
            </style></head>
            <body>
            <div id="player"></div>
            <script>
            const params=new URLSearchParams(location.search);
            const id=params.get('v')||'';
            const playOnce=(params.get('once')||'1')==='1';
            const shorts=(params.get('shorts')||'0')==='1';
            const showControls=shorts?0:1;
            const w=Math.max(160,parseInt(params.get('w')||'0',10)||window.innerWidth||640);
            const h=Math.max(90,parseInt(params.get('h')||'0',10)||window.innerHeight||360);
            let player=null;
            let stopTimer=null;
            let lastT=0;
            function forcePlay(p){
              try{
                p.mute();
                p.playVideo();
                // Unmute after muted autoplay — works without a second click in WebView2.
                setTimeout(function(){
                  try{p.unMute();p.setVolume(100);}catch(e){}
                },80);
                setTimeout(function(){
                  try{p.unMute();p.setVolume(100);}catch(e){}
                },400);
                try{p.setSize(w,h);}catch(e){}
                try{p.setPlaybackQuality('hd720');}catch(e){}
                try{p.setPlaybackQualityRange('hd720','hd720');}catch(e){}
                try{if(p.unloadModule)p.unloadModule('captions');}catch(e){}
                try{if(p.setOption)p.setOption('captions','track',{});}catch(e){}
              }catch(e){}
            }
            function armStop(p){
              if(!playOnce||stopTimer)return;
              stopTimer=setInterval(function(){
                try{
                  const st=p.getPlayerState();
                  const d=p.getDuration()||0;
                  const t=p.getCurrentTime()||0;
                  if(d>0 && (t>=d-0.4 || (lastT>1 && t+0.5<lastT && lastT>d*0.5))){
                    p.pauseVideo();p.seekTo(0,true);p.pauseVideo();
                    clearInterval(stopTimer);stopTimer=null;
                  }
                  lastT=t;
                  if(st===YT.PlayerState.ENDED){
                    p.pauseVideo();p.seekTo(0,true);p.pauseVideo();
                    clearInterval(stopTimer);stopTimer=null;
                  }
                }catch(e){}
              },200);
            }
            function onYouTubeIframeAPIReady(){
              player=new YT.Player('player',{
                videoId:id,width:w,height:h,
                host:'https://www.youtube-nocookie.com',
                playerVars:{
                  autoplay:1,mute:1,rel:0,modestbranding:1,playsinline:1,
                  controls:showControls,fs:0,loop:0,playlist:id,
                  cc_load_policy:0,iv_load_policy:3,disablekb:1,
                  origin:location.origin
                },
                events:{
                  onReady:function(e){
                    forcePlay(e.target);armStop(e.target);
                    setTimeout(function(){forcePlay(e.target);},300);
                    setTimeout(function(){forcePlay(e.target);},900);
                  },
                  onStateChange:function(e){
                    if(e.data===YT.PlayerState.PLAYING){
                      try{e.target.unMute();e.target.setVolume(100);}catch(ex){}
                      try{e.target.setPlaybackQuality('hd720');}catch(ex){}
                      try{if(e.target.unloadModule)e.target.unloadModule('captions');}catch(ex){}
                      armStop(e.target);
                    }
                    if(playOnce&&e.data===YT.PlayerState.ENDED){
                      try{e.target.pauseVideo();e.target.seekTo(0,true);e.target.pauseVideo();}catch(ex){}
                    }
                    if(e.data===YT.PlayerState.CUED||e.data===YT.PlayerState.UNSTARTED){
                      setTimeout(function(){forcePlay(e.target);},150);
                    }
                  }
                }
              });
              window.player=player;
              window.forcePlay=function(){if(player)forcePlay(player);};
            }
            const tag=document.createElement('script');
            tag.src='https://www.youtube.com/iframe_api';
            document.head.appendChild(tag);
            </script>
            </body></html>
            """);
        return dir;
    }

    /// <summary>
    /// Map a watch URL to a player URL.
    /// YouTube → player_host/yt.html; TikTok/Instagram → public embed URL.
    /// </summary>
    public static bool TryGetPlayUrl(string pageUrl, out string playUrl)
    {
        // The out value must be assigned on every path, so each false return leaves it empty.
        playUrl = "";
        if (string.IsNullOrWhiteSpace(pageUrl)) return false;
        if (!Uri.TryCreate(pageUrl.Trim(), UriKind.Absolute, out var uri)) return false;
        var host = uri.Host.ToLowerInvariant();

        // This is a substring match, so both youtube.com and youtu.be hosts take this branch.
        if (host.Contains("youtu"))
        {
            var ytId = TryYouTubeId(pageUrl);
            if (ytId is null) return false;
            playUrl = "https://garviria.player/yt.html?v=" + Uri.EscapeDataString(ytId) + "&once=1";
            return true;
        }

        if (host.Contains("tiktok"))
        {
            // Example: /@someone/video/7234567890123 gives embed/v2/7234567890123. The id must
            // have at least five digits.
            var m = System.Text.RegularExpressions.Regex.Match(
                uri.AbsolutePath, @"/video/(\d{5,})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            playUrl = $"https://www.tiktok.com/embed/v2/{m.Groups[1].Value}";
            return true;
        }

        if (host.Contains("instagram") || host.Contains("instagr.am"))
        {
            var m = System.Text.RegularExpressions.Regex.Match(
                uri.AbsolutePath, @"/(p|reel|tv)/([A-Za-z0-9_-]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            playUrl = $"https://www.instagram.com/{m.Groups[1].Value}/{m.Groups[2].Value}/embed";
            return true;
        }

        return false;
    }

    // Back-compat name for older call sites.
    public static bool TryGetEmbedUrl(string pageUrl, out string embedUrl) => TryGetPlayUrl(pageUrl, out embedUrl);

    public static string? TryYouTubeId(string url)
    {
        // Returns null for anything that is not an absolute URI, rather than throwing.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return null;
        var host = uri.Host.ToLowerInvariant();

        if (host.Contains("youtu.be"))
        {
            var path = uri.AbsolutePath.Trim('/');
            // The whole trimmed path is taken as the id when it has 6 to 20 characters. For
            // example "/abc123/" gives "abc123".
            return path.Length is >= 6 and <= 20 ? path : null;
        }

        if (!host.Contains("youtube")) return null;

        // The first v parameter whose decoded value has 6 to 20 characters wins. Shorter or longer
        // values are skipped and the scan goes on.
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = pair.IndexOf('=');
            if (idx <= 0) continue;
            var key = pair[..idx];
            if (!key.Equals("v", StringComparison.OrdinalIgnoreCase)) continue;
            var id = Uri.UnescapeDataString(pair[(idx + 1)..]);
            if (id.Length >= 6 && id.Length <= 20) return id;
        }

        // If the query has no usable v, the id is taken from /shorts/, /embed/ or /live/ paths.
        var m = System.Text.RegularExpressions.Regex.Match(
            uri.AbsolutePath, @"/(?:shorts|embed|live)/([A-Za-z0-9_-]{6,20})",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    public static bool IsOurPlayerHost(string? navigationUri)
    {
        if (string.IsNullOrEmpty(navigationUri)) return false;
        // Only the host is compared, so any scheme or path on that host counts as the local
        // player.
        return Uri.TryCreate(navigationUri, UriKind.Absolute, out var uri)
               && uri.Host.Equals("garviria.player", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsYouTubeWatchNavigation(string? navigationUri)
    {
        if (string.IsNullOrEmpty(navigationUri)) return false;
        if (!Uri.TryCreate(navigationUri, UriKind.Absolute, out var uri)) return false;
        var host = uri.Host.ToLowerInvariant();
        if (!host.Contains("youtube.com") && !host.Contains("youtu.be")) return false;
        var path = uri.AbsolutePath;
        // Any youtu.be link counts. On youtube.com only /watch and /shorts/ paths count.
        return path.StartsWith("/watch", StringComparison.OrdinalIgnoreCase)
               || path.StartsWith("/shorts/", StringComparison.OrdinalIgnoreCase)
               || host.Contains("youtu.be");
    }

    /// <summary>
    /// True when the target is YouTube browse chrome (/, /feed, /results, /@ handles, …)
    /// or a video other than the locked one.
    /// </summary>
    public static bool IsYouTubeBrowseNavigation(string? navigationUri, string? lockedVideoId)
    {
        if (string.IsNullOrEmpty(navigationUri)) return false;
        if (!Uri.TryCreate(navigationUri, UriKind.Absolute, out var uri)) return false;
        var host = uri.Host.ToLowerInvariant();
        // Only youtube.com hosts are checked, so youtu.be links never count as browsing.
        if (!host.Contains("youtube.com")) return false;
        var path = uri.AbsolutePath.ToLowerInvariant();

        // The path was lowercased above, so these prefixes match in any case.
        if (path == "/" || path == "/feed" || path.StartsWith("/feed/") ||
            path.StartsWith("/results") || path.StartsWith("/gaming") ||
            path.StartsWith("/channel/") || path.StartsWith("/@") ||
            path.StartsWith("/user/") || path.StartsWith("/c/") ||
            path.StartsWith("/premium"))
        {
            return true;
        }

        // Without a locked id, only the browse paths above return true. Example: with locked
        // "abc123", /watch?v=xyz789 returns true, /watch?v=abc123 returns false, and the
        // comparison is case-sensitive.
        if (!string.IsNullOrEmpty(lockedVideoId))
        {
            var id = TryYouTubeId(navigationUri);
            if (id is not null && !id.Equals(lockedVideoId, StringComparison.Ordinal)
                && (path.StartsWith("/watch") || path.StartsWith("/shorts/") || path.StartsWith("/embed/")))
            {
                return true;
            }
        }

        return false;
    }

    public static void OpenExternal(string url)
    {
        try
        {
            // Only absolute http and https URLs are launched. Anything else returns silently.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var target)
                || (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
                return;

            // UseShellExecute hands the URL to the system's default handler. Any exception from
            // the launch is swallowed by the catch below.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = target.AbsoluteUri,
                UseShellExecute = true,
            });
        }
        catch
        {
            // ignored
        }
    }
}
