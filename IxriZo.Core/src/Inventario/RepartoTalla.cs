namespace IxriZo.Core.Inventario;

/// <summary>
/// Como quedo capturado el reparto que viene en las notas: una talla, su cantidad y su
/// clave de talla del articulo.
/// </summary>
/// <param name="IdArticuloTalla">
/// 0 = no coincide con ninguna talla registrada del articulo.
/// </param>
public readonly record struct RepartoTallaCaptura(
    int IdArticuloTalla,
    string Talla,
    decimal Cantidad);

/// <summary>
/// Renglon de inventario por talla que resulta de reconciliar el reparto contra la
/// cantidad aplicada al articulo.
/// </summary>
public readonly record struct RepartoTallaLinea(
    int IdArticuloTalla,
    string Talla,
    decimal Cantidad);

/// <summary>
/// Renglon de descarte: una talla de la nota que no corresponde a ninguna del catalogo
/// del articulo. No se pierde en silencio: queda visible con su motivo.
/// </summary>
public readonly record struct RepartoTallaDescarte(
    int IdArticuloTalla,
    string? Talla,
    decimal Cantidad,
    string Motivo);

/// <summary>
/// Plan de reconciliacion. Nada de esto escribe en la base: el motor de inventario lo
/// interpreta, por eso esta clase es testeable sin una sesion abierta.
/// </summary>
public sealed class RepartoTallaResultado
{
    /// <summary>
    /// Cuanto sale del articulo por los renglones capturados, cuadren o no con
    /// las tallas. Es la unica cantidad que se aplica sobre existencias.
    /// </summary>
    public decimal SalidaDeArticulo
    {
        // Only this amount changes stock; Entradas and Descartes split it by size, and any
        // difference is reported in RemanenteEnArticulo.
        get; init;
    }

    /// <summary>
    /// Cuantas unidades quedarian sin destino en el articulo tras aplicar las tallas y
    /// los descartes. Negativo = sobra reparto respecto de la salida.
    /// </summary>
    public decimal RemanenteEnArticulo
    {
        // Example: an outflow of 10 with 7 applied to sizes and 2 discarded leaves 1; if the split
        // adds up to 12, it is -2.
        get; init;
    }

    /// <summary>
    /// El reparto no se puede reconciliar y el motor de inventario no escribe nada de el.
    /// </summary>
    public bool Rechazado
    {
        get; init;
    }

    /// <summary>
    /// True si no fue rechazado, hay salida del articulo y hay renglones por talla que escribir.
    /// </summary>
    public bool HayAlgoQueAplicar
    {
        get
        {
            // All three conditions are needed: a reconciliation that was not rejected but has no
            // positive outflow or no size lines still writes nothing by sizes.
            return !Rechazado && SalidaDeArticulo > 0m && Entradas.Count > 0;
        }
    }

    /// <summary>
    /// Renglones de inventario por talla para escribir tal cual.
    /// </summary>
    public IReadOnlyList<RepartoTallaLinea> Entradas
    {
        // The empty-array defaults mean Count can be read without a null check when an initializer
        // leaves the lists out.
        get; init;
    } = Array.Empty<RepartoTallaLinea>();

    /// <summary>
    /// Renglones de descarte para escribir tambien, en la misma escritura y con su
    /// motivo visible.
    /// </summary>
    public IReadOnlyList<RepartoTallaDescarte> Descartes
    {
        get; init;
    } = Array.Empty<RepartoTallaDescarte>();

    /// <summary>
    /// Texto para el detalle de inventario cuando no se puede reconciliar.
    /// </summary>
    public string Motivo
    {
        // The empty string is the default when the reconciliation was not rejected and there is no
        // reason to show.
        get; init;
    } = "";
}
