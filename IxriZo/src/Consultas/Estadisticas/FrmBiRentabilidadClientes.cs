/*
 * Builds a per-client profitability and segmentation query over a date range and an optional
 * store. Ticket count, gross purchase and last purchase come from sale headers. Sale value and
 * cost come from sale lines, reduced by the returns block so that utility is net of devolutions.
 * Clients whose id is zero or null are excluded, and only the top 1000 by purchase are listed.
 */
using System.ComponentModel;

namespace IxriZo.Consultas.Estadisticas;

/// <summary>
/// The segment is decided in CASE order. A client whose last purchase was 120 days ago is 'En
/// riesgo / inactivo' even with 8 tickets. Otherwise, 5 or more tickets is VIP, exactly 1 is new,
/// and 2 to 4 is regular. A client with no matching Util row gets null net sale and cost, so both
/// percentages come out empty.
/// </summary>
public sealed class FrmBiRentabilidadClientes : ConsultasGenericoFrm
{
    private IContainer components;

    /// <summary>
    /// The SQL text passes through BiSql.Con before it reaches the base form. SQL is an
    /// interpolated verbatim string, so the doubled braces arrive as single-brace placeholders such
    /// as {VENTALINEA} and {DEVCLIENTE}. Because the property is expression-bodied, the
    /// HorarioSistema.SqlAhora expression is rebuilt on every read.
    /// </summary>
    public FrmBiRentabilidadClientes()
        : base("Rentabilidad por Cliente (RFM)", BiSql.Con(SQL), true, Program.IdTienda)
    {
        InitializeComponent();
    }

    // Utilidad y costo neteados de DEVOLUCIONES: Utilidad = (Venta − Devuelto) − (Costo − CostoDev).
    internal static string SQL => $@"
;WITH Vh AS (
    SELECT v.IdCliente, v.IdVenta, v.Total, v.Fecha
    FROM dbo.Ventas v
    WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha>=@FechaInicio AND v.Fecha<@FechaFin
      AND (@IdTienda IS NULL OR v.IdTienda=@IdTienda) AND ISNULL(v.IdCliente,0)>0
),
Lineas AS (
    SELECT v.IdCliente,
           CAST(SUM({{VENTALINEA}}) AS decimal(18,2))              AS Venta,
           CAST(SUM(dv.Cantidad*{{COSTOLINEA}}) AS decimal(18,2))  AS Costo
    FROM dbo.Ventas v
    JOIN dbo.DetalleVentas dv ON dv.IdVenta=v.IdVenta
    JOIN dbo.Articulos a ON a.IdArticulo=dv.IdArticulo
    WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha>=@FechaInicio AND v.Fecha<@FechaFin
      AND (@IdTienda IS NULL OR v.IdTienda=@IdTienda) AND ISNULL(v.IdCliente,0)>0
    GROUP BY v.IdCliente
),
Dev AS ({{DEVCLIENTE}}
),
Util AS (
    SELECT l.IdCliente,
           l.Venta,
           ISNULL(d.Devuelto, 0)                                       AS Devuelto,
           l.Venta - ISNULL(d.Devuelto, 0)                             AS VentaNeta,
           l.Costo - ISNULL(d.CostoDev, 0)                             AS Costo,
           (l.Venta - ISNULL(d.Devuelto, 0)) - (l.Costo - ISNULL(d.CostoDev, 0)) AS Util
    FROM Lineas l
    LEFT JOIN Dev d ON d.IdCliente = l.IdCliente
)
SELECT TOP 1000
  c.Nombre                                   AS Cliente,
  COUNT(DISTINCT vh.IdVenta)                 AS Tickets,
  CAST(SUM(vh.Total) AS decimal(18,2))       AS Compra,
  MAX(u.Venta)                               AS VentaSinImpuestos,
  MAX(u.Devuelto)                            AS Devuelto,
  MAX(u.VentaNeta)                           AS VentaNeta,
  MAX(u.Costo)                               AS Costo,
  MAX(u.Util)                                AS Utilidad,
  -- Rotulados con su base: es la regla de los dos porcentajes de los reportes (MargenBase.Rotulo), sobre la venta NETA
  -- y el costo neto. Sin venta o sin costo no hay porcentaje que decir y van vacíos, no en cero.
  CAST(CASE WHEN ISNULL(MAX(u.VentaNeta),0)=0 THEN NULL ELSE 100.0*MAX(u.Util)/MAX(u.VentaNeta) END AS decimal(18,1)) AS [Margen s/venta %],
  CAST(CASE WHEN ISNULL(MAX(u.Costo),0)=0 THEN NULL ELSE 100.0*MAX(u.Util)/MAX(u.Costo) END AS decimal(18,1)) AS [Utilidad s/costo %],
  CAST(MAX(vh.Fecha) AS date)                AS UltimaCompra,
  DATEDIFF(DAY, MAX(vh.Fecha), CAST({IxriZo.Configuracion.HorarioSistema.SqlAhora()} AS date)) AS DiasSinComprar,
  CASE
    WHEN DATEDIFF(DAY,MAX(vh.Fecha),CAST({IxriZo.Configuracion.HorarioSistema.SqlAhora()} AS date)) > 90 THEN N'En riesgo / inactivo'
    WHEN COUNT(DISTINCT vh.IdVenta) >= 5 THEN N'VIP / frecuente'
    WHEN COUNT(DISTINCT vh.IdVenta) = 1 THEN N'Nuevo / 1 compra'
    ELSE N'Regular'
  END                                        AS Segmento
FROM Vh vh
JOIN dbo.Clientes c ON c.IdCliente=vh.IdCliente
LEFT JOIN Util u ON u.IdCliente=vh.IdCliente
GROUP BY c.IdCliente, c.Nombre
ORDER BY Compra DESC;";

    protected override void Dispose(bool disposing)
    { if (disposing && components != null) { components.Dispose(); } base.Dispose(disposing); }
    private void InitializeComponent()
    {
        SuspendLayout();
        // 
        // FrmBiRentabilidadClientes
        // 
        Name = "FrmBiRentabilidadClientes";
        ResumeLayout(false);
    }
}
