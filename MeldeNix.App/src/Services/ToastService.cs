using System;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using MeldeNix.Core.Services;

namespace MeldeNix.App.Services;

/// <summary>Short notices in the corner of the window last attached; nothing is shown before a window is attached.</summary>
public static class ToastService
{
    private static WindowNotificationManager? _manager;

    public static void AttachTo(Window host)
    {
        var previous = _manager;
        var manager = new WindowNotificationManager(host) { Position = NotificationPosition.BottomRight, MaxItems = 3 };
        _manager = manager;
        // A dialog that hosted toasts hands them back to the window below it when it closes.
        host.Closed += (_, _) => { if (_manager == manager) _manager = previous; };
    }

    public static void ShowSuccess(string message) => Show(message, NotificationType.Success);
    public static void ShowWarning(string message) => Show(message, NotificationType.Warning);
    public static void ShowError(string message) => Show(message, NotificationType.Error);
    public static void ShowInfo(string message) => Show(message, NotificationType.Information);

    /// <summary>A success notice; clicking it runs <paramref name="undo"/>.</summary>
    public static void ShowSuccessWithUndo(string message, Action undo)
        => _manager?.Show(new Notification(Localizer.Instance.T("toast_click_to_undo", "Nhấn để hoàn tác"),
            message, NotificationType.Success, TimeSpan.FromSeconds(6), onClick: undo));

    private static void Show(string message, NotificationType type)
        => _manager?.Show(new Notification(null, message, type));
}
