namespace AiVideoCutty.Models;

/// <summary>
/// An image sent to the model: base64 data and its media type, e.g. "image/png".
/// </summary>
public sealed record AiImage(string Base64, string MediaType);

/// <summary>
/// One turn of the conversation sent to a provider. Role is "user" or "assistant".
/// </summary>
public sealed record AiMessage(string Role, string Content, IReadOnlyList<AiImage>? Images);
