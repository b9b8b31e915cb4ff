/*
 * Shared static helpers for ids, formatting a minute count, the fixed particle bin size labels and
 * the unit labels. Each list method builds a new list on every call, so callers may change what
 * they get back without affecting later calls.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson;

namespace Breathe.Core.Helpers;

public static class Utilities
{
    public const int MgConversion = 1000;

    public static ObjectId GenerateId()
    {
        return new ObjectId();
    }


    /// <summary>
    /// Convert.ToInt32 throws FormatException for non-numeric text and OverflowException beyond
    /// Int32; for example "45" gives "45 mins" and "90" gives "1 hr 30 mins".
    /// </summary>
    public static string ConvertMinsToString(string mins)
    {
        var timeSpan = new TimeSpan(0, Convert.ToInt32(mins), 0);
        string toReturn;
        // Whole days count as hours, so 1500 minutes shows as "25 hr 0 mins".
        if (timeSpan.TotalHours >= 1) toReturn = $"{(int)timeSpan.TotalHours} hr {timeSpan.Minutes} mins";
        else toReturn = $"{timeSpan.Minutes} mins";
        return toReturn;
    }

    /// <summary>
    /// Returns 24 bin size labels in ascending order, one per particle size bin.
    /// </summary>
    public static List<string> GenerateBinSizes()
    {
        return new List<string>
        {
            "0.41", "0.56", "0.83", "1.15", "1.5", "2", "2.65", "3.5", "4.6", "5.85", "7.25", "9",
            "11", "13", "15", "17", "19", "21", "23.5", "26.5", "29.5", "32.5", "35.5", "38.5"
        };
    }

    /// <summary>
    /// Order matters: index 0 is "ug/m3" and index 1 is "mg/m3", matching the ordinal values of
    /// PmUnits.ug and PmUnits.mg.
    /// </summary>
    public static List<string> GetDeviceUnits()
    {
        return new List<string>
        {
            "ug/m3",
            "mg/m3"
        };
    }

    /// <summary>
    /// Gives -1 for any text not exactly in the list, since IndexOf is case-sensitive.
    /// </summary>
    public static int GetDeviceUnitsIndex(string unit)
    {
        return GetDeviceUnits().IndexOf(unit);
    }
}
