using System.ComponentModel;
using System.Windows;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.ViewModels;

namespace Pelretia.Telemetry.Views;

/// <summary>
/// The shell's window. It also owns the tray icon, which hides the window instead of closing it
/// when the user wants that, and shows the shell's desktop notifications as balloons.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ShellViewModel _shell;
    private readonly System.Windows.Forms.NotifyIcon _tray;
    private NotificationListItem? _balloonNotification;
    private bool _exiting;

    public MainWindow(ShellViewModel shell)
    {
        InitializeComponent();
        DataContext = _shell = shell;
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "PELRETIA Dispatch",
            Visible = true,
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip()
        };
        _tray.ContextMenuStrip.Items.Add("Öffnen", null, (_, _) => ShowFromTray());
        _tray.ContextMenuStrip.Items.Add("Beenden", null, (_, _) => Exit());
        _tray.DoubleClick += (_, _) => ShowFromTray();
        _tray.BalloonTipClicked += OnBalloonTipClicked;
        shell.DesktopNotificationRequested += OnDesktopNotificationRequested;
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WindowState.Minimized && _shell.ShouldMinimizeToTray) Hide();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // An application shutdown ignores the cancel, so only the user's close goes to the tray.
        if (!_exiting && _shell.ShouldMinimizeToTray)
        {
            e.Cancel = true;
            Hide();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _tray.Dispose();
        Application.Current.Shutdown();
    }

    private void Exit()
    {
        _exiting = true;
        Close();
    }

    private void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void OnDesktopNotificationRequested(NotificationListItem notification)
    {
        // A balloon replaces the previous one, so a click always belongs to the newest notification.
        _balloonNotification = notification;
        _tray.ShowBalloonTip(8000, notification.Title, notification.Body, System.Windows.Forms.ToolTipIcon.Info);
    }

    private async void OnBalloonTipClicked(object? sender, EventArgs e)
    {
        if (_balloonNotification is not { } notification) return;
        ShowFromTray();
        await _shell.OpenDesktopNotificationAsync(notification);
    }

    private async void OnLogin(object sender, RoutedEventArgs e)
    {
        await _shell.LoginAsync(LoginPassword.Password);
        // The password stays only until it was used, so a later logout shows an empty form.
        if (_shell.IsAuthenticated) LoginPassword.Clear();
    }

    private async void OnRegister(object sender, RoutedEventArgs e)
    {
        await _shell.RegisterAsync(RegisterPassword.Password, RegisterConfirmation.Password);
        if (!_shell.IsAuthenticated) return;
        RegisterPassword.Clear();
        RegisterConfirmation.Clear();
    }
}
