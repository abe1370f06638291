namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Resumen de una pasada de contabilizacion por lote. Cada comprobante de un lote queda en uno
/// de los estados de <see cref="ResultadoRenglon"/>; aqui se calculan los recuentos.
/// </summary>
public sealed record ResumenLote(int Contabilizados, int YaEstaban, int Fallidos, int Omitidos, int PorContabilizar)
{
    /// <summary>Agrega una lista de renglones de resultado en el resumen correspondiente.</summary>
    public static ResumenLote De(IEnumerable<RenglonLote> renglones)
    {
        // A null list yields an all-zero summary instead of throwing.
        var l = (renglones ?? Enumerable.Empty<RenglonLote>()).ToList();
        // Negative document counts are clamped to zero, so a row reporting -3 adds nothing instead
        // of lowering the total; rows with a result outside the five states are never counted.
        int Suma(ResultadoRenglon r) => l.Where(x => x.Resultado == r).Sum(x => Math.Max(0, x.Documentos));
        return new ResumenLote(
            Contabilizados: Suma(ResultadoRenglon.Contabilizado),
            YaEstaban: Suma(ResultadoRenglon.YaEstaba),
            Fallidos: Suma(ResultadoRenglon.Fallido),
            Omitidos: Suma(ResultadoRenglon.Omitido),
            PorContabilizar: Suma(ResultadoRenglon.PorContabilizar));
    }

    /// <summary>Linea de resumen al cerrar la pasada.</summary>
    public string Texto()
    {
        // Any pending document switches the line to lead with the pending count, and the posted
        // count is then left out of the text.
        if (PorContabilizar > 0)
        {
            return $"Por contabilizar: {PorContabilizar} · ya estaban: {YaEstaban} · con error: {Fallidos} · omitidos: {Omitidos}.";
        }
        return $"Contabilizados: {Contabilizados} · ya estaban: {YaEstaban} · con error: {Fallidos} · omitidos: {Omitidos}.";
    }
}
