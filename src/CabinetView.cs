/*
 * Code-behind for a WPF account cabinet control that shows session status, billing figures, a
 * spend chart, an admin storage panel, a sortable list of computers and the user's avatar. The
 * host pushes state in through SetSession, SetUsername, SetAuthServerAvailable, UpdateBilling,
 * SetComputers and ApplyOnlineFlags, and each of these reloads only what changed. SetSession
 * builds an AuthService, used for spend history and avatar upload. EnsureMarketSession creates a
 * MarketService on demand for the storage panel. Async work resumes on the UI thread, and a
 * generation counter drops spend-history replies that a newer request has replaced.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using GarviRia.Operator.Models;
using GarviRia.Operator.Services;

namespace GarviRia.Operator.UI;

public partial class CabinetView : UserControl
{
    /// <summary>
    /// Shared by every instance. CreateBrush freezes them, so they are immutable and one object can
    /// be reused by every control.
    /// </summary>
    private static readonly Brush OnlineBrush  = CreateBrush(0x3D, 0xDC, 0x97);
    private static readonly Brush OfflineBrush = CreateBrush(0xEF, 0x44, 0x44);
    private static readonly Brush MutedBrush   = CreateBrush(0x88, 0x99, 0xAA);

    /// <summary>
    /// The control only raises this event and clears none of its own state.
    /// </summary>
    public event Action? LogoutRequested;
    /// <summary>
    /// Raised only after a successful upload and forced reload, not when a login change swaps the
    /// avatar.
    /// </summary>
    public event Action? AvatarChanged;

    /// <summary>
    /// An empty token means there is no session. Spend history then fails at once, the market
    /// service is disposed and storage refreshes are skipped.
    /// </summary>
    private string           _token    = "";
    private string?          _login;
    /// <summary>
    /// Holds null until SetSession runs, which is why EnsureMarketSession and LoadAvatar still test
    /// it for null.
    /// </summary>
    private AppSettings      _settings = null!;
    private AuthService?     _auth;
    /// <summary>
    /// Each spend-history request takes the next value. A reply is applied only if no newer request
    /// has started since.
    /// </summary>
    private int              _spendLoadGen;
    private MarketService?   _market;
    private bool             _isAdmin;

    /// <summary>
    /// Bound as the list's ItemsSource in the constructor. Sorting reorders it by clearing it and
    /// re-adding the items, so the binding always stays on this one collection.
    /// </summary>
    private readonly ObservableCollection<CabinetPcItem> _pcs = [];
    /// <summary>
    /// "Index" is the switch fallback in ApplyPcSort, so any unknown key also sorts by arrival
    /// order.
    /// </summary>
    private string _pcSortKey = "Index";
    private bool   _pcSortAsc = true;


    /// <summary>
    /// Replaced by the chart's PeriodChanged event or by the argument of RefreshSpendHistoryAsync.
    /// </summary>
    private string _spendPeriod = "day";

    public CabinetView()
    {
        InitializeComponent();
        PcList.ItemsSource = _pcs;
        // A null availability and a null status render the muted dash placeholders until the host
        // sends real values.
        SetAuthServerAvailable(null);
        UpdateBilling(null, 0);
        SpendChart.PeriodChanged += OnSpendPeriodChanged;
        // The chart stays in its loading state until a token arrives through SetSession and starts
        // a real fetch.
        SpendChart.SetLoading();
        UpdatePcSortIndicators();
    }

    private void OnSpendPeriodChanged(string period)
    {
        _spendPeriod = period;
        _ = RefreshSpendHistoryAsync(showLoading: true);
    }

    /// <summary>
    /// A non-blank period is normalised before it is stored, so " Week " becomes "week". Without a
    /// token or AuthService the chart is marked failed, and the generation is not bumped.
    /// </summary>
    public async System.Threading.Tasks.Task RefreshSpendHistoryAsync(string? period = null, bool showLoading = false)
    {
        if (!string.IsNullOrWhiteSpace(period))
            _spendPeriod = period.Trim().ToLowerInvariant();

        if (string.IsNullOrEmpty(_token) || _auth is null)
        {
            SpendChart.SetFailed();
            return;
        }

        // Example: request A takes 1 and request B takes 2. When A's reply arrives the counter
        // reads 2, so A's result is dropped and only B updates the chart.
        int gen = Interlocked.Increment(ref _spendLoadGen);
        if (showLoading) SpendChart.SetLoading();
        try
        {
            SpendHistory? history = await _auth.GetSpendHistoryAsync(_token, _spendPeriod).ConfigureAwait(true);
            if (gen != Volatile.Read(ref _spendLoadGen)) return;
            if (history is null)
                SpendChart.SetFailed();
            else
                SpendChart.SetData(history);
        }
        catch
        {
            // Any exception becomes a failed chart, but only when this is still the latest
            // request.
            if (gen == Volatile.Read(ref _spendLoadGen)) SpendChart.SetFailed();
        }
    }

    private void BtnLogout_Click(object sender, RoutedEventArgs e) => LogoutRequested?.Invoke();

    /// <summary>
    /// Freezing makes the brush read-only, which is what lets the static fields above be shared.
    /// </summary>
    private static SolidColorBrush CreateBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    public void SetUsername(string? login, bool isAdmin)
    {
        // A blank or whitespace-only login counts as none and is shown as a dash.
        string? trimmed = string.IsNullOrWhiteSpace(login) ? null : login.Trim();
        // The comparison ignores case, so "Admin" followed by "admin" does not reload the avatar.
        bool loginChanged = !string.Equals(_login, trimmed, StringComparison.OrdinalIgnoreCase);
        bool adminChanged = _isAdmin != isAdmin;
        _login = trimmed;
        TxtUsername.Text = _login ?? "—";
        _isAdmin = isAdmin;
        BadgeAdmin.Visibility        = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        PanelAdminStorage.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        if (loginChanged)
            LoadAvatar();
        // Called on every update so the market service always holds the current login.
        EnsureMarketSession();
        // The storage panel reloads only for admins with a token, and only when the login or the
        // admin flag actually changed.
        if (isAdmin && !string.IsNullOrEmpty(_token) && (loginChanged || adminChanged))
        {
            TxtStorageStats.Text = Loc.Get("StrMarketMediaLoading");
            _ = RefreshStorageAsync();
        }
    }

    public void SetSession(string token, AppSettings settings)
    {
        // This is a reference test, so a new settings object with equal values still counts as a
        // change.
        bool settingsChanged = !ReferenceEquals(_settings, settings);
        bool tokenChanged = !string.Equals(_token, token, StringComparison.Ordinal);
        _token    = token;
        _settings = settings;
        // The AuthService is rebuilt on every call, even when the settings are unchanged.
        _auth     = new AuthService(settings);
        // The market service keeps the settings it was made with, so new settings need a new one.
        if (settingsChanged)
        {
            _market?.Dispose();
            _market = null;
        }
        EnsureMarketSession();
        // The avatar also loads when no real photo has been bound yet, which retries after an
        // earlier miss.
        if (settingsChanged || tokenChanged || string.IsNullOrEmpty(_avatarBoundLogin))
            LoadAvatar();
        if (_isAdmin && !string.IsNullOrEmpty(token) && (tokenChanged || settingsChanged))
            _ = RefreshStorageAsync();
        // Spend history refetches only when the token changes, not when only the settings change.
        if (!string.IsNullOrEmpty(token) && tokenChanged)
            _ = RefreshSpendHistoryAsync(showLoading: true);
    }

    /// <summary>
    /// With no token or settings, any existing market service is disposed. Otherwise it is created
    /// once and given the current token, plus an empty login when none is set.
    /// </summary>
    private void EnsureMarketSession()
    {
        if (string.IsNullOrEmpty(_token) || _settings is null)
        {
            _market?.Dispose();
            _market = null;
            return;
        }
        _market ??= new MarketService(_settings, Dispatcher);
        _market.SetSession(_token, _login ?? "");
    }

    private async System.Threading.Tasks.Task RefreshStorageAsync()
    {
        if (!_isAdmin) return;
        EnsureMarketSession();
        // A null market here means there is no session, so the stats text is left as it is.
        if (_market is null) return;
        try
        {
            TxtStorageStats.Text = Loc.Get("StrMarketMediaLoading");
            MarketStorageReport? report = await _market.GetAdminStorageAsync().ConfigureAwait(true);
            if (report is null)
            {
                TxtStorageStats.Text = Loc.Get("StrCabinetStorageLoadFailed");
                return;
            }

            TxtStorageStats.Text =
                $"Всего: {Mb(report.TotalBytes)}\n" +
                $"media: {Mb(report.Media.Bytes)} ({report.Media.Files})\n" +
                $"previews: {Mb(report.Previews.Bytes)} ({report.Previews.Files})\n" +
                $"cache: {Mb(report.Cache.Bytes)} ({report.Cache.Files})\n" +
                $"legacy: {Mb(report.AttachmentsLegacy.Bytes)} ({report.AttachmentsLegacy.Files})";
        }
        catch (Exception ex)
        {
            // The exception message is shown in place of the stats rather than in a dialog.
            TxtStorageStats.Text = ex.Message;
        }
    }

    /// <summary>
    /// Safe to await from an async void handler because RefreshStorageAsync catches its own
    /// exceptions.
    /// </summary>
    private async void BtnStorageRefresh_Click(object sender, RoutedEventArgs e) => await RefreshStorageAsync();

    /// <summary>
    /// Uses binary megabytes with up to two decimals. For example, 1,572,864 bytes becomes "1.5
    /// MB".
    /// </summary>
    private static string Mb(long b) => $"{b / 1_048_576.0:0.##} MB";

    private async void BtnStoragePurge_Click(object sender, RoutedEventArgs e)
    {
        // Does not create a market session itself, so a purge needs one that already exists.
        if (_market is null || !_isAdmin) return;
        try
        {
            TxtStorageStats.Text = Loc.Get("StrMarketMediaLoading");
            await _market.PurgeAdminStorageAsync().ConfigureAwait(true);
            await RefreshStorageAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show(Window.GetWindow(this), ex.Message, Loc.Get("StrErrorTitle"));
            // After the error dialog the stats are reloaded so the panel shows the real state
            // again.
            await RefreshStorageAsync();
        }
    }

    /// <summary>
    /// There are three states: true means online, false means offline, and null means unknown,
    /// shown as a muted dash.
    /// </summary>
    public void SetAuthServerAvailable(bool? available)
    {
        if (available == true)
        {
            TxtAuthServer.Text = Loc.Get("StrPcOnline", "Online");
            TxtAuthServer.Foreground = OnlineBrush;
            AuthDot.Fill = OnlineBrush;
        }
        else if (available == false)
        {
            TxtAuthServer.Text = Loc.Get("StrPcOffline", "Offline");
            TxtAuthServer.Foreground = OfflineBrush;
            AuthDot.Fill = OfflineBrush;
        }
        else
        {
            TxtAuthServer.Text = "—";
            TxtAuthServer.Foreground = MutedBrush;
            AuthDot.Fill = MutedBrush;
        }
    }

    public void UpdateBilling(AccountStatus? status, int onlineCount)
    {
        string paymentHourly = Loc.Get("StrPaymentHourlyShort", "Почасовая");
        if (status is null)
        {
            TxtBalance.Text        = "—";
            TxtPayment.Text        = paymentHourly;
            TxtOnline.Text         = onlineCount.ToString(CultureInfo.InvariantCulture);
            TxtTariff.Text         = "—";
            TxtHourlySpend.Text    = "—";
            TxtEta.Text            = "—";
            return;
        }

        // Admin accounts show infinity and placeholders in place of balance, rate and time-left
        // figures.
        if (status.IsAdmin)
        {
            TxtBalance.Text     = "∞";
            TxtPayment.Text     = Loc.Get("StrBalanceAdmin", "Админ");
            TxtOnline.Text      = onlineCount.ToString(CultureInfo.InvariantCulture);
            TxtTariff.Text      = Loc.Get("StrCabinetTariffUnlimited", "Тариф: —");
            TxtHourlySpend.Text = Loc.Get("StrCabinetSpendUnlimited", "Расход: —");
            TxtEta.Text         = "∞";
            return;
        }

        TxtBalance.Text     = Loc.Format("StrCabinetBalanceValue", status.Balance);
        TxtPayment.Text     = paymentHourly;
        TxtOnline.Text      = onlineCount.ToString(CultureInfo.InvariantCulture);
        TxtTariff.Text      = Loc.Format("StrCabinetTariffValue", status.HourlyRate);

        // A negative online count is clamped to zero before it multiplies the hourly rate.
        double hourlySpend  = status.HourlyRate * Math.Max(0, onlineCount);
        TxtHourlySpend.Text = Loc.Format("StrCabinetHourlySpendValue", hourlySpend);

        // With nothing running, or a zero rate, there is no time left to estimate.
        if (onlineCount <= 0 || hourlySpend <= 0)
        {
            TxtEta.Text = "—";
            return;
        }

        // The server's estimate wins when present. Otherwise, a balance of 300 at a spend of 100
        // per hour gives 3 hours, which is 10800 seconds, with the fraction truncated by the cast.
        int secondsLeft = status.EstimatedSecondsLeft ?? Math.Max(0, (int)(status.Balance / hourlySpend * 3600));
        TimeSpan left   = TimeSpan.FromSeconds(Math.Max(0, secondsLeft));
        // At one hour or more only whole hours are shown, so 90 minutes reads as 1. Below that,
        // the minutes part is shown.
        if (left.TotalHours >= 1)
            TxtEta.Text    = Loc.Format("StrCabinetEtaHoursValue", (int)left.TotalHours);
        else
            TxtEta.Text    = Loc.Format("StrCabinetEtaMinutesValue", left.Minutes);
    }

    public bool HasComputers => _pcs.Count > 0;

    /// <summary>Сохранить IP/страну до замены списка (обновление с сервера).</summary>
    public Dictionary<string, (string Ip, string Country)> CapturePcGeo()
    {
        // Keyed by Hwid with ordinal comparison. Items with no Hwid are skipped, and an entry is
        // kept when either its IP or its country is known.
        Dictionary<string, (string, string)> geo = new(StringComparer.Ordinal);
        foreach (CabinetPcItem c in _pcs)
        {
            if (string.IsNullOrEmpty(c.Hwid)) continue;
            if (!string.IsNullOrEmpty(c.Ip) || !string.IsNullOrEmpty(c.Country))
                geo[c.Hwid] = (c.Ip, c.Country);
        }
        return geo;
    }

    public void SetComputers(IEnumerable<CabinetPcItem> items)
    {
        // Captured before Clear, because the old items are the only source of the remembered IP
        // and country.
        Dictionary<string, (string Ip, string Country)> previousGeo = CapturePcGeo();

        _pcs.Clear();
        int n = 1;
        foreach (CabinetPcItem p in items)
        {
            // Old values are restored only when the incoming item lacks an IP. The country is
            // filled in only if the new item has none.
            if (string.IsNullOrEmpty(p.Ip) && previousGeo.TryGetValue(p.Hwid, out (string Ip, string Country) prev))
            {
                if (!string.IsNullOrEmpty(prev.Ip)) p.Ip = prev.Ip;
                if (string.IsNullOrEmpty(p.Country) && !string.IsNullOrEmpty(prev.Country)) p.Country = prev.Country;
            }
            // The index follows the incoming order before sorting, so sorting by "Index" restores
            // that order and also breaks ties in the Status sort.
            p.Index = n++;
            _pcs.Add(p);
        }

        // The sort key is unchanged here, so the header arrows are left alone.
        ApplyPcSort(preserveIndicators: true);
        bool empty = _pcs.Count == 0;
        PanelPcEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        PcList.Visibility       = empty ? Visibility.Collapsed : Visibility.Visible;
        TxtPcCount.Text         = empty ? "" : Loc.Format("StrCabinetPcCount", _pcs.Count);
    }

    public void ApplyOnlineFlags(IReadOnlyCollection<string> onlineHwids, bool authoritative)
    {
        // A passed HashSet is reused with its own comparer. Any other collection is copied into an
        // ordinal set.
        HashSet<string> online = onlineHwids is HashSet<string> set ? set
            : new HashSet<string>(onlineHwids, StringComparer.Ordinal);

        foreach (CabinetPcItem p in _pcs)
        {
            // A non-authoritative list only marks computers online and never clears a flag, since
            // it may be partial.
            if (online.Contains(p.Hwid))
                p.IsOnline = true;
            else if (authoritative)
                p.IsOnline = false;
        }

        // Only the Status order depends on these flags, so no other sort is reapplied.
        if (_pcSortKey == "Status")
            ApplyPcSort(preserveIndicators: true);
    }

    private void OnPcSortHeaderClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement el || el.Tag is not string key || string.IsNullOrWhiteSpace(key)) return;
        // Clicking the same header flips the direction. A new key starts ascending, except Status,
        // which starts descending and so lists online computers first.
        if (string.Equals(_pcSortKey, key, StringComparison.Ordinal))
            _pcSortAsc = !_pcSortAsc;
        else
        {
            _pcSortKey = key;
            _pcSortAsc = key != "Status";
        }

        ApplyPcSort(preserveIndicators: false);
    }

    private void ApplyPcSort(bool preserveIndicators)
    {
        if (_pcs.Count <= 1)
        {
            if (!preserveIndicators) UpdatePcSortIndicators();
            return;
        }

        // Name uses current-culture, case-insensitive comparison, while the other text columns use
        // ordinal comparison. Status ties fall back to Index.
        IOrderedEnumerable<CabinetPcItem> ordered = _pcSortKey switch
        {
            "Name" => _pcSortAsc
                ? _pcs.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                : _pcs.OrderByDescending(p => p.Name, StringComparer.CurrentCultureIgnoreCase),
            "Hwid" => _pcSortAsc
                ? _pcs.OrderBy(p => p.Hwid, StringComparer.OrdinalIgnoreCase)
                : _pcs.OrderByDescending(p => p.Hwid, StringComparer.OrdinalIgnoreCase),
            "Ip" => _pcSortAsc
                ? _pcs.OrderBy(p => p.Ip, StringComparer.OrdinalIgnoreCase)
                : _pcs.OrderByDescending(p => p.Ip, StringComparer.OrdinalIgnoreCase),
            "Country" => _pcSortAsc
                ? _pcs.OrderBy(p => p.Country, StringComparer.OrdinalIgnoreCase)
                : _pcs.OrderByDescending(p => p.Country, StringComparer.OrdinalIgnoreCase),
            "Status" => _pcSortAsc
                ? _pcs.OrderBy(p => p.IsOnline).ThenBy(p => p.Index)
                : _pcs.OrderByDescending(p => p.IsOnline).ThenBy(p => p.Index),
            _ => _pcSortAsc
                ? _pcs.OrderBy(p => p.Index)
                : _pcs.OrderByDescending(p => p.Index),
        };

        // The ordered sequence is lazy over _pcs, so it must be materialised before Clear, or it
        // would enumerate an emptied collection.
        var orderedList = ordered.ToList();
        _pcs.Clear();
        foreach (CabinetPcItem p in orderedList) _pcs.Add(p);

        if (!preserveIndicators) UpdatePcSortIndicators();
    }

    private void UpdatePcSortIndicators()
    {
        string arrow = _pcSortAsc ? "▲" : "▼";
        SortIndName.Text    = _pcSortKey == "Name"    ? arrow : "";
        SortIndHwid.Text    = _pcSortKey == "Hwid"    ? arrow : "";
        SortIndIp.Text      = _pcSortKey == "Ip"      ? arrow : "";
        SortIndCountry.Text = _pcSortKey == "Country" ? arrow : "";
        SortIndStatus.Text  = _pcSortKey == "Status"  ? arrow : "";
    }

    /// <summary>
    /// The login whose real photo is currently shown. It stays null while only a placeholder is
    /// displayed.
    /// </summary>
    private string? _avatarBoundLogin;

    private void LoadAvatar(bool forceRefresh = false)
    {
        // With no login, a "?" letter avatar is shown and the binding is reset.
        if (string.IsNullOrEmpty(_login))
        {
            _avatarBoundLogin = null;
            AvatarEllipse.Fill = new ImageBrush(AvatarHelper.CreateLetterAvatar("?", 128))
            {
                Stretch = Stretch.UniformToFill,
            };
            return;
        }

        string login = _login;

        // Nothing is reloaded when this login's photo is already bound and still cached.
        if (!forceRefresh
            && string.Equals(_avatarBoundLogin, login, StringComparison.OrdinalIgnoreCase)
            && AvatarHelper.TryGetCachedPhoto(login) is not null)
            return;

        string? url = _settings is null ? null : AuthService.AvatarUrl(_settings, login);
        if (forceRefresh)
        {
            // A timestamp query makes the URL unique, and the helper's cached photo for this login
            // is dropped.
            url = url is null ? null : url + $"?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            AvatarHelper.Invalidate(login);
            _avatarBoundLogin = null;
        }

        ImageSource? memory = forceRefresh ? null : AvatarHelper.TryGetCachedPhoto(login);
        if (memory is not null)
        {
            ApplyAvatarBrush(memory);
            _avatarBoundLogin = login;
            return;
        }

        // GetAvatar returns an image to show at once. The callback is marshalled to the UI thread
        // and ignored if the login has changed meanwhile.
        ImageSource avatar = AvatarHelper.GetAvatar(login, url, 256, photo =>
            Dispatcher.InvokeAsync(() =>
            {
                if (!string.Equals(_login, login, StringComparison.OrdinalIgnoreCase)) return;
                ApplyAvatarBrush(photo);
                _avatarBoundLogin = login;
            }));

        ApplyAvatarBrush(avatar);
        // The login is bound only if a real photo is cached, so a later call can try again.
        if (AvatarHelper.TryGetCachedPhoto(login) is not null)
            _avatarBoundLogin = login;
    }

    private void ApplyAvatarBrush(ImageSource image)
    {
        AvatarEllipse.Fill = new ImageBrush(image)
        {
            Stretch = Stretch.UniformToFill,
        };
        RenderOptions.SetBitmapScalingMode(AvatarEllipse, BitmapScalingMode.HighQuality);
    }

    private async void BtnUploadAvatar_Click(object sender, RoutedEventArgs e)
    {
        // An upload needs an AuthService, a token and settings.
        if (_auth is null || string.IsNullOrEmpty(_token) || _settings is null) return;

        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title  = Loc.Get("StrCabinetUploadAvatar"),
            Filter = "Images|*.png;*.jpg;*.jpeg;*.webp|PNG (*.png)|*.png|JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg|WebP (*.webp)|*.webp",
        };

        if (dlg.ShowDialog() != true) return;

        // Starts as the chosen file so the finally block can compare paths even if
        // PrepareAvatarUpload throws.
        string uploadPath = dlg.FileName;
        try
        {
            // Disabled during the upload so clicks cannot start overlapping uploads.
            BtnUploadAvatar.IsEnabled = false;
            uploadPath = PrepareAvatarUpload(dlg.FileName);
            await _auth.UploadAvatarAsync(_token, uploadPath);
            LoadAvatar(forceRefresh: true);
            AvatarChanged?.Invoke();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Loc.Get("StrErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            BtnUploadAvatar.IsEnabled = true;
            // Only the temporary file made by PrepareAvatarUpload is deleted, never the user's
            // chosen file, and also when the upload failed; a failed delete is ignored.
            if (!string.Equals(uploadPath, dlg.FileName, StringComparison.OrdinalIgnoreCase) && File.Exists(uploadPath))
            {
                try
                {
                    File.Delete(uploadPath);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Returns the path to upload: a temp JPEG holding a centred square crop, or the original path
    /// when the file cannot be read as a bitmap or has no pixels.
    /// </summary>
    private static string PrepareAvatarUpload(string sourcePath)
    {
        if (AvatarHelper.LoadLocalImage(sourcePath, 0) is not BitmapSource src)
            return sourcePath;

        // Example: a 1200×800 image gives side 800, x = 200 and y = 0, so equal margins are cut
        // from the left and right.
        int side = Math.Min(src.PixelWidth, src.PixelHeight);
        if (side <= 0)
            return sourcePath;

        int x = (src.PixelWidth - side) / 2;
        int y = (src.PixelHeight - side) / 2;
        var cropped = new CroppedBitmap(src, new Int32Rect(x, y, side, side));

        const int outputSize = 512;
        // Never upscales. A side of 300 stays 300, while a side of 800 is scaled by 0.64 down to
        // 512.
        int targetSize = Math.Min(outputSize, side);
        var scaled = new TransformedBitmap(cropped, new System.Windows.Media.ScaleTransform(
            (double)targetSize / side,
            (double)targetSize / side));

        scaled.Freeze();

        string tempPath = Path.Combine(Path.GetTempPath(), $"garviria_avatar_{Guid.NewGuid():N}.jpg");
        var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
        encoder.Frames.Add(BitmapFrame.Create(scaled));
        using (FileStream fs = File.Create(tempPath))
            encoder.Save(fs);

        var info = new FileInfo(tempPath);
        // A file above 500 KiB is re-encoded once at lower quality over the same path, and its
        // size is not checked again.
        if (info.Length > 500 * 1024)
        {
            encoder = new JpegBitmapEncoder { QualityLevel = 82 };
            encoder.Frames.Add(BitmapFrame.Create(scaled));
            using FileStream fs = File.Create(tempPath);
            encoder.Save(fs);
        }

        return tempPath;
    }
}
