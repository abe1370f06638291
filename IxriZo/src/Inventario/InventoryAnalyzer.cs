/*
 * Declares plain mutable data holders for inventory analysis: stock alerts per article and
 * warehouse, weekly sales rows, articles that appear together, suggested purchase-order lines, and
 * AI-generated alerts and quantity suggestions. None of the classes has logic or validation, so
 * each value is only as correct as whatever fills it. String properties start as an empty string
 * or a fixed default, so they read as non-null unless a caller assigns null. Stock and money
 * amounts are decimal, while rates, averages, days and percentages are double, so moving a value
 * between the two needs an explicit conversion.
 */
namespace IxriZo.Inventario
{
    // ── Value Objects ────────────────────────────────────────

    internal sealed class AlertaStock
    {
        public int    IdArticulo   { get; set; }
        public string Descripcion  { get; set; } = string.Empty;
        public string Clave        { get; set; } = string.Empty;
        public string Categoria    { get; set; } = string.Empty;
        public string Almacen      { get; set; } = string.Empty;
        public int    IdAlmacen    { get; set; }
        /// <summary>
        /// Stock, minimum and maximum share the decimal type, so they can be compared directly
        /// without conversion.
        /// </summary>
        public decimal StockActual  { get; set; }
        public decimal StockMinimo  { get; set; }
        public decimal StockMaximo  { get; set; }
        public int    LeadTime     { get; set; }
        /// <summary>
        /// Starts as "OK"; any other status text must be assigned by the code that builds the
        /// alert.
        /// </summary>
        public string Alerta       { get; set; } = "OK";

        // Campos calculados
        public double  ConsumoDiario { get; set; }
        public double  TotalVendido90Dias { get; set; }
        public int     DiasConVenta { get; set; }
        /// <summary>
        /// A double, not an int, so it can hold fractional days; nothing here bounds it or guards
        /// against division results.
        /// </summary>
        public double  DiasRestantes { get; set; }
        public decimal CantidadSugerida { get; set; }
    }

    internal sealed class VentaSemana
    {
        public int   Anio    { get; set; }
        public int   Semana  { get; set; }
        public int   Mes     { get; set; }
        public string NombreMes { get; set; } = string.Empty;
        public decimal CantidadVendida { get; set; }
        public int    NumVentas { get; set; }
        /// <summary>
        /// A double, while the quantity sold is decimal, so an average taken from CantidadVendida
        /// needs a conversion.
        /// </summary>
        public double PromedioPorVenta { get; set; }
    }

    internal sealed class ArticuloRelacionado
    {
        public int    IdArticulo           { get; set; }
        public string Descripcion          { get; set; } = string.Empty;
        public int    VecesJuntos          { get; set; }
        /// <summary>
        /// Nothing here enforces a 0–100 or 0–1 scale; the producer decides which one it uses.
        /// </summary>
        public double PorcentajeCoincidencia { get; set; }
    }

    /// <summary>
    /// Partida de orden de compra sugerida.
    /// Incluye la cantidad calculada por estadística Y la generada por IA.
    /// </summary>
    internal sealed class OrdenCompraItem
    {
        public int    IdProveedor      { get; set; }
        public string Proveedor        { get; set; } = string.Empty;
        public string EmailProveedor   { get; set; } = string.Empty;
        public int    DiasEntrega      { get; set; }

        public int    IdArticulo       { get; set; }
        public string Descripcion      { get; set; } = string.Empty;
        public string Clave            { get; set; } = string.Empty;

        public decimal StockActual     { get; set; }
        public decimal StockMinimo     { get; set; }
        public double  ConsumoDiario   { get; set; }

        public decimal CantidadSugerida { get; set; }  // Calculada por estadística
        public decimal CantidadIA       { get; set; }  // Calculada por IA (si disponible)
        public decimal CantidadFinal    { get; set; }  // La que se aplicará realmente

        public decimal PrecioUnitario  { get; set; }
        /// <summary>
        /// Set independently of PrecioUnitario and CantidadFinal; nothing here keeps them
        /// consistent when one changes.
        /// </summary>
        public decimal ImporteEstimado { get; set; }

        public int    IdAlmacen        { get; set; }
        /// <summary>
        /// Defaults to "NORMAL", the same default as SugerenciaCantidad.Prioridad, so copying one
        /// into the other keeps the same value when neither is set.
        /// </summary>
        public string Prioridad        { get; set; } = "NORMAL";
        public string RazonIA          { get; set; } = string.Empty;
    }

    // ── Value Objects de IA ─────────────

    /// <summary>Alerta generada por IA para un artículo o grupo de artículos.</summary>
    internal sealed class AlertaIA
    {
        public int IdArticulo { get; set; }
        public string Descripcion { get; set; } = string.Empty;
        /// <summary>
        /// Unlike Prioridad, urgency defaults to an empty string, so an unset alert has no urgency
        /// text.
        /// </summary>
        public string Urgencia { get; set; } = string.Empty;
        public string Mensaje { get; set; } = string.Empty;
        public string Accion { get; set; } = string.Empty;
    }

    /// <summary>Sugerencia de cantidad generada por IA basada en tendencias.</summary>
    internal sealed class SugerenciaCantidad
    {
        public int IdArticulo { get; set; }
        public decimal CantidadSugerida { get; set; }
        /// <summary>
        /// A double with no range check; callers must not assume it is clamped.
        /// </summary>
        public double Confianza { get; set; }
        public string Razon { get; set; } = string.Empty;
        public string Prioridad { get; set; } = "NORMAL";
    }
}
