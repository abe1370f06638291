using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using IxriZo.Core.Asistente;
using IxriZo.Core.Impresion;
using IxriZo.Core.Reportes;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// Por qué una factura emitida no aparece en «Complemento de pago (REP)», en lenguaje de negocio.
/// </summary>
/// <remarks>
/// <para>
/// «Complemento de pago (REP)» solo ofrece las facturas PPD, no canceladas y con saldo por cubrir, y
/// cada complemento descuenta lo suyo del saldo. Las causas se distinguen así:
/// </para>
/// <list type="bullet">
/// <item><description><b>No es PPD.</b> Las facturas PUE quedaron pagadas en una sola exhibición al emitirse
/// (y una factura global de PUE cubre ventas ya cobradas): nunca llevan complemento de pago.</description></item>
/// <item><description><b>Está cancelada.</b> Una cancelada ante el SAT, o que nunca llegó a timbrarse.</description></item>
/// <item><description><b>No está timbrada.</b> Quedó guardada pero el timbrado no terminó: el SAT no la
/// tiene, así que no se le puede emitir un complemento que lo ampare.</description></item>
/// <item><description><b>Ya está cubierta.</b> Sus complementos de pago timbrados más lo que la acredita por
/// notas de crédito alcanzan su total. Si además se cobra de más, el excedente no exime de complemento.</description></item>
/// <item><description><b>No tiene cliente.</b> Su cliente ya no está en el catálogo.</description></item>
/// </list>
/// <para>
/// Del saldo solo cuentan los complementos <b>timbrados</b>, así que un complemento guardado y sin timbrar
/// no la cubre —pero es justo lo que hay que cerrar, en vez de emitir otro por lo mismo—; y un complemento
/// cancelado ante el SAT ya no cuenta, así que por eso vuelve a aparecer la factura.
/// </para>
/// <para>
/// Una nota de crédito <b>no</b> es un pago: es un CFDI de egreso que no lleva complemento de pago y no
/// cuenta como parcialidad. Pero baja lo que le falta a la factura, así que el diagnóstico la trae
/// enlazada, igual que a los complementos.
/// </para>
/// <para>
/// Esta clase no consulta nada: recibe los datos ya leídos.
/// </para>
/// </remarks>
public static class DiagnosticoFacturaComplemento
{
    /// <summary>
    /// Los tickets que amparan una factura se nombran sin reventar la línea: lo que queda va en conteo.
    /// </summary>
    public const int MaximoTickets = 10;

    /// <summary>Cuántos complementos guardados y sin timbrar se nombran de uno por uno.</summary>
    public const int MaximoSinTimbrar = 5;

    /// <summary>Nombre de la ventana del escritorio donde se elige al cliente y la factura que le falta cubrir.</summary>
    public const string Pantalla = "«Complemento de pago (REP)»";

    /// <summary>Por qué una factura no aparece en «Complemento de pago (REP)».</summary>
    public enum Causa
    {
        /// <summary>No está timbrada: el SAT no la tiene y no se le puede amparar con complemento.</summary>
        SinTimbrar,

        /// <summary>Está cancelada ante el SAT o nunca llegó a timbrarse.</summary>
        Cancelada,

        /// <summary>No es una factura PPD: una PUE no lleva complemento de pago.</summary>
        NoEsPpd,

        /// <summary>No tiene cliente, o su cliente ya no está en el catálogo.</summary>
        SinCliente,

        /// <summary>
        /// Sus pagos más sus notas de crédito ya alcanzan el total (incluido el caso de cobrarse de más).
        /// </summary>
        Cubierta,
    }

    /// <summary>
    /// Lo que se lee de la factura y los pagos y notas de crédito que la amparan.
    /// </summary>
    public sealed class Datos
    {
        /// <summary>Id de la factura (<c>idFactura</c> de <c>factura</c>).</summary>
        public int IdFactura { get; init; }

        /// <summary>Folio y serie (<c>Documento</c>); vacío si la consulta no lo sabe.</summary>
        public string Documento { get; init; } = string.Empty;

        /// <summary>
        /// Serie (<c>factura.serie</c>); sirve para deducir el tipo del comprobante cuando
        /// <see cref="TipoComprobante"/> viene vacío: una serie «NC…» es un egreso.
        /// </summary>
        public string Serie { get; init; } = string.Empty;

        /// <summary>UUID del CFDI.</summary>
        public string Uuid { get; init; } = string.Empty;

        /// <summary>Fecha del documento (<c>factura.fecha</c>).</summary>
        public DateTime Fecha { get; init; }

        /// <summary>Total (<c>factura.total</c>); lo que el cliente debe.</summary>
        public decimal Total { get; init; }

        /// <summary>Lo que suman sus complementos de pago que cuentan para el saldo.</summary>
        public decimal Pagado { get; init; }

        /// <summary>Cuántas parcialidades lleva ya cubiertas.</summary>
        public int Parcialidades { get; init; }

        /// <summary>
        /// <c>Metodo_pago</c> como vino, sin recortar ni traducir: «PPD», «PUE», o vacío si nunca se guardó.
        /// </summary>
        public string MetodoPago { get; init; } = string.Empty;

        /// <summary>
        /// <c>factura.tipo_comprobante</c>; puede venir vacío: el diagnóstico lo resuelve con
        /// <see cref="TipoResuelto"/>.
        /// </summary>
        public string TipoComprobante { get; init; } = string.Empty;

        /// <summary>Estatus textual del SAT; vacío en los registros que no lo traen.</summary>
        public string Estatus { get; init; } = string.Empty;

        /// <summary>Tri-estado de <c>factura.cancelada</c>: <c>null</c> cuando el campo no venía.</summary>
        public bool? Cancelada { get; init; }

        /// <summary>Si <see cref="Cancelada"/> es <c>true</c>, cuándo se aceptó ante el SAT.</summary>
        public DateTime? FechaCancelacion { get; init; }

        /// <summary>Estatus de cancelación textual del SAT; vacío si no aplica o el registro no lo trae.</summary>
        public string EstatusCancelacion { get; init; } = string.Empty;

        /// <summary>Si es factura global: cubre ventas al público en general.</summary>
        public bool EsGlobal { get; init; }

        /// <summary>Id del cliente receptor; <c>0</c> cuando no tiene.</summary>
        public int IdCliente { get; init; }

        /// <summary>Si el cliente existe en <c>clientes</c> (un registro borrado deja la factura huérfana).</summary>
        public bool ClienteExiste { get; init; }

        /// <summary>Nombre del cliente, como está en el catálogo; vacío si no existe o no tiene.</summary>
        public string Cliente { get; init; } = string.Empty;

        /// <summary>RFC del cliente; vacío si no existe o no tiene.</summary>
        public string Rfc { get; init; } = string.Empty;

        /// <summary>
        /// Id del cliente a cuyo adeudo real suma esta factura
        /// (<c>factura.id_cliente_deudor</c>); <c>0</c> cuando no viene.
        /// </summary>
        /// <remarks>
        /// Distinto de <see cref="IdCliente"/>: la factura puede emitirse a nombre de un receptor mientras
        /// la deuda real la lleva este cliente; en «Complemento de pago (REP)» se busca bajo el receptor.
        /// </remarks>
        public int IdClienteDeudor { get; init; }

        /// <summary>Nombre de <see cref="IdClienteDeudor"/>; vacío si no viene.</summary>
        public string ClienteDeudor { get; init; } = string.Empty;

        /// <summary>
        /// Los pagos de su complemento, con si su timbrado terminó y su cancelación ante el SAT.
        /// Se descuentan del saldo solo los timbrados y vigentes.
        /// </summary>
        public IReadOnlyList<Complemento> Complementos { get; init; }
            = System.Array.Empty<Complemento>();

        /// <summary>
        /// Lo que la acreditan sus notas de crédito; se descuenta del saldo igual que un pago,
        /// porque baja lo que le falta.
        /// </summary>
        public decimal NotasCredito { get; init; }

        /// <summary>
        /// Las notas de crédito de la factura, con si su timbrado terminó y su cancelación ante el SAT.
        /// Cuentan solo las timbradas y vigentes.
        /// </summary>
        public IReadOnlyList<Nota> Notas { get; init; }
            = System.Array.Empty<Nota>();

        /// <summary>
        /// Los tickets que la amparan. El llamador fija <see cref="SeSabenTickets"/> para distinguir
        /// «factura directa» de «no se sabe».
        /// </summary>
        public IReadOnlyList<Ticket> Tickets { get; init; }
            = System.Array.Empty<Ticket>();

        /// <summary>Si <see cref="Tickets"/> se consultó: falso deja la línea sin mención de tickets.</summary>
        public bool SeSabenTickets { get; init; }

        /// <summary>Cuántos tickets la amparan en total, aunque <see cref="Tickets"/> traiga menos.</summary>
        public int TicketsTotal { get; init; }

        /// <summary>
        /// Las <b>otras</b> facturas (o notas de crédito) que amparan esos mismos tickets, distintas de ésta.
        /// </summary>
        public IReadOnlyList<OtraFactura> Otras { get; init; }
            = System.Array.Empty<OtraFactura>();
    }

    /// <summary>Un pago del complemento.</summary>
    /// <remarks>
    /// <paramref name="Cancelado"/> marca que se canceló y <paramref name="FechaCancelacion"/> cuándo se
    /// aceptó la cancelación ante el SAT; el resultado segrega los cancelados para contarlos aparte de
    /// los vigentes.
    /// </remarks>
    /// <param name="CancelacionEnProceso">
    /// Detalle de la cancelación en proceso aún no aceptada; solo se muestra.
    /// </param>
    /// <param name="Estatus">Estado textual del SAT, otro dato más sobre el comprobante.</param>
    public sealed record Complemento(
        int IdPagoCfdi,
        string Documento,
        DateTime? FechaPago,
        decimal Importe,
        string Uuid,
        bool Cancelado = false,
        DateTime? FechaCancelacion = null,
        bool CancelacionEnProceso = false,
        string Estatus = "");

    /// <summary>
    /// Una nota de crédito que acredita a la factura: el CFDI de egreso. Su importe puede venir guardado
    /// en negativo; lo que acredita lo resuelve <see cref="Acredita"/>.
    /// </summary>
    /// <remarks>
    /// Mismo criterio de timbrado y de cancelación que <see cref="Complemento"/>.
    /// </remarks>
    public sealed record Nota(
        int IdFactura,
        string Documento,
        DateTime? Fecha,
        decimal Importe,
        string Uuid,
        bool Cancelada = false,
        DateTime? FechaCancelacion = null,
        bool CancelacionEnProceso = false,
        string Estatus = "");

    /// <summary>Un ticket que ampara la factura: su id interno y su folio impreso.</summary>
    public sealed record Ticket(int IdVenta, string Folio, bool Existe = true);

    /// <summary>Otra factura o nota de crédito que ampara los mismos tickets que ésta.</summary>
    public sealed record OtraFactura(
        int IdFactura,
        string Documento,
        EstadoFiscalFactura Estado,
        string MetodoPago);

    /// <summary>Resultado: la explicación ya redactada, estructurada y los enlaces que mencionó.</summary>
    public sealed class Resultado
    {
        /// <summary>Estado del timbrado de la factura, clasificado igual que en «Facturar clientes».</summary>
        public EstadoFiscalFactura Estado { get; init; }

        /// <summary>
        /// Por qué no aparece, en orden. <b>Vacía significa que sí aparece</b>.
        /// </summary>
        public List<Causa> Causas { get; } = new();

        /// <summary>
        /// El tipo del comprobante: <c>factura.tipo_comprobante</c>, y si viene vacío la serie
        /// —«NC…» es un egreso—; <c>"I"</c> si ninguna de las dos delata otro tipo.
        /// </summary>
        public string Tipo { get; init; } = "I";

        /// <summary>Si la lista la ofrece para generarle complemento; derivado de <see cref="Causas"/>, no se puede falsear.</summary>
        public bool Aparece => Causas.Count == 0;

        /// <summary>
        /// El saldo pendiente de la lista: total menos pagos menos lo que la acredita por
        /// notas de crédito. Con <c>0</c> figura como «ya cubierta».
        /// </summary>
        public decimal Pendiente { get; init; }

        /// <summary>Los pagos de su complemento que sí cubren: timbrados y sin cancelar.</summary>
        public List<Complemento> Vigentes { get; } = new();

        /// <summary>Lo que le suman esos pagos, redondeado a centavos.</summary>
        public decimal PagadoPorLista { get; set; }

        /// <summary>Los pagos de su complemento cancelados ante el SAT: ya no bajan el saldo.</summary>
        public List<Complemento> Cancelados { get; } = new();

        /// <summary>
        /// Los pagos guardados cuyo CFDI no terminó el timbrado: no cubren lo que falta hasta que se timbren.
        /// </summary>
        /// <remarks>
        /// Con <c>Aparece == true</c> pueden ser el pago que el cliente busca; sin nombrarlos, el cliente
        /// pasa junto a ellos sin cerrarlos.
        /// </remarks>
        public List<Complemento> SinTimbrar { get; } = new();

        /// <summary>
        /// Las notas de crédito vigentes: son CFDI de egreso, no pagos, pero bajan lo que le falta.
        /// </summary>
        public List<Nota> NotasVigentes { get; } = new();

        /// <summary>Las notas de crédito canceladas ante el SAT: ya no bajan el saldo.</summary>
        public List<Nota> NotasCanceladas { get; } = new();

        /// <summary>
        /// Las notas de crédito guardadas y sin timbrar: no bajan lo que le falta hasta que se timbren.
        /// </summary>
        public List<Nota> NotasSinTimbrar { get; } = new();

        /// <summary>Lo que le suman esas notas, redondeado a centavos; vale <c>0</c> cuando no hay ninguna.</summary>
        public decimal NotasPorLista { get; set; }

        /// <summary>La parcialidad <b>esperada</b> si aparece en la lista (la siguiente a las ya cubiertas).</summary>
        public int ParcialidadSiguiente { get; init; }

        /// <summary>La explicación en texto plano, ya redactada.</summary>
        public string Texto { get; set; } = string.Empty;

        /// <summary>Enlaces a la factura, a cada complemento y a la pantalla donde se corrige la factura.</summary>
        public List<EnlaceSugerido> Enlaces { get; } = new();
    }

    /// <summary>
    /// Diagnostica una factura emitida: estado fiscal, pagos y notas de crédito,
    /// y por qué no sale en «Complemento de pago (REP)».
    /// </summary>
    /// <param name="d">Estado crudo de la factura y de sus pagos.</param>
    public static Resultado Diagnosticar(Datos d)
    {
        ArgumentNullException.ThrowIfNull(d);
        string tipo = TipoResuelto(d.TipoComprobante, d.Serie);

        EstadoFiscalFactura estado = FacturasClienteArbol.Clasificar(
            d.Uuid, d.Cancelada, d.EstatusCancelacion, d.Estatus);
        // Timbrada is decided from the UUID alone, separately from the classified estado, so an
        // invoice can be both «not stamped» and «cancelled» at once; the causes below rely on that
        // split.
        bool timbrada = ComplementoVigente.Timbrado(d.Uuid);
        bool cancelada = estado == EstadoFiscalFactura.Cancelada;
        bool ppd = FacturaComplementoRegla.EsPpd(d.MetodoPago);
        // Pendiente comes from the caller's totals (Total, Pagado, NotasCredito), not from the
        // lists classified below; the Cubierta cause and the «le faltan» amount both rest on this
        // value.
        decimal pendiente = FacturaComplementoRegla.Pendiente(d.Total, d.Pagado, d.NotasCredito);

        var r = new Resultado
        {
            Estado = estado,
            Tipo = tipo,
            Pendiente = pendiente,
            ParcialidadSiguiente = Math.Max(0, d.Parcialidades) + 1,
        };

        // Sorting by payment date with undated ones last (DateTime.MaxValue), then by id, makes
        // the explanation list them in a stable order, so two runs over the same data print the
        // same text and links in the same order.
        foreach (Complemento p in (d.Complementos ?? Array.Empty<Complemento>())
                 .OrderBy(c => c.FechaPago ?? DateTime.MaxValue)
                 .ThenBy(c => c.IdPagoCfdi))
        {
            // Timbrado is checked before Cancelado: a complement whose stamping never finished
            // goes to SinTimbrar even if Cancelado is false, and one that is both unstamped and
            // cancelled lands in no list at all, so it is neither named nor linked.
            if (!ComplementoVigente.Timbrado(p.Uuid))
            {
                // Guardado pero sin terminar el timbrado: no cuenta como pago y no está cancelado,
                // así que no debe figurar entre los que sí cuentan. Sin esto la explicación lo omite y
                // el cliente no sabe que hay uno guardado para cerrar —y es justo el que busca.
                if (!p.Cancelado) r.SinTimbrar.Add(p);
            }
            else if (p.Cancelado) r.Cancelados.Add(p);
            else r.Vigentes.Add(p);
        }
        // PagadoPorLista is summed from the classified list, while the saldo above uses d.Pagado
        // as read; the two are not forced to agree, so the text shows the per-complement amounts
        // and the pending figure from separate sources.
        r.PagadoPorLista = R(r.Vigentes.Sum(c => c.Importe));

        foreach (Nota n in (d.Notas ?? Array.Empty<Nota>())
                 .OrderBy(n => n.Fecha ?? DateTime.MaxValue)
                 .ThenBy(n => n.IdFactura))
        {
            if (!ComplementoVigente.Timbrado(n.Uuid))
            {
                // Guardada pero sin terminar el timbrado: no baja lo que le falta y no está cancelada,
                // así que no cuenta entre las que sí bajan; se segrega para que se cierre, con enlace.
                if (!n.Cancelada) r.NotasSinTimbrar.Add(n);
            }
            else if (n.Cancelada) r.NotasCanceladas.Add(n);
            else r.NotasVigentes.Add(n);
        }
        // Notes are summed through Acredita, so a note stored with a negative importe still adds
        // its credit; for example a note of -150.00 contributes 150.00 here.
        r.NotasPorLista = R(r.NotasVigentes.Sum(Acredita));

        // SinTimbrar and Cancelada are exclusive: a cancelled invoice is reported as cancelled
        // even if it never got a UUID, and the cancellation text then says it never got stamped.
        if (!timbrada && !cancelada) r.Causas.Add(Causa.SinTimbrar);
        if (cancelada) r.Causas.Add(Causa.Cancelada);
        if (!ppd) r.Causas.Add(Causa.NoEsPpd);
        if (!d.ClienteExiste) r.Causas.Add(Causa.SinCliente);
        // Cubierta is only added when no other cause applies, so a cancelled or PUE invoice with
        // zero balance is explained by its real blocker, not by being paid; pendiente of exactly 0
        // also counts as covered.
        if (r.Causas.Count == 0 && pendiente <= 0m) r.Causas.Add(Causa.Cubierta);

        Redactar(d, r, timbrada, cancelada, ppd);
        return r;
    }

    private static void Redactar(Datos d, Resultado r, bool timbrada, bool cancelada, bool ppd)
    {
        var sb = new StringBuilder();
        string doc = Doc(d);
        IReadOnlyList<Ticket> tickets = d.Tickets ?? Array.Empty<Ticket>();
        IReadOnlyList<OtraFactura> otras = d.Otras ?? Array.Empty<OtraFactura>();

        // The header goes first and always includes the stamping state and payment method, so even
        // a one-cause answer shows the other facts the reader may ask about.
        sb.Append(Encabezado(d, r, doc));

        // El enlace de «es ésta» va siempre: aunque el diagnóstico concluya otra cosa, el cliente
        // pregunta por una factura y la tarjeta es la forma de confirmar cuál.
        r.Enlaces.Add(new EnlaceSugerido(DestinoEnlace.Factura, "Ver la factura " + doc,
            d.IdFactura, d.IdCliente, 0m, doc));

        sb.AppendLine().AppendLine();
        if (r.Aparece)
        {
            sb.Append("Sí aparece para generarle complemento de pago: le faltan ")
                .Append(TextoAsistente.Dinero(r.Pendiente)).Append(" por cubrir, ");
            // This uses d.NotasCredito, the caller's figure, not NotasPorLista; the amount quoted
            // here matches the one already subtracted in Pendiente.
            if (d.NotasCredito > 0m)
                sb.Append("ya descontado lo que le acreditan sus notas de crédito (")
                    .Append(TextoAsistente.Dinero(d.NotasCredito)).Append("), ");
            sb.Append("y el siguiente pago sería su parcialidad ")
                .Append(r.ParcialidadSiguiente.ToString(CultureInfo.InvariantCulture)).Append(".");
        }
        else if (r.Causas.Count == 1)
        {
            sb.Append("No aparece para generarle complemento de pago porque ")
                .Append(TextoCausa(r.Causas[0], d, r)).Append('.');
        }
        else
        {
            sb.Append("No aparece para generarle complemento de pago, por ")
                .Append(r.Causas.Count.ToString(CultureInfo.InvariantCulture)).Append(" motivos:");
            foreach (Causa c in r.Causas)
                sb.AppendLine().Append("• ").Append(Mayuscula(TextoCausa(c, d, r))).Append('.');
        }

        // Los pagos que sí cuentan: no repetirlos como «pendiente de cerrar», porque ya están hechos.
        if (r.Vigentes.Count > 0)
        {
            sb.AppendLine().AppendLine().Append(r.Vigentes.Count == 1
                ? "El complemento de pago que cuenta:"
                : "Los complementos de pago que cuentan:");
            foreach (Complemento c in r.Vigentes)
            {
                sb.AppendLine().Append("• ").Append(DocComplemento(c))
                    .Append(Fecha(c.FechaPago)).Append(": ").Append(TextoAsistente.Dinero(c.Importe));
                // A cancellation still in process does not move the complement out of Vigentes; it
                // keeps counting and only gets this remark.
                if (c.CancelacionEnProceso)
                    sb.Append(" (su cancelación está en proceso: cuenta hasta que el SAT la confirme)");
                sb.Append('.');
                r.Enlaces.Add(EnlaceComplemento(c, d));
            }
        }
        else if (r.Aparece)
        {
            sb.AppendLine().AppendLine().Append("Todavía no tiene complementos de pago que cuenten.");
        }

        // Lo que ya se le amortizó y se canceló ante el SAT: es justo por eso que la factura vuelve a
        // aparecer en la lista, y sin nombrarlo el cliente no entiende el regreso.
        if (r.Cancelados.Count > 0)
        {
            sb.AppendLine().AppendLine().Append(r.Cancelados.Count == 1
                ? "Un complemento se canceló y ya no cuenta:"
                : "Complementos cancelados, que ya no cuentan:");
            foreach (Complemento c in r.Cancelados)
            {
                sb.AppendLine().Append("• ").Append(DocComplemento(c))
                    .Append(Fecha(c.FechaPago)).Append(": ").Append(TextoAsistente.Dinero(c.Importe));
                if (c.FechaCancelacion is { } fcancel)
                    sb.Append(", cancelado el ").Append(FormatoFechaDocumento.SoloFecha(fcancel));
                sb.Append('.');
                r.Enlaces.Add(EnlaceComplemento(c, d));
            }
        }

        // Guardados y aún sin terminar el timbrado: no cubren. Cuando el pago que falta ya se capturó
        // así, el cliente repite el cobro creyendo que no hay nada.
        if (r.SinTimbrar.Count > 0)
        {
            // When the invoice is already covered the unstamped complements get no bullet list and
            // no links, only a count, so the reader is not pushed to stamp a payment that is no
            // longer owed.
            if (r.Causas.Contains(Causa.Cubierta))
            {
                // En la rama «ya está cubierta» no se listan (no cuentan ni para el saldo), así que
                // ningún enlace; solo se mencionan para no contradecir la explicación.
                sb.AppendLine().AppendLine()
                    .Append("Además hay ").Append(TextoAsistente.Cuenta(
                        r.SinTimbrar.Count, "complemento guardado", "complementos guardados"))
                    .Append(" ").Append("sin timbrar para esta factura: no cuentan, y como ya está cubierta, no hacen falta.");
            }
            else
            {
                sb.AppendLine().AppendLine()
                    .Append("Guardados sin timbrar (no cuentan como pago hasta que se timbran):");
                // Only the first MaximoSinTimbrar (5) are named with a link; with 8 saved, 5 are
                // listed and the line «… y 3 más» closes the list.
                foreach (Complemento c in r.SinTimbrar.Take(MaximoSinTimbrar))
                {
                    sb.AppendLine().Append("• ").Append(DocComplemento(c))
                        .Append(Fecha(c.FechaPago)).Append(": ").Append(TextoAsistente.Dinero(c.Importe));
                    string estado = (c.Estatus ?? string.Empty).Trim();
                    if (estado.Length > 0) sb.Append(" («").Append(estado).Append("»)");
                    sb.Append('.');
                    r.Enlaces.Add(EnlaceComplemento(c, d));
                }
                if (r.SinTimbrar.Count > MaximoSinTimbrar)
                    sb.AppendLine().Append("… y ").Append(TextoAsistente.Cuenta(r.SinTimbrar.Count - MaximoSinTimbrar, "más", "más")).Append('.');

                // Si aparece, en vez de capturar otro pago hay que decir que el complemento ya existe.
                if (r.Aparece)
                    sb.AppendLine().Append("Si el pago que busca ya se capturó en uno de ésos, ábralo desde su folio y tímbrelo en vez de capturar otro.");
            }
        }

        // Lo que baja lo que le falta sin ser un pago: no lleva complemento ni cuenta como parcialidad.
        if (r.NotasVigentes.Count > 0)
        {
            sb.AppendLine().AppendLine().Append(r.NotasVigentes.Count == 1
                ? "La nota de crédito que la acredita (baja lo que le falta, pero no es un pago: no lleva complemento ni cuenta como parcialidad):"
                : "Las notas de crédito que la acreditan (bajan lo que le falta, pero no son pagos: no llevan complemento ni cuentan como parcialidad):");
            foreach (Nota n in r.NotasVigentes)
            {
                sb.AppendLine().Append("• ").Append(DocNota(n))
                    .Append(Fecha(n.Fecha)).Append(": ").Append(TextoAsistente.Dinero(Acredita(n)));
                // A negative importe is shown with its absolute credit and a note, so the amount
                // in the text matches what Acredita added to the balance.
                if (n.Importe < 0m)
                    sb.Append(" (guardada en negativo, como las de versiones anteriores: cuenta por su valor absoluto)");
                if (n.CancelacionEnProceso)
                    sb.Append(" (su cancelación está en proceso: cuenta hasta que el SAT la confirme)");
                sb.Append('.');
                r.Enlaces.Add(EnlaceNota(n, d));
            }
        }

        if (r.NotasCanceladas.Count > 0)
        {
            sb.AppendLine().AppendLine().Append(r.NotasCanceladas.Count == 1
                ? "Una nota de crédito se canceló y ya no cuenta:"
                : "Notas de crédito canceladas, que ya no cuentan:");
            foreach (Nota n in r.NotasCanceladas)
            {
                sb.AppendLine().Append("• ").Append(DocNota(n))
                    .Append(Fecha(n.Fecha)).Append(": ").Append(TextoAsistente.Dinero(Acredita(n)));
                if (n.FechaCancelacion is { } fcancel)
                    sb.Append(", cancelada el ").Append(FormatoFechaDocumento.SoloFecha(fcancel));
                sb.Append('.');
                r.Enlaces.Add(EnlaceNota(n, d));
            }
        }

        if (r.NotasSinTimbrar.Count > 0)
        {
            sb.AppendLine().AppendLine()
                .Append("Notas de crédito guardadas sin timbrar (no bajan lo que le falta hasta que se timbran):");
            // Unstamped notes are capped the same way as complements, at MaximoSinTimbrar, with
            // the rest only counted.
            foreach (Nota n in r.NotasSinTimbrar.Take(MaximoSinTimbrar))
            {
                sb.AppendLine().Append("• ").Append(DocNota(n))
                    .Append(Fecha(n.Fecha)).Append(": ").Append(TextoAsistente.Dinero(Acredita(n)));
                string estado = (n.Estatus ?? string.Empty).Trim();
                if (estado.Length > 0) sb.Append(" («").Append(estado).Append("»)");
                sb.Append('.');
                r.Enlaces.Add(EnlaceNota(n, d));
            }
            if (r.NotasSinTimbrar.Count > MaximoSinTimbrar)
                sb.AppendLine().Append("… y ").Append(TextoAsistente.Cuenta(r.NotasSinTimbrar.Count - MaximoSinTimbrar, "más", "más")).Append('.');
        }

        // Los tickets que ampara van con enlace, salvo los que ya no están en la base. Si no se sabe
        // cuáles son, no se afirma nada.
        if (tickets.Count > 0)
        {
            // The total count takes the larger of TicketsTotal and the list length, so a caller
            // that leaves TicketsTotal at 0 still gets a correct count; e.g. 14 tickets with 10
            // shown prints «(y 4 más)».
            int total = Math.Max(d.TicketsTotal, tickets.Count);
            var mostrados = tickets.Take(MaximoTickets).ToList();
            sb.AppendLine().AppendLine();
            if (total == 1) sb.Append("Ampara el ticket ");
            else sb.Append("Ampara ").Append(total.ToString(CultureInfo.InvariantCulture)).Append(" tickets: ");
            for (int i = 0; i < mostrados.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                string folio = FolioTicket(mostrados[i]);
                sb.Append(folio);
                // Deleted tickets are still named by folio but get no link, since there is no sale
                // to open.
                if (mostrados[i].Existe)
                    r.Enlaces.Add(new EnlaceSugerido(DestinoEnlace.Venta,
                        "Ver el ticket " + folio, mostrados[i].IdVenta, d.IdCliente, 0m, folio));
                else
                    sb.Append(" (ya no está en la base: se borró o se depuró)");
            }
            if (total > mostrados.Count)
                sb.Append(" (y ").Append(TextoAsistente.Cuenta(total - mostrados.Count, "más", "más")).Append(")");
            sb.Append('.');
        }
        else if (d.SeSabenTickets && r.Tipo == "I")
        {
            sb.AppendLine().AppendLine().Append("No ampara ningún ticket: es una factura directa.");
        }

        // Si está cancelada y sus tickets ya los ampara otra factura, se nombra cuál, con un enlace
        // para preguntar por ella.
        if (cancelada && otras.Count > 0)
        {
            var ordenadas = otras.OrderBy(o => o.IdFactura).ToList();
            sb.AppendLine().AppendLine()
                .Append(Math.Max(d.TicketsTotal, tickets.Count) == 1 ? "Su ticket hoy lo ampara " : "Sus tickets hoy los ampara ")
                .Append(ordenadas.Count == 1 ? "la factura " : "las facturas ");
            for (int i = 0; i < ordenadas.Count; i++)
            {
                // Items are joined with commas and « y » before the last; for three: «A, B y C».
                if (i > 0) sb.Append(i == ordenadas.Count - 1 ? " y " : ", ");
                string doco = !string.IsNullOrWhiteSpace(ordenadas[i].Documento)
                    ? ordenadas[i].Documento.Trim()
                    : "#" + ordenadas[i].IdFactura.ToString(CultureInfo.InvariantCulture);
                sb.Append(doco).Append(" (").Append(EstadoCorto(ordenadas[i].Estado))
                    .Append(", ").Append(MetodoCorto(ordenadas[i].MetodoPago)).Append(')');
                r.Enlaces.Add(new EnlaceSugerido(DestinoEnlace.ConsultarFactura,
                    "Qué pasó con la factura " + doco, ordenadas[i].IdFactura, d.IdCliente, 0m, doco));
            }
            sb.Append(ordenadas.Count == 1
                ? ": pregúnteme por ésa (pulse su folio)."
                : ": pregúnteme por ellas (pulse su folio).");
        }

        // Cuando la deuda la lleva un cliente distinto del receptor, se dice bajo qué nombre se busca
        // la factura en la pantalla.
        if (d.IdClienteDeudor > 0 && d.IdClienteDeudor != d.IdCliente && d.ClienteExiste)
        {
            string cuyo = !string.IsNullOrWhiteSpace(d.ClienteDeudor)
                ? d.ClienteDeudor.Trim()
                : "el cliente #" + d.IdClienteDeudor.ToString(CultureInfo.InvariantCulture);
            string receptor = NombreCliente(d);
            sb.AppendLine().AppendLine().Append("La deuda de esta factura la lleva ")
                .Append(cuyo).Append(", pero se facturó a nombre de ").Append(receptor).Append(": ")
                .Append("en ").Append(Pantalla).Append(" se busca bajo ").Append(receptor)
                .Append(", que es el receptor del CFDI.");
        }

        // Una cancelación en proceso no está consumada ante el SAT: la factura sigue vigente y sigue
        // apareciendo, con el riesgo de timbrarle un complemento a una factura que se va a cancelar.
        if (r.Estado == EstadoFiscalFactura.EnCancelacion)
            sb.AppendLine().AppendLine().Append("Aviso: tiene la cancelación EN PROCESO. Ante el SAT sigue vigente hasta que el receptor la acepte o venza el plazo ")
                .Append("—por eso sigue apareciendo—; antes de timbrarle un complemento, confirme si la cancelación va a proceder.");

        // Las indicaciones terminan por donde el cliente captura: el complemento se hace en
        // «Complemento de pago (REP)».
        if (r.Aparece)
        {
            sb.AppendLine().AppendLine().Append("Para timbrarlo: en ").Append(Pantalla).Append(" elija al cliente ")
                .Append(NombreCliente(d)).Append(" y la ").Append(doc).Append(" sale en su lista con lo que le falta.")
                .AppendLine().Append("Abrir su complemento de pago")
                .Append(" (con el cliente y la factura ya puestos: se propone lo que le falta —cámbielo si el pago fue menor— y se elige con qué pagó).")
                .AppendLine().Append("Si «Complemento de pago (REP)» ya estaba abierta, vuelva a elegir al cliente: la lista de facturas se lee al elegirlo. ")
                .Append("Y en la ventana del pago no sale si otro pago del mismo complemento ya cubre lo que le falta.");
            r.Enlaces.Add(new EnlaceSugerido(DestinoEnlace.TimbrarComplemento,
                "Abrir el complemento de pago de la factura " + doc, d.IdFactura, d.IdCliente, 0m,
                "Abrir su complemento de pago"));
        }
        else if (!timbrada && !cancelada)
        {
            sb.AppendLine().AppendLine().Append("Ábrala para timbrarla");
            if (ppd && d.ClienteExiste && r.Pendiente > 0m)
                sb.Append(": en cuanto quede timbrada, aparece (es PPD y le faltan ").Append(TextoAsistente.Dinero(r.Pendiente)).Append(").");
            else
                sb.Append('.');
            r.Enlaces.Add(new EnlaceSugerido(DestinoEnlace.RetimbrarFactura,
                "Abrir la factura " + doc + " para timbrarla", d.IdFactura, d.IdCliente, 0m,
                "Ábrala para timbrarla"));
        }
        else if (timbrada && !cancelada && !ppd && r.Tipo == "I" && !d.EsGlobal)
        {
            sb.AppendLine().AppendLine().Append("Si en realidad el cliente no la ha pagado, esa factura se tiene que cancelar y volver a emitir como PPD ")
                .Append("(la cancelación va en Servicio de Venta → Cancelación de Facturas).");
        }
        else if (r.Causas.Contains(Causa.SinCliente) && r.Causas.Count == 1)
        {
            sb.AppendLine().AppendLine().Append("Eso no se corrige desde las pantallas: la factura tendría que quedar a nombre de un cliente del catálogo. Avise a soporte.");
        }

        r.Texto = sb.ToString();
    }

    private static string Encabezado(Datos d, Resultado r, string doc)
    {
        var sb = new StringBuilder();
        sb.Append(NombreTipo(r.Tipo, d.EsGlobal)).Append(' ').Append(doc);
        if (d.ClienteExiste)
        {
            sb.Append(" de ").Append(NombreCliente(d));
            // The RFC is only appended when non-blank after trimming, so a catalogue entry without
            // RFC shows no empty parentheses.
            if ((d.Rfc ?? string.Empty).Trim() is { Length: > 0 } rfc) sb.Append(" (RFC ").Append(rfc).Append(')');
        }
        else if (d.IdCliente > 0)
        {
            sb.Append(", a nombre del cliente #").Append(d.IdCliente.ToString(CultureInfo.InvariantCulture))
                .Append(" (que ya no está en el catálogo)");
        }
        else
        {
            sb.Append(", sin cliente");
        }
        sb.Append(", del ").Append(FormatoFechaDocumento.SoloFecha(d.Fecha))
            .Append(" por ").Append(TextoAsistente.Dinero(d.Total))
            .Append(": ").Append(EstadoLargo(d, r)).Append(", ")
            .Append(MetodoLargo(d.MetodoPago)).Append('.');
        return sb.ToString();
    }

    private static string TextoCausa(Causa c, Datos d, Resultado r) => c switch
    {
        Causa.SinTimbrar => ((d.Uuid ?? string.Empty).Trim().StartsWith("PEND-", StringComparison.OrdinalIgnoreCase)
            ? "no está timbrada: el timbrado no terminó y se quedó con un folio fiscal provisional, así que el SAT no la tiene"
            : "no está timbrada: el SAT no la tiene"),
        Causa.Cancelada => (ComplementoVigente.Timbrado(d.Uuid) ? "está cancelada ante el SAT" : "está cancelada (y nunca llegó a timbrarse)")
            + (d.FechaCancelacion is { } f ? " desde el " + FormatoFechaDocumento.SoloFecha(f) : string.Empty)
            + ": una factura cancelada ya no se paga con complemento",
        Causa.NoEsPpd => NoEsPpd(d, r.Tipo),
        Causa.SinCliente => d.IdCliente <= 0
            ? "no tiene cliente: «Complemento de pago (REP)» busca las facturas por cliente y a ésta no llega"
            : $"su cliente (#{d.IdCliente.ToString(CultureInfo.InvariantCulture)}) ya no existe en el catálogo de clientes: {Pantalla} busca las facturas por cliente y a ésta no llega",
        Causa.Cubierta => ComplementoPagoPlan.Redondear(d.Total) <= 0m
            ? "su total es " + TextoAsistente.Dinero(d.Total) + ": no hay nada que cubrir"
            : "ya está cubierta: " + Cubierto(d) + " de sus " + TextoAsistente.Dinero(d.Total)
                + (Excedente(d) > 0.005m ? " (" + TextoAsistente.Dinero(Excedente(d)) + " más de lo que vale)" : string.Empty)
                + ", y «Complemento de pago (REP)» solo ofrece las facturas a las que les falta algo",
        _ => c.ToString(),
    };

    // Cómo suman los pagos y las devoluciones que la cubren, para que la línea no afirme un
    // complemento de pago cuando no lo hay.
    private static string Cubierto(Datos d)
    {
        // Negative credit is treated as 0 here and in Excedente, so only positive credit amounts
        // change the wording or the overpayment.
        decimal credito = Math.Max(0m, d.NotasCredito);
        if (credito > 0m && d.Pagado > 0m)
            return "sus complementos de pago timbrados suman " + TextoAsistente.Dinero(d.Pagado)
                + " y sus notas de crédito " + TextoAsistente.Dinero(credito);
        // With credit notes only, the sentence mentions only the notes, so it never claims a
        // payment complement that does not exist.
        if (credito > 0m)
            return "sus notas de crédito timbradas suman " + TextoAsistente.Dinero(credito);
        return "sus complementos de pago timbrados suman " + TextoAsistente.Dinero(d.Pagado);
    }

    // Lo que sobra: lo cubierto menos el total, cuando se cobró de más.
    private static decimal Excedente(Datos d)
        => Math.Max(0m, d.Pagado + Math.Max(0m, d.NotasCredito) - d.Total);

    /// <summary>
    /// Por qué una factura no es PPD, sin afirmar que su «método de pago» es PUE cuando no es así.
    /// </summary>
    private static string NoEsPpd(Datos d, string tipo)
    {
        // Non-income comprobante types are explained by their type first, so a credit note is
        // never told it is PUE.
        switch (tipo)
        {
            case "E":
                return "es una nota de crédito (CFDI de egreso): el complemento de pago es para las facturas de venta PPD";
            case "T":
                return "es un comprobante de traslado y no una factura de venta: el complemento de pago es para las facturas PPD";
            case "P":
                return "es un comprobante de pago y no una factura de venta: el complemento de pago es para las facturas PPD";
            case "N":
                return "es un recibo de nómina y no una factura de venta: el complemento de pago es para las facturas PPD";
        }

        // The method is compared trimmed and upper-case, but the original text is echoed in the
        // last message so the reader sees the stored value.
        string m = (d.MetodoPago ?? string.Empty).Trim().ToUpperInvariant();
        // The global-invoice wording only applies when the method is PUE; a global invoice with
        // another method falls through to the general messages.
        if (d.EsGlobal && m == "PUE")
            return "es una factura global (público en general), que ampara ventas ya cobradas: es PUE, y una factura PUE nunca lleva complemento de pago";
        if (m == "PUE") return "es PUE (pago en una sola exhibición): ante el SAT quedó pagada al emitirse, y una factura PUE nunca lleva complemento de pago";
        if (m.Length == 0) return "no tiene guardado su método de pago (PUE o PPD), y «Complemento de pago (REP)» solo ofrece las PPD";
        return "su método de pago es «" + (d.MetodoPago ?? string.Empty).Trim() + "», y " + Pantalla + " solo ofrece las PPD";
    }

    private static string EstadoLargo(Datos d, Resultado r) => r.Estado switch
    {
        EstadoFiscalFactura.Timbrada => "timbrada",
        EstadoFiscalFactura.EnCancelacion => "timbrada, con la cancelación en proceso",
        EstadoFiscalFactura.Cancelada => (ComplementoVigente.Timbrado(d.Uuid) ? "cancelada ante el SAT" : "cancelada sin haberse timbrado")
            + (d.FechaCancelacion is { } f ? " el " + FormatoFechaDocumento.SoloFecha(f) : string.Empty),
        _ => "sin timbrar",
    };

    private static string EstadoCorto(EstadoFiscalFactura e) => e switch
    {
        EstadoFiscalFactura.Timbrada => "timbrada",
        EstadoFiscalFactura.EnCancelacion => "con la cancelación en proceso",
        EstadoFiscalFactura.Cancelada => "cancelada",
        _ => "sin timbrar",
    };

    private static string MetodoLargo(string? metodo)
    {
        string m = (metodo ?? string.Empty).Trim().ToUpperInvariant();
        return m switch
        {
            "PPD" => "PPD (pago en parcialidades o diferido)",
            "PUE" => "PUE (pago en una sola exhibición)",
            "" => "sin método de pago",
            _ => "método de pago «" + (metodo ?? string.Empty).Trim() + "»",
        };
    }

    private static string MetodoCorto(string? metodo)
    {
        string m = (metodo ?? string.Empty).Trim().ToUpperInvariant();
        return m.Length == 0 ? "sin método" : m;
    }

    private static string NombreTipo(string tipo, bool global) => tipo switch
    {
        "I" when !global => "La factura",
        "I" => "La factura global",
        "E" => "La nota de crédito",
        "T" => "El comprobante de traslado",
        "P" => "El comprobante de pago",
        "N" => "El recibo de nómina",
        _ => "El comprobante",
    };

    /// <summary>
    /// El tipo del comprobante para clasificar: la primera letra de <c>factura.tipo_comprobante</c> cuando
    /// viene, y si no, la serie —«NC…» es un egreso—; «I» en cualquier otro caso.
    /// </summary>
    public static string TipoResuelto(string? tipoComprobante, string? serie)
    {
        string claro = (tipoComprobante ?? string.Empty).Trim().ToUpperInvariant();
        // Only the first letter of the stored type is used, so a longer stored value still maps to
        // the one-letter codes used in the switches.
        if (claro.Length > 0) return claro[..1];
        // Only leading spaces are trimmed from the series; a series starting with «NC» in any case
        // is taken as an egreso.
        return (serie ?? string.Empty).TrimStart().ToUpperInvariant().StartsWith("NC", StringComparison.Ordinal)
            ? "E"
            : "I";
    }

    /// <summary>
    /// Blank documents fall back to «#» and the id, so every line and link has a visible label.
    /// </summary>
    private static string Doc(Datos d)
        => !string.IsNullOrWhiteSpace(d.Documento) ? d.Documento.Trim() : "#" + d.IdFactura.ToString(CultureInfo.InvariantCulture);

    private static string DocComplemento(Complemento c)
        => !string.IsNullOrWhiteSpace(c.Documento) ? c.Documento.Trim() : "#" + c.IdPagoCfdi.ToString(CultureInfo.InvariantCulture);

    /// <summary>Lo que una nota acredita a su factura en la cuenta y en la consulta.</summary>
    /// <remarks>
    /// Pasa por <c>FacturasClienteArbol.ImporteAbono</c>, el mismo criterio con el que se calcula el
    /// saldo del cliente, para que el asistente diga lo mismo que la cuenta.
    /// </remarks>
    public static decimal Acredita(Nota n)
        => FacturasClienteArbol.ImporteAbono(new AbonoFactura(0, TipoAbonoFactura.NotaCredito, n.IdFactura,
            n.Documento ?? string.Empty, n.Fecha, n.Importe, n.Uuid ?? string.Empty,
            false, null, false, string.Empty, string.Empty, null));

    private static string DocNota(Nota n)
        => !string.IsNullOrWhiteSpace(n.Documento) ? n.Documento.Trim() : "#" + n.IdFactura.ToString(CultureInfo.InvariantCulture);

    private static EnlaceSugerido EnlaceNota(Nota n, Datos d)
    {
        string doc = DocNota(n);
        return new EnlaceSugerido(DestinoEnlace.Factura, "Ver la nota de crédito " + doc,
            n.IdFactura, d.IdCliente, 0m, doc);
    }

    private static string FolioTicket(Ticket t)
        => !string.IsNullOrWhiteSpace(t.Folio) ? t.Folio.Trim() : "#" + t.IdVenta.ToString(CultureInfo.InvariantCulture);

    private static string NombreCliente(Datos d)
        => !string.IsNullOrWhiteSpace(d.Cliente) ? d.Cliente.Trim() : "#" + d.IdCliente.ToString(CultureInfo.InvariantCulture);

    private static EnlaceSugerido EnlaceComplemento(Complemento c, Datos d)
    {
        string doc = DocComplemento(c);
        return new EnlaceSugerido(DestinoEnlace.Complemento, "Ver el complemento " + doc,
            c.IdPagoCfdi, d.IdCliente, 0m, doc);
    }

    private static string Fecha(DateTime? f)
        => f is { } d ? " del " + FormatoFechaDocumento.SoloFecha(d) : string.Empty;

    private static string Mayuscula(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0], CultureInfo.InvariantCulture) + s[1..];

    /// <summary>
    /// Rounding away from zero at two decimals turns 0.005 into 0.01, matching cents as they are
    /// usually shown.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
