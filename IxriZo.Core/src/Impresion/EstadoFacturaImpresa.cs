using IxriZo.Core.Reportes;

namespace IxriZo.Core.Impresion;

/// <summary>
/// Cómo se IMPRIME el estado de una factura: la marca que lleva la hoja y su leyenda. Es la
/// contraparte impresa de lo que decide <see cref="IxriZo.Core.Reportes.FacturasClienteArbol"/>.
/// </summary>
public static class EstadoFacturaImpresa
{
    public const string MarcaCancelada = "CANCELADA";
    public const string MarcaSinTimbrar = "SIN TIMBRAR";

    /// <summary>
    /// Qué marca lleva la hoja. Sólo se marca lo cancelado y lo que no se ha timbrado: una factura
    /// vigente no lleva nada.
    /// </summary>
    public static string Marca(EstadoFiscalFactura estado) => estado switch
    {
        EstadoFiscalFactura.PendienteTimbrar => MarcaSinTimbrar,
        EstadoFiscalFactura.Cancelada => MarcaCancelada,
        _ => string.Empty,
    };

    /// <summary>
    /// Qué decir de ella. La cancelación dice la fecha en que se canceló, si se conoce, y el motivo,
    /// si lo hay.
    /// </summary>
    public static string Leyenda(EstadoFiscalFactura estado, DateTime? fechaCancelacion, string? motivo)
    {
        switch (estado)
        {
            case EstadoFiscalFactura.Cancelada:
            {
                // A missing cancellation date just drops the " el …" clause; the sentence still
                // reads correctly without it.
                var cuando = fechaCancelacion.HasValue
                    ? $" el {FormatoFechaDocumento.SoloFecha(fechaCancelacion.Value)}"
                    : string.Empty;
                var por = MotivoCancelacion(motivo);
                // Only a non-empty motive adds ". Motivo: …", so an empty or blank motive never
                // prints a dangling label.
                var porque = por.Length > 0 ? $". Motivo: {por}" : string.Empty;
                return $"CFDI CANCELADO ante el SAT{cuando}{porque}. No ampara ninguna operación.";
            }

            // A requested but unaccepted cancellation gets a notice but no mark, because Marca
            // returns empty for it and the CFDI still counts as valid.
            case EstadoFiscalFactura.EnCancelacion:
                return "Cancelación solicitada al SAT, en espera de que el receptor la acepte: mientras tanto el CFDI sigue vigente.";

            case EstadoFiscalFactura.PendienteTimbrar:
                return "Documento SIN TIMBRAR: no es un comprobante fiscal hasta que el SAT lo certifique.";

            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Traduce el motivo en su forma corta —«02»— a su descripción. Lo que sigue a un «|» se
    /// descarta; si después del código viene más texto, se deja tal como vino.
    /// </summary>
    public static string MotivoCancelacion(string? motivo)
    {
        // Null, blank, or text that is all before-the-bar whitespace all end up empty and print no
        // motive.
        var texto = (motivo ?? string.Empty).Trim();
        var barra = texto.IndexOf('|');
        if (barra >= 0)
        {
            texto = texto[..barra].Trim();
        }

        if (texto.Length == 0)
        {
            return string.Empty;
        }

        // The code is taken only when the first two characters are digits, e.g. "02 extra" gives
        // "02" but "2" or "A2" give none.
        var codigo = texto.Length >= 2 && char.IsDigit(texto[0]) && char.IsDigit(texto[1])
            ? texto[..2]
            : string.Empty;
        var explicado = codigo switch
        {
            "01" => "Comprobante emitido con errores con relación",
            "02" => "Comprobante emitido con errores sin relación",
            "03" => "No se llevó a cabo la operación",
            "04" => "Operación nominativa relacionada en una factura global",
            _ => string.Empty,
        };
        // The description replaces the input only when nothing but spaces or dashes follows the
        // code: "02 -" becomes "02 - Comprobante emitido con errores sin relación", while "02
        // duplicada" or an unknown "05" comes back unchanged.
        return explicado.Length > 0 && texto[2..].Trim(' ', '-', '–').Length == 0
            ? $"{codigo} - {explicado}"
            : texto;
    }

    /// <summary>
    /// Para quien sólo tiene los campos de la factura. Es la misma regla del árbol
    /// —<see cref="FacturasClienteArbol.Clasificar"/>—: una factura no puede estar vigente en
    /// pantalla y cancelada en el papel.
    /// </summary>
    public static EstadoFiscalFactura Clasificar(string? uuid, bool? cancelada, string? estatusCancelacion, string? estatus)
        => FacturasClienteArbol.Clasificar(uuid, cancelada, estatusCancelacion, estatus);
}
