// Anthropic.SDK: stand-in for the Anthropic.SDK package, which no registry here serves. Only the members the project calls.
namespace Anthropic.SDK.Messaging;

/// <summary>Cómo elige herramienta el modelo.</summary>
public enum ToolChoiceType
{
    Auto
}
