using System.Text.Json.Serialization;

namespace TellaLio.PostInstaller.Models;

#pragma warning disable CS8618
/// <summary>
/// Reads and writes appsettings.json; properties missing here are lost when the file is rewritten.
/// </summary>
public sealed class AppSettings
{
    public Logging Logging { get; set; }
    [JsonPropertyName("installationId")]
    public string InstallationId { get; set; } = "";
    [JsonPropertyName("Server")]
    public string Server { get; set; } = "live";
}

public struct Logging
{
    public LogLevel LogLevel { get; set; }
}

public struct LogLevel
{
    public string Default { get; set; }
    /// <summary>
    /// Maps the JSON key that contains dots, which cannot be a C# property name.
    /// </summary>
    [JsonPropertyName("Microsoft.Hosting.Lifetime")]
    public string MicrosoftHostingLifetime { get; set; }
}
