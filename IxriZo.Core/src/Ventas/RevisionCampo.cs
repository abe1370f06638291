namespace IxriZo.Core.Ventas;

/// <summary>
/// Resultado de revisar un dato del producto antes de usarlo: respuesta plana con el
/// valor leído y, si no es válido, el motivo.
/// </summary>
/// <remarks>
/// Es un <c>record struct</c> de sólo lectura para que el formulario lo aloje junto a su
/// propio estado.
/// </remarks>
public readonly record struct RevisionCampo(bool Valido, decimal Valor, string Motivo);
