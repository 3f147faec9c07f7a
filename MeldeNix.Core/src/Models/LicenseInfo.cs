/*
 * Holds the stored license's fields as settable properties with empty-string defaults; the two
 * dates are nullable, so a license without them leaves them null.
 */
using System;

namespace MeldeNix.Core.Models;

/// <summary>The stored license, saved as JSON by Security.SaveLicense.</summary>
public class LicenseInfo
{
    public string UserName { get; set; } = "";
    public string Organization { get; set; } = "";
    public string Email { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public string RequestCode { get; set; } = "";
    public string ProductRegisterCode { get; set; } = "";
    public DateTime? StartDate { get; set; }
    public DateTime? ToDate { get; set; }
}
