namespace IxriZo.Core.Configuracion;

/// <summary>Un valor de un archivo .ini: lo que estaba escrito y cómo quedó al leerlo.</summary>
public sealed record ValorLeido(string Crudo, string? EnClaro);
