using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace IxriZo.Ventas;

/// <summary>
/// Esquema del documento de venta: columnas de Detalle y de Pagos. Lo que ven los cajeros va en
/// <see cref="ColumnasDelCajero"/> y el rótulo visible sale de ahí, no de la columna.
/// </summary>
public static class VentaDocumentoEsquema {
    /// <summary>
    /// Shared with ColumnasInternas so the column name and its classification cannot drift apart.
    /// </summary>
    public const string ColLoteCaducadoAut = "LoteCaducadoAut";
    public const string ColLoteCaducadoCant = "LoteCaducadoCant";

    /// <summary>El Detalle con todas las columnas que el servidor lee.</summary>
    public static DataTable CrearDetalle(bool manejaTallas) {
        // Every column added here must also appear in ColumnasInternas, ColumnasSoloDeCompra or
        // ColumnasDelCajero, or SinClasificar reports it.
        var t = new DataTable("DetalleVenta");
        t.Columns.Add("ArticuloId", typeof(int));
        t.Columns.Add("SKU", typeof(string));
        t.Columns.Add("Descripcion", typeof(string));
        t.Columns.Add("Cantidad", typeof(decimal));
        t.Columns.Add("Unidad", typeof(string));
        t.Columns.Add("FactorUnidad", typeof(decimal));
        t.Columns.Add("UnidadVenta", typeof(string));
        t.Columns.Add("ComboId", typeof(int));
        t.Columns.Add("PaqueteId", typeof(int));
        t.Columns.Add("OfertaId", typeof(int));
        t.Columns.Add("PromoAxB", typeof(bool));
        t.Columns.Add("PrecioUnitario", typeof(decimal));
        t.Columns.Add("PrecioEfectivoLinea", typeof(decimal));
        t.Columns.Add("DescVolumenLinea", typeof(decimal));
        t.Columns.Add("PrecioManual", typeof(bool));
        t.Columns.Add("EsRegalo", typeof(bool));
        t.Columns.Add("DescRegaloPrevio", typeof(decimal));
        t.Columns.Add("RegaloAxBId", typeof(int));
        // Internal, like the other identifiers and auxiliary amounts that follow; only the columns
        // in ColumnasDelCajero reach the cashier.
        t.Columns.Add("ClaveFila", typeof(string));
        t.Columns.Add("RegaloAxBOrigen", typeof(string));

        t.Columns.Add("Descuento", typeof(decimal));
        t.Columns.Add("DescuentoPct", typeof(decimal));
        t.Columns.Add("DescPropioLinea", typeof(decimal));
        t.Columns.Add("MontoObjetivo", typeof(decimal));
        t.Columns.Add("Impuesto", typeof(decimal));
        t.Columns.Add("IEPS", typeof(decimal));
        t.Columns.Add("Total", typeof(decimal));
        t.Columns.Add("TasaIvaLinea", typeof(decimal));
        t.Columns.Add("IepsTasaLinea", typeof(decimal));
        t.Columns.Add("CantidadAuxiliar", typeof(decimal));
        t.Columns.Add("ObjetoImpuesto", typeof(string));
        t.Columns.Add("ObservacionLinea", typeof(string));
        t.Columns.Add("KitComponentes", typeof(string));
        // Only the Grid variant is shown to the cashier; KitComponentes and KitComponentesTexto
        // stay internal.
        t.Columns.Add("KitComponentesGrid", typeof(string));
        t.Columns.Add("KitComponentesTexto", typeof(string));
        t.Columns.Add("EsPesable", typeof(bool));
        t.Columns.Add("RequiereReceta", typeof(bool));
        t.Columns.Add("RecetaExenta", typeof(bool));
        t.Columns.Add("RecetaExentaMotivo", typeof(string));
        t.Columns.Add("RecetaNumero", typeof(string));
        t.Columns.Add("RecetaMedico", typeof(string));
        t.Columns.Add("RecetaCedula", typeof(string));
        t.Columns.Add("RecetaInstitucion", typeof(string));
        t.Columns.Add("IdMedicoPos", typeof(int));
        t.Columns.Add("IdTipoRecetaPos", typeof(int));
        t.Columns.Add("NombrePacientePos", typeof(string));
        t.Columns.Add("DomicilioPacientePos", typeof(string));
        t.Columns.Add("EdadPacientePos", typeof(int));
        t.Columns.Add("SexoPacientePos", typeof(string));
        t.Columns.Add("IndicacionesPos", typeof(string));
        t.Columns.Add("ObservacionesRecetaPos", typeof(string));
        t.Columns.Add("RecetaFechaEmisionPos", typeof(DateTime));
        t.Columns.Add("RecetaCantidadRecetadaPos", typeof(decimal));
        t.Columns.Add("RecetaDiasTratamientoPos", typeof(int));
        t.Columns.Add("IdArticuloTalla", typeof(int));
        // 'IdLote' es el IdProvArt que el renglón cargó con el almacén (0/NULL si no había lote).
        t.Columns.Add("IdLote", typeof(int));
        t.Columns.Add("Lote", typeof(string));
        t.Columns.Add("LotePeps", typeof(bool));
        // These two use the shared constants; renaming one here changes its classification in
        // ColumnasInternas as well.
        t.Columns.Add(ColLoteCaducadoAut, typeof(int));
        t.Columns.Add(ColLoteCaducadoCant, typeof(decimal));
        // Listed in ColumnasSoloDeCompra, so EsInterna hides it whenever esCompra is false.
        t.Columns.Add("EsRollo", typeof(bool));
        t.Columns.Add("LoteTono", typeof(string));
        t.Columns.Add("LoteAncho", typeof(decimal));

        return t;
    }

    /// <summary>Indica si la columna es interna; las que sólo tienen sentido en una compra son internas fuera de ella.</summary>
    public static bool EsInterna(string columna, bool esCompra) =>
        Contiene(ColumnasInternas, columna) || (!esCompra && Contiene(ColumnasSoloDeCompra, columna));

    /// <summary>
    /// Columnas del Detalle que no están clasificadas como internas, sólo de compra ni del cajero.
    /// </summary>
    /// <returns>Las que nadie ha dicho de qué lado están. Vacía la regla se cumple.</returns>
    public static IReadOnlyList<string> SinClasificar(DataTable detalle) =>
        detalle.Columns.Cast<DataColumn>().Select(c => c.ColumnName).Where(n =>
            !Contiene(ColumnasInternas, n) && !Contiene(ColumnasSoloDeCompra, n)
            && !ColumnasDelCajero.Any(c => string.Equals(c.Columna, n,StringComparison.OrdinalIgnoreCase))).ToList();

    /// <summary>
    /// Comparison ignores case, so "sku" and "SKU" count as the same column in every list.
    /// </summary>
    private static bool Contiene(IReadOnlyList<string> lista, string columna) =>
        lista.Any(x => string.Equals(x, columna, StringComparison.OrdinalIgnoreCase));

    /// <summary>Lo que el cajero ve de esas mismas columnas.</summary>
    public static IReadOnlyList<ColumnaCajero> ColumnasDelCajero { get; } = new ColumnaCajero[] {
        new("SKU", "SKU", 90),
        new("Descripcion", "Descripción", 200),
        new("Cantidad", "Cantidad", 75),
        new("Unidad", "Unidad", 60),
        new("PrecioUnitario", "Precio", 80),
        new("Descuento", "Descuento", 80),
        new("DescuentoPct", "Desc. %", 60),
        new("Impuesto", "Impuesto", 75),
        new("Total", "Total", 90),
        new("EsRegalo", "Regalo", 60),
        new("ObservacionLinea", "Observación", 160),
        new("KitComponentesGrid", "Componentes", 200),
        new("Lote", "Lote", 90),
        new("LoteTono", "Tono", 70),
        new("LoteAncho", "Ancho", 70),
    };

    /// <summary>Columnas del Detalle que el cajero no ve.</summary>
    public static IReadOnlyList<string> ColumnasInternas { get; } = new[] {
        "ArticuloId", "FactorUnidad", "UnidadVenta", "ComboId", "PaqueteId", "OfertaId",
        "PromoAxB", "PrecioEfectivoLinea", "DescVolumenLinea", "PrecioManual", "DescRegaloPrevio", "RegaloAxBId",
        "ClaveFila", "RegaloAxBOrigen",
        "DescPropioLinea", "MontoObjetivo", "IEPS", "TasaIvaLinea", "IepsTasaLinea", "CantidadAuxiliar",
        "ObjetoImpuesto", "KitComponentes", "KitComponentesTexto", "EsPesable", "RequiereReceta", "RecetaExenta",
        "RecetaExentaMotivo", "RecetaNumero", "RecetaMedico", "RecetaCedula", "RecetaInstitucion",
        "IdMedicoPos", "IdTipoRecetaPos", "NombrePacientePos", "DomicilioPacientePos", "EdadPacientePos",
        "SexoPacientePos", "IndicacionesPos", "ObservacionesRecetaPos", "RecetaFechaEmisionPos",
        "RecetaCantidadRecetadaPos", "RecetaDiasTratamientoPos", "IdArticuloTalla", "IdLote", "LotePeps",
        ColLoteCaducadoAut, ColLoteCaducadoCant,
    };

    /// <summary>Columnas con sentido sólo en una compra: &quot;EsRollo&quot;. Fuera de una compra se tratan
    /// como internas.
    /// </summary>
    public static IReadOnlyList<string> ColumnasSoloDeCompra { get; } = new[] { "EsRollo" };

    /// <summary>Columnas de Pagos que el cajero no ve.</summary>
    public static IReadOnlyList<string> ColumnasInternasPagos { get; } = new[] {
        "IdFormaPago", "RecargaEmidaOk", "OrderIdTerminal", "TxnTerminal",
    };

    /// <summary>Los rótulos visibles de las columnas de Pagos.</summary>
    public static IReadOnlyDictionary<string, string> RotulosPagos { get; } = new Dictionary<string, string>(
        StringComparer.OrdinalIgnoreCase) {
        ["FormaPago"] = "Forma de pago",
        ["Monto"] = "Monto",
        ["Autorizacion"] = "Autorización",
    };

    /// <summary>
    /// The columns listed in ColumnasInternasPagos are hidden, and the rest take their labels from
    /// RotulosPagos.
    /// </summary>
    public static DataTable CrearPagos() {
        var t = new DataTable("Pagos");
        // Internal key of the payment method; the cashier sees only FormaPago.
        t.Columns.Add("IdFormaPago", typeof(int));
        t.Columns.Add("FormaPago", typeof(string));
        t.Columns.Add("Monto", typeof(decimal));
        // Internal, together with the terminal identifiers in OrderIdTerminal and TxnTerminal.
        t.Columns.Add("RecargaEmidaOk", typeof(bool));
        t.Columns.Add("Autorizacion", typeof(string));
        t.Columns.Add("OrderIdTerminal", typeof(string));
        t.Columns.Add("TxnTerminal", typeof(string));
        return t;
    }

    /// <param name="Columna">Nombre en el esquema de Detalle ("Cantidad").</param>
    /// <param name="Rotulo">Rótulo a mostrar. Nunca sale del nombre de la columna.</param>
    /// <param name="Ancho">Ancho de la columna en el grid.</param>
    public sealed record ColumnaCajero(string Columna, string Rotulo, int Ancho);
}
