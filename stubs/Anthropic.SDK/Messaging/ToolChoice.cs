// Anthropic.SDK: stand-in for the Anthropic.SDK package, which no registry here serves. Only the members the project calls.
namespace Anthropic.SDK.Messaging;

/// <summary>El <c>tool_choice</c> de la petición.</summary>
public class ToolChoice
{
    public ToolChoiceType Type { get; set; }
}
