/*
 * Works out, once per process, where the application keeps its folder, data, database, log,
 * settings and license files for the current operating system. A static constructor does this
 * before the first access to any member, and it leaves each path readonly from then on. Windows
 * uses the machine-wide CommonApplicationData folder with backslashes. macOS and Linux use the
 * per-user LocalApplicationData folder with forward slashes. In each case every path sits under a
 * "Breathe" folder, and the folder and its Data subfolder are created during initialisation. An
 * exception there surfaces to callers as a TypeInitializationException on first use, and the type
 * stays unusable for the rest of the process.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Breathe.Core.Models;

public static class MultiPlatform
{
    /// <summary>
    /// The readonly fields can only be assigned inside the static constructor below.
    /// </summary>
    public static readonly string LicensePath;
    public static readonly string LicenseKeyPath;
    public static readonly string OfflineLicensePath;
    public static readonly string SettingsPath;
    public static readonly string DataFilePath;
    public static readonly string DatabaseFilePath;
    public static readonly string FolderPath;
    public static readonly string LogFilePath;
    public static readonly string OperatingSystem;
    public const string AppName = "Breathe";

    static MultiPlatform()
    {
        // Every field starts as an empty string, and it stays that way when none of the three
        // platform checks below match.
        LicensePath = string.Empty;
        LicenseKeyPath = string.Empty;
        OfflineLicensePath = string.Empty;
        SettingsPath = string.Empty;
        DataFilePath = string.Empty;
        DatabaseFilePath = string.Empty;
        FolderPath = string.Empty;
        LogFilePath = string.Empty;
        OperatingSystem = string.Empty;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            OperatingSystem = OSPlatform.Windows.ToString();
            FolderPath = Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData) + @"\Breathe\";
            LogFilePath = Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData) + @"\Breathe\log.txt";
            DataFilePath = Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData) + @"\Breathe\Data\";
            // Built from AppName, so the database file is named "Breathe.db" inside the same
            // Breathe folder.
            DatabaseFilePath =
                $@"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\{AppName}\{AppName}.db";
            OfflineLicensePath = Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData) + @"\Breathe\license.json";
            LicensePath = Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData) + @"\Breathe\licensekey.skm";
            LicenseKeyPath = Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData) + @"\Breathe\licensekey.json";
            SettingsPath = Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData) + @"\Breathe\settings.json";
        }


        // The checks run one after another rather than as else-if branches, and only one is true
        // on a given OS.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            OperatingSystem = OSPlatform.OSX.ToString();
            FolderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"/Breathe/";
            LogFilePath = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData) + @"/Breathe/log.txt";
            DataFilePath = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData) + @"/Breathe/Data/";
            DatabaseFilePath =
                $@"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}/{AppName}/{AppName}.db";
            OfflineLicensePath = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData) + @"/Breathe/license.json";
            LicensePath = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData) + @"/Breathe/licensekey.skm";
            LicenseKeyPath = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData) + @"/Breathe/licensekey.json";
            SettingsPath = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData) + @"/Breathe/settings.json";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            OperatingSystem = OSPlatform.Linux.ToString();
            FolderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"/Breathe/";
            LogFilePath = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData) + @"/Breathe/log.txt";
            DataFilePath = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData) + @"/Breathe/Data/";
            DatabaseFilePath =
                $@"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}/{AppName}/{AppName}.db";
            OfflineLicensePath = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData) + @"/Breathe/license.json";
            LicensePath = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData) + @"/Breathe/licensekey.skm";
            LicenseKeyPath = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData) + @"/Breathe/licensekey.json";
            SettingsPath = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData) + @"/Breathe/settings.json";
        }


        // CreateDirectory also makes any missing parent folders and does nothing if the folder
        // already exists, so this is harmless on every start. Only these two folders are created
        // here; the files themselves are not created.
        if (FolderPath != null) Directory.CreateDirectory(FolderPath);
        if (DataFilePath != null) Directory.CreateDirectory(DataFilePath);
    }
}
