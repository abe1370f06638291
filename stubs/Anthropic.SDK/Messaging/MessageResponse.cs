// Anthropic.SDK: stand-in for the Anthropic.SDK package, which no registry here serves. Only the members the project calls.
namespace Anthropic.SDK.Messaging;

/// <summary>Respuesta de <c>/v1/messages</c>, o un evento del flujo (entonces trae <see cref="Delta"/>).</summary>
public class MessageResponse
{
    public List<ContentBase> Content { get; set; } = new List<ContentBase>();

    /// <summary>El contenido como mensaje del asistente; <c>ToString()</c> da su texto.</summary>
    public Message Message => new Message { Role = RoleType.Assistant, Content = Content };

    /// <summary>El texto que agrega un evento <c>content_block_delta</c>; nulo en los demás.</summary>
    public Delta Delta { get; set; }
}
