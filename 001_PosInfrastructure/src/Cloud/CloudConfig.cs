/*
 * Resolves three settings for the cloud link: the API base address, the licence public key
 * embedded as a PEM resource, and the app version string. Each property computes its value afresh
 * on every read, going to the environment, a JSON file or the assembly each time.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using Pos.Infrastructure.Database;

namespace Pos.Infrastructure.Cloud;

public static class CloudConfig
{
    public const string ProductionBaseUrl = "https://posapi.garriro.com";

    /// <summary>Used when neither POS_CLOUD_URL nor cloud.json sets an address.</summary>
    public const string DefaultBaseUrl = ProductionBaseUrl;

    /// <summary>
    /// The address of the cloud API: process env, then cloud.json in the app
    /// folder, then the shipped default.
    /// </summary>
    public static string BaseUrl
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("POS_CLOUD_URL");
            // An empty variable counts as unset and falls through to cloud.json.
            if (!string.IsNullOrEmpty(env)) return env;

            var path = Path.Combine(CounterConfigStore.AppFolder, "cloud.json");
            if (File.Exists(path))
            {
                try
                {
                    // Only JsonException is caught, so a failure reading the file itself still
                    // reaches the caller.
                    using var json = JsonDocument.Parse(File.ReadAllText(path));
                    // A missing or empty BaseUrl value also falls through to the default.
                    if (json.RootElement.TryGetProperty("BaseUrl", out var url) &&
                        !string.IsNullOrEmpty(url.GetString()))
                    {
                        return url.GetString()!;
                    }
                }
                catch (JsonException)
                {
                    // Malformed local config: fall through to the shipped default
                    // rather than crashing every caller of CloudConfig.BaseUrl.
                }
            }

            return DefaultBaseUrl;
        }
    }

    public static string PublicKey
    {
        get
        {
            const string name = "Pos.Infrastructure.Cloud.licence-public.pem";
            // A missing resource throws instead of returning null, so callers never receive an
            // absent key.
            using var stream = typeof(CloudConfig).Assembly.GetManifestResourceStream(name)
                ?? throw new InvalidOperationException("The licence public key isn't built into the app.");
            using var reader = new StreamReader(stream);
            // The whole PEM text is returned exactly as embedded.
            return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// The built version without the source-link hash.
    /// </summary>
    public static string AppVersion =>
        (Assembly.GetEntryAssembly() ?? typeof(CloudConfig).Assembly)
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
        .InformationalVersion.Split('+')[0] ?? "1.0.0";
}
