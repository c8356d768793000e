using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using GarviRia.Operator.Models;
using GarviRia.Operator.Services;

namespace GarviRia.Operator.UI;

/// <summary>The main window: the Cabinet and Chat tabs of a signed-in operator.</summary>
public partial class OperatorMainWindow : Window
{
    private static readonly TimeSpan CabinetFeedInterval = TimeSpan.FromSeconds(30);

    private readonly AppSettings _settings;
    private readonly LoginResult _session;
    private readonly AuthService _auth;
    private readonly DispatcherTimer _cabinetTimer;
    private bool _cabinetFeeding;

    public OperatorMainWindow(AppSettings settings, LoginResult session)
    {
        _settings = settings;
        _session = session;
        _auth = new AuthService(settings);
        InitializeComponent();

        // Cabinet tab: the session first, then the user, then the server's feed at once and every 30 s.
        Cabinet.LogoutRequested += OnLogoutRequested;
        Cabinet.SetSession(session.Token ?? "", settings);
        Cabinet.SetUsername(session.Login, session.IsAdmin);
        _cabinetTimer = new DispatcherTimer { Interval = CabinetFeedInterval };
        _cabinetTimer.Tick += OnCabinetTimerTick;
        _cabinetTimer.Start();
        _ = FeedCabinetAsync();

        InitChatTab();
    }

    private async void OnCabinetTimerTick(object? sender, EventArgs e)
    {
        _ = Cabinet.RefreshSpendHistoryAsync();
        await FeedCabinetAsync();
    }

    /// <summary>Account status and PCs from the server into the cabinet; the server counts as reachable when it answers at all.</summary>
    private async Task FeedCabinetAsync()
    {
        // A slow server must not pile up requests from later ticks.
        if (_cabinetFeeding) return;
        _cabinetFeeding = true;
        try
        {
            string token = _session.Token ?? "";
            AccountStatus? status;
            List<CabinetPcItem>? pcs;
            try
            {
                status = await _auth.GetAccountStatusAsync(token);
                pcs = await _auth.GetComputersAsync(token);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                if (_cabinetTimer.IsEnabled) Cabinet.SetAuthServerAvailable(false);
                return;
            }
            // Logged out while the answer was on its way.
            if (!_cabinetTimer.IsEnabled) return;

            Cabinet.SetAuthServerAvailable(true);
            int onlineCount = 0;
            if (pcs is not null)
            {
                List<string> onlineHwids = pcs.Where(p => p.IsOnline).Select(p => p.Hwid).ToList();
                onlineCount = onlineHwids.Count;
                Cabinet.SetComputers(pcs);
                Cabinet.ApplyOnlineFlags(onlineHwids, authoritative: true);
            }
            Cabinet.UpdateBilling(status, onlineCount);
        }
        finally
        {
            _cabinetFeeding = false;
        }
    }

    /// <summary>Ends the session and goes back to the login window.</summary>
    private void OnLogoutRequested()
    {
        _cabinetTimer.Stop();
        Cabinet.SetSession("", _settings);

        DisposeChatTab();

        var login = new LoginWindow(_settings);
        Application.Current.MainWindow = login;
        login.Show();
        Close();
    }

    /// <summary>
    /// Closing the window ends the session as logging out does (which has done this already): the
    /// feed stops and the chat lets go of its push channel and of the microphone, whose capture
    /// thread would otherwise keep the process alive after the last window.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _cabinetTimer.Stop();
        DisposeChatTab();
        base.OnClosed(e);
    }

    // The Chat tab (OperatorMainWindow.Chat.cs, built with MarketView).
    partial void InitChatTab();
    partial void DisposeChatTab();
}
