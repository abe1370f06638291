using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// Qué tanto sabe IxriZo de una venta ya facturada.
/// Se aplica a la <b>factura ligada al ticket</b> y, como respaldo, a la bandera
/// <c>Ventas.Facturado</c>.
/// </summary>
/// <remarks>
/// <para>
/// Las vías de vínculo entre venta y factura dependen del esquema
/// (<see cref="EsquemaFacturacion"/>):
/// </para>
/// <list type="bullet">
/// <item><c>FacturasVentas</c> — tabla de vínculo entre factura y venta.</item>
/// <item><c>Facturas.IdVenta</c> — la factura apunta directamente a la venta.</item>
/// <item><c>Facturas.DocumentoOrigenId</c> — solo cuando <c>TipoDocumentoOrigen</c>
/// es <c>VENTA</c>.</item>
/// </list>
/// <para>
/// Toda la lógica es estática y sin reloj ni red.
/// </para>
/// </remarks>
public static class VentaFacturada
{
    /// <summary>
    /// Decide, a partir de las facturas ligadas al ticket, si está facturado y en qué
    /// factura. Sin reloj ni red.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item>Gana la factura viva más reciente que no sea parcial.</item>
    /// <item>Si no hay ninguna, y la bandera está encendida, cuenta la viva más
    /// reciente aunque sea parcial.</item>
    /// <item>Con la bandera encendida y sin ninguna factura ligada, se reporta
    /// <see cref="RazonFacturado.BanderaSinFacturas"/>.</item>
    /// <item>En cualquier otro caso, el ticket no está facturado.</item>
    /// </list>
    /// </remarks>
    public static VeredictoFacturado Decidir(IEnumerable<FacturaLigada> facturas, bool bandera)
    {
        int idFactura = 0;
        int idViva = 0;
        bool hayFactura = false;
        foreach (var f in facturas ?? Array.Empty<FacturaLigada>())
        {
            // Ids of zero or less are treated as no invoice. They do not set hayFactura, so they
            // cannot block the BanderaSinFacturas verdict.
            if (f.IdFactura <= 0)
            {
                continue;
            }
            // hayFactura is set before the cancelled check, so a ticket whose only invoices are
            // cancelled is not reported as BanderaSinFacturas. With the flag on it falls through
            // to NoFacturado.
            hayFactura = true;
            if (f.Cancelada)
            {
                continue;
            }
            // idViva tracks the highest live id, partial or not. It is used only as the fallback
            // when the flag is on and no non-partial live invoice exists.
            if (f.IdFactura > idViva)
            {
                idViva = f.IdFactura;
            }
            // "Most recent" means highest IdFactura. For example, with live invoices 7 (partial)
            // and 5, the result is 5, and idViva is 7.
            if (!f.EsParcial && f.IdFactura > idFactura)
            {
                idFactura = f.IdFactura;
            }
        }
        if (idFactura > 0)
        {
            return new VeredictoFacturado(true, RazonFacturado.FacturaViva, idFactura);
        }
        if (bandera && idViva > 0)
        {
            // El ticket está marcado como facturado y solo le queda una parcial viva.
            return new VeredictoFacturado(true, RazonFacturado.FacturaViva, idViva);
        }
        if (bandera && !hayFactura)
        {
            // Facturado = 1 y IxriZo no tiene NINGUNA factura de ese ticket: se
            // facturó antes o por otro medio.
            return new VeredictoFacturado(true, RazonFacturado.BanderaSinFacturas, 0);
        }
        // Sin factura viva: la venta se puede facturar.
        return new VeredictoFacturado(false, RazonFacturado.NoFacturado, 0);
    }

    /// <summary>
    /// Condición SQL de <b>venta ya facturada</b>, expresada contra la factura.
    /// </summary>
    /// <param name="esquema">Esquema confirmado al arrancar.</param>
    /// <param name="aliasVenta">Alias de <c>Ventas</c> en la consulta exterior.</param>
    /// <param name="incluirOrigen">Si el origen por documento cuenta.</param>
    public static string Condicion(EsquemaFacturacion esquema, string aliasVenta, bool incluirOrigen)
    {
        // The alias is interpolated directly into the SQL text, so it must be a plain identifier.
        // Otherwise an ArgumentException is thrown.
        var alias = ValidarAlias(aliasVenta);
        // When the schema has no Cancelada column, every invoice counts as live. The "1 = 1" keeps
        // the AND chain valid.
        var cancelada = esquema.FacturaCancelada ? "ISNULL(vf_f.Cancelada, 0) = 0" : "1 = 1";
        // Una factura con partidas de detalle es parcial y no cuenta por sí sola.
        var noParcial = esquema.TablaPartidas
            ? "NOT EXISTS (SELECT 1 FROM dbo.FacturasVentasDetalle vf_d"
              + " WHERE vf_d.IdFactura = vf_f.IdFactura)"
            : "1 = 1";
        var filtro = cancelada + " AND " + noParcial;
        var ligada = UnaPorVia(esquema, alias, incluirOrigen, filtro, excluirFueraDeGlobal: true);
        // Con la bandera encendida cuenta también una factura viva parcial, o que no
        // haya ninguna factura ligada.
        if (!esquema.BanderaVenta)
        {
            return ligada;
        }
        var viva = UnaPorVia(esquema, alias, incluirOrigen, cancelada, excluirFueraDeGlobal: true);
        var libre = UnaPorVia(esquema, alias, incluirOrigen, "1 = 1", excluirFueraDeGlobal: false);
        // The flag branch only applies when Facturado = 1: it accepts a live invoice even if
        // partial, or no linked invoice at all, as in Decidir. The "libre" check uses no filter
        // and keeps global-exempt tickets, so any link, even cancelled or exempt, means the ticket
        // is not invoice-free.
        return $"({ligada} OR (ISNULL({alias}.Facturado, 0) = 1 AND ({viva} OR NOT {libre})))";
    }

    /// <summary>
    /// La misma condición negada: venta <b>sin factura</b>.
    /// </summary>
    public static string CondicionNoFacturado(EsquemaFacturacion esquema, string aliasVenta, bool incluirOrigen)
    {
        // The negation wraps the whole parenthesized condition. This is only correct because every
        // branch of Condicion returns a fully parenthesized expression.
        return "NOT " + Condicion(esquema, aliasVenta, incluirOrigen);
    }

    /// <summary>
    /// Subconsulta autónoma con los <c>IdVenta</c> que ya tienen factura, para filtrar
    /// las consultas de lo <b>facturable</b>.
    /// </summary>
    /// <remarks>
    /// Si no hay vía confirmada la subconsulta es vacía y no excluye a nadie.
    /// </remarks>
    public static string ConsultaFacturados(EsquemaFacturacion esquema, bool incluirOrigen)
    {
        var cancelada = esquema.FacturaCancelada ? "ISNULL(vf_f.Cancelada, 0) = 0" : "1 = 1";
        var noParcial = esquema.TablaPartidas
            ? "NOT EXISTS (SELECT 1 FROM dbo.FacturasVentasDetalle vf_d"
              + " WHERE vf_d.IdFactura = vf_f.IdFactura)"
            : "1 = 1";
        var vias = new List<string>(4);
        if (esquema.TablaPuente)
        {
            vias.Add(
                "SELECT vf_p.IdVenta FROM dbo.FacturasVentas vf_p"
                + " INNER JOIN dbo.Facturas vf_f ON vf_f.IdFactura = vf_p.IdFactura"
                + $" WHERE vf_p.IdVenta IS NOT NULL AND {cancelada} AND {noParcial}"
                + FueraDeGlobal(esquema, "vf_p.IdVenta"));
        }
        if (esquema.FacturaIdVenta)
        {
            // This path is not filtered by FueraDeGlobal; only the bridge table records global
            // exemptions.
            vias.Add(
                "SELECT vf_f.IdVenta FROM dbo.Facturas vf_f"
                + " WHERE vf_f.IdVenta IS NOT NULL AND " + cancelada + " AND " + noParcial);
        }
        if (esquema.FacturaOrigen && incluirOrigen)
        {
            vias.Add(
                "SELECT vf_f.DocumentoOrigenId FROM dbo.Facturas vf_f"
                + " WHERE vf_f.DocumentoOrigenId IS NOT NULL"
                + " AND UPPER(ISNULL(vf_f.TipoDocumentoOrigen, '')) = 'VENTA'"
                + " AND " + cancelada + " AND " + noParcial);
        }
        // This branch calls Condicion with alias vf_v, which re-adds the bridge and origin paths
        // under the flag. UNION ALL can then produce duplicate IdVenta values; the DISTINCT in the
        // outer select removes them.
        if (esquema.BanderaVenta)
        {
            // Ventas con la bandera encendida que cumplen la condición completa.
            vias.Add(
                "SELECT vf_v.IdVenta FROM dbo.Ventas vf_v"
                + " WHERE ISNULL(vf_v.Facturado, 0) = 1 AND "
                + Condicion(esquema, "vf_v", incluirOrigen));
        }
        if (vias.Count == 0)
        {
            // With no confirmed path, this returns a typed empty set with an IdVenta column. A NOT
            // IN or join against it then excludes nothing.
            return "SELECT CAST(NULL AS INT) AS IdVenta WHERE 1 = 0";
        }
        // x.IdVenta > 0 drops zero or negative ids, matching how Decidir ignores them.
        return "SELECT DISTINCT x.IdVenta FROM (" + string.Join(" UNION ALL ", vias) + ") AS x(IdVenta) WHERE x.IdVenta > 0";
    }

    private static string UnaPorVia(
        EsquemaFacturacion e, string v, bool incluirOrigen, string filtro, bool excluirFueraDeGlobal)
    {
        var vias = new List<string>(3);
        if (e.TablaPuente)
        {
            vias.Add(
                "EXISTS (SELECT 1 FROM dbo.FacturasVentas vf_p"
                + " INNER JOIN dbo.Facturas vf_f ON vf_f.IdFactura = vf_p.IdFactura"
                + $" WHERE vf_p.IdVenta = {v}.IdVenta AND {filtro}"
                + (excluirFueraDeGlobal ? FueraDeGlobal(e, "vf_p.IdVenta") : string.Empty)
                + ")");
        }
        if (e.FacturaIdVenta)
        {
            vias.Add(
                $"EXISTS (SELECT 1 FROM dbo.Facturas vf_f WHERE vf_f.IdVenta = {v}.IdVenta AND {filtro})");
        }
        if (e.FacturaOrigen && incluirOrigen)
        {
            vias.Add(
                $"EXISTS (SELECT 1 FROM dbo.Facturas vf_f WHERE vf_f.DocumentoOrigenId = {v}.IdVenta "
                + $"AND UPPER(ISNULL(vf_f.TipoDocumentoOrigen, '')) = 'VENTA' AND {filtro})");
        }
        // With no path, "(1 = 0)" means no linked invoice. Condicion is then false, and under the
        // flag "NOT libre" is true.
        return vias.Count == 0
            ? "(1 = 0)"
            : "(" + string.Join(" OR ", vias) + ")";
    }

    private static string FueraDeGlobal(EsquemaFacturacion e, string columnaVenta)
    {
        // A ticket listed as active in TicketsFueraDeGlobal for this invoice was taken out of that
        // global invoice, so that link does not count as invoicing it. Only the bridge path
        // applies this check.
        return e.TablaFueraDeGlobal
            ? " AND NOT EXISTS (SELECT 1 FROM dbo.TicketsFueraDeGlobal vf_x"
              + " WHERE vf_x.IdFacturaGlobal = vf_f.IdFactura"
              + " AND vf_x.IdVenta = " + columnaVenta + " AND vf_x.Activo = 1)"
            : string.Empty;
    }

    /// <summary>
    /// Valida el alias de <c>Ventas</c> antes de interpolarlo.
    /// </summary>
    private static string ValidarAlias(string? alias)
    {
        var v = (alias ?? string.Empty).Trim();
        if (!Identificador.IsMatch(v))
        {
            throw new ArgumentException("El alias de Ventas '" + alias + "' no es un identificador válido.", nameof(alias));
        }
        return v;
    }

    /// <summary>
    /// Mensaje para el operador según el veredicto de <see cref="Decidir"/>.
    /// </summary>
    public static string Describir(VeredictoFacturado v, string documentoVivo, string uuidVivo, bool cancelacionEnProceso)
    {
        if (!v.Facturado)
        {
            return "El ticket no tiene ninguna factura vigente: se puede facturar.";
        }
        // BanderaSinFacturas has IdFactura 0, so there is no folio or UUID to show.
        if (v.Razon == RazonFacturado.BanderaSinFacturas)
        {
            return "El ticket está marcado como facturado y IxriZo no tiene su factura: se facturó antes,"
                + " en el sistema anterior o fuera de IxriZo. Si ese CFDI ya se canceló, pídale a un"
                + " administrador que revise el ticket antes de volver a facturarlo.";
        }
        // A blank document id falls back to "(sin folio)" so the message is always readable.
        var folio = string.IsNullOrWhiteSpace(documentoVivo) ? "(sin folio)" : documentoVivo.Trim();
        var uuid = (uuidVivo ?? string.Empty).Trim();
        // An invoice counts as stamped only when its UUID parses as a Guid. A blank or malformed
        // UUID is treated as pending stamping.
        var timbrada = Guid.TryParse(uuid, out _);
        // A cancellation in progress is checked first, so it takes priority over both the
        // pending-stamp message and the already-invoiced message.
        if (cancelacionEnProceso)
        {
            return "El ticket tiene la factura " + folio + " con una cancelación EN PROCESO: el SAT todavía"
                + " no la confirma (puede estar esperando la aceptación del receptor). No se puede volver a"
                + " facturar hasta que el SAT la dé por cancelada; use «Reconciliar cancelación» en"
                + " Cancelación de facturas.";
        }
        if (!timbrada)
        {
            return "El ticket tiene la factura " + folio + " PENDIENTE de timbrar. Re-timbre esa misma"
                + " factura, o cancélela antes de generar otra.";
        }
        return "El ticket ya está facturado con la factura " + folio + " (UUID " + uuid + ")."
             + " Para volver a facturarlo, " + "primero cancele esa factura.";
    }

    private static readonly Regex Identificador =
        new(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);
}
