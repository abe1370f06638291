namespace IxriZo.Core.Ventas;

using System;
using System.Collections.Generic;
using System.Globalization;
using IxriZo.Core.Cobranza;

/// <summary>
/// Reasignar un documento del mostrador a OTRO cliente: cuando el operador se equivoca y la nota es de otro cliente, no basta con cambiarle el
/// cliente al comprobante — la cuenta por cobrar y los puntos tambien tienen que moverse, o se quedan huerfanos con el cliente viejo.
///
/// El movimiento del saldo de un cliente a otro se arma con <see cref="CesionDeudaPlan"/>: se cancela la deuda del anterior y se carga al nuevo.
///
/// <para><b>Alcance.</b> <see cref="Alcance.DocumentoCompleto"/> pone el documento a nombre del otro cliente (deuda y puntos);
/// <see cref="Alcance.SoloCobranza"/> solo cede la cuenta por cobrar y deja el comprobante a nombre de quien compro.</para>
///
/// <para><b>Facturas.</b> Un CFDI timbrado y vigente no se puede cambiar de receptor: el documento completo no se reasigna y solo queda ceder la
/// cobranza. Las facturas sin timbrar se actualizan; las canceladas se quedan a nombre del anterior.</para>
/// </summary>
public static class ReasignacionClientePlan
{
    /// <summary>Prefijo de la REFERENCIA con la que queda marcado lo que se movio de un documento.</summary>
    public const string PrefijoVenta = "REA-V";
    /// <summary>
    /// Cotizaciones get their own prefix so a sale and a quote with the same number never share a
    /// reference: "REA-C" plus 12 is "REA-C12", the sale is "REA-V12".
    /// </summary>
    public const string PrefijoCotizacion = "REA-C";

    /// <summary>La referencia de lo que se mueve para un documento. El par (<paramref name="tipo"/>, <paramref name="idDocumento"/>) es la llave de negocio.</summary>
    public static string ReferenciaDe(TipoDocumento tipo, int idDocumento)
        => (tipo == TipoDocumento.Cotizacion ? PrefijoCotizacion : PrefijoVenta)
           + idDocumento.ToString(CultureInfo.InvariantCulture);

    /// <summary>El documento a reasignar. Una venta y una cotizacion pueden compartir numero: el tipo los distingue.</summary>
    public sealed class Documento
    {
        /// <summary>
        /// Id alone does not identify the document; it is only unique together with Tipo.
        /// </summary>
        public int Id { get; init; }
        public TipoDocumento Tipo { get; init; }
        /// <summary>El cliente que aparece ahora en el documento.</summary>
        public int IdClienteActual { get; init; }
        /// <summary>Lo que ese cliente debe del documento. 0 si ahi no hay deuda.</summary>
        public decimal NetoDelClienteActual { get; init; }
        /// <summary>Facturas timbradas y vigentes: traen al SAT, y un CFDI vigente NO se puede cambiar de receptor — hay que cancelar y refacturar.</summary>
        public int FacturasTimbradasVigentes { get; init; }
        /// <summary>Facturas timbradas y ya canceladas: se conservan tal cual, a nombre del cliente anterior.</summary>
        public int FacturasTimbradasCanceladas { get; init; }
        /// <summary>Facturas sin timbrar: el reasignador les actualiza el receptor antes de timbrar.</summary>
        public int FacturasPendientes { get; init; }
        public bool Cancelado { get; init; }
        /// <summary>Puntos ya sumados por este documento.</summary>
        public decimal PuntosDelDocumento { get; init; }
        /// <summary>Saldo de puntos del cliente anterior en este instante.</summary>
        public decimal PuntosSaldoActual { get; init; }
        /// <summary>Monedero que pago parte del documento. Es un saldo que salio de una cuenta CONCRETA por un cobro concreto: moverlo crearia credito que nadie le dio. No se reasigna; solo se le avisa al operador.</summary>
        public bool PagadoConMonedero { get; init; }
    }

    /// <summary>
    /// ReferenciaDe picks the sale prefix for anything that is not Cotizacion, so a new value here
    /// would be marked as a sale.
    /// </summary>
    public enum TipoDocumento { Venta, Cotizacion }

    /// <summary>Alcance de la reasignacion. <c>DocumentoCompleto</c> mueve deuda y receptor; <c>SoloCobranza</c> cede la cuenta por cobrar sin tocar el comprobante.</summary>
    public enum Alcance
    {
        /// <summary>El documento se pone a nombre del otro cliente: deuda y puntos. El default.</summary>
        DocumentoCompleto = 0,
        /// <summary>El otro cliente PAGA lo que se debe por este documento. La venta y su factura SE QUEDAN a nombre de quien compro: un comprobante ya timbrado no admite otro receptor.</summary>
        SoloCobranza = 1,
    }

    /// <summary>Por que no se puede (cada uno con una salida distinta). Su texto lo da <see cref="Describir(Impedimento)"/>.</summary>
    public enum Impedimento { SinDocumento, SinClienteActual, SinClienteDestino, MismoCliente, ClienteDestinoInactivo, DocumentoTimbrado, CotizacionSinCobranza }

    /// <summary>Lo que pasa con el documento aunque todo lo demas salga bien. Su texto lo da <see cref="Describir(Aviso)"/>.</summary>
    public enum Aviso { FacturasCanceladasANombreDelAnterior, FacturaPendienteSeActualiza, DocumentoCancelado, PagoConMonederoNoSeMueve, PuntosInsuficientesDelAnterior, SinSaldoQueMover, SoloSeMueveLaCobranza }

    /// <summary>El plan. No toca nada.</summary>
    public sealed class Plan
    {
        public Plan(Impedimento? impedimento, IReadOnlyList<Aviso> avisos, IReadOnlyList<CesionDeudaPlan.Asiento> asientos,
            decimal puntosAMover, bool cambiaClienteDelDocumento, bool actualizaReceptorPendiente)
        {
            Impedimento = impedimento;
            // Null lists become empty arrays, so Tiene, SaldoAMover and NetoSobreElSistema can
            // iterate without null checks.
            Avisos = avisos ?? Array.Empty<Aviso>();
            Asientos = asientos ?? Array.Empty<CesionDeudaPlan.Asiento>();
            PuntosAMover = puntosAMover;
            CambiaClienteDelDocumento = cambiaClienteDelDocumento;
            ActualizaReceptorPendiente = actualizaReceptorPendiente;
        }

        /// <summary>Impedimento, o <c>null</c> si se puede hacer.</summary>
        public Impedimento? Impedimento { get; }
        public IReadOnlyList<Aviso> Avisos { get; }
        /// <summary>Movimientos de saldo entre los dos clientes, marcados con la referencia <see cref="ReferenciaDe"/>.</summary>
        public IReadOnlyList<CesionDeudaPlan.Asiento> Asientos { get; }
        /// <summary>Puntos que se le bajan al cliente anterior y se le ponen al nuevo. 0 si no aplica.</summary>
        public decimal PuntosAMover { get; }
        /// <summary>Si el receptor de los comprobantes CAMBIA.</summary>
        public bool CambiaClienteDelDocumento { get; }
        /// <summary>Si quedan facturas sin timbrar a las que se les actualiza el receptor.</summary>
        public bool ActualizaReceptorPendiente { get; }

        /// <summary>
        /// Avisos and asientos are only meaningful when this is true; a rejected plan carries none
        /// and moves zero points.
        /// </summary>
        public bool SePuede => Impedimento == null;
        public bool Tiene(Aviso aviso)
        {
            foreach (var a in Avisos) if (a == aviso) return true;
            return false;
        }

        /// <summary>Monto que se mueve entre los dos clientes (sale del anterior, entra al nuevo).</summary>
        public decimal SaldoAMover
        {
            get
            {
                decimal s = 0m;
                // Only charges are summed, because each moved amount appears once as a charge to
                // one client and once as a credit to the other; adding both would double it.
                foreach (var a in Asientos) if (a.EsCargo) s += a.Monto;
                return s;
            }
        }

        /// <summary>Lo que la reasignacion le cambia a la deuda total del sistema: los cargos suman y los abonos restan.</summary>
        public decimal NetoSobreElSistema
        {
            get
            {
                decimal n = 0m;
                // For a plain transfer the charge and credit should cancel, so this is expected to
                // be 0; any other value means the move changed total debt.
                foreach (var a in Asientos) n += a.EsCargo ? a.Monto : -a.Monto;
                return n;
            }
        }
    }

    /// <summary>Arma el plan para poner el documento (o solo su cobranza) a nombre de <paramref name="idClienteDestino"/>.</summary>
    public static Plan Planear(Documento doc, int idClienteDestino, Alcance alcance, bool destinoActivo = true)
    {
        // Every rejection returns an empty plan, so a caller that ignores SePuede still moves
        // nothing and changes no receptor.
        Plan Rechazo(Impedimento motivo) => new Plan(motivo, Array.Empty<Aviso>(), Array.Empty<CesionDeudaPlan.Asiento>(), 0m, false, false);

        var avisos = new List<Aviso>();

        // Checks run in this order and the first failure wins: a missing document is reported
        // before a missing client, and a same-client choice before an inactive destination.
        if (doc is null || doc.Id <= 0) return Rechazo(Impedimento.SinDocumento);
        if (doc.IdClienteActual <= 0) return Rechazo(Impedimento.SinClienteActual);
        if (idClienteDestino <= 0) return Rechazo(Impedimento.SinClienteDestino);
        if (idClienteDestino == doc.IdClienteActual) return Rechazo(Impedimento.MismoCliente);
        // The destination state comes from the caller; it defaults to active, so omitting it skips
        // this check.
        if (!destinoActivo) return Rechazo(Impedimento.ClienteDestinoInactivo);
        // Una cotizacion NO tiene cuenta por cobrar: no hay cobranza que ceder.
        if (doc.Tipo == TipoDocumento.Cotizacion && alcance == Alcance.SoloCobranza) return Rechazo(Impedimento.CotizacionSinCobranza);
        // CFDI timbrado y vigente: receptor ya enviado al SAT. Cambiarlo sin cancelar deja una factura que no corresponde a la venta — solo cederle la cobranza.
        if (alcance == Alcance.DocumentoCompleto && doc.FacturasTimbradasVigentes > 0)
            return Rechazo(Impedimento.DocumentoTimbrado);

        // Warnings are only collected after every impediment has passed, so a rejected plan never
        // has warnings.
        if (alcance == Alcance.SoloCobranza) avisos.Add(Aviso.SoloSeMueveLaCobranza);
        if (alcance == Alcance.DocumentoCompleto && doc.FacturasTimbradasCanceladas > 0)
            avisos.Add(Aviso.FacturasCanceladasANombreDelAnterior);
        // Pending invoices are only updated when the receptor changes; with SoloCobranza they stay
        // with the buyer, so no warning and no update flag.
        bool quedanPendientes = alcance == Alcance.DocumentoCompleto && doc.FacturasPendientes > 0;
        if (quedanPendientes) avisos.Add(Aviso.FacturaPendienteSeActualiza);
        if (doc.Cancelado) avisos.Add(Aviso.DocumentoCancelado);
        if (doc.PagadoConMonedero) avisos.Add(Aviso.PagoConMonederoNoSeMueve);

        // Solo una venta tiene deuda que mover; el movimiento lo arma la cesion de deuda.
        IReadOnlyList<CesionDeudaPlan.Asiento> asientos = Array.Empty<CesionDeudaPlan.Asiento>();
        // Quotes produce no entries, so they always end up with the SinSaldoQueMover warning.
        if (doc.Tipo == TipoDocumento.Venta)
        {
            // The marker is built from the type and id so the entries of one reassignment can be
            // found again by that business key.
            string marca = ReferenciaDe(doc.Tipo, doc.Id);
            string quien = alcance == Alcance.SoloCobranza ? "Cesion de la cobranza" : "Reasignacion";
            asientos = CesionDeudaPlan.MoverNetoAlDeudor(marca, idClienteDestino, doc.IdClienteActual, doc.NetoDelClienteActual,
                $"{quien} del documento {doc.Id}: la cuenta pasa al cliente {idClienteDestino}",
                $"{quien} del documento {doc.Id}: la cuenta venia del cliente {doc.IdClienteActual}").Asientos;
        }
        // Cancelled sales and sales with zero balance also land here, along with quotes.
        if (asientos.Count == 0) avisos.Add(Aviso.SinSaldoQueMover);

        decimal puntos = 0m;
        if (alcance == Alcance.DocumentoCompleto && doc.Tipo == TipoDocumento.Venta)
        {
            // Negative document points count as 0; rounding to 2 matches the rounding of the
            // balance check below.
            puntos = Math.Round(Math.Max(0m, doc.PuntosDelDocumento), 2, MidpointRounding.AwayFromZero);
            // Only the balance the old client still has can be moved: document 50.00 with balance
            // 30.004 moves 30.00 and adds a warning; a negative balance moves 0.
            if (puntos > 0m && doc.PuntosSaldoActual < puntos)
            {
                puntos = Math.Max(0m, Math.Round(doc.PuntosSaldoActual, 2, MidpointRounding.AwayFromZero));
                avisos.Add(Aviso.PuntosInsuficientesDelAnterior);
            }
        }

        // The receptor changes exactly for DocumentoCompleto, which is the same condition that
        // gates points and pending invoices.
        return new Plan(null, avisos, asientos, puntos, alcance == Alcance.DocumentoCompleto, quedanPendientes);
    }

    /// <summary>Texto de cada motivo de impedimento. Una causa nueva del enum necesita su linea aqui.</summary>
    public static string Describir(Impedimento motivo) => motivo switch
    {
        Impedimento.SinDocumento => "no hay documento seleccionado",
        Impedimento.SinClienteActual => "no se pudo resolver el cliente actual del documento",
        Impedimento.SinClienteDestino => "falta elegir el cliente al que se le va a poner",
        Impedimento.MismoCliente => "el documento ya esta a nombre de ese cliente",
        Impedimento.ClienteDestinoInactivo => "el cliente elegido esta dado de baja",
        Impedimento.DocumentoTimbrado => "el documento tiene una factura TIMBRADA y vigente: el receptor ya salio al SAT. Para cambiarlo hay que cancelar el CFDI y volver a facturar; si lo que se quiere es que otro pague la cuenta, se cede la COBRANZA sin tocar el comprobante",
        Impedimento.CotizacionSinCobranza => "una cotizacion no tiene cuenta por cobrar que ceder",
        _ => "motivo no clasificado"
    };

    /// <summary>Texto de cada aviso — vale el resguardo de <see cref="Describir(Impedimento)"/>.</summary>
    public static string Describir(Aviso aviso) => aviso switch
    {
        Aviso.FacturasCanceladasANombreDelAnterior => "este documento tuvo facturas timbradas (ya canceladas) a nombre del cliente anterior",
        Aviso.FacturaPendienteSeActualiza => "tiene una factura sin timbrar: su receptor se actualiza con el cambio",
        Aviso.DocumentoCancelado => "el documento esta cancelado: no hay cuenta por cobrar que mover",
        Aviso.PagoConMonederoNoSeMueve => "se pago con saldo de monedero: ese saldo salio de una cuenta concreta y NO se reasigna",
        Aviso.PuntosInsuficientesDelAnterior => "al cliente anterior ya no le quedan todos los puntos de este documento: se le quita lo que tiene",
        Aviso.SinSaldoQueMover => "el documento no debe nada: no se mueve ningun saldo",
        Aviso.SoloSeMueveLaCobranza => "solo se mueve la cuenta por cobrar: el documento y su factura se quedan a nombre de quien compro",
        _ => "aviso no clasificado"
    };
}
