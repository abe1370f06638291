namespace IxriZo.Core.Ventas;

/// <summary>
/// Opciones de redondeo: el paso y el modo.
/// </summary>
public sealed record RedondeoOpciones(decimal Paso, ModoRedondeo Modo = ModoRedondeo.Cercano);
