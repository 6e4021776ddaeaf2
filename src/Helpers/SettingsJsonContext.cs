using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using DrasaVex.Models;
using Wpf.Ui.Appearance;

namespace DrasaVex.Helpers
{
    [JsonSourceGenerationOptions(WriteIndented = true, GenerationMode = JsonSourceGenerationMode.Metadata)]
    [JsonSerializable(typeof(Dictionary<string, JsonElement>))]
    [JsonSerializable(typeof(SettingsHelper))]
    [JsonSerializable(typeof(TunnelUser))]
    [JsonSerializable(typeof(TunnelToken))]
    [JsonSerializable(typeof(TunnelOrganization))]
    internal partial class SettingsJsonContext : JsonSerializerContext
    {
    }
}
