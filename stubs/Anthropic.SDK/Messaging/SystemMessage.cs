// Anthropic.SDK: stand-in for the Anthropic.SDK package, which no registry here serves. Only the members the project calls.
namespace Anthropic.SDK.Messaging;

/// <summary>Un bloque del prompt de sistema.</summary>
public class SystemMessage
{
    public SystemMessage(string text, object cacheControl = null) => Text = text;

    public string Text { get; set; }
}
