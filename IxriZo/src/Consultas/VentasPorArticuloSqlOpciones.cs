namespace IxriZo.Consultas
{
    internal sealed class VentasPorArticuloSqlOpciones
    {
        public bool TieneCantAux { get; init; }

        public bool TieneCosto { get; init; }

        public bool ConVistaPiezas { get; init; }

        /// <summary>Con composición de tallas: CompUnid sigue presente, pero las unidades E/S de KardexArt son en piezas; multiplicar CompUnid duplicaría (ej. zapato 24× compuesto).</summary>
        public bool ConCompuestoEnKardex { get; init; }

        /// <summary>
        /// Column defaults are raw SQL fragments; the quoted dash makes the column a literal
        /// placeholder when no store join is configured.
        /// </summary>
        public string ColTienda { get; init; } = "'—'";

        public string ColCaja { get; init; } = "'—'";

        public string ColUsuario { get; init; } = "ISNULL(uu.Nombre,'—')";

        public string ColVendedor { get; init; } = "'—'";

        public string ColUniEnt { get; init; } = "''";

        public string ColUniSal { get; init; } = "''";

        /// <summary>
        /// A factor of 1 cast to decimal(18,4) keeps unit conversion neutral without changing the
        /// column type.
        /// </summary>
        public string ColFactorUni { get; init; } = "CAST(1 AS decimal(18,4))";

        public string ColUniAux { get; init; } = "''";

        /// <summary>Columna SQL (p. ej. sp.Nombre AS TipoCliente) inmediatamente después de ColUniAux; vacío si no aplica.</summary>
        public string ColTipoCliente { get; init; } = "";

        public string JoinUniEnt { get; init; } = "";

        public string JoinUniSal { get; init; } = "";

        public string JoinTienda { get; init; } = "";

        public string JoinCaja { get; init; } = "";

        /// <summary>
        /// The usuario column default reads alias uu, so it depends on this join; overriding one
        /// without the other leaves an unknown alias.
        /// </summary>
        public string JoinUsuario { get; init; } = "LEFT JOIN dbo.Usuarios uu ON uu.IdUsuario = v.IdUsuario";

        public string JoinVendedor { get; init; } = "";

        /// <summary>
        /// Where fragments default to empty, which applies no filter.
        /// </summary>
        public string WhereCancel { get; init; } = "";

        public string WhereTienda { get; init; } = "";

        public string WhereCaja { get; init; } = "";

        public string WhereUsuario { get; init; } = "";

        public string WhereVendedor { get; init; } = "";

        public string WhereCatArt { get; init; } = "";

        public string WhereTipoCliente { get; init; } = "";

        public string ColFactor { get; init; } = "";
    }
}
