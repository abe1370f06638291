// Anthropic.SDK: stand-in for the Anthropic.SDK package, which no registry here serves. Only the members the project calls.
namespace Anthropic.SDK.Messaging;

/// <summary>Qué partes de la petición se marcan para la caché de prompts.</summary>
public enum PromptCacheType
{
    None,
    /// <summary>Marca la última herramienta y el último bloque de sistema (<c>cache_control</c> ephemeral).</summary>
    AutomaticToolsAndSystem
}
