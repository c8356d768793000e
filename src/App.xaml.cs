using System.Windows;
using GarviRia.Operator.Services;
using GarviRia.Operator.UI;

namespace GarviRia.Operator;

public partial class App : Application
{
    private void App_Startup(object sender, StartupEventArgs e)
    {
        var login = new LoginWindow(AppSettings.Load());
        MainWindow = login;
        login.Show();
    }
}
