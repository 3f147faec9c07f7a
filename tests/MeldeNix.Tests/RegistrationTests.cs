/*
 * Starts RegistrationServer.dll as a separate process on a free loopback port and waits until it
 * accepts connections. It then sets MELDENIX_REG_URL so RegistrationApi sends its requests there.
 * xUnit creates the fixture once for RegistrationTests and disposes it afterwards; Dispose clears
 * the variable and kills the process. The test checks that the server's refusal reaches
 * RegisterViewModel's status message and that the online check maps the reply to
 * EmailNotRegistered.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MeldeNix.App.ViewModels;
using MeldeNix.Core.Services;
using Xunit;

namespace MeldeNix.Tests;

/// <summary>Starts the registration server stand-in (stubs/RegistrationServer) on a free port and points
/// RegistrationApi at it through MELDENIX_REG_URL.</summary>
public sealed class RegistrationServerFixture : IDisposable
{
    private readonly Process _server;

    public RegistrationServerFixture()
    {
        // Binding to port 0 lets the OS choose a free port. The listener is stopped so the server
        // process can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var dll = Path.Combine(AppContext.BaseDirectory, "RegistrationServer.dll");
        // DOTNET_HOST_PATH is used when set; otherwise "dotnet" is resolved from PATH. The dll
        // path is quoted, and the port is passed as the argument.
        _server = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", $"\"{dll}\" {port}")
        { RedirectStandardOutput = true, UseShellExecute = false })!;
        // Standard output is redirected and drained by an empty handler, so the server cannot
        // block on a full pipe.
        _server.OutputDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        // The loop tries up to 100 times at 100 ms intervals, about ten seconds. If no connection
        // succeeds, it carries on and the test fails on its request.
        for (var i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        // The variable is set only after the wait, so requests go to a listening port.
        Environment.SetEnvironmentVariable("MELDENIX_REG_URL", $"http://127.0.0.1:{port}/Register/Register.ashx");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("MELDENIX_REG_URL", null);
        // Kill(true) ends the whole process tree. Exceptions, such as those from a process that
        // has already exited, are ignored so that Dispose still releases the handle.
        try { _server.Kill(true); _server.WaitForExit(5000); } catch { }
        _server.Dispose();
    }
}

public class RegistrationTests : IClassFixture<RegistrationServerFixture>
{
    [Fact]
    public async Task GetKey_ShowsTheServersRefusal_AndOnlineCheckMapsNotRegistered()
    {
        var vm = new RegisterViewModel(Path.Combine(Path.GetTempPath(), "meldenix-unused.lic"))
        { UserName = "Nguyễn Văn A", Organization = "Trường THPT", Email = "a@example.com" };
        await vm.GetKeyCommand.ExecuteAsync(null);
        // The failure shows as the prefix "Có lỗi xảy ra: " followed by the server's reply, which
        // contains "refused".
        Assert.StartsWith("Có lỗi xảy ra: ", vm.StatusMessage);
        Assert.Contains("refused", vm.StatusMessage);

        Assert.Equal(RegistrationApi.CheckResult.EmailNotRegistered,
            await RegistrationApi.CheckOnlineAsync("a@example.com", null));
    }
}
