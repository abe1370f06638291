using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxriZo.Core.Cobranza;

/// <summary>
/// Cesión de la deuda de una factura: si quien debe es el receptor de la factura y no el cliente
/// de la venta, el saldo vivo del documento se mueve de la cuenta del cliente de la venta a la
/// del receptor, por el monto que el documento aún debe y ni un centavo más.
///
/// Esta clase sólo PLANEA los asientos (un abono a quien deja de deber y un cargo a quien asume
/// la deuda, con la misma referencia). No toca la base de datos.
/// </summary>
public static class CesionDeudaPlan
{
    /// <summary>
    /// Prefijo de la referencia con la que viaja el saldo cedido: 'CES-' + el id de la factura cedida.
    /// </summary>
    public const string PrefijoReferencia = "CES-";

    /// <summary>
    /// The reference is built with the invariant culture so the same invoice always yields the same
    /// text, e.g. invoice 42 gives "CES-42". Cession and reversal share it.
    /// </summary>
    public static string ReferenciaDe(int idFactura) => PrefijoReferencia + idFactura.ToString(CultureInfo.InvariantCulture);

    /// <param name="deudor">
    /// A quién le toca la deuda. Lo decide quien llama; no se adivina aquí.
    /// </param>
    public static Plan Planear(int idFactura, int idClienteVenta, int idClienteReceptor,
                               decimal saldoVivoDocumento, decimal yaCedido, Deudor deudor,
                               Operacion operacion = Operacion.Ceder)
    {
        var asientos = new List<Asiento>(2);
        var omitidos = new List<Omitida>(1);

        // Checks run in a fixed order, and the first failure returns with a single reason and no
        // entries.
        if (idFactura <= 0) { omitidos.Add(new Omitida(Omision.SinFactura)); return new Plan(asientos, omitidos); }

        // A zero sale customer is read as a direct invoice with no sale (SinVenta); only a
        // negative one is reported as an unresolved customer.
        if (idClienteVenta <= 0) { omitidos.Add(new Omitida(idClienteVenta == 0 ? Omision.SinVenta : Omision.SinClienteDeLaVenta)); return new Plan(asientos, omitidos); }
        if (idClienteReceptor <= 0) { omitidos.Add(new Omitida(Omision.SinReceptor)); return new Plan(asientos, omitidos); }
        if (idClienteVenta == idClienteReceptor) { omitidos.Add(new Omitida(Omision.MismoCliente)); return new Plan(asientos, omitidos); }

        var referencia = ReferenciaDe(idFactura);

        // Cuánto ya se cedió de este documento; 0 si nunca.
        var yaMovido = yaCedido > 0m ? yaCedido : 0m;

        // The reversal does not check the deudor and does not read the document balance; it only
        // needs a recorded cession.
        if (operacion == Operacion.Revertir)
        {
            // El monto se lee de lo cedido, no del documento: si entre una cesión y su reversa
            // se abonó a la factura, el documento ya no vale lo que se movió.
            if (yaMovido <= 0m) { omitidos.Add(new Omitida(Omision.NoHabiaCesion)); return new Plan(asientos, omitidos); }

            // The reversal credits the receiver and charges the sale customer again, the mirror
            // image of the cession, for the same amount.
            asientos.Add(new Asiento(idClienteReceptor, esCargo: false, yaMovido, referencia,
                "Reversa de cesion de la factura " + idFactura.ToString(CultureInfo.InvariantCulture)
                + ": la deuda regresa al cliente " + idClienteVenta.ToString(CultureInfo.InvariantCulture)));

            asientos.Add(new Asiento(idClienteVenta, esCargo: true, yaMovido, referencia,
                "Reversa de cesion de la factura " + idFactura.ToString(CultureInfo.InvariantCulture)
                + ": la deuda vuelve a este cliente"));

            return new Plan(asientos, omitidos);
        }

        // Si la deuda sigue siendo del cliente de la venta, no hay nada que mover.
        if (deudor == Deudor.ClienteDeLaVenta) { omitidos.Add(new Omitida(Omision.DeudorEsElDeLaVenta)); return new Plan(asientos, omitidos); }

        // Una factura ya cedida no se vuelve a ceder.
        if (yaMovido > 0m) { omitidos.Add(new Omitida(Omision.YaCedida)); return new Plan(asientos, omitidos); }

        // El saldo se lee del documento y no de una cifra escrita por quien llama.
        // Entre que se abrió el aviso y se confirmó, la factura pudo recibir un abono.
        var saldo = Math.Round(saldoVivoDocumento, 2, MidpointRounding.AwayFromZero);
        // A cession of 0.004 rounds to 0 and is omitted, so no zero-amount entries are ever
        // created.
        if (saldo <= 0m) { omitidos.Add(new Omitida(Omision.SinSaldoQueCeder)); return new Plan(asientos, omitidos); }

        // The credit to the customer who stops owing and the charge to the one who takes on the
        // debt are always for the same amount, so NetoSobreElSistema stays at 0.
        asientos.Add(new Asiento(idClienteVenta, esCargo: false, saldo, referencia,
            "Cesion de la factura " + idFactura.ToString(CultureInfo.InvariantCulture)
            + ": la deuda pasa al cliente " + idClienteReceptor.ToString(CultureInfo.InvariantCulture)));

        asientos.Add(new Asiento(idClienteReceptor, esCargo: true, saldo, referencia,
            "Cesion de la factura " + idFactura.ToString(CultureInfo.InvariantCulture)
            + ": asume la deuda del cliente " + idClienteVenta.ToString(CultureInfo.InvariantCulture)));

        return new Plan(asientos, omitidos);
    }

    /// <summary>
    /// Regulariza una factura cuyo saldo quedó asentado en la cuenta de otro cliente: mueve el neto
    /// que acumuló ese otro cliente a la cuenta del deudor.
    /// </summary>
    public static Plan PlanearRegularizacion(int idFactura, int idClienteDeudor, int idClienteOtro, decimal netoDelOtro)
    {
        var asientos = new List<Asiento>(2);
        var omitidos = new List<Omitida>(1);

        // The deudor checks come before the otro checks, so when both ids are invalid the reason
        // reported is SinClienteDeLaVenta.
        if (idFactura <= 0) { omitidos.Add(new Omitida(Omision.SinFactura)); return new Plan(asientos, omitidos); }
        if (idClienteDeudor <= 0 || idClienteOtro <= 0)
        {
            omitidos.Add(new Omitida(idClienteDeudor <= 0 ? Omision.SinClienteDeLaVenta : Omision.SinReceptor));
            return new Plan(asientos, omitidos);
        }
        if (idClienteDeudor == idClienteOtro) { omitidos.Add(new Omitida(Omision.MismoCliente)); return new Plan(asientos, omitidos); }

        return MoverNetoAlDeudor(ReferenciaDe(idFactura), idClienteDeudor, idClienteOtro, netoDelOtro,
            "Regularizacion de la factura " + idFactura.ToString(CultureInfo.InvariantCulture)
            + ": este documento es del cliente " + idClienteDeudor.ToString(CultureInfo.InvariantCulture),
            "Regularizacion de la factura " + idFactura.ToString(CultureInfo.InvariantCulture)
            + ": este documento estaba asentado al cliente " + idClienteOtro.ToString(CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// A net of 0 is reported as YaCedida. Example: the other customer built up +150.00 of charges,
    /// so they get a 150.00 credit and the debtor a 150.00 charge. A net of -150.00 gives the
    /// opposite directions.
    /// </summary>
    public static Plan MoverNetoAlDeudor(string referencia, int idClienteDeudor, int idClienteOtro, decimal netoDelOtro, string explicacionOtro, string explicacionDeudor)
    {
        var asientos = new List<Asiento>(2);
        var omitidos = new List<Omitida>(1);
        var neto = Math.Round(netoDelOtro, 2, MidpointRounding.AwayFromZero);
        if (neto == 0m) { omitidos.Add(new Omitida(Omision.YaCedida)); return new Plan(asientos, omitidos); }
        var monto = Math.Abs(neto);
        // Lo del otro va en el sentido contrario al que lo acumuló: al anularlo.
        bool otroEsCargo = neto < 0m;
        asientos.Add(new Asiento(idClienteOtro, esCargo: otroEsCargo, monto, referencia, explicacionOtro));
        asientos.Add(new Asiento(idClienteDeudor, esCargo: !otroEsCargo, monto, referencia, explicacionDeudor));
        return new Plan(asientos, omitidos);
    }

    /// <summary>Por qué no se mueve nada. La pantalla lo muestra y no inventa uno aparte.</summary>
    public static string DescribirOmision(Omision motivo) => motivo switch
    {
        Omision.SinFactura => "no hay factura a la cual ligar el movimiento",
        Omision.SinVenta => "la factura no ampara una venta (factura directa): no hay deuda de otro que mover",
        Omision.SinClienteDeLaVenta => "no se pudo resolver el cliente del ticket",
        Omision.SinReceptor => "no se pudo resolver el receptor de la factura",
        Omision.MismoCliente => "el receptor de la factura es el mismo cliente del ticket",
        Omision.DeudorEsElDeLaVenta => "la deuda sigue siendo del cliente del ticket (la factura solo cambio de receptor fiscal)",
        Omision.SinSaldoQueCeder => "el documento ya no debe nada",
        Omision.YaCedida => "la cesion de esta factura ya esta registrada",
        Omision.NoHabiaCesion => "esta factura no tiene una cesion registrada que revertir",
        _ => "motivo no clasificado",
    };
    public sealed class Asiento
    {
        public Asiento(int idCliente, bool esCargo, decimal monto, string referencia, string observaciones)
        {
            IdCliente = idCliente;
            EsCargo = esCargo;
            Monto = monto;
            Referencia = referencia ?? string.Empty;
            Observaciones = observaciones ?? string.Empty;
        }

        public int IdCliente { get; }

        /// <summary>true = genera deuda (cargo); false = la liquida como abono.</summary>
        public bool EsCargo { get; }

        public decimal Monto { get; }
        public string Referencia { get; }
        public string Observaciones { get; }
    }

    public sealed class Omitida
    {
        public Omitida(Omision motivo) => Motivo = motivo;
        public Omision Motivo { get; }
    }

    /// <summary>
    /// Null lists become empty ones, so consumers can iterate without null checks.
    /// </summary>
    public sealed class Plan
    {
        public Plan(IReadOnlyList<Asiento> asientos, IReadOnlyList<Omitida> omitidos)
        {
            Asientos = asientos ?? Array.Empty<Asiento>();
            Omitidos = omitidos ?? Array.Empty<Omitida>();
        }

        public IReadOnlyList<Asiento> Asientos { get; }
        public IReadOnlyList<Omitida> Omitidos { get; }

        /// <summary>Suma de los cargos del plan: cuánto se le carga a quien asume la deuda.</summary>
        public decimal MontoMovido
        {
            get
            {
                var suma = 0m;
                // Only charges are counted, which in a two-entry plan is the amount moved; credits
                // do not add to it.
                foreach (var a in Asientos) if (a.EsCargo) suma += a.Monto;
                return suma;
            }
        }

        /// <summary>
        /// Cargos menos abonos del plan.
        /// </summary>
        public decimal NetoSobreElSistema
        {
            get
            {
                var neto = 0m;
                foreach (var a in Asientos) neto += a.EsCargo ? a.Monto : -a.Monto;
                return neto;
            }
        }

        public bool SinCambios => Asientos.Count == 0;
        /// <summary>
        /// Null when nothing was omitted; every planner here records at most one reason.
        /// </summary>
        public Omision? PrimerMotivo => Omitidos.Count > 0 ? Omitidos[0].Motivo : (Omision?)null;
    }

    /// <summary>Quién debe el saldo cedido: el dueño del ticket o el receptor de la factura.</summary>
    public enum Deudor { ClienteDeLaVenta, ReceptorDeLaFactura }

    public enum Operacion { Ceder, Revertir }

    public enum Omision
    {
        SinFactura,
        SinVenta,
        SinClienteDeLaVenta,
        SinReceptor,
        MismoCliente,
        DeudorEsElDeLaVenta,
        SinSaldoQueCeder,
        YaCedida,
        NoHabiaCesion,
    }
}
