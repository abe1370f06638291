namespace IxriZo.Core.Recargas;

/// <summary>Resultado de validar lo que el cliente escribió en el campo de referencia contra las reglas de su producto EMIDA
/// (prefijo y longitud mínima y máxima).</summary>
/// <param name="Valida">Si la referencia respeta la regla del producto.</param>
/// <param name="Regla">La regla de referencia que se aplicó; null cuando el producto no define ninguna.</param>
/// <param name="Motivo">Qué hay que corregir, en lenguaje de mostrador, dirigido a quien lee la pantalla; cadena vacía cuando es válida.</param>
public readonly record struct ReferenciaValidada(bool Valida, ReglaReferencia? Regla, string Motivo);
