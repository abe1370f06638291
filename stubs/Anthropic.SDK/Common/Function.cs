// Anthropic.SDK: stand-in for the Anthropic.SDK package, which no registry here serves. Only the members the project calls.
namespace Anthropic.SDK.Common;

/// <summary>Una herramienta: nombre, descripción y esquema JSON de sus parámetros.</summary>
public class Function
{
    public Function(string name, string description, string parameters)
    {
        Name = name;
        Description = description;
        Parameters = parameters;
    }

    public string Name { get; }
    public string Description { get; }

    /// <summary>El esquema JSON (<c>input_schema</c>) en texto.</summary>
    public string Parameters { get; }
}
