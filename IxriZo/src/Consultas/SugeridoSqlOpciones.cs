/*
 * Holds init-only settings for building the suggested-order SQL; most are raw SQL fragments, and
 * the supplier part defaults to a null-typed placeholder.
 */
namespace IxriZo.Consultas
{
    /// <summary>
    /// Parámetros de construcción del SQL de sugerido.
    /// </summary>
    internal sealed class SugeridoSqlOpciones
    {
        public bool PorAlmacen { get; init; }
        public bool ConVistaPiezas { get; init; }
        /// <summary>
        /// MaxExpr, CostoExpr and RecibidaCol hold SQL text, defaulting to the literal 0.
        /// </summary>
        public string MaxExpr { get; init; } = "0";
        public string CostoExpr { get; init; } = "0";
        public string ApplyProveedor { get; init; } = ApplyProveedorVacio;
        public string FiltroAlmacen { get; init; } = "";
        public string WhereMinimo { get; init; } = "";
        public string WhereProveedor { get; init; } = "";
        public bool HayPedido { get; init; }
        public string FiltroAlmacenMovimiento { get; init; } = "";
        public string FiltroTiendaVenta { get; init; } = "";
        public string RecibidaCol { get; init; } = "0";

        /// <summary>
        /// Yields one row of typed NULLs under alias pr, so pr.IdProveedor, pr.Proveedor and
        /// pr.UltCosto remain valid column references.
        /// </summary>
        internal const string ApplyProveedorVacio =
            "OUTER APPLY (SELECT CAST(NULL AS INT) AS IdProveedor, CAST(NULL AS NVARCHAR(200)) AS Proveedor, CAST(NULL AS DECIMAL(18,4)) AS UltCosto) pr";
    }
}
