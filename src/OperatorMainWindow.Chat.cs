using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GarviRia.Operator.UI;

/// <summary>The Chat tab: the MarketView of the signed-in operator.</summary>
public partial class OperatorMainWindow
{
    private static readonly Brush ChatAttentionBrush = CreateChatAttentionBrush();

    private MarketView? _marketView;

    /// <summary>
    /// Puts a MarketView into the Chat tab and starts its session; activates it whenever the tab
    /// is shown and deactivates it when the tab is left. The cabinet's avatar changes reach the
    /// chat's avatars.
    /// </summary>
    /// <remarks>
    /// The chat runs from sign-in, whichever tab is shown: it is activated once here (connecting
    /// the push channel and warming the chat list) and, unless the Chat tab is the one shown,
    /// deactivated at once (push channel up, not focused). So a DM or reply that arrives while
    /// the operator stays on the Cabinet sounds, gets its row and lights the Chat tab.
    /// </remarks>
    partial void InitChatTab()
    {
        _marketView = new MarketView();
        TabChat.Content = _marketView;
        _marketView.UnreadAttentionChanged += OnChatUnreadAttentionChanged;
        _marketView.SetSession(_session.Token ?? "", _session.Login ?? "", _settings);
        Cabinet.AvatarChanged += OnCabinetAvatarChanged;
        Tabs.SelectionChanged += Tabs_ChatSelectionChanged;
        _marketView.OnActivated();
        if (Tabs.SelectedItem != TabChat)
            _marketView.OnDeactivated();
    }

    /// <summary>F5 reloads the open chat; RefreshMessages does nothing while the Chat tab isn't shown.</summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (e.Key == Key.F5)
            _marketView?.RefreshMessages();
    }

    private void Tabs_ChatSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes of lists inside the tabs bubble up here too.
        if (!ReferenceEquals(e.OriginalSource, Tabs) || _marketView == null)
            return;
        if (e.AddedItems.Contains(TabChat))
            _marketView.OnActivated();
        else if (e.RemovedItems.Contains(TabChat))
            _marketView.OnDeactivated();
    }

    private void OnChatUnreadAttentionChanged(bool attention)
    {
        if (attention)
            TabChat.Foreground = ChatAttentionBrush;
        else
            TabChat.ClearValue(ForegroundProperty);
    }

    private void OnCabinetAvatarChanged()
    {
        MarketView.InvalidateAvatarCache(_session.Login);
        _marketView?.RehydrateAvatars();
    }

    /// <summary>Ends the chat on log out: the view stops its timers and closes its service.</summary>
    partial void DisposeChatTab()
    {
        Tabs.SelectionChanged -= Tabs_ChatSelectionChanged;
        Cabinet.AvatarChanged -= OnCabinetAvatarChanged;
        if (_marketView == null)
            return;
        _marketView.UnreadAttentionChanged -= OnChatUnreadAttentionChanged;
        _marketView.Dispose();
        TabChat.Content = null;
        TabChat.ClearValue(ForegroundProperty);
        _marketView = null;
    }

    private static Brush CreateChatAttentionBrush()
    {
        var brush = new SolidColorBrush(Color.FromRgb(240, 154, 58));
        brush.Freeze();
        return brush;
    }
}
