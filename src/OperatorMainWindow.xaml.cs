using System.Windows;
using GarviRia.Operator.Services;

namespace GarviRia.Operator.UI;

/// <summary>The main window: the Cabinet and Chat tabs of a signed-in operator.</summary>
public partial class OperatorMainWindow : Window
{
    private readonly AppSettings _settings;
    private readonly LoginResult _session;

    public OperatorMainWindow(AppSettings settings, LoginResult session)
    {
        _settings = settings;
        _session = session;
        InitializeComponent();
        InitChatTab();
    }

    // The Chat tab (OperatorMainWindow.Chat.cs, built with MarketView).
    partial void InitChatTab();
    partial void DisposeChatTab();
}
