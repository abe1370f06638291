/*
 * Holds stock-analysis results as plain data with no behaviour: an analysis made of a summary,
 * urgent alerts, a recommendation, purchase groups per supplier and detected patterns, plus two
 * result types that pair either stock alerts or order items with an optional analysis. Lists and
 * strings start empty rather than null.
 */
using System.Collections.Generic;

namespace IxriZo.Inventario
{
    // ══════════════════════════════════════════════════════════════════════
    //  GRUPO OC INTELIGENTE  —  qué comprar a cada proveedor y por qué
    // ══════════════════════════════════════════════════════════════════════
    internal sealed class GrupoOCInteligente
    {
        public int             IdProveedor    { get; set; }
        public string          Proveedor      { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "NORMAL" when never assigned; this class accepts any other string.
        /// </summary>
        public string          Prioridad      { get; set; } = "NORMAL";
        public string          Justificacion  { get; set; } = string.Empty;
        /// <summary>
        /// One group per supplier, so these items are meant to be ordered from IdProveedor.
        /// </summary>
        public List<SugerenciaCantidad> Items { get; set; } = new();
    }

    // ══════════════════════════════════════════════════════════════════════
    //  ANÁLISIS COMPLETO DE STOCK
    // ══════════════════════════════════════════════════════════════════════
    internal sealed class AnalisisStockIA
    {
        public string                   ResumenEjecutivo { get; set; } = string.Empty;
        public List<AlertaIA>           UrgentesHoy      { get; set; } = new();
        public string                   Recomendacion    { get; set; } = string.Empty;

        // Grupos inteligentes para generar OC
        public List<GrupoOCInteligente> GruposOC         { get; set; } = new();

        // Patrones históricos detectados
        public List<PatronDetectado>    Patrones         { get; set; } = new();
    }

    // ══════════════════════════════════════════════════════════════════════
    //  RESULTADO DE GENERACIÓN DE ALERTAS
    // ══════════════════════════════════════════════════════════════════════
    internal sealed class ResultadoAlertasCompleto
    {
        public List<AlertaStock>    Alertas       { get; set; } = new();
        /// <summary>
        /// Stays null unless assigned.
        /// </summary>
        public AnalisisStockIA?     AnalisisIA    { get; set; }
        /// <summary>
        /// Set separately from AnalisisIA, so nothing here keeps the flag and a non-null analysis
        /// in step.
        /// </summary>
        public bool                 TuvoIA        { get; set; }
    }

    // ══════════════════════════════════════════════════════════════════════
    //  RESULTADO DE GENERACIÓN DE OC
    // ══════════════════════════════════════════════════════════════════════
    internal sealed class ResultadoOCCompleto
    {
        public List<OrdenCompraItem> Items         { get; set; } = new();
        /// <summary>
        /// Same nullable analysis as in the alerts result, here for order generation.
        /// </summary>
        public AnalisisStockIA?      AnalisisIA    { get; set; }
        public bool                  TuvoIA        { get; set; }
    }
}
