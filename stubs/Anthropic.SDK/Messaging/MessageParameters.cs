// Anthropic.SDK: stand-in for the Anthropic.SDK package, which no registry here serves. Only the members the project calls.
using Anthropic.SDK.Common;

namespace Anthropic.SDK.Messaging;

/// <summary>El cuerpo de una petición a <c>/v1/messages</c>.</summary>
public class MessageParameters
{
    public string Model { get; set; }
    public int MaxTokens { get; set; }

    /// <summary>Lo fija el método que envía: falso en <c>GetClaudeMessageAsync</c>, verdadero en <c>StreamClaudeMessageAsync</c>.</summary>
    public bool? Stream { get; set; }
    public decimal? Temperature { get; set; }
    public PromptCacheType PromptCaching { get; set; }
    public List<SystemMessage> System { get; set; }
    public List<Message> Messages { get; set; }
    public IList<Tool> Tools { get; set; }
    public ToolChoice ToolChoice { get; set; }
}
