/*
 * Builds what is shown for a saved document: the labelled, formatted rows of its header and the
 * order and visibility of its line-item columns. A static table maps each document kind to a
 * PerfilDocumento that lists its fields, their candidate columns, format and options; Perfil looks
 * one up, and Generico builds one for tables without their own. Encabezado takes one row of
 * column/value pairs and emits, in order, the profile's header fields, then every leftover
 * displayable column, then the amount fields. Partidas takes only the column names of the items
 * grid and decides titles, order, totals and hiding. Both methods drop cost columns through
 * PuedeVerse and technical ones through EsTecnica, and Encabezado writes values through Formatear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IxriZo.Core.Compras;
using IxriZo.Core.Impresion;

namespace IxriZo.Core.Reportes;

/// <summary>
/// Qué información presentarle al cajero cuando revisa un documento ya guardado: la venta
/// que reimprimió, la compra del día, la cotización de la semana.
///
/// Entrega los campos de cada documento en un orden fijo, con su título y su formato, y deja
/// afuera lo que no se imprime: identificadores y control de sincronización.
/// </summary>
public static class PresentacionDocumento
{
    /// <summary>
    /// Every number written here uses this culture's separators, for example 1234.5 as money
    /// becomes "$1,234.50"; dates go through FormatoFechaDocumento instead.
    /// </summary>
    private static readonly CultureInfo Numeros =
        CultureInfo.GetCultureInfo("es-MX");

    /// <summary>Columnas con las que la venta lleva el desglose de su IVA e IEPS.</summary>
    private static readonly CampoDocumento[] ImportesVenta =
    {
        C("Subtotal", "Subtotal"),
        new("Descuento", "Descuento") { OcultarSiCero = true },
        new("IEPS", "IEPS", "Ieps") { OcultarSiCero = true },
        C("IVA", "IVA", "Iva"),
        C("Total", "Total")
    };

    /// <summary>
    /// The keys are compared ordinally, so Perfil("venta") finds nothing while Perfil("Venta")
    /// does. Within each field, the listed columns are tried in order and the first one present in
    /// the row wins. Ocultas only marks header columns as used; Partidas never reads it.
    /// </summary>
    private static readonly Dictionary<string, PerfilDocumento> _perfiles =
        new(StringComparer.Ordinal)
        {
            ["Compra"] = new PerfilDocumento
            {
                Destino = "Compra",
                Titulo = "Compra",
                ColFolio = new[] { "Folio" },
                ColContraparte = new[] { "Proveedor" },

                CostoEsDelDocumento = true,
                IvaTraeIeps = true,
                ReferenciaEsDelProveedor = true,

                Encabezado = new[]
                {
                    C("Folio", "Folio"),
                    new("Fecha", "Fecha") { ColHora = "Hora" },
                    C("Proveedor", "Proveedor"),
                    C("Factura del proveedor", "Referencia"),
                    C("Folio fiscal (UUID)", "UUID_CFDI", "Uuid", "UUID"),
                    C("Tienda", "Tienda"),
                    C("Almacén", "Almacen"),
                    C("Forma de pago", "FormaPago"),
                    new("Vence", "FechaVencimiento") { Formato = FormatoValor.Fecha },
                    C("Estatus", "Estatus"),
                    C("Capturó", "Usuario"),
                    C("Recibida", "FechaRecepcion"),
                    C("Reparto del flete", "CriterioProrrateo"),
                    C("Observaciones", "Observaciones")
                },

                Importes = new[]
                {
                    // El subtotal viene líquido de descuento; el descuento se lee aparte
                    // para sumarlo de nuevo.
                    new CampoDocumento("Subtotal", "Subtotal") { SumarColumna = "Descuento" },
                    new("Descuento del proveedor", "Descuento") { OcultarSiCero = true },
                    new("IEPS", "Ieps", "IEPS") { OcultarSiCero = true },
                    C("IVA", "IVA", "Iva"),
                    new("Flete", "Flete") { OcultarSiCero = true },
                    C("Total", "Total"),
                    C("Saldo pendiente", "SaldoPendiente")
                },

                Partidas = new[]
                {
                    C("Línea", "Linea"),
                    C("Clave", "ArticuloClave"),
                    C("Artículo", "ArticuloNombre"),
                    new("Cantidad", "Cantidad") { SeSuma = true },
                    C("Costo unitario", "PrecioUnitario"),
                    new("Descuento", "Descuento") { SeSuma = true, OcultarSiCero = true },
                    new("Importe", "Subtotal") { SeSuma = true },
                    new("IEPS", "Ieps", "IEPS") { SeSuma = true, OcultarSiCero = true },
                    new("IVA", "IVA", "Iva") { SeSuma = true },
                    new("Total", "Total") { SeSuma = true }
                }
            },

            ["Venta"] = new PerfilDocumento
            {
                Destino = "Venta",
                Titulo = "Venta",
                ColFolio = new[] { "Folio" },
                ColContraparte = new[] { "Cliente" },
                IvaTraeIeps = true,
                Encabezado = new[]
                {
                    C("Folio", "Folio"),
                    new("Fecha", "Fecha") { ColHora = "Hora" },
                    C("Cliente", "Cliente"),
                    C("Tienda", "Tienda"),
                    C("Caja", "Caja"),
                    C("Almacén", "Almacen"),
                    C("Forma de pago", "FormaPago"),
                    C("Vendedor", "Vendedor"),
                    C("Cajero", "Usuario"),
                    new("Vence", "FechaVencimiento") { Formato = FormatoValor.Fecha },
                    C("Cancelada el", "FechaCancelacion"),
                    C("Motivo de la cancelación", "MotivoCancelacion"),
                    C("Observaciones", "Observaciones")
                },
                Importes = ImportesVenta.Concat(new[]
                {
                    C("Saldo pendiente", "SaldoPendiente")
                }).ToArray(),
                Partidas = new[]
                {
                    C("Línea", "Linea"),
                    C("Clave", "ArticuloClave"),
                    C("Descripción", "Descripcion", "ArticuloNombre"),
                    new("Cantidad", "Cantidad") { SeSuma = true },
                    C("Precio unitario", "PrecioUnitario"),
                    new("Descuento", "Descuento") { SeSuma = true, OcultarSiCero = true },
                    new("Importe", "Subtotal") { SeSuma = true },
                    new("IEPS", "IEPS", "Ieps") { SeSuma = true, OcultarSiCero = true },
                    new("IVA", "IVA", "Iva") { SeSuma = true },
                    new("Total", "Total") { SeSuma = true },
                    new("Regalo", "EsRegalo") { Formato = FormatoValor.SiNo },
                    C("Observación", "Observacion"),
                    // El costo sólo se muestra a quien puede ver costos.
                    C("Costo unitario", "CostoUnitario")
                }
            },

            ["Cotizacion"] = new PerfilDocumento
            {
                Destino = "Cotizacion",
                Titulo = "Cotización",
                ColFolio = new[] { "Folio" },
                ColContraparte = new[] { "Cliente" },
                Encabezado = new[]
                {
                    C("Folio", "Folio"),
                    new("Fecha", "Fecha") { ColHora = "Hora" },
                    C("Cliente", "Cliente"),
                    C("Tienda", "Tienda"),
                    C("Vendedor", "Vendedor"),
                    C("Elaboró", "Usuario"),
                    C("Estado", "Estado", "Estatus"),
                    new("Vigente hasta", "FechaExpiracion") { Formato = FormatoValor.Fecha },
                    C("Condición de pago", "CondicionPago"),
                    new("Ya se vendió", "Vendida") { Formato = FormatoValor.SiNo },
                    C("Observaciones", "Observaciones")
                },
                Importes = ImportesVenta,
                Partidas = new[]
                {
                    C("Clave", "ArticuloClave"),
                    C("Artículo", "ArticuloNombre"),
                    new("Cantidad", "Cantidad") { SeSuma = true },
                    C("Precio unitario", "PrecioUnitario"),
                    new("Descuento", "Descuento") { SeSuma = true, OcultarSiCero = true },
                    new("Importe", "Subtotal") { SeSuma = true },
                    new("IVA", "IVA", "Iva") { SeSuma = true },
                    new("Total", "Total") { SeSuma = true },
                    C("Observación", "Observacion")
                }
            },

            ["Pedido"] = new PerfilDocumento
            {
                Destino = "Pedido",
                Titulo = "Pedido",
                ColFolio = new[] { "Folio" },
                ColContraparte = new[] { "Cliente" },
                Encabezado = new[]
                {
                    C("Folio", "Folio"),
                    C("Fecha", "Fecha"),
                    C("Cliente", "Cliente"),
                    C("Tienda", "Tienda"),
                    C("Caja", "Caja"),
                    C("Vendedor", "Vendedor"),
                    C("Capturó", "Usuario"),
                    // Se busca como «Estatus» y como «EstatusPedido».
                    C("Estatus", "Estatus", "EstatusPedido"),
                    C("Entrega", "FechaEntrega"),
                    C("Entrega prometida", "FechaEntregaPrometida"),
                    C("Recibe", "EntregaContacto"),
                    C("Teléfono", "EntregaTelefono"),
                    C("Dirección de entrega", "EntregaDireccion"),
                    C("Referencias de la dirección", "EntregaReferencia"),
                    C("Observaciones", "Observaciones")
                },
                Importes = ImportesVenta.Concat(new[]
                {
                    new CampoDocumento("Anticipo", "Anticipo") { OcultarSiCero = true }
                }).ToArray(),
                Partidas = new[]
                {
                    C("Clave", "ArticuloClave"),
                    C("Artículo", "ArticuloNombre"),
                    new("Cantidad", "Cantidad") { SeSuma = true },
                    new("Entregado", "CantidadEntregada") { SeSuma = true },
                    C("Precio unitario", "PrecioUnitario"),
                    new("Descuento", "Descuento") { SeSuma = true, OcultarSiCero = true },
                    new("Importe", "Subtotal") { SeSuma = true },
                    new("IVA", "IVA", "Iva") { SeSuma = true },
                    new("Total", "Total") { SeSuma = true },
                    C("Observación", "Observacion")
                }
            },

            ["MovimientoInventario"] = new PerfilDocumento
            {
                Destino = "MovimientoInventario",
                Titulo = "Movimiento de almacén",
                ColFolio = new[] { "folio", "Folio" },
                Ocultas = new[]
                {
                    "articulo", "articulo_talla", "articulo_compuesto", "cantidad", "cantidad_auxiliar",
                    "existencia_anterior", "existencia_nueva", "existencia_aux_anterior", "existencia_aux_nueva",
                    "precio_venta", "CostoUltimoSnap", "CostoPromedioSnap", "CostoPepsSnap"
                },
                Encabezado = new[]
                {
                    C("Folio", "folio", "Folio"),
                    new("Fecha", "fecha", "Fecha") { Formato = FormatoValor.FechaHora },
                    C("Tipo", "tipo_movimiento", "TipoMovimiento"),
                    C("Origen", "origen_documento"),
                    C("Almacén", "almacen", "Almacen"),
                    C("Almacén destino", "almacen_destino"),
                    C("Folio en el destino", "folio_destino"),
                    C("Tienda", "tienda", "Tienda"),
                    C("Caja", "caja", "Caja"),
                    C("Hizo el movimiento", "usuario", "Usuario"),
                    C("Referencia", "referencia"),
                    C("Causa de la merma", "causa_merma"),
                    C("Observaciones", "observaciones", "Observaciones")
                },
                Partidas = new[]
                {
                    C("Clave", "ArticuloClave"),
                    C("Artículo", "ArticuloNombre"),
                    new("Cantidad", "cantidad", "Cantidad") { SeSuma = true },
                    C("Existencia anterior", "existencia_anterior"),
                    C("Existencia nueva", "existencia_nueva"),
                    C("Almacén", "almacen", "Almacen"),
                    C("Precio de venta", "precio_venta"),
                    C("Costo promedio", "CostoPromedioSnap")
                }
            },

            ["MovimientoCaja"] = new PerfilDocumento
            {
                Destino = "MovimientoCaja",
                Titulo = "Movimiento de caja",
                ColFolio = new[] { "Folio", "folio" },
                Encabezado = new[]
                {
                    C("Folio", "Folio", "folio"),
                    C("Fecha", "Fecha", "fecha"),
                    C("Tipo", "Tipo", "TipoMovimiento", "tipo"),
                    C("Concepto", "Concepto", "concepto"),
                    C("Caja", "Caja", "caja"),
                    C("Forma de pago", "FormaPago"),
                    C("Hizo el movimiento", "Usuario", "usuario"),
                    C("Observaciones", "Observaciones", "observaciones")
                },
                Importes = new[]
                {
                    C("Importe", "Importe", "Monto", "importe", "monto")
                }
            },

            ["Gasto"] = new PerfilDocumento
            {
                Destino = "Gasto",
                Titulo = "Gasto",
                ColFolio = new[] { "Folio" },
                ColContraparte = new[] { "Proveedor", "Concepto" },
                Ocultas = new[] { "UsuarioCancela", "Activo" },
                Encabezado = new[]
                {
                    C("Folio", "Folio"),
                    C("Fecha", "Fecha"),
                    C("Concepto", "Concepto"),
                    C("Categoría", "CategoriaGasto"),
                    C("Proveedor", "Proveedor"),
                    C("Referencia", "Referencia"),
                    C("Folio fiscal (UUID)", "Uuid", "UUID"),
                    C("Artículo", "Articulo"),
                    C("Tienda", "Tienda"),
                    C("Caja", "Caja"),
                    C("Forma de pago", "FormaPago"),
                    new("A crédito", "EsCredito") { Formato = FormatoValor.SiNo },
                    new("Deducible", "Deducible") { Formato = FormatoValor.SiNo },
                    C("Capturó", "Usuario"),
                    C("Cancelado el", "FechaCancelacion"),
                    C("Motivo de la cancelación", "MotivoCancelacion")
                },
                Importes = new[]
                {
                    C("Subtotal", "Subtotal"),
                    C("IVA", "Iva", "IVA"),
                    C("Total", "Total")
                }
            }
        };

    /// <summary>Columnas de control de sincronización y replicación.</summary>
    private static readonly HashSet<string> Plomeria =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "NacioSinConexion", "RowGuid", "rowguid", "msrepl_tran_version"
        };

    /// <summary>
    /// Shorthand for a field that has only a label and candidate columns, with every option left at
    /// its default.
    /// </summary>
    private static CampoDocumento C(string etiqueta, params string[] columnas) => new(etiqueta, columnas);

    /// <summary>El perfil de un destino, o <c>null</c>.</summary>
    public static PerfilDocumento? Perfil(string? destino)
        => destino != null && _perfiles.TryGetValue(destino, out var perfil) ? perfil : null;

    /// <summary>Los destinos que tienen presentación propia.</summary>
    public static IReadOnlyCollection<string> Destinos => _perfiles.Keys;

    /// <summary>
    /// El perfil de una tabla que no tiene destino propio: presenta también las columnas
    /// que ningún campo nombra.
    /// </summary>
    public static PerfilDocumento Generico(string titulo)
        => new()
        {
            Destino = string.Empty,
            Titulo = titulo ?? string.Empty,
            ColFolio = new[] { "Folio", "folio" },
            MostrarNoNombradas = true,
            Partidas = new[]
            {
                C("Línea", "Linea", "Renglon"),
                C("Clave", "ArticuloClave"),
                C("Artículo", "ArticuloNombre", "Descripcion"),
                new CampoDocumento("Cantidad", "Cantidad", "cantidad") { SeSuma = true },
                C("Precio unitario", "PrecioUnitario", "Precio"),
                new CampoDocumento("Descuento", "Descuento") { SeSuma = true, OcultarSiCero = true },
                new CampoDocumento("Importe", "Subtotal", "Importe", "Monto", "ImporteAplicado") { SeSuma = true },
                new CampoDocumento("Cargo", "Cargo", "Debe") { SeSuma = true },
                new CampoDocumento("Abono", "Abono", "Haber") { SeSuma = true },
                new CampoDocumento("IEPS", "IEPS", "Ieps") { SeSuma = true, OcultarSiCero = true },
                new CampoDocumento("IVA", "IVA", "Iva") { SeSuma = true },
                new CampoDocumento("Total", "Total") { SeSuma = true },
                C("Observación", "Observacion", "Observaciones")
            }
        };

    /// <summary>
    /// Lo que se presenta de un documento guardado, en el orden en que se lee.
    /// </summary>
    /// <param name="verCostos">
    /// Si quien mira puede ver los costos; el resto del documento siempre se muestra.
    /// </param>
    public static IReadOnlyList<RenglonEncabezado> Encabezado(
        PerfilDocumento perfil,
        IReadOnlyList<KeyValuePair<string, object?>> fila,
        bool verCostos)
    {
        // A null profile is rejected, but a null row is accepted and simply yields no rows.
        if (perfil == null) throw new ArgumentNullException(nameof(perfil));
        // With an empty row no field finds a column, the document is not treated as cancelled, and
        // the result is an empty list.
        fila ??= Array.Empty<KeyValuePair<string, object?>>();

        // Si la fila repite una columna, vale la primera.
        var valores = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // Remembers the order in which the columns arrived, so that leftover columns are listed in
        // that order.
        var orden = new List<string>();
        // Blank keys are skipped, and a repeated key keeps its first value; because the dictionary
        // ignores case, "Folio" and "folio" count as the same column.
        foreach (var par in fila)
            if (!string.IsNullOrWhiteSpace(par.Key) && !valores.ContainsKey(par.Key))
            {
                valores[par.Key] = par.Value;
                orden.Add(par.Key);
            }

        // Columns already consumed by a field or hidden by the profile; the leftover-column pass
        // skips all of them.
        var usadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in perfil.Ocultas) usadas.Add(c);

        var salida = new List<RenglonEncabezado>();
        // Both local helpers close over the case-insensitive dictionary; a null or absent column
        // gives null in Valor, and Primera returns the first candidate that actually exists in the
        // row.
        object? Valor(string? col) => col != null && valores.TryGetValue(col, out var v) ? v : null;
        string? Primera(IReadOnlyList<string> columnas)
            => columnas.FirstOrDefault(valores.ContainsKey);

        // The cancellation flag is read once up front because it overrides the Estatus/Estado
        // text. It is marked used so it never shows up as a loose "Cancelada" row.
        var cancelado = EsVerdadero(Valor("Cancelada"));
        usadas.Add("Cancelada");

        // The folio is resolved before any field is processed, because the purchase reference is
        // rebuilt from it.
        var folio = Texto(Valor(Primera(perfil.ColFolio)));

        // Turns one field into at most one row. Values that need it are adjusted in a fixed order:
        // the reference is rewritten, IEPS is taken out of the IVA, the extra column is added, and
        // only then is the value formatted and filtered.
        void Meter(CampoDocumento campo, bool esImporte = false)
        {
            var col = Primera(campo.Columnas);
            // Every candidate column is marked used even when it is absent, hidden or shown under
            // another name. For example, when UUID_CFDI wins, Uuid is not repeated later as a
            // loose row.
            foreach (var c in campo.Columnas) usadas.Add(c);
            // The time column is consumed along with its date, so it never appears as a separate
            // row.
            if (campo.ColHora != null) usadas.Add(campo.ColHora);
            if (col == null) return;
            // A cost column the viewer may not see is dropped here, and because it was already
            // marked used it stays out of the leftover pass too.
            if (!PuedeVerse(perfil, col, verCostos)) return;

            var v = Valor(col);

            // Only in profiles where the reference belongs to the supplier is the Referencia value
            // passed through ReferenciaCompra together with the document's folio.
            if (perfil.ReferenciaEsDelProveedor && col.Equals("Referencia", StringComparison.OrdinalIgnoreCase))
                v = ReferenciaCompra.DeLaCompra(folio, Texto(v));

            // Where the IVA carries the IEPS, the IEPS is subtracted: IVA 160 and IEPS 16 show as
            // 144. If the IVA does not read as a number, the value becomes null and the row drops
            // at the empty-text check.
            if (perfil.IvaTraeIeps && EsIva(col))
                v = IvaSinIeps(v, Valor(Primera(new[] { "IEPS", "Ieps" })));

            // Adds the named column back onto the value when both read as numbers. For example, a
            // purchase subtotal of 900 with a Descuento of 100 shows as 1000; if either is
            // missing, the value stays as it was.
            if (campo.SumarColumna != null
                && Decimal(v) is { } siYa
                && Decimal(Valor(Primera(new[] { campo.SumarColumna }))) is { } descuento)
                v = siYa + descuento;

            // A field with an hour column whose value is present is written as date plus time;
            // otherwise the field's own format applies.
            var texto = campo.ColHora != null && Valor(campo.ColHora) is { } hora and not DBNull
                ? FechaConHora(v, hora)
                : Formatear(v, campo.Formato, col);

            // The replacement happens before the empty-text check, so a cancelled document whose
            // status column is blank still shows "Cancelada".
            if (cancelado && campo.Etiqueta is "Estatus" or "Estado")
                // La marca, no la palabra que escribió el cajero al cancelar.
                texto = "Cancelada";

            // Fields whose value is null, DBNull or blank text produce no row.
            if (texto.Length == 0) return;
            // A zero-valued optional amount is hidden: a Descuento of 0 is left out, while a
            // Descuento of 5 is shown.
            if (campo.OcultarSiCero && EsCero(v)) return;

            salida.Add(new RenglonEncabezado(campo.Etiqueta, texto, esImporte));
        }

        // Header fields come first, in the order the profile lists them.
        foreach (var campo in perfil.Encabezado) Meter(campo);

        // When no Estatus or Estado row was emitted, the marker goes at index 2, after the first
        // two rows, or at the end if fewer than two exist.
        if (cancelado && !salida.Any(r => r.Campo is "Estatus" or "Estado"))
        {
            // Sin renglón de estatus, la marca se añade al frente.
            salida.Insert(Math.Min(2, salida.Count),
                new RenglonEncabezado("Estatus", "Cancelada", false));
        }

        // The amount columns have not gone through Meter yet, so they are collected here to keep
        // the leftover pass from showing them ahead of their own section.
        var sumados = new HashSet<string>(perfil.Importes.SelectMany(i => i.Columnas), StringComparer.OrdinalIgnoreCase);

        foreach (var col in orden)
        {
            // Every column not consumed by a field is shown as a loose row unless it is an amount,
            // technical or a hidden cost; MostrarNoNombradas does not affect this part.
            if (usadas.Contains(col) || sumados.Contains(col) || EsTecnica(col) || !PuedeVerse(perfil, col, verCostos)) continue;
            var v = valores[col];
            // A false boolean adds nothing, while a true one shows as "Sí".
            if (v is bool esta && !esta) continue;
            var texto = Formatear(valores[col], FormatoValor.Auto, col);
            if (texto.Length == 0) continue;

            // The label for a loose column comes from PresentacionColumna instead of from a field.
            salida.Add(new RenglonEncabezado(PresentacionColumna.Titulo(col), texto, false));
        }

        // Amounts come last and are flagged as amounts; the same rules apply to them, including
        // IEPS removal and hiding zeros.
        foreach (var campo in perfil.Importes) Meter(campo, esImporte: true);

        return salida;
    }

    /// <summary>
    /// Cómo se presentan las columnas de las partidas: primero las que el perfil nombra, en su
    /// orden, y después las demás en el orden en que llegan.
    /// </summary>
    public static IReadOnlyList<ColumnaPartida> Partidas(
        PerfilDocumento perfil,
        IReadOnlyList<string> columnas,
        bool verCostos)
    {
        // The item rows themselves are never seen here; only their column names are, and the
        // result describes how to show each one.
        if (perfil == null) throw new ArgumentNullException(nameof(perfil));
        columnas ??= Array.Empty<string>();

        // Lookups ignore case, so a field naming "IEPS" matches an incoming column "Ieps".
        var presentes = new HashSet<string>(columnas, StringComparer.OrdinalIgnoreCase);
        // Maps the column that represents each field to that field and its position in the
        // profile. When two fields would pick the same column, only the earlier one keeps it.
        var elegida = new Dictionary<string, (CampoDocumento Campo, int Orden)>(StringComparer.OrdinalIgnoreCase);
        // Every column named by any field, whether chosen or not; a named column that was not
        // chosen stays hidden even in generic profiles.
        var nombradas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var siguiente = 0;

        foreach (var campo in perfil.Partidas)
        {
            foreach (var c in campo.Columnas) nombradas.Add(c);
            // For each field, the first candidate present in the grid wins. In Venta, Descripcion
            // wins over ArticuloNombre when both exist.
            var primera = campo.Columnas.FirstOrDefault(presentes.Contains);
            if (primera != null && !elegida.ContainsKey(primera))
                elegida[primera] = (campo, siguiente++);
        }

        var salida = new List<ColumnaPartida>();
        var orden = 0;

        // Chosen columns sort by their field's position in the profile, and all others sort after
        // them by their arrival index. For example, the columns [Total, Extra, Clave] come out as
        // Clave, Total, Extra.
        foreach (var (col, _) in columnas
                     .Select((c, i) => (c, i))
                     .OrderBy(t => elegida.TryGetValue(t.c, out var e) ? e.Orden : int.MaxValue)
                     .ThenBy(t => t.i))
        {
            // A cost the viewer may not see is marked for removal instead of being merely hidden,
            // and it takes no display position.
            if (!PuedeVerse(perfil, col, verCostos))
            {
                salida.Add(new ColumnaPartida { Columna = col, Titulo = col, Quitar = true });
                continue;
            }

            // The field's other candidate columns that are also present and viewable are passed
            // along as fallbacks. With Descripcion chosen and ArticuloNombre present, the fallback
            // is ["ArticuloNombre"].
            if (elegida.TryGetValue(col, out var eleccion))
            {
                var campo = eleccion.Campo;
                // Visible columns receive consecutive positions starting at 0; hidden ones get -1,
                // so gaps never appear among the visible ones.
                var visible = campo.Visible;
                salida.Add(new ColumnaPartida
                {
                    Columna = col,
                    Titulo = campo.Etiqueta,
                    Visible = visible,
                    Orden = visible ? orden++ : -1,
                    SeSuma = campo.SeSuma,
                    EnSelector = true,
                    OcultarSiCero = campo.OcultarSiCero,
                    Respaldo = campo.Columnas
                        .Where(c => presentes.Contains(c)
                                    && !c.Equals(col, StringComparison.OrdinalIgnoreCase)
                                    && PuedeVerse(perfil, c, verCostos))
                        .ToArray()
                });
            }
            else
            {
                // An unnamed column is visible only in profiles that ask for it, and never when it
                // is technical; technical columns are also kept out of the selector.
                var visible = perfil.MostrarNoNombradas && !nombradas.Contains(col) && !EsTecnica(col);
                salida.Add(new ColumnaPartida
                {
                    Columna = col,
                    Titulo = PresentacionColumna.Titulo(col),
                    Visible = visible,
                    Orden = visible ? orden++ : -1,
                    EnSelector = !EsTecnica(col)
                });
            }
        }

        return salida;
    }

    /// <summary>El título de la ventana que muestra el documento.</summary>
    public static string TituloVentana(PerfilDocumento? perfil, string? folio, string? contraparte, int id)
    {
        // Without a profile a fixed generic title is returned, and folio, counterparty and id are
        // ignored.
        if (perfil == null) return "Consulta del movimiento";

        var f = (folio ?? string.Empty).Trim();
        var otro = (contraparte ?? string.Empty).Trim();
        // The folio is trimmed first; a blank folio falls back to the record id, so folio "" with
        // id 42 gives "Venta (registro 42)".
        var titulo = f.Length > 0 ? perfil.Titulo + " " + f : $"{perfil.Titulo} (registro {id})";
        // A counterparty is appended after a middle dot, for example "Venta A-15 · Público
        // general".
        return otro.Length > 0 ? titulo + " · " + otro : titulo;
    }

    /// <summary>Si la columna lleva un costo.</summary>
    public static bool EsCosto(string? columna)
        => (columna ?? string.Empty).IndexOf("costo", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>Si la columna es técnica y no se presenta.</summary>
    public static bool EsTecnica(string? columna)
    {
        // A null or whitespace-only name counts as technical, so it is never shown.
        var c = (columna ?? string.Empty).Trim();
        if (c.Length == 0) return true;
        // The PresentacionColumna checks run first; the plumbing set then catches the sync and
        // replication columns, ignoring case.
        if (PresentacionColumna.SeOculta(c) || PresentacionColumna.EsIdInterno(c)) return true;
        return Plomeria.Contains(c);
    }

    /// <summary>El IVA del documento sin el IEPS que trae incluido.</summary>
    public static decimal? IvaSinIeps(object? iva, object? ieps)
    {
        var v = Decimal(iva);
        if (v == null) return null;
        // A missing or non-numeric IEPS counts as 0, so the IVA passes through unchanged; a
        // non-numeric IVA gives null.
        return v.Value - Decimal(ieps).GetValueOrDefault();
    }

    /// <summary>
    /// Costs are hidden only when the viewer lacks permission and the profile does not treat the
    /// cost as the document's own; in purchases, where it is, costs are always shown.
    /// </summary>
    private static bool PuedeVerse(PerfilDocumento perfil, string columna, bool verCostos)
        => verCostos || perfil.CostoEsDelDocumento || !EsCosto(columna);

    /// <summary>
    /// A value that is not a DateTime is written as plain text and the hour is ignored.
    /// </summary>
    private static string FechaConHora(object? fecha, object? hora)
    {
        if (fecha is not DateTime d)
            return Texto(fecha);

        // The time may arrive as a TimeSpan or as a DateTime, in which case only its time of day
        // is used; any other type leaves the date without a time.
        var t = hora switch
        {
            TimeSpan ts => (TimeSpan?)ts,
            DateTime dt => dt.TimeOfDay,
            _ => null
        };

        // The date's own time part is discarded and replaced by the hour column, truncated to
        // whole seconds: 14:05:07.8 becomes 14:05:07.
        return t == null
            ? FormatoFechaDocumento.SoloFecha(d)
            // Sin fracciones de segundo.
            : FormatoFechaDocumento.FechaHora(d.Date.Add(TimeSpan.FromSeconds(Math.Floor(t.Value.TotalSeconds))));
    }

    /// <summary>
    /// La columna del IVA del documento, para descontarle el IEPS incluido.
    /// </summary>
    private static bool EsIva(string col) => col.Equals("IVA", StringComparison.OrdinalIgnoreCase);

    /// <summary>Cómo va escrito un valor, según su formato y lo que el sistema sabe de la columna.</summary>
    public static string Formatear(object? valor, FormatoValor formato, string columna)
    {
        // Null and DBNull always produce empty text, whatever the format, which is what makes
        // callers drop the row.
        if (valor == null || valor is DBNull) return string.Empty;

        // An explicit format wins. Each case falls back to plain text when the value is not of the
        // expected kind, and only the Auto format (or any format not listed) reaches the
        // type-based path below.
        switch (formato)
        {
            case FormatoValor.SiNo:
                // Only true, non-zero integers and the strings "1" or "true" count as "Sí";
                // anything else, including "Sí", writes "No".
                return EsVerdadero(valor) ? "Sí" : "No";

            case FormatoValor.Fecha:
                return valor is DateTime fecha
                    ? FormatoFechaDocumento.SoloFecha(fecha)
                    : Texto(valor);

            case FormatoValor.FechaHora:
                return valor is DateTime dt
                    ? FormatoFechaDocumento.FechaHora(dt)
                    : Texto(valor);

            // Numeric strings count as amounts too: "1234.5" writes "$1,234.50".
            case FormatoValor.Dinero:
                return Decimal(valor) is { } pesos
                    ? pesos.ToString("$#,##0.00", Numeros)
                    : Texto(valor);

            // Quantities keep up to three decimals and drop trailing zeros: 2.50 writes "2.5" and
            // 1234.5678 writes "1,234.568".
            case FormatoValor.Cantidad:
                return Decimal(valor) is { } piezas
                    ? piezas.ToString("#,##0.###", Numeros)
                    : Texto(valor);

            case FormatoValor.Texto:
                return Texto(valor);
        }

        // Sin indicación: por el tipo que traen, y los números por el nombre de la columna.
        switch (valor)
        {
            case bool b: return b ? "Sí" : "No";
            // A DateTime at exactly midnight is taken as a date alone; any other time is written
            // with it.
            case DateTime d:
                return d.TimeOfDay == TimeSpan.Zero
                    ? FormatoFechaDocumento.SoloFecha(d)
                    : FormatoFechaDocumento.FechaHora(d);
            // Only the clock time as recorded is used; the offset is dropped.
            case DateTimeOffset dto: return FormatoFechaDocumento.FechaHora(dto.DateTime);
            // The span is turned into a time of day on the minimum date so the time formatter can
            // write it.
            case TimeSpan ts: return FormatoFechaDocumento.SoloHora(DateTime.MinValue.Add(ts));
        }

        if (Decimal(valor) is { } n)
        {
            // Only real numeric types are styled by column name; a numeric string skips this and
            // is written as text, exactly as it came.
            if (EsNumero(valor))
                switch (FormatoColumna.Detectar(columna, valor.GetType()))
                {
                    case NaturalezaDato.Dinero: return n.ToString("$#,##0.00", Numeros);
                    case NaturalezaDato.Cantidad: return n.ToString("#,##0.###", Numeros);
                    case NaturalezaDato.Porcentaje: return n.ToString("#,##0.00' %'", Numeros);
                    case NaturalezaDato.Entero: return n.ToString("#,##0", Numeros);
                    case NaturalezaDato.Identificador: return n.ToString(CultureInfo.InvariantCulture);
                    // Numbers of no recognized kind keep at most two decimals: 1234.5 writes
                    // "1,234.5".
                    default: return n.ToString("#,##0.##", Numeros);
                }
        }

        return Texto(valor);
    }

    private static string? Primera(Dictionary<string, object?> valores, IReadOnlyList<string> columnas)
        => columnas.FirstOrDefault(valores.ContainsKey);

    private static object? Valor(Dictionary<string, object?> valores, string? col)
        => col != null && valores.TryGetValue(col, out var v) ? v : null;

    /// <summary>
    /// The text uses the invariant culture and is trimmed, so the double 1.5 writes "1.5" whatever
    /// the machine's culture.
    /// </summary>
    private static string Texto(object? v)
        => v == null || v is DBNull ? string.Empty : (Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty).Trim();

    /// <summary>
    /// Decides whether a value may be styled as a number; decimal-looking strings do not qualify.
    /// </summary>
    private static bool EsNumero(object? v) => v is decimal or double or float or int or long or short or byte;

    /// <summary>
    /// Reads a value as a decimal, or null when it cannot. It is shared by amount formatting, the
    /// IVA/IEPS subtraction, the added column and the zero check.
    /// </summary>
    private static decimal? Decimal(object? v)
    {
        if (v == null || v is DBNull) return null;
        try
        {
            switch (v)
            {
                case decimal d: return d;
                // A double outside decimal's range makes the conversion throw OverflowException,
                // which the catch turns into null.
                case double or float or int or long or short or byte: return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                // Strings are parsed with the invariant culture and permissive styles, so
                // "1,234.5" reads as 1234.5.
                case string s when decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d): return d;
                default: return null;
            }
        }
        catch (OverflowException) { return null; }
    }

    /// <summary>
    /// Only values that read as a number equal to zero count; null, blank or non-numeric text are
    /// not zero, so they are never hidden as zeros.
    /// </summary>
    private static bool EsCero(object? v) => Decimal(v) is { } n && n == 0m;

    /// <summary>
    /// Decides the cancellation flag and Sí/No fields; decimals, doubles and other unlisted types
    /// always read as false.
    /// </summary>
    private static bool EsVerdadero(object? v)
        => v switch
        {
            bool b => b,
            int or long or short or byte => Convert.ToInt64(v, CultureInfo.InvariantCulture) != 0,
            string s => s.Trim().Equals("1") || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
}
