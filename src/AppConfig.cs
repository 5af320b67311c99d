using System;
using System.IO;
using Newtonsoft.Json;

namespace MiroVio;

/// <summary>
/// Settings kept as JSON in the user's application-data folder, MiroVio/config.json. A missing
/// file gives the defaults below.
/// </summary>
public sealed class AppConfig
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MiroVio", "config.json");

    public string ApiBaseUrl { get; set; } = "https://valletia.example/api";
    public string DeviceId { get; set; } = "";
    public string AccessEmail { get; set; } = "";
    public bool Registered { get; set; }
    public string SessionToken { get; set; } = "";
    public string LastStatus { get; set; } = "";
    public string BlockedReason { get; set; } = "";

    /// <summary>The remote engine program that DeviceHelper runs.</summary>
    public string MiroVioPath { get; set; } = @"C:\Program Files\MiroVio\MiroVio.exe";

    public static AppConfig Load()
        => File.Exists(FilePath)
            ? JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(FilePath)) ?? new AppConfig()
            : new AppConfig();

    public static void Save(AppConfig cfg)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonConvert.SerializeObject(cfg, Formatting.Indented));
    }
}
