using System.Text.Json;
using System.Text.Json.Serialization;

namespace MideTia.Updates
{
    [JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
    [JsonSerializable(typeof(ReleaseEntry))]
    [JsonSerializable(typeof(SignedRelease))]
    [JsonSerializable(typeof(ReleaseHistoryDocument))]
    [JsonSerializable(typeof(ServiceRequest))]
    [JsonSerializable(typeof(ServiceResponse))]
    [JsonSerializable(typeof(InstallResult))]
    [JsonSerializable(typeof(PendingRequest))]
    [JsonSerializable(typeof(ServicePresence))]
    [JsonSerializable(typeof(TrustedKeyList))]
    public sealed partial class UpdatesJson : JsonSerializerContext
    {
    }
}
