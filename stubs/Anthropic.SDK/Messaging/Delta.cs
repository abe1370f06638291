// Anthropic.SDK: stand-in for the Anthropic.SDK package, which no registry here serves. Only the members the project calls.
namespace Anthropic.SDK.Messaging;

/// <summary>El trozo de texto de un evento <c>content_block_delta</c> del flujo.</summary>
public class Delta
{
    public string Text { get; set; }
}
