// Anthropic.SDK: stand-in for the Anthropic.SDK package, which no registry here serves. Only the members the project calls.
namespace Anthropic.SDK.Messaging;

/// <summary>Un bloque del contenido de un mensaje.</summary>
public abstract class ContentBase
{
}
