using System.Windows;
using System.Windows.Controls;

namespace SelveRo;

// A szerver webes felülete a játék fölött, amíg a játék fut.
public static class NuiOverlay
{
    private static Window? _window;

    public static void EnsureRunning(string url)
    {
        if (_window != null) return;                    // már nyitva van
        var browser = new WebBrowser();
        _window = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            Topmost = true,
            ShowActivated = false,                      // nem veszi el a fókuszt a játéktól
            Focusable = false,
            ShowInTaskbar = false,
            Content = browser
        };
        _window.Show();
        browser.Navigate(url);
    }

    public static void Shutdown()
    {
        _window?.Close();
        _window = null;
    }
}
