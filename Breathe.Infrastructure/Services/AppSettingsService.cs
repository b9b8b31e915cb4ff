/*
 * Loads and saves the app settings as JSON at MultiPlatform.SettingsPath. Get writes a default
 * file on first use and then reads it back. On disk the ConnectionString is stored AES-encrypted:
 * Save encrypts it before serializing, and LoadSettings decrypts it after deserializing. Each step
 * logs a failure and rethrows it.
 */
using Breathe.Core.Interfaces;
using Breathe.Core.Models;
using Breathe.Core.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using JalmebexEncryption;

namespace Breathe.Infrastructure.Services
{
  public class AppSettingsService : IAppSettingsService
  {
    private readonly ILogger<AppSettingsService> _logger;

    public AppSettingsService(ILogger<AppSettingsService> logger)
    {
      _logger = logger;
    }
    public IAppSettings Get()
    {
      try
      {
        if (!File.Exists(MultiPlatform.SettingsPath))
        {

          GenerateSettings();
        }

        return LoadSettings();
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, nameof(Get));
        throw;
      }
    }

    public bool Save(IAppSettings appSettings)
    {
      try
      {
        if (appSettings is not null)
        {
          // EncryptSettings changes the object passed in, so the caller's plain ConnectionString
          // is put back once the file is written. Passing anything other than an AppSettings
          // throws InvalidCastException.
          var connectionString = appSettings.ConnectionString;
          // Save(null) skips this branch and returns false without touching the file.
          File.WriteAllText(MultiPlatform.SettingsPath, JsonSerializer.Serialize((AppSettings)EncryptSettings(appSettings)));
          appSettings.ConnectionString = connectionString;
          return true;
        }
        else
        {
          return false;
        }
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, nameof(Save));
        throw;
      }
    }

    private void GenerateSettings()
    {
      try
      {
        // Defaults are a local MongoDB connection string and a 10-second interval, which matches
        // the "10 Seconds" entry in the interval list.
        var settings = new AppSettings()
        {
          ConnectionString = "mongodb://127.0.0.1:27017",
          LoggingInterval = 10,
          LoggingIntervals = GetLoggingIntervals()
        };
        Save(settings);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, nameof(GenerateSettings));
        throw;
      }
    }

    private IAppSettings LoadSettings()
    {
      try
      {
        var jsonString = File.ReadAllText(MultiPlatform.SettingsPath);
        var settings = JsonSerializer.Deserialize<AppSettings>(jsonString);
        // The object handed to the caller holds the decrypted connection string; the file keeps
        // the encrypted one.
        return DecryptSettings(settings!);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, nameof(LoadSettings));
        throw;
      }
    }

    /// <summary>
    /// Maps each display label to its logging interval in seconds, for example "5 Minutes" to 300.
    /// </summary>
    private static Dictionary<string, int> GetLoggingIntervals()
    {
      return new Dictionary<string, int>
      {
        {"10 Seconds", 10 },
        {"20 Seconds", 20 },
        {"30 Seconds", 30 },
        {"1 Minute",   60 },
        {"5 Minutes",  300 },
        {"10 Minutes", 600 },
        {"15 Minutes", 900 },
        {"30 Minutes", 1800 },
        {"1 Hour",     3600}
      };
    }

    /// <summary>
    /// Overwrites ConnectionString on the object it is given and returns that same object, which is
    /// why Save restores the original value afterward.
    /// </summary>
    private IAppSettings EncryptSettings(IAppSettings appSettings)
    {
      try
      {
        appSettings.ConnectionString = Encryption.AESEncrypt(appSettings.ConnectionString);
        return appSettings;
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, nameof(EncryptSettings));
        throw;
      }
    }

    private IAppSettings DecryptSettings(IAppSettings appSettings)
    {
      try
      {
        appSettings.ConnectionString = Encryption.AESDecrypt(appSettings.ConnectionString);
        return appSettings;
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, nameof(DecryptSettings));
        throw;
      }
    }
  }
}
