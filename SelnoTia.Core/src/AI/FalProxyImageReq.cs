using System.Text.Json.Serialization;

namespace SelnoTia.Core.AI;

/// <summary>Body of the AI proxy's submit call; the JSON names are the proxy's wire contract.</summary>
public sealed record FalProxyImageReq(
    [property: JsonPropertyName("modelId")] string ModelId,
    [property: JsonPropertyName("prompt")] string Prompt,
    [property: JsonPropertyName("imageBase64")] string ImageBase64,
    [property: JsonPropertyName("imageSize")] string ImageSize,
    [property: JsonPropertyName("villainStyle")] bool VillainStyle);
