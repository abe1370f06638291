using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Consultas;

namespace IxriZo.CuentasPorPagar;

/// <summary>
/// Ingesta de movimientos de proveedores para el envejecimiento. Reusa el motor
/// genérico de antigüedad (AntiguedadSaldoUi).
/// <para>
/// Cuando hay Compra origen, la fecha de antigüedad es el vencimiento REAL del
/// documento (Compras.FechaVencimiento). Si no lo hay, la calcula
/// VencimientoDocumento con la condición de pago del proveedor o la fecha de la
/// compra o del movimiento.
/// </para>
/// </summary>
internal static class AntiguedadProveedores
{
    /// <summary>
    /// Movimientos de todos los proveedores hasta el corte, envejecidos por
    /// proveedor. null si la tabla falta.
    /// </summary>
    public static DataTable Leer(SqlConnection cnn, DateTime corte, CandadoCxP candado)
    {
        if (!ReporteFiltros.TablaExiste(cnn, "MovimientosProveedores"))
            return null;
        // The resolved lock contributes an extra WHERE fragment through v.Libro, appended verbatim
        // after the cutoff condition.
        var v = candado.Resolver(cnn);
        bool colConcepto  = ReporteFiltros.ColExiste(cnn, "MovimientosProveedores", "Concepto");
        // Compra origen + su vencimiento REAL del documento (clave de la
        // antigüedad). Sin la columna, se conserva el fallback a Fecha.
        bool tieneIdCompra =
            ReporteFiltros.ColExiste(cnn, "MovimientosProveedores", "IdCompra")
            && ReporteFiltros.TablaExiste(cnn, "Compras");
        // FechaVencimiento is only usable when the Compras join exists, so it depends on
        // tieneIdCompra.
        bool tieneFechaVenc = tieneIdCompra
            && ReporteFiltros.ColExiste(cnn, "Compras", "FechaVencimiento");
        bool tieneCondicionPago = ReporteFiltros.TablaExiste(cnn, "CondicionesPagoProveedor");
        bool tieneClave   = ReporteFiltros.ColExiste(cnn, "Proveedores", "Clave");
        string selConcepto = colConcepto ? "ISNULL(mp.Concepto, N'')" : "N''";
        var joinCompra = tieneIdCompra ? " LEFT JOIN dbo.Compras c ON c.IdCompra = mp.IdCompra" : "";
        // Fecha de antigüedad: vencimiento real del documento cuando existe;
        // si no, la expresión que arma VencimientoCompraSql con la condición
        // de pago o la fecha de la compra/movimiento.
        string fechaAntig = IxriZo.Core.Compras.VencimientoDocumento.VencimientoCompraSql(
            tieneFechaVenc ? "c.FechaVencimiento" : null,
            tieneIdCompra ? "COALESCE(c.Fecha, mp.Fecha)" : "mp.Fecha",
            "mp.IdProveedor",
            tieneCondicionPago);
        string selClave = tieneClave ? "ISNULL(p.Clave, N'')" : "N''";
        var q = new SqlCommand($@"
                SELECT mp.IdProveedor,
                       ISNULL(NULLIF(LTRIM(RTRIM(p.Nombre)),''),'(Sin proveedor)') AS Proveedor,
                       {selClave}                  AS Clave,
                       mp.IdMovimientoProveedor,
                       mp.Fecha,
                       {fechaAntig}                  AS FechaAntiguedad,
                       ISNULL(mp.Monto, 0)          AS Monto,
                       ISNULL(mp.TipoMovimiento,'') AS TipoMovimiento,
                       {selConcepto}               AS Concepto
                FROM dbo.MovimientosProveedores mp
                LEFT JOIN dbo.Proveedores p ON p.IdProveedor = mp.IdProveedor{joinCompra}
                WHERE ISNULL(mp.Activo,1) = 1
                  AND CAST(mp.Fecha AS date) <= @corte{v.Libro}
                ORDER BY mp.IdProveedor, mp.Fecha, mp.IdMovimientoProveedor", cnn);
        // The generous timeout allows for scanning every supplier's full history up to the cutoff.
        q.CommandTimeout = 180;
        using (q)
        {
            // Passed as date so time of day on corte cannot exclude movements made on the cutoff
            // day itself.
            q.Parameters.Add("@corte", SqlDbType.Date).Value = corte.Date;
            var tbl = ConsultaSqlDiag.Llenar(q, "AntiguedadProveedores");
            return AntiguedadSaldoUi.Envejecer(
                tbl, corte, "IdProveedor", "Proveedor",
                "Proveedor", "IdMovimientoProveedor",
                AntiguedadSaldoUi.Libro.Proveedores, incluirPorVencer: true,
                extras: new[] { "IdProveedor", "Clave" });
        }
    }

    /// <summary>Columnas de dinero de la antigüedad de proveedores.</summary>
    public static readonly string[] ColumnasDinero =
    {
        "Saldo",
        "Al corriente",
        "1-30",
        "31-60",
        "61-90",
        "Mas de 90",
        "A favor"
    };
}
