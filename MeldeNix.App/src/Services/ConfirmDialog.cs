/*
 * Builds a small yes/no window in code and returns the answer only after it closes: modally over
 * an owner when one is given, otherwise as a free window awaited through its Closed event.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using MeldeNix.Core.Services;

namespace MeldeNix.App.Services;

/// <summary>A yes/no question in a small modal window; true when the user answers yes.</summary>
public static class ConfirmDialog
{
    public static async Task<bool> ShowAsync(Window? owner, string title, string message, string? yes = null, string? no = null)
    {
        var loc = Localizer.Instance;
        // IsDefault lets Enter press yes and IsCancel lets Escape press no; a null caption falls
        // back to the localized default.
        var yesButton = new Button { Content = yes ?? loc.T("btn_yes", "Có"), MinWidth = 90, IsDefault = true };
        yesButton.Classes.Add("accent");
        var noButton = new Button { Content = no ?? loc.T("btn_no", "Không"), MinWidth = 90, IsCancel = true };
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { yesButton, noButton },
                    },
                },
            },
        };
        // Closing by the title bar counts as "no".
        var answer = false;
        yesButton.Click += (_, _) => { answer = true; dialog.Close(); };
        noButton.Click += (_, _) => dialog.Close();

        // ShowDialog needs an owner, so without one the window is shown on its own and its Closed
        // event completes the wait; both paths read the answer after the window is gone.
        if (owner is not null)
        {
            await dialog.ShowDialog(owner);
            return answer;
        }
        var closed = new TaskCompletionSource();
        dialog.Closed += (_, _) => closed.TrySetResult();
        dialog.Show();
        await closed.Task;
        return answer;
    }
}
