/*
 * License state: key, machine code and expiry, with derived read-only validity flags.
 */
using System;

namespace Breathe.Core.Interfaces;

public interface IAppLicense
{
    public string LicenseKey { get; set; }
    public DateTime ExpiryDate { get; set; }
    public string MachineCode { get; }
    public bool Valid { get; }
    public bool Expired { get; }
}
