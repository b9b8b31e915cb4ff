/*
 * Holds a license key and machine code, and works out Valid and Expired each time ExpiryDate is
 * set. Both constructors set the expiry to one day before now, so a new instance starts Expired
 * and not Valid until a later expiry is assigned. The flags are only recomputed on that
 * assignment: an instance whose expiry passes while it is in memory keeps reporting Valid until
 * ExpiryDate is set again.
 */
using System;
using Breathe.Core.Interfaces;

namespace Breathe.Core.Models;

public class AppLicense : IAppLicense
{
    /// <summary>
    /// Backing field for ExpiryDate, so the setter can run its flag updates.
    /// </summary>
    private DateTime _expiryDate;

    public AppLicense(string licenseKey, string machineCode)
    {
        LicenseKey = licenseKey;
        MachineCode = machineCode;
        ExpiryDate = DateTime.Now.AddDays(-1);
    }

    public AppLicense(string machineCode)
    {
        LicenseKey = "00000-00000-00000-00000";
        MachineCode = machineCode;
        ExpiryDate = DateTime.Now.AddDays(-1);
    }

    public string LicenseKey { get; set; }
    public string MachineCode { get; private set; }
    public bool Valid { get; private set; }
    public bool Expired { get; private set; }

    public DateTime ExpiryDate
    {
        get => _expiryDate;
        set
        {
            _expiryDate = value;
            // Compared with local time, and an expiry exactly equal to now already counts as
            // expired.
            Expired = ExpiryDate <= DateTime.Now;
            Valid = !Expired;
            // Each assignment writes the validity and expiry to the console.
            Console.WriteLine($"License: Valid: {Valid}, Expires: {ExpiryDate}");
            Console.WriteLine($"_expiryDate: {_expiryDate}");
        }
    }
}
