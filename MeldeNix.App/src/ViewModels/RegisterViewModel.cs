/*
 * Backs a registration dialog that shows a request code, lets the user copy it, and sends it with
 * their details through RegistrationApi before they enter the code they received. The request code
 * comes from Security.GetRequestCode once, when the view model is built. Ok writes a LicenseInfo
 * to the license path and keeps that file only if Security.CheckRegister accepts it; otherwise it
 * deletes the file and the dialog stays open for another try. Cancel closes with false, and
 * DialogResult tells the caller which way the window closed.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeNix.Core.Models;
using MeldeNix.Core.Services;

namespace MeldeNix.App.ViewModels;

/// <summary>
/// Matches v1's FrmRegisterMeldeNix: ship a machine-type request code + user info to the license
/// lookup service, which emails back a registration code the user pastes in here.
/// </summary>
public partial class RegisterViewModel(string licensePath) : ViewModelBase
{
    private readonly string _licensePath = licensePath;
    public bool DialogResult { get; private set; }

    [ObservableProperty] private string _userName = "";
    [ObservableProperty] private string _organization = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _email = "";
    /// <summary>
    /// The initializer runs once per instance, so the code shown and copied stays the same for the
    /// dialog's lifetime.
    /// </summary>
    [ObservableProperty] private string _requestCode = Security.GetRequestCode();
    [ObservableProperty] private string _registerCode = "";
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private bool _isBusy;

    [RelayCommand]
    private async Task CopyRequest(Window window)
    {
        var top = TopLevel.GetTopLevel(window);
        // When no clipboard is available the copy is skipped and nothing is reported.
        if (top?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(RequestCode);
    }

    [RelayCommand]
    private async Task GetKey()
    {
        StatusMessage = "";
        // Fields are checked in order: name, organization, email. Only the first missing one is
        // reported, and Phone is never required.
        if (string.IsNullOrWhiteSpace(UserName))
        {
            StatusMessage = "Bạn phải nhập tên người đăng ký!";
            return;
        }
        if (string.IsNullOrWhiteSpace(Organization))
        {
            StatusMessage = "Bạn phải nhập tên tổ chức nơi đang công tác!";
            return;
        }
        if (string.IsNullOrWhiteSpace(Email))
        {
            StatusMessage = "Bạn phải nhập email!";
            return;
        }

        // IsBusy stays true across the await and is cleared in finally, so it resets even when the
        // request throws.
        IsBusy = true;
        try
        {
            // The language falls back to "vi" when either LanguageData.Instance or its code is
            // null.
            var lang = LanguageData.Instance?.LanguageCode ?? "vi";
            var result = await RegistrationApi.RequestRegisterKeyAsync(
                UserName, Organization, Phone, Email, RequestCode, lang);
            // Only a reply equal to "ok", ignoring case, counts as success; any other reply text
            // is shown after the error prefix, the same way an exception message is.
            StatusMessage = string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase)
                ? "Mã đăng ký sản phẩm đã được gửi vào email của bạn."
                : "Có lỗi xảy ra: " + result;
        }
        catch (Exception ex)
        {
            StatusMessage = "Có lỗi xảy ra: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Ok(Window window)
    {
        // CheckRegister receives only the path, so the license has to be saved before it can be
        // checked.
        Security.SaveLicense(new LicenseInfo
        {
            Email = Email,
            Organization = Organization,
            ProductCode = "sm-free",
            RequestCode = RequestCode,
            ProductRegisterCode = RegisterCode,
            UserName = UserName,
        }, _licensePath);

        if (Security.CheckRegister(_licensePath))
        {
            StatusMessage = "Bạn đã đăng ký thành công";
            DialogResult = true;
            window.Close(true);
        }
        else
        {
            // The rejected file is removed so no failed license stays at the path; a failed delete
            // is ignored, so the retry message still appears.
            try { System.IO.File.Delete(_licensePath); } catch { }
            StatusMessage = "Mã đăng ký không đúng, bạn hãy nhập lại";
        }
    }

    [RelayCommand]
    private void Cancel(Window window)
    {
        DialogResult = false;
        window.Close(false);
    }
}
