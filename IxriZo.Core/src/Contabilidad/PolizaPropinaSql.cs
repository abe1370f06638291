namespace IxriZo.Core.Contabilidad;

/// <summary>Lecturas de los movimientos de propinas para el contenedor «Propinas» de la póliza: los repartos
/// con sus totales, lo repartido en el detalle y, si la columna existe, el reparto al que ajustan. Se parte de
/// <c>RepartosPropina</c> y el periodo se evalúa sobre su fecha. El corte (y su tienda/caja) sólo se une si
/// la sonda encontró sus tablas y columnas; sin <c>RepartosPropina</c> no hay consulta.</summary>
public static class PolizaPropinaSql
{
    /// <summary>
    /// Each flag is 1 only when every table and column it needs exists; T checks only the
    /// cash-close columns, so it counts only together with C.
    /// </summary>
    public const string Sonda = @"
SELECT CASE WHEN OBJECT_ID('dbo.RepartosPropina','U') IS NULL OR OBJECT_ID('dbo.RepartosPropinaDetalle','U') IS NULL
              OR COL_LENGTH('dbo.RepartosPropina','Fecha') IS NULL OR COL_LENGTH('dbo.RepartosPropina','TotalPropina') IS NULL
            THEN 0 ELSE 1 END AS R,
       CASE WHEN COL_LENGTH('dbo.RepartosPropina','IdCierreCaja') IS NULL OR OBJECT_ID('dbo.cierres_caja','U') IS NULL
              OR COL_LENGTH('dbo.cierres_caja','fecha_cierre') IS NULL THEN 0 ELSE 1 END AS C,
       CASE WHEN COL_LENGTH('dbo.cierres_caja','id_tienda') IS NULL OR COL_LENGTH('dbo.cierres_caja','id_caja') IS NULL
            THEN 0 ELSE 1 END AS T,
       CASE WHEN COL_LENGTH('dbo.RepartosPropina','IdRepartoAjustado') IS NULL THEN 0 ELSE 1 END AS A";

    /// <summary>Lo que encontró la sonda: los repartos, el corte de caja, su tienda/caja y el reparto ajustado.</summary>
    public readonly record struct Opciones(bool Repartos, bool Corte, bool TiendaCaja, bool Ajuste = false)
    {
        public bool Disponible => Repartos;
    }

    /// <summary>
    /// Empty when the probe found no tip distributions; callers check Disponible before running it.
    /// </summary>
    public static string Repartos(Opciones o)
    {
        if (!o.Repartos) return "";
        // Store and register come from the cash close, so they are read only when the join is
        // present even if TiendaCaja is set.
        bool join = o.Corte, tc = o.Corte && o.TiendaCaja;
        // Columns that cannot be read are still emitted as typed NULLs, so the result shape is the
        // same for every probe outcome.
        return $@"
SELECT r.IdReparto AS Id, r.Fecha AS Fecha, ISNULL(r.TotalPropina, 0) AS Total,
       {(join ? "r.IdCierreCaja" : "CAST(NULL AS INT)")} AS IdCierreCaja,
       {(join ? "cc.fecha_cierre" : "CAST(NULL AS DATETIME)")} AS FechaCorte,
       {(tc ? "cc.id_tienda" : "CAST(NULL AS INT)")} AS IdTienda,
       {(tc ? "cc.id_caja" : "CAST(NULL AS INT)")} AS IdCaja,
       (SELECT ISNULL(SUM(ISNULL(d.Importe, 0)), 0) FROM dbo.RepartosPropinaDetalle d WHERE d.IdReparto = r.IdReparto) AS Repartido,
       {(o.Ajuste ? "r.IdRepartoAjustado" : "CAST(NULL AS INT)")} AS IdRepartoAjustado,
       CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                               WHERE pd.TipoDocumento = @t AND pd.IdDocumento = r.IdReparto AND pd.Vigente = 1)
                 THEN 1 ELSE 0 END AS BIT) AS Ya
  FROM dbo.RepartosPropina r
  {(join ? "LEFT JOIN dbo.cierres_caja cc ON cc.id = r.IdCierreCaja" : "")}
 WHERE CAST(r.Fecha AS DATE) BETWEEN @desde AND @hasta
 ORDER BY r.Fecha, r.IdReparto";
    }
}
