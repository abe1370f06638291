// Anthropic.SDK: stand-in for the Anthropic.SDK package, which no registry here serves. Only the members the project calls.
namespace Anthropic.SDK.Messaging;

/// <summary>Llamada a una herramienta que pide el modelo (<c>"type":"tool_use"</c>).</summary>
public class ToolUseContent : ContentBase
{
    public string Id { get; set; }
    public string Name { get; set; }

    /// <summary>Los argumentos tal como vienen (un objeto JSON); <c>ToString()</c> da su texto.</summary>
    public System.Text.Json.JsonElement Input { get; set; }
}
