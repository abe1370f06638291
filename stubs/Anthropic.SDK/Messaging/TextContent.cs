// Anthropic.SDK: stand-in for the Anthropic.SDK package, which no registry here serves. Only the members the project calls.
namespace Anthropic.SDK.Messaging;

/// <summary>Bloque de texto (<c>"type":"text"</c>).</summary>
public class TextContent : ContentBase
{
    public string Text { get; set; }
}
