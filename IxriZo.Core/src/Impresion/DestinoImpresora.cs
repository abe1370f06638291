using System.Globalization;
using System.Text;

namespace IxriZo.Core.Impresion;

/// <summary>
/// Claves de configuración por documento y decisión de por qué impresora sale cada uno. Cada documento
/// tiene su propia fila de configuración, identificada por su clave.
///
/// <para>
/// Toda la regla de precedencia vive acá: quien imprime solo consulta las asignaciones por medio de
/// <see cref="IConsultaImpresoras"/> y recibe la impresora ya decidida.
/// </para>
/// </summary>
public static class DestinoImpresora
{
    // Claves únicas de documento, en mayúsculas. El papel va prefijado (PAPEL_CARTA) para no chocar con
    // una clave de documento.

    public const string IdTicketVenta = "TICKET_VENTA";
    public const string IdCotizacion = "COTIZACION";
    public const string IdPedido = "PEDIDO";
    public const string IdFactura = "FACTURA";
    public const string IdComplementoPago = "COMPLEMENTO_PAGO";
    public const string IdMovInventario = "MOV_INVENTARIO";
    public const string IdCompra = "COMPRA";
    public const string IdListaSurtido = "LISTA_SURTIDO";
    public const string IdMovCaja = "MOV_CAJA";
    public const string IdTraspasoCaja = "TRASPASO_CAJA";
    public const string IdAperturaCaja = "APERTURA_CAJA";
    public const string IdCorte = "CORTE";
    public const string IdPagare = "PAGARE";
    public const string IdReciboCliente = "RECIBO_CLIENTE";
    public const string IdReciboProveedor = "RECIBO_PROVEEDOR";
    public const string IdBoletoEstacionamiento = "BOLETO_ESTACIONAMIENTO";
    public const string IdReciboLavanderia = "RECIBO_LAVANDERIA";
    public const string IdOrdenProduccion = "ORDEN_PRODUCCION";
    public const string IdOrdenCompra = "ORDEN_COMPRA";
    public const string IdEtiquetaProducto = "ETIQUETA_PRODUCTO";
    public const string IdSurtidoComanda = "SURTIDO_COMANDA";
    public const string IdCheque = "CHEQUE";
    public const string IdProduccion = "PRODUCCION";

    /// <summary>Tipos de formato con los que se buscaba la impresora antes de que hubiera asignación por
    /// documento.</summary>
    public const string TipoTicket = "Ticket";
    public const string TipoCotizacion = "Cotizacion";
    public const string TipoCorte = "Corte";
    public const string TipoFactura = "Factura";
    public const string TipoPedido = "Pedido";

    /// <summary>Prefijo de la clave de asignación de un papel.</summary>
    public const string PrefijoPapel = "PAPEL_";

    /// <summary>
    /// Tipo de documento de un movimiento de inventario: una compra es <see cref="IdCompra"/>, todo lo
    /// demás es <see cref="IdMovInventario"/>. Se compara sin acentos ni mayúsculas.
    /// </summary>
    public static string DocumentoDelMovimiento(string tipoMovimiento) =>
        ClaveSinAcentos(tipoMovimiento) == IdCompra ? IdCompra : IdMovInventario;

    /// <summary>Clave de asignación de un papel.</summary>
    public static string ClavePapel(string valorPapel) => PrefijoPapel + (valorPapel ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>true si la clave es de un papel en vez de un documento.</summary>
    public static bool EsClavePapel(string clave) => ClaveExacta(clave).StartsWith(PrefijoPapel, StringComparison.Ordinal);

    /// <summary>Clave tal cual (mayúsculas, sin espacios por los extremos), acentos incluidos; para
    /// compararlas sin acentos está <see cref="ClaveSinAcentos"/>.</summary>
    public static string ClaveExacta(string clave) => (clave ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Clave con los acentos quitados, en mayúsculas, para que una variante acentuada encuentre la
    /// misma asignación que la que no lo está.
    /// </summary>
    public static string ClaveSinAcentos(string? clave)
    {
        // FormD splits an accented letter into its base letter plus a combining mark, so dropping
        // the marks below leaves "Í" as "I".
        string descompuesta = (clave ?? string.Empty).Trim().Normalize(NormalizationForm.FormD);
        StringBuilder sinAcentos = new(descompuesta.Length);
        foreach (char letra in descompuesta)
        {
            // Only combining marks are skipped; other symbols, spaces and digits stay, so "COMPRA
            // " and "compra" match only because of the Trim above.
            if (CharUnicodeInfo.GetUnicodeCategory(letra) == UnicodeCategory.NonSpacingMark) continue;
            sinAcentos.Append(letra);
        }
        // Recomposing keeps any remaining combined sequences in their usual form before
        // upper-casing, so the key compares equal to one typed in composed form.
        return sinAcentos.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant();
    }

    /// <summary>Copias válidas: entero entre 1 y 10. Un cero, un negativo o un mayor a 10 vuelven a
    /// una copia.</summary>
    public static int CopiasValidas(int copias) => copias is < 1 or > 10 ? 1 : copias;

    /// <summary>
    /// Tipos de formato que se consultan, en orden, cuando el documento no tiene impresora propia ni de
    /// su papel. Un documento sin tipos conocidos no tiene ninguno.
    /// </summary>
    public static IReadOnlyList<PasoLegado> ComoAntes(string idDocumento, bool esTermico, string? tipoPreferido = null)
    {
        // On a thermal printer every ticket-like document falls back to the Ticket type; otherwise
        // sale-like documents use Cotizacion and cash documents use Corte.
        string ticket = esTermico ? TipoTicket : TipoCotizacion;
        string salida = esTermico ? TipoTicket : TipoCorte;
        // ClaveExacta keeps accents, so only the exact upper-case ids below match; any other id
        // gets no legacy steps and goes straight to the Windows default.
        return ClaveExacta(idDocumento) switch
        {
            IdPedido => ConRespaldoCotizacion(string.IsNullOrWhiteSpace(tipoPreferido) ? TipoPedido : tipoPreferido),

            IdFactura => new[] { Paso(TipoFactura) },

            IdTicketVenta or IdMovInventario or IdCompra or IdProduccion => new[] { Paso(ticket) },

            IdCotizacion => ConRespaldoCotizacion(string.IsNullOrWhiteSpace(tipoPreferido) ? ticket : tipoPreferido),
            IdReciboCliente or IdPagare or IdMovCaja or IdTraspasoCaja or IdAperturaCaja
                or IdReciboProveedor or IdBoletoEstacionamiento or IdReciboLavanderia => new[] { Paso(salida) },
            IdCorte => new[] { Paso(TipoCorte), Paso(ticket) },
            _ => Array.Empty<PasoLegado>(),
        };
    }

    /// <summary>
    /// The same type finds both the printer and the copy count; only the Cotizacion fallback splits
    /// them.
    /// </summary>
    private static PasoLegado Paso(string tipo) => new(tipo, tipo);

    // Si el tipo no es Cotizacion, Cotizacion queda de respaldo, con las copias del tipo pedido.
    private static IReadOnlyList<PasoLegado> ConRespaldoCotizacion(string tipo) =>
        ClaveSinAcentos(tipo) == ClaveSinAcentos(TipoCotizacion)
            ? new[] { Paso(tipo) }
            : new[] { Paso(tipo), new(TipoCotizacion, tipo) };

    /// <summary>
    /// Decide la impresora y la cantidad de copias de un documento.
    ///
    /// <para>
    /// Orden (cada paso solo si el anterior no dio): impresora propia del documento, si el papel impreso
    /// coincide con el del documento; la de su papel; la de cada tipo de <paramref name="comoAntes"/>; y
    /// por último la predeterminada de Windows. Un papel en blanco no cuenta como distinto.
    /// </para>
    ///
    /// <para>
    /// Las copias: las fijas, si se dan; luego las del documento; luego las de su papel o las del tipo de
    /// copias de cada paso de <paramref name="comoAntes"/>; y si no, 1.
    /// </para>
    ///
    /// Si no se puede leer la configuración, sale por la predeterminada: imprimir por ella es mejor que
    /// no imprimir.
    /// </summary>
    /// <param name="copiasFijas">Copias que manda la ruta misma; le ganan a cualquier otra.</param>
    public static ImpresoraResuelta Resolver(
        string? idDocumento,
        string papelImpreso,
        string? papelDelDocumento,
        IReadOnlyList<PasoLegado> comoAntes,
        IConsultaImpresoras consulta,
        int? copiasFijas = null)
    {
        // Fixed copies are clamped here once, so a 0 or 50 passed by the caller still prints a
        // single copy.
        int? fija = copiasFijas is null ? null : CopiasValidas(copiasFijas.Value);
        // Without a lookup there is nothing to read, so printing goes to the Windows default
        // instead of failing.
        if (consulta is null)
            return new(string.Empty, fija ?? 1, false, OrigenImpresora.Predeterminada, string.Empty, false,
                       "No se pudo leer la configuración de impresoras: sale por la predeterminada de Windows.");

        // A null list is treated as having no legacy steps, so the loop and the final Count check
        // are safe.
        comoAntes ??= Array.Empty<PasoLegado>();
        string id = (idDocumento ?? string.Empty).Trim();
        // A blank id never looks up a document row; this is how the sheet ticket skips its own
        // assignment.
        AsignacionImpresora? documento = id.Length == 0 ? null : consulta.Exacta(id);
        // Ask-before-print and copies come from the document row even when its printer is not the
        // one used, so they carry into every later step.
        bool preguntar = documento?.Preguntar ?? false;
        int? copiasDelDocumento = documento?.Copias;

        // Un papel vacío no es un destino distinto sino la ausencia de uno.
        bool papelCoincide = string.IsNullOrWhiteSpace(papelImpreso) || string.IsNullOrWhiteSpace(papelDelDocumento) ||
                             ClaveExacta(papelImpreso) == ClaveExacta(papelDelDocumento);

        // The document's own printer wins only when both papers agree or one of them is blank.
        if (documento is { TieneImpresora: true } && papelCoincide)
            return new(documento.Impresora, fija ?? documento.Copias, preguntar, OrigenImpresora.Documento, documento.Clave,
                       false, "Tiene impresora propia.");

        // La impresora propia existe pero es para otro papel: se avisa en el resumen.
        bool cambioDePapel = documento is { TieneImpresora: true } && !papelCoincide;
        // The leading space lets this note be appended directly after any of the summaries below.
        string porCambioDePapel = cambioDePapel
            ? " Su impresora propia es para el papel con que está configurado, y aquí se imprime en otro."
            : string.Empty;

        // Sin papel impreso no hay asignación de papel que buscar.
        if (!string.IsNullOrWhiteSpace(papelImpreso))
        {
            // The paper key is built from the printed paper, not the document's configured one.
            AsignacionImpresora? papel = consulta.Exacta(ClavePapel(papelImpreso));
            if (papel is { TieneImpresora: true })
                return new(papel.Impresora, fija ?? copiasDelDocumento ?? papel.Copias, preguntar, OrigenImpresora.Papel, papel.Clave, cambioDePapel,
                           "Sale por la impresora de su papel." + porCambioDePapel);
        }

        // The first type with a printer wins; later types are never consulted for the printer.
        foreach (PasoLegado paso in comoAntes)
        {
            // Legacy types are looked up ignoring accents, unlike document and paper keys, which
            // use the exact lookup.
            AsignacionImpresora? ese = consulta.SinAcentos(paso.Tipo);
            if (ese is { TieneImpresora: true })
                return new(ese.Impresora, fija ?? copiasDelDocumento ?? consulta.SinAcentos(paso.TipoCopias)?.Copias ?? 1,
                           preguntar, OrigenImpresora.ComoAntes, paso.Tipo,
                           cambioDePapel, "Sin impresora propia ni de su papel: sale por la de «" + paso.Tipo + "», como hasta ahora." + porCambioDePapel);
        }

        // When nothing has a printer, copies come from the last legacy step's copy type, e.g.
        // Pedido then Cotizacion takes the Cotizacion row's copies.
        int copias = fija ?? copiasDelDocumento ?? (comoAntes.Count > 0
            ? consulta.SinAcentos(comoAntes[^1].TipoCopias)?.Copias ?? 1
            : 1);

        // An empty printer name together with the Predeterminada origin stands for the Windows
        // default.
        return new(string.Empty, copias, preguntar, OrigenImpresora.Predeterminada, string.Empty, cambioDePapel,
                   "Sin impresora asignada: sale por la predeterminada de Windows." + porCambioDePapel);
    }

    /// <summary>
    /// Destino del ticket de venta. En hoja (<paramref name="ticketEnHoja"/> = <c>true</c>) no se
    /// consulta la asignación del documento ni la del papel, solo los tipos de siempre; en rollo obedece
    /// la del ticket de venta con <paramref name="valorPapelTicket"/> como papel impreso y del documento.
    /// </summary>
    public static ImpresoraResuelta DelTicketEnRollo(string? valorPapelTicket, bool ticketEnHoja, IConsultaImpresoras consulta)
    {
        // The legacy steps are built as thermal whether on a sheet or a roll, so both fall back to
        // the Ticket type.
        IReadOnlyList<PasoLegado> comoAntes = ComoAntes(IdTicketVenta, esTermico: true);
        return ticketEnHoja
            ? Resolver(null, null, null, comoAntes, consulta)
            : Resolver(IdTicketVenta, valorPapelTicket, valorPapelTicket, comoAntes, consulta);
    }

    /// <summary>Si el valor propio pide preguntar antes de imprimir; mismo criterio que
    /// <see cref="EsSi"/>.</summary>
    public static bool Pregunta(string? propia) => EsSi(propia);

    /// <summary>Valor verdadero: «1», «true», «si» o «sí», sin reparar en mayúsculas; cualquier otro
    /// valor, o su ausencia, es falso.</summary>
    public static bool EsSi(string? valor)
    {
        // Only "1" counts as a numeric true; "2", "yes" or "verdadero" are false.
        string v = (valor ?? string.Empty).Trim();
        // OrdinalIgnoreCase also accepts "sí" and "Sí" for the accented form.
        return v == "1" || v.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ||
               v.Equals("SI", StringComparison.OrdinalIgnoreCase) || v.Equals("SÍ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Documentos a los que se puede asignar impresora.</summary>
    public static IReadOnlyList<string> Documentos { get; } = new[]
    {
        IdTicketVenta, IdCotizacion, IdPedido, IdFactura, IdComplementoPago, IdMovInventario, IdCompra,
        IdListaSurtido, IdMovCaja, IdTraspasoCaja, IdAperturaCaja, IdCorte, IdPagare, IdReciboCliente,
        IdReciboProveedor, IdBoletoEstacionamiento, IdReciboLavanderia, IdOrdenProduccion, IdOrdenCompra,
        IdEtiquetaProducto, IdSurtidoComanda, IdCheque, IdProduccion,
    };
}
