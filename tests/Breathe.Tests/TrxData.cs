namespace Breathe.Tests;

/// <summary>The small .trx file under Data, as ImportFiles hands it to CsvService.</summary>
internal static class TrxData
{
    public const string FileTitle = "sample.trx";

    public static string Text() => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", FileTitle));
}
