// Anthropic.SDK: stand-in for the Anthropic.SDK package, which no registry here serves. Only the members the project calls.
namespace Anthropic.SDK.Common;

/// <summary>Una herramienta que se ofrece al modelo.</summary>
public class Tool
{
    public Tool(Function function) => Function = function;

    public Function Function { get; }
}
