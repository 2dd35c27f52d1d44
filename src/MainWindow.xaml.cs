/*
 * Hosts the main window: it caps the window size to the screen work area and handles the menu and
 * sign-in buttons, passing the typed password to the MainViewModel found in DataContext.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenriVan.Desktop;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        MaxHeight = SystemParameters.WorkArea.Height;
        MaxWidth = SystemParameters.WorkArea.Width;
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until LoginAsync returns, so a second click cannot start a
        // parallel sign-in.
        LoginButton.IsEnabled = false;
        var password = AccountPassword.Password;
        AccountPassword.Clear(); // jamais dans un TextBox ou SecureString lié
        try
        {
            if (DataContext is MainViewModel model)
                await model.LoginAsync(password);
        }
        finally
        {
            password = "";
            LoginButton.IsEnabled = true;
        }
    }

    private void Minimize_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState.Minimized;

    private void Quit_Click(object sender, RoutedEventArgs e) => Close();
}
