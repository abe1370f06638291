namespace IxriZo.Core.Contabilidad;

using System.Collections.Generic;
using System.Linq;

// Cobro a cuenta del cliente (cash-basis): en qué ventas se aplica y qué IVA se
// causa a medida que se cobra.
public static class CobroACuentaPlan
{
    // True si la póliza de cobro causa IVA: entra dinero, o el destino es
    // Pagos o uno de los de proveedores.
    public static bool PasaIvaACobrado(DestinoCobro? destino)
        => LibroCobroCliente.EntraDinero(destino) || destino is DestinoCobro.Pagos or DestinoCobro.ProveedoresExtranjeros or DestinoCobro.ProveedoresNacionales;

    // Reparte el cobro entre las ventas por fecha, tipo e id, y calcula el IVA
    // que causa cada aplicación.
    public static System.Collections.Generic.IReadOnlyList<AplicacionCobroACuenta> Repartir(decimal cobro, System.Collections.Generic.IEnumerable<VentaPendienteIva> ventas)
    {
        // Applications are returned in the order the sales were consumed, oldest first; an empty
        // list means nothing was applied.
        var lista = new System.Collections.Generic.List<AplicacionCobroACuenta>();
        // The payment is rounded to cents first, so a payment of 100.005 is applied as 100.01.
        var falta = System.Math.Round(cobro, 2, System.MidpointRounding.AwayFromZero);
        // A zero, negative or null input yields an empty plan rather than an error.
        if (falta <= 0m || ventas == null) return lista;
        // Tipo is compared ordinally and IdVenta breaks ties, so the same inputs always give the
        // same split, whatever the culture.
        foreach (var v in ventas.OrderBy(x => x.Fecha).ThenBy(x => x.Tipo, System.StringComparer.Ordinal).ThenBy(x => x.IdVenta))
        {
            if (falta <= 0m) break;
            var aplica = System.Math.Min(v.Pendiente, falta);
            // Sales already fully paid, or with a negative balance, are skipped without consuming
            // any of the payment.
            if (aplica <= 0m) continue;
            // The VAT is worked out from what was collected before, so partial payments across
            // several runs add up to the sale's VAT.
            var pedazos = PolizaCobroClientePlan.IvaQueSeCobra(v.Iva, v.Credito, v.CobradoAntes, aplica);
            lista.Add(new AplicacionCobroACuenta(v.IdVenta, aplica, pedazos, v.Tipo));
            falta = System.Math.Round(falta - aplica, 2);
        }
        return lista;
    }
}
