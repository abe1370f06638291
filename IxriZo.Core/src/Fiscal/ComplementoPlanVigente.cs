namespace IxriZo.Core.Fiscal;

/// <summary>
/// Compara el complemento que vio el usuario con el que se vuelve a calcular bajo el candado: si
/// cambió algo (otro pago amparó una de las facturas mientras tanto), no se escribe.
/// </summary>
public static class ComplementoPlanVigente
{
    /// <summary>null si los dos planes coinciden; si no, el motivo para el usuario.</summary>
    public static string? Diferencia(ComplementoPagoPlan.Plan visto, ComplementoPagoPlan.Plan fresco)
    {
        const string Revise = " Vuelva a revisar el complemento antes de timbrarlo.";
        if (visto.Pagos.Count != fresco.Pagos.Count)
            return "Mientras se preparaba el complemento cambió lo que se puede amparar: ahora quedan "
                   + fresco.Pagos.Count + " pago(s) y se vieron " + visto.Pagos.Count + "." + Revise;
        for (var i = 0; i < visto.Pagos.Count; i++)
        {
            var a = visto.Pagos[i].Documentos;
            var b = fresco.Pagos[i].Documentos;
            if (a.Count != b.Count)
                return $"Mientras se preparaba el complemento cambiaron las facturas del pago {visto.Pagos[i].Orden}." + Revise;
            for (var j = 0; j < a.Count; j++)
            {
                if (a[j].IdFactura != b[j].IdFactura || a[j].NumParcialidad != b[j].NumParcialidad
                    || a[j].ImpSaldoAnt != b[j].ImpSaldoAnt || a[j].ImpPagado != b[j].ImpPagado)
                    return $"Mientras se preparaba el complemento cambió el saldo de la factura {b[j].Uuid}: "
                           + $"se vio {a[j].ImpSaldoAnt:N2} y ahora es {b[j].ImpSaldoAnt:N2}." + Revise;
            }
        }
        return null;
    }
}
