namespace IxriZo.Core.Fiscal;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// <para>
/// Reglas puras para cancelar una VENTA que ya se facturó. Separado de la UI para poder probarlo.
/// </para>
/// <para>
/// Una venta puede quedar amparada por varias facturas vigentes. Mientras alguna siga vigente la
/// venta no se puede cancelar, así que antes de cancelar hay que ver todas.
/// </para>
/// </summary>
public static class CancelacionVentaFacturada
{
    /// <summary>
    /// Ruta de la pantalla que cancela una factura. Se nombra igual en todos los avisos: una cadena
    /// escrita dos veces acaba divergiendo al corregirse una y no la otra.
    /// </summary>
    public const string RutaCancelarFactura = "Facturación → Cancelar una factura";

    /// <summary>Ruta de la pantalla que vuelve a facturar varias ventas juntas.</summary>
    public const string RutaFacturarVarios = "Facturación → Facturar varios tickets";

    /// <summary>
    /// Facturas vigentes sin repetir la misma dos veces: varias filas con el mismo
    /// <c>IdFactura</c> cuentan por una sola. Se ordenan de la más reciente (mayor
    /// <c>IdFactura</c>) a la más antigua.
    /// </summary>
    public static IReadOnlyList<Factura> Vigentes(IEnumerable<Factura> facturas) =>
        (facturas ?? Array.Empty<Factura>())
            .Where(f => f.IdFactura > 0 && !f.Cancelada)
            .GroupBy(f => f.IdFactura)
            .Select(g => g.First())
            .OrderByDescending(f => f.IdFactura)
            .ToList();

    /// <summary>
    /// Explica por qué no se puede cancelar la venta y cómo liberarla, o <c>null</c> si <b>todas</b>
    /// sus facturas ya están canceladas.
    /// </summary>
    public static string? Motivo(string? folioVenta, IEnumerable<Factura>? facturas)
    {
        // Duplicate rows and cancelled invoices are already removed here. The count and the list
        // below therefore show each blocking invoice once, newest first.
        IReadOnlyList<Factura> bloqueantes = Vigentes(facturas);
        // With no active invoice the sale is free, and null tells the caller there is nothing to
        // explain.
        if (bloqueantes.Count == 0) return null;

        string venta = string.IsNullOrWhiteSpace(folioVenta) ? "Esta venta" : "La venta " + folioVenta.Trim();
        bool varias = bloqueantes.Count > 1;
        // Both flags can be true when only some invoices are already awaiting cancellation. In
        // that case the message gets two paragraphs.
        bool haySinSolicitar = bloqueantes.Any(f => !f.CancelacionEnProceso);
        bool hayEnProceso = bloqueantes.Any(f => f.CancelacionEnProceso);

        var sb = new StringBuilder();
        if (varias)
        {
            sb.Append(venta).Append(" tiene ").Append(bloqueantes.Count)
              .Append(" facturas vigentes:");
            foreach (var f in bloqueantes) sb.Append("\n• ").Append(Describir(f));
            sb.Append("\n\n");
        }
        else
        {
            sb.Append(venta).Append(" tiene la factura vigente ").Append(Describir(bloqueantes[0]))
              .Append(".\n\n");
        }

        // This paragraph only covers invoices whose cancellation was not yet requested. It is
        // skipped when every invoice is already in process.
        if (haySinSolicitar)
        {
            // Con varias, si alguna ya está en proceso solo se piden las demás.
            string laQue = varias ? (hayEnProceso ? "las que no están en proceso" : "esas facturas") : "esa factura";

            // Si alguna de las que faltan ampara otras ventas, la casilla las cancelaría todas.
            var sinSolicitar = bloqueantes.Where(f => !f.CancelacionEnProceso).ToList();
            // Only invoices still to be cancelled matter here. One already in process cannot be
            // cancelled again with the checkbox.
            bool hayAmparadas = sinSolicitar.Any(f => f.VentasAmparadas > 1 || f.EsGlobal);

            sb.Append("Para cancelar la venta, primero cancele ").Append(laQue).Append(" en ")
              .Append(RutaCancelarFactura);

            // If the box stayed marked, cancelling one of these invoices would also cancel the
            // other sales it covers. So the message tells the user to leave it unmarked and
            // re-invoice the remaining sales afterwards.
            if (hayAmparadas)
            {
                bool hayGlobal = sinSolicitar.Any(f => f.EsGlobal);
                sb.Append(" con la casilla «Cancelar también la venta asociada» DESMARCADA: ")
                  .Append(varias ? "una de ellas ampara" : "la factura ampara")
                  .Append(" otras ventas y la casilla las cancelaría todas. Después cancele esta venta y " +
                          "vuelva a facturar las demás en ").Append(RutaFacturarVarios)
                  .Append(hayGlobal ? " (ahí se emite otra vez la factura global, ya sin esta venta)." : ".");
            }
            else
            {
                // The text starts with "." because the route appended just before ends without
                // punctuation.
                sb.Append(varias
                    ? ". Al cancelar la última puede marcar «Cancelar también la venta asociada» para que " +
                      "la venta se cancele con ella."
                    : ". Al cancelarla puede marcar «Cancelar también la venta asociada» para que " +
                      "la venta se cancele junto con la factura.");
            }
        }

        if (hayEnProceso)
        {
            // The blank-line separator is added only when the first paragraph was written, so the
            // message never starts with empty lines.
            if (haySinSolicitar) sb.Append("\n\n");
            sb.Append(varias ? "Las que están en proceso esperan" : "La cancelación espera")
              .Append(" a que el SAT la confirme: use «Reconciliar cancelación» en ")
              .Append(RutaCancelarFactura)
              .Append(". Si al pedirla se marcó «Cancelar también la venta asociada», el sistema cancela " +
                      "la venta cuando el SAT la confirme o la deja en «Ventas por cancelar».");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Aviso cuando la venta está marcada como facturada pero no tiene ninguna factura registrada:
    /// se facturó fuera del sistema y <b>timbrar otra encima la facturaría dos veces ante el SAT</b>.
    /// Devuelve <c>null</c> si la venta no está marcada o si tiene alguna factura.
    /// </summary>
    public static string? AvisoMarcaSinFactura(string? folioVenta, bool marcaFacturado,
        IEnumerable<Factura>? facturas)
    {
        // An unmarked sale gets no warning even if it has no invoices.
        if (!marcaFacturado) return null;

        // Una fila cualquiera basta: cancelada o no, es una factura.
        bool bloqueadaPorFactura = (facturas ?? Array.Empty<Factura>()).Any(f => f.IdFactura > 0);
        // Any positive id counts, cancelled or not. The warning is only for a mark with no invoice
        // row at all.
        if (bloqueadaPorFactura) return null;

        // The whole message is in Spanish, like every other notice in this class.
        string venta = string.IsNullOrWhiteSpace(folioVenta) ? "Esta venta" : "La venta " + folioVenta.Trim();
        return venta + " está marcada como facturada y IxriZo no tiene su factura: se facturó en " +
               "el sistema anterior o fuera de IxriZo. Si ese CFDI sigue vigente, cancélelo en el " +
               "portal de su proveedor de timbrado; de lo contrario declarará un ingreso de una " +
               "venta cancelada.";
    }

    private static string Describir(Factura f)
    {
        // A null or blank Documento becomes "(sin folio)", so every line in the list has a label.
        var sb = new StringBuilder(string.IsNullOrWhiteSpace(f.Documento) ? "(sin folio)" : f.Documento.Trim());
        // Timbrada is true only when Uuid parses as a GUID, which means Uuid is not null inside
        // this branch.
        if (f.Timbrada) sb.Append(" (UUID ").Append(f.Uuid.Trim()).Append(')');
        else sb.Append(", sin timbrar");
        // The global flag wins over VentasAmparadas, so a global invoice never also reports its
        // count of sales.
        if (f.EsGlobal) sb.Append(", la factura global de ventas de mostrador");
        else if (f.VentasAmparadas > 1) sb.Append(", que ampara ").Append(f.VentasAmparadas).Append(" ventas");
        if (f.EsParcial) sb.Append(", que ampara parte del ticket");
        if (f.CancelacionEnProceso) sb.Append(", con la cancelación EN PROCESO ante el SAT");
        return sb.ToString();
    }

    /// <summary>
    /// Una factura que ampara la venta. Este tipo no toca la BD y por eso se prueba solo.
    /// </summary>
    /// <param name="IdFactura">Identificador de la factura; varias filas pueden compartirlo.</param>
    /// <param name="VentasAmparadas">
    /// Cuántas ventas amparó la factura. Mayor que 1 ⇒ cancelarla con la venta asociada afectaría
    /// también a las demás ventas.
    /// </param>
    /// <param name="EsGlobal">La factura global de ventas de mostrador.</param>
    public readonly record struct Factura(
        int IdFactura,
        string? Documento,
        string? Uuid,
        bool Cancelada,
        bool EsParcial,
        bool CancelacionEnProceso,
        int VentasAmparadas = 1,
        bool EsGlobal = false)
    {
        /// <summary>El UUID es un GUID; «PENDIENTE», «ERROR» o un folio no lo son.</summary>
        public bool Timbrada => Guid.TryParse((Uuid ?? string.Empty).Trim(), out _);
    }
}
