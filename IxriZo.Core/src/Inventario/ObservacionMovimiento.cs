namespace IxriZo.Core.Inventario;

/// <summary>
/// Traducción de la observación de un movimiento de inventario a lo que se
/// muestra.
/// </summary>
public static class ObservacionMovimiento
{
    // La nota que lleva una compra capturada sin nota; no aporta nada al mostrarla.
    public const string NotaCompraPorOmision = "Entrada por compra";

    /// <summary>
    /// De la observación del kardex a lo que se muestra. En una
    /// transferencia se quita el prefijo «Transferencia {folio}» (y el
    /// «Transferencia {folio} - » que lleva delante de una nota); en una
    /// compra, la nota por omisión queda en blanco.
    /// </summary>
    public static string DelKardex(string? tipoMovimiento, string? folio, string? nota)
    {
        var observacion = (nota ?? string.Empty).Trim();
        // A blank note stays blank whatever the movement type.
        if (observacion.Length == 0)
            return string.Empty;

        var tipo  = (tipoMovimiento ?? string.Empty).Trim();
        var folioTrim = (folio ?? string.Empty).Trim();

        // Without a folio the prefix can't be recognised, so the note is returned as is.
        if (tipo.Equals("Transferencia", StringComparison.OrdinalIgnoreCase) && folioTrim.Length > 0)
        {
            var cabecera = "Transferencia " + folioTrim;
            // A note that is only the header adds nothing and is shown empty.
            if (observacion.Equals(cabecera, StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            var sep = cabecera + " - ";
            if (observacion.StartsWith(sep, StringComparison.OrdinalIgnoreCase))
                return observacion[sep.Length..].Trim();
        }
        else if (tipo.Equals("Compra", StringComparison.OrdinalIgnoreCase)
                 && observacion.Equals(NotaCompraPorOmision, StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return observacion;
    }

    /// <summary>
    /// La nota de una compra: el encabezado de la compra si trae texto; si
    /// no, la nota del kardex traducida como compra.
    /// </summary>
    public static string DeLaCompra(string? encabezado, string? notaKardex)
    {
        var texto = (encabezado ?? string.Empty).Trim();
        // Passing "Compra" means an empty header with the default note gives blank.
        return texto.Length > 0 ? texto : DelKardex("Compra", null, notaKardex);
    }
}
