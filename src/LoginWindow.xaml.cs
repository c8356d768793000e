using System.Net.Http;
using System.Windows;
using GarviRia.Operator.Services;

namespace GarviRia.Operator.UI;

public partial class LoginWindow : Window
{
    private readonly AppSettings _settings;

    public LoginWindow(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        Loaded += (_, _) => TxtLogin.Focus();
    }

    private async void BtnSignIn_Click(object sender, RoutedEventArgs e)
    {
        string login = TxtLogin.Text.Trim();
        string password = TxtPassword.Password;
        if (login.Length == 0 || password.Length == 0)
        {
            ShowError("Введите логин и пароль");
            return;
        }

        BtnSignIn.IsEnabled = false;
        TxtError.Visibility = Visibility.Collapsed;
        try
        {
            var result = await new AuthService(_settings).LoginAsync(login, password);
            if (!result.Ok)
            {
                ShowError(result.Error ?? Loc.Get("StrUnknownError"));
                return;
            }
            var main = new OperatorMainWindow(_settings, result);
            Application.Current.MainWindow = main;
            main.Show();
            Close();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            ShowError(ex.Message);
        }
        finally
        {
            BtnSignIn.IsEnabled = true;
        }
    }

    private void ShowError(string text)
    {
        TxtError.Text = text;
        TxtError.Visibility = Visibility.Visible;
    }
}
