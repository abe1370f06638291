/*
 * Holds two init-only data carriers for the ABC sales query, with no behavior of their own.
 * AbcEsquema records which optional columns, cost sources, stock tables and the view were detected
 * in the database. AbcOpciones carries the user's criterion, thresholds and filter fragments.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;

namespace IxriZo.Consultas.Estadisticas
{
    /// <summary>
    /// Esquema detectado de las tablas y la vista que usa la consulta ABC.
    /// </summary>
    internal sealed class AbcEsquema
    {
        public bool TieneCostoUlt { get; init; }
        public bool TieneCostoPro { get; init; }
        public bool TieneIdAlmExist { get; init; }
        public bool TieneExistenciaCol { get; init; }
        /// <summary>
        /// CostoColArt has no default, so it stays null unless set.
        /// </summary>
        public string CostoColArt { get; init; }
        public bool HayPeps { get; init; }
        public bool HayExistencias { get; init; }

        public bool TieneFactorU { get; init; }
        public bool TieneUniAuxU { get; init; }
        public bool TieneManejaU { get; init; }
        public bool TieneUniNombreU { get; init; }
        public bool TieneJoinUniU { get; init; }
        public bool PuedeUsarVista { get; init; }
        /// <summary>
        /// Schema starts as an empty SchemaMap rather than null.
        /// </summary>
        public EstadisticasSchemaHelper.SchemaMap Schema { get; init; } = new();
        /// <summary>
        /// Defaults to an SQL column reference qualified with the alias v.
        /// </summary>
        public string FechaCol { get; init; } = "v.[Fecha]";
    }

    /// <summary>
    /// Parametros de la consulta ABC.
    /// </summary>
    internal sealed class AbcOpciones
    {
        public bool ConAlmacen { get; init; }
        public string Criterio { get; init; } = "Ventas ($)";
        /// <summary>
        /// The defaults are 80 and 95, with B set above A.
        /// </summary>
        public decimal UmbralA { get; init; } = 80m;
        public decimal UmbralB { get; init; } = 95m;
        /// <summary>
        /// Every filter defaults to an empty string, not null.
        /// </summary>
        public string FiltroTienda { get; init; } = "";
        public string FiltroCaja { get; init; } = "";
        public string FiltroVendedor { get; init; } = "";
        public string FiltroAlmVentas { get; init; } = "";
        public string FiltroCategoria { get; init; } = "";
        public string FiltroFamilia { get; init; } = "";
        public string FiltroSubfam { get; init; } = "";
    }
}
