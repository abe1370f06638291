using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxriZo.Compras.CfdiXml;
using IxriZo.Core.Compras;
using IxriZo.Core.Fiscal;
using IxriZo.Core.Gastos;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using static IxriZo.Core.Gastos.RelacionCfdiGasto;
using static IxriZo.Core.Compras.UuidCfdi;

namespace IxriZo.Gastos;

// Relacionar un gasto a mano con un comprobante YA descargado del SAT.
internal static class RelacionCfdiGastosService
{
    internal const string OrigenBitacora = "Relacionado a mano con la descarga masiva del SAT";
    internal const int MaxCandidatos = 300;
    internal const int DiasSinRfc = 60;
    internal const string SinEsquemaGastos = "Esta base todavía no guarda el folio fiscal del gasto: corra «Verificar/Reparar tablas».";
    internal const string SinEsquemaSat = "Esta base todavía no tiene la descarga masiva de CFDI: corra «Verificar/Reparar tablas».";

    private static bool Col(SqlConnection cnn, SqlTransaction trx, string tabla, string col)
        => IxriZo.Consultas.ReporteFiltros.ColExiste(cnn, tabla, col, trx);

    // Gastos vivos sin folio fiscal. Es la lista de donde se sale a buscar el comprobante entre lo descargado.
    // `where` se agrega tal cual al filtro; usa los parámetros @desde y @hasta.
    internal static DataTable GastosSinFolio(SqlConnection cnn, SqlTransaction? trx, string where, DateTime desde, DateTime hasta)
    {
        // Optional withholding columns fall back to the literal 0, so the query still runs on a
        // database that lacks them.
        string R(string d) => Col(cnn, trx, "Gastos", d) ? "ISNULL(g." + d + ", 0)" : "0";
        // The Uuid column is checked here because the main filter reads g.Uuid directly; without
        // it the query would fail with an unclear SQL error.
        if (!Col(cnn, trx, "Gastos", "Uuid")) throw new InvalidOperationException(SinEsquemaGastos);
        // Retenciones is the sum of the three withholdings, and Pagado is Total minus that sum.
        // For example, a Total of 1160.00 with 116.00 of withheld VAT and 100.00 of withheld ISR
        // gives 216.00 and 944.00.
        var retenido = $"({R("IvaRetenido")} + {R("IsrRetenido")} + {R("LocalRetenido")})";
        var sql = $@"
SELECT g.IdGasto,
       ISNULL(NULLIF(g.Folio, N''), N'G-' + CAST(g.IdGasto AS NVARCHAR(20))) AS Folio,
       g.Fecha,
       g.IdProveedor,
       ISNULL(p.Nombre, N'')                       AS Proveedor,
       NULLIF(LTRIM(RTRIM(p.RFC)), N'')            AS RFC,
       ISNULL(c.Nombre, N'(sin categoría)')        AS Categoria,
       ISNULL(g.Concepto, N'')                     AS Concepto,
       CAST(ISNULL(g.Total, 0) AS DECIMAL(18,2))   AS Importe,
       CAST({retenido} AS DECIMAL(18,2))                AS Retenciones,
       CAST(ISNULL(g.Total, 0) - {retenido} AS DECIMAL(18,2)) AS Pagado
  FROM dbo.Gastos g
  LEFT JOIN dbo.Proveedores      p ON p.IdProveedor      = g.IdProveedor
  LEFT JOIN dbo.CategoriasGastos c ON c.IdCategoriaGasto = g.IdCategoriaGasto
 WHERE ISNULL(g.Activo, 1) = 1
   AND NULLIF(LTRIM(RTRIM(g.Uuid)), N'') IS NULL{where}
 ORDER BY g.Fecha, g.IdGasto";
        using var cmd = new SqlCommand(sql, cnn, trx);
        cmd.Parameters.AddWithValue("@desde", desde);
        cmd.Parameters.AddWithValue("@hasta", hasta);
        // The empty-string parameters are always bound, even when `where` does not use @desde or
        // @hasta.
        return IxriZo.Consultas.ConsultaSqlDiag.Llenar(cmd, "RelacionCfdiGastos.Gastos");
    }

    internal static Gasto GastoDe(DataRow r) => new(
        Convert.ToInt32(r["IdGasto"]),
        Convert.ToString(r["Folio"]) ?? "",
        Convert.ToDateTime(r["Fecha"]),
        r["IdProveedor"] is DBNull ? (int?)null : Convert.ToInt32(r["IdProveedor"]),
        r["RFC"] is DBNull ? null : Convert.ToString(r["RFC"]),
        Convert.ToDecimal(r["Importe"]),
        Convert.ToDecimal(r["Retenciones"]));

    // El RFC BUSCABLE: el que no es el genérico de público en general, que no identifica a nadie. Sin esto, un gasto
    // al «XAXX010101000» empataría con TODAS las facturas a público general de la bandeja.
    internal static string? RfcBuscable(string? rfc)
    {
        // The text is normalised before the length test, so "xaxx-010101 000" becomes the generic
        // RFC and is rejected. Anything shorter than 12 characters after cleanup returns null.
        var r = (rfc ?? "").Trim().ToUpperInvariant().Replace("-", "").Replace(" ", "");
        return r.Length >= 12 && r != "XAXX010101000" && r != "XEXX010101000" ? r : null;
    }

    // Los comprobantes descargados que pueden ser la factura del gasto. Si el proveedor tiene RFC, los de ese RFC, sin
    // tope de fechas. Si no, los recibidos de la ventana con su XML guardado.
    // Nunca los ya emparejados con otro documento: ahí está el freno contra el gasto duplicado.
    internal static (IReadOnlyList<Comprobante> Comprobantes, string Aviso) Candidatos(SqlConnection cnn, SqlTransaction trx,
        Gasto g, bool restringido)
    {
        if (!DescargaMasivaListo(cnn, trx)) throw new InvalidOperationException(SinEsquemaSat);
        var rfc = RfcBuscable(g.RfcProveedor);
        // A restricted user without a searchable RFC gets an empty list plus a notice, not an
        // error, so they never see invoices from the whole company.
        if (rfc == null && restringido)
            return (Array.Empty<Comprobante>(),
                "Este gasto no tiene un proveedor con RFC: los candidatos se buscarían entre las facturas de toda la empresa. Capture el proveedor en el gasto o pida al administrador que lo relacione.");

        // Un comprobante ya en uso por otro documento no se ofrece: ahí está el freno contra el gasto duplicado.
        var usos = new List<string>();
        // Purchases only count as a use when the column exists. Cancelled purchases free their
        // UUID when the Cancelada column is there to test.
        if (Col(cnn, trx, "Compras", "UUID_CFDI")) usos.Add(
            "SELECT 1 FROM dbo.Compras c WHERE c.UUID_CFDI = s.Uuid" + (Col(cnn, trx, "Compras", "Cancelada") ? " AND ISNULL(c.Cancelada, 0) = 0" : ""));
        usos.Add("SELECT 1 FROM dbo.Gastos x WHERE x.Uuid = s.Uuid AND ISNULL(x.Activo, 1) = 1");
        if (Col(cnn, trx, "GastosNotasCredito", "Uuid")) usos.Add(
            "SELECT 1 FROM dbo.GastosNotasCredito n WHERE n.Uuid = s.Uuid AND ISNULL(n.Activo, 1) = 1");
        // Each use becomes its own NOT EXISTS. With no optional tables, only the check against
        // active expenses is left.
        var excluye = string.Concat(usos.Select(e => "\n   AND NOT EXISTS (" + e + ")"));

        // TOP keeps the list to MaxCandidatos. Ordering by the distance to the amount actually
        // paid puts the nearest totals inside that limit before the local sort runs.
        var sql = $@"
SELECT TOP ({MaxCandidatos}) s.Uuid, s.RfcEmisor, ISNULL(s.NombreEmisor, N''), s.FechaEmision, s.Total, ISNULL(s.Efecto, N''), s.Vigente,
       CAST(CASE WHEN s.Xml IS NULL THEN 0 ELSE 1 END AS BIT)
  FROM dbo.CfdiSat s
 WHERE s.Tipo = N'R'
   AND {(rfc != null ? "s.RfcEmisor = @rfc" : "s.Xml IS NOT NULL AND s.FechaEmision >= @d AND s.FechaEmision < @h")}{excluye}
 ORDER BY ABS(ISNULL(s.Total, 0) - @pagado), s.FechaEmision";
        using var cmd = new SqlCommand(sql, cnn, trx);
        if (rfc != null) cmd.Parameters.AddWithValue("@rfc", rfc);
        else { cmd.Parameters.AddWithValue("@d", g.Fecha.Date.AddDays(-DiasSinRfc)); cmd.Parameters.AddWithValue("@h", g.Fecha.Date.AddDays(DiasSinRfc + 1)); }
        // Precision and scale match the DECIMAL(18,2) used for the amounts, so the ABS difference
        // is calculated at the same scale.
        cmd.Parameters.Add("@pagado", SqlDbType.Decimal).Precision = 18;
        cmd.Parameters["@pagado"].Scale = 2;
        cmd.Parameters["@pagado"].Value = g.ImporteFactura;

        var lista = new List<Comprobante>();
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                lista.Add(new Comprobante(r.GetString(0), r.GetString(1), r.GetString(2),
                    r.IsDBNull(3) ? null : r.GetDateTime(3), r.IsDBNull(4) ? null : r.GetDecimal(4),
                    r.GetString(5), r.GetBoolean(6), r.GetBoolean(7)));
        // The notice is only filled in when there are no candidates, and its wording depends on
        // whether the search used the RFC or the date window.
        var aviso = lista.Count > 0 ? ""
            : rfc != null ? "No hay comprobantes descargados del RFC " + rfc + " sin documento en el sistema. Descargue los recibidos del periodo en Contabilidad › Cierre › Descarga masiva de CFDI."
            : $"El gasto no tiene un proveedor con RFC y no hay comprobantes con XML a {DiasSinRfc} días de su fecha.";
        // Ordenar applies the final order to at most MaxCandidatos rows that are already
        // pre-filtered.
        return (RelacionCfdiGasto.Ordenar(g, lista), aviso);
    }

    // El esquema nuevo existe en la base: la descarga masiva y la columna del folio en Gastos.
    internal static bool DescargaMasivaListo(SqlConnection cnn, SqlTransaction trx)
        => IxriZo.Consultas.ReporteFiltros.TablaExiste(cnn, "CfdiSat", trx)
           && IxriZo.Consultas.ReporteFiltros.TablaExiste(cnn, "CfdiRecibidos", trx)
           && Col(cnn, trx, "Gastos", "Uuid");

    // Abre su propia conexión con SqlConnectionFactory. Devuelve la revisión si el gasto se quedó ligado a su
    // factura; lanza con el motivo si no procede.
    internal static RevisionAsignacion Aplicar(int idGasto, string uuid, int idUsuario)
    {
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        // This overload always confirms. The transaction is only committed if the inner call or
        // AsignarAGasto commits it, because the using block disposes it without a commit.
        return Aplicar(cnn, trx, idGasto, uuid, idUsuario, confirmar: true);
    }

    internal static RevisionAsignacion Aplicar(SqlConnection cnn, SqlTransaction trx, int idGasto, string uuid,
        int idUsuario, bool confirmar)
    {
        string R(string col) => Col(cnn, trx, "Gastos", col) ? "ISNULL(g." + col + ", 0)" : "0";
        if (!DescargaMasivaListo(cnn, trx)) throw new InvalidOperationException(SinEsquemaSat);
        // From here on the UUID is only compared in its normalised form, both against the stored
        // Uuid and against the one in the XML.
        var buscado = UuidCfdi.Normalizar(uuid) ?? throw new InvalidOperationException("El folio fiscal no tiene la forma de un UUID.");

        // El comprobante tal como lo descargó el SAT, con su XML. Tipo = 'R': el negocio es el receptor, y un CFDI emitido por él no
        // puede ser la factura de su propio gasto.
        Comprobante comprobante;
        string? xml;
        using (var cmd = new SqlCommand(@"
SELECT s.Uuid, s.RfcEmisor, ISNULL(s.NombreEmisor, N''), s.FechaEmision, s.Total, ISNULL(s.Efecto, N''), s.Vigente, s.Xml, s.Tipo
  FROM dbo.CfdiSat s WHERE s.Uuid = @u", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@u", buscado);
            using var r = cmd.ExecuteReader();
            // The row is read again inside the transaction because the candidate list may be
            // stale.
            if (!r.Read()) throw new InvalidOperationException("El comprobante " + buscado + " ya no está en lo descargado del SAT.");
            if (r.GetString(8) != "R") throw new InvalidOperationException("El comprobante " + buscado + " lo EMITIÓ el negocio: no es la factura de un gasto.");
            xml = r.IsDBNull(7) ? null : r.GetString(7);
            comprobante = new Comprobante(r.GetString(0), r.GetString(1), r.GetString(2),
                r.IsDBNull(3) ? null : r.GetDateTime(3), r.IsDBNull(4) ? null : r.GetDecimal(4),
                r.GetString(5), r.GetBoolean(6), xml != null);
        }

        // The expense is reloaded in the same transaction to catch a cancellation or a UUID
        // assigned since the list was shown.
        Gasto g;
        using (var cmd = new SqlCommand($@"
SELECT ISNULL(NULLIF(g.Folio, N''), N'G-' + CAST(g.IdGasto AS NVARCHAR(20))), g.Fecha, g.IdProveedor, NULLIF(LTRIM(RTRIM(p.RFC)), N''),
       CAST(ISNULL(g.Total, 0) AS DECIMAL(18,2)), CAST({R("IvaRetenido")} + {R("IsrRetenido")} + {R("LocalRetenido")} AS DECIMAL(18,2)),
       NULLIF(LTRIM(RTRIM(g.Uuid)), N''), CAST(CASE WHEN ISNULL(g.Activo, 1) = 1 THEN 1 ELSE 0 END AS BIT)
  FROM dbo.Gastos g LEFT JOIN dbo.Proveedores p ON p.IdProveedor = g.IdProveedor
 WHERE g.IdGasto = @id", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@id", idGasto);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) throw new InvalidOperationException("El gasto ya no existe.");
            if (!r.GetBoolean(7)) throw new InvalidOperationException("El gasto " + r.GetString(0) + " se canceló mientras tanto: no se le asigna folio fiscal.");
            // An expense that already has a folio is rejected here, not overwritten. Changing it
            // is done elsewhere.
            if (!r.IsDBNull(6)) throw new InvalidOperationException($"El gasto {r.GetString(0)} ya tiene el folio fiscal {r.GetString(6)} (se le asignó mientras tanto): no se cambia desde aquí.");
            g = new Gasto(idGasto, r.GetString(0), r.GetDateTime(1),
                r.IsDBNull(2) ? (int?)null : Convert.ToInt32(r.GetValue(2)),
                r.IsDBNull(3) ? null : r.GetString(3), r.GetDecimal(4), r.GetDecimal(5));
        }

        // Revisar validates the pair, and any refusal is raised with its reason so the caller can
        // show it.
        var rev = RelacionCfdiGasto.Revisar(g, comprobante);
        if (!rev.Procede) throw new InvalidOperationException(rev.Motivo);

        CfdiRecibido? recibido = null;
        if (xml != null)
        {
            // A missing XML is allowed and recibido stays null. An XML that is present but
            // unreadable stops the assignment.
            try { recibido = CfdiXmlService.ParsearXmlTexto(xml).Recibido!; }
            catch (Exception ex) when (ex is InvalidOperationException or System.Xml.XmlException)
            {
                throw new InvalidOperationException($"El XML descargado del comprobante {buscado} no se pudo leer ({ex.Message}). Asígnele el folio desde el reporte de gastos.", ex);
            }
            // This guards against an XML stored under the wrong row, so one invoice's data is
            // never linked under another's UUID.
            if (recibido != null && !string.Equals(UuidCfdi.Normalizar(recibido.Uuid), buscado, StringComparison.Ordinal))
                throw new InvalidOperationException($"El XML guardado con el comprobante {buscado} es de otro folio fiscal ({recibido.Uuid}): no se asigna.");
        }
        return CfdiRecibidosService.AsignarAGasto(cnn, trx, idGasto, buscado, recibido, null, idUsuario, confirmar, OrigenBitacora);
    }
}
