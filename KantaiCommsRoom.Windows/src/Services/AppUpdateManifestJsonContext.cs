namespace KantaiCommsRoom.Windows.Services
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::KantaiCommsRoom.Windows.Services.AppUpdateManifest))]
    internal sealed partial class AppUpdateManifestJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
