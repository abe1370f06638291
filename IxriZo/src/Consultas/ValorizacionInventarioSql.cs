using System;
using System.Collections.Generic;
using IxriZo.Core.Inventario;

namespace IxriZo.Consultas;

/// <summary>
/// Consulta de valorización (Existencias × costo por esquema) desde <c>Articulos</c> +
/// <c>Existencias</c>: Costo Actual, PEPS y Reposición, más una Diferencia.
///
/// <see cref="Opciones.CostoPeps"/> llega ya armado por el llamador; esta clase sólo arma el SQL.
/// </summary>
public static class ValorizacionInventarioSql
{
    /// <summary>
    /// Output columns in SELECT order; renaming an alias in Construir without updating this list
    /// breaks consumers that check it.
    /// </summary>
    public static readonly string[] ColumnasEsperadas =
    {
        "Almacen", "Clave", "Articulo", "Existencia",
        "CostoUnit", "Valor", "CostoPeps", "ValorPeps",
        "CostoReposicion", "ValorReposicion", "Diferencia"
    };

    public sealed class Opciones
    {
        public bool TienePromedio { get; init; }
        public bool TieneUltimo { get; init; }
        public bool TieneCostoArticulo { get; init; }

        /// <summary>Expresión SQL del costo PEPS (por defecto el literal <c>0</c>).</summary>
        public string CostoPeps { get; init; } = "0";

        /// <summary>JOIN opcional que requiera <see cref="CostoPeps"/>; vacío por defecto.</summary>
        public string JoinPeps { get; init; } = string.Empty;

        /// <summary>
        /// Appended as is after WHERE 1=1, so it must begin with " AND " or be empty.
        /// </summary>
        public string FiltroAlmacen { get; init; } = string.Empty;
        public bool SoloConExistencia { get; init; }

        /// <summary>Si es <c>true</c>, sólo incluye renglones cuyo valor de reposición
        /// difiere del valor a costo actual.</summary>
        public bool SoloDiferencias { get; init; }
    }

    /// <summary>Costo actual: el primero disponible en
    /// <c>COALESCE(Promedio, Ultimo, Articulos.Costo, 0)</c>.</summary>
    public static string ExpresionCostoActual(Opciones o)
    {
        var candidatos = new List<string>();
        if (o.TienePromedio) candidatos.Add("NULLIF(e.CostoPromedio,0)");
        if (o.TieneUltimo) candidatos.Add("NULLIF(e.CostoUltimo,0)");
        // Articulos.Costo has no NULLIF, so a 0 there stops the chain just like the final 0 would.
        if (o.TieneCostoArticulo) candidatos.Add("ar.Costo");
        if (candidatos.Count == 0) return "0";
        // The trailing 0 keeps the cost non-null; a NULL would turn Valor and Diferencia into
        // NULL.
        candidatos.Add("0");
        return "COALESCE(" + string.Join(", ", candidatos) + ")";
    }

    public static string Construir(Opciones o)
    {
        if (o == null) throw new ArgumentNullException(nameof(o));

        string costoActual = ExpresionCostoActual(o);

        string costoReposicion = ValorInventario.ExpresionReposicionSql(
            o.TienePromedio, o.TieneUltimo, o.TieneCostoArticulo, "e", "ar");

        string filtroConExistencia = o.SoloConExistencia ? " AND ISNULL(e.Existencia,0) <> 0" : "";
        // Compares values rounded to two decimals, exactly as Diferencia does, so the filter keeps
        // the same rows as a non-zero Diferencia. Example: 3 × 10.001 and 3 × 10.0 both round to
        // 30.00 and are dropped.
        string filtroDiferencias = o.SoloDiferencias
            ? $" AND CAST(ISNULL(e.Existencia,0) * {costoReposicion} AS decimal(18,2))" +
              $" <> CAST(ISNULL(e.Existencia,0) * {costoActual} AS decimal(18,2))"
            : string.Empty;

        // Items with no warehouse show a dash; ORDER BY uses al.Nombre, which is NULL for them, so
        // they sort first.
        return $@"SELECT ISNULL(al.Nombre,'—') AS Almacen, ISNULL(ar.Clave,'') AS Clave, ISNULL(ar.Nombre,'') AS Articulo,
       CAST(ISNULL(e.Existencia,0) AS decimal(18,4)) AS Existencia,
       CAST({costoActual} AS decimal(18,4)) AS CostoUnit,
       CAST(ISNULL(e.Existencia,0) * {costoActual} AS decimal(18,2)) AS Valor,
       CAST({o.CostoPeps} AS decimal(18,4)) AS CostoPeps,
       CAST(ISNULL(e.Existencia,0) * {o.CostoPeps} AS decimal(18,2)) AS ValorPeps,
       CAST({costoReposicion} AS decimal(18,4)) AS CostoReposicion,
       CAST(ISNULL(e.Existencia,0) * {costoReposicion} AS decimal(18,2)) AS ValorReposicion,
       CAST(ISNULL(e.Existencia,0) * {costoReposicion} AS decimal(18,2))
     - CAST(ISNULL(e.Existencia,0) * {costoActual}    AS decimal(18,2)) AS Diferencia
FROM dbo.Existencias e
JOIN dbo.Articulos ar ON ar.IdArticulo = e.IdArticulo
LEFT JOIN dbo.Almacenes al ON al.IdAlmacen = e.IdAlmacen
{o.JoinPeps}
WHERE 1=1{filtroConExistencia}{o.FiltroAlmacen}{filtroDiferencias}
ORDER BY al.Nombre, ar.Nombre";
    }
}
