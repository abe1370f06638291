// Anthropic.SDK: stand-in for the Anthropic.SDK package, which no registry here serves. Only the members the project calls.
namespace Anthropic.SDK.Messaging;

/// <summary>Un turno de la conversación.</summary>
public class Message
{
    public Message() { }

    public Message(RoleType role, string text)
    {
        Role = role;
        Content = new List<ContentBase> { new TextContent { Text = text } };
    }

    public RoleType Role { get; set; }
    public List<ContentBase> Content { get; set; } = new List<ContentBase>();

    /// <summary>El texto de sus bloques de texto.</summary>
    public override string ToString()
        => string.Concat(Content.OfType<TextContent>().Select(t => t.Text));
}
