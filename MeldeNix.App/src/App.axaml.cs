using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using MeldeNix.App.Services;
using MeldeNix.App.ViewModels;
using MeldeNix.App.Views;
using MeldeNix.Core.Services;

namespace MeldeNix.App;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            _ = StartAsync(desktop);
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Language first, then (first run only) language choice and the welcome tour, then the licence
    /// check, local then online; only a registered copy gets the ShellWindow, otherwise the program ends.
    /// </summary>
    public static async Task StartAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // The windows before the shell must not end the program when they close.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var firstRun = !File.Exists(Path.Combine(AppServices.SettingPath, "configs.json"));
        AppServices.LoadLanguage(AppServices.Configs.Current.Language);

        if (firstRun)
        {
            var language = new SelectLanguageViewModel(AppServices.Configs, AppServices.Languages);
            await language.InitializeAsync(AppServices.Configs.Current.Language);
            await ShowAndWaitAsync(new SelectLanguageWindow(language));
            await ShowAndWaitAsync(new WelcomeTourWindow(new WelcomeTourViewModel()));
        }

        // A licence that passes here is checked online too; any answer but Ok counts as not registered.
        if (!Security.CheckRegister(AppServices.LicensePath)
            || await RegistrationApi.CheckOnlineAsync(Security.RegisteredEmail, AppServices.LicensePath) != RegistrationApi.CheckResult.Ok)
        {
            var register = new RegisterViewModel(AppServices.LicensePath);
            await ShowAndWaitAsync(new RegisterWindow(register));
            if (!register.DialogResult)
            {
                desktop.Shutdown();
                return;
            }
        }

        var shell = new ShellWindow();
        desktop.MainWindow = shell;
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        shell.Show();
    }

    private static Task ShowAndWaitAsync(Window window)
    {
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        window.Show();
        return closed.Task;
    }
}
