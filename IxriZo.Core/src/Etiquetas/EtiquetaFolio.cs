using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Etiquetas;

/// <summary>
/// Ayudantes para las etiquetas de nómina/credencial: asignación del folio
/// por etiqueta y resolución de la foto (propia primero, fallback a la del
/// empleado).
/// </summary>
public static class EtiquetaFolio
{
    /// <summary>
    /// Asigna un número de serie consecutivo a cada ficha de la cola
    /// (<see cref="EtiquetaDatos.Folio"/>), empezando en <paramref name="inicio"/>
    /// con el ancho <paramref name="digitos"/> (relleno con ceros a la izquierda;
    /// 0 = sin relleno). Devuelve copias con el Folio asignado; no modifica
    /// <paramref name="cola"/>.
    /// </summary>
    public static List<EtiquetaDatos> Asignar(IReadOnlyList<EtiquetaDatos> cola, long inicio, int digitos)
    {
        // Capacity is the input count, or zero for a null queue, which then returns an empty list.
        var salida = new List<EtiquetaDatos>(cola?.Count ?? 0);
        if (cola is null) return salida;

        // Negative starts are raised to zero, so a folio never has a minus sign.
        long numero = Math.Max(0, inicio);
        // The width is clamped to 0..18 to keep "D" formats valid for long; "D0" gives no padding,
        // e.g. start 7 with 4 digits gives "0007".
        string formato = "D" + Math.Clamp(digitos, 0, 18).ToString(CultureInfo.InvariantCulture);
        foreach (EtiquetaDatos fila in cola)
        {
            // A null row still takes a number, so the folios stay consecutive with the queue
            // positions.
            EtiquetaDatos copia = (fila ?? new EtiquetaDatos()).Clonar();
            copia.Folio = numero.ToString(formato, CultureInfo.InvariantCulture);
            salida.Add(copia);
            numero++;
        }
        return salida;
    }

    /// <summary>
    /// <c>true</c> si la plantilla usa el campo <see cref="EtiquetaCampo.Folio"/>
    /// -ya sea como campo directo o como origen de un código de barras/QR.
    /// </summary>
    public static bool UsaFolio(EtiquetaPlantilla? p)
        => p is not null
           && p.Dibujables().Any(e =>
               e.Campo == EtiquetaCampo.Folio
               || ((e.Campo is EtiquetaCampo.CodigoBarras or EtiquetaCampo.CodigoQR)
                   && e.OrigenCodigo == EtiquetaOrigenCodigo.Folio));

    /// <summary>
    /// <c>true</c> si la plantilla usa el campo <see cref="EtiquetaCampo.Vigencia"/>.
    /// </summary>
    public static bool UsaVigencia(EtiquetaPlantilla? p)
        => p is not null && p.Dibujables().Any(e => e.Campo == EtiquetaCampo.Vigencia);

    /// <summary>
    /// Resuelve la foto a imprimir: la propia de la etiqueta
    /// (<paramref name="propia"/>) gana; si no, la de referencia del
    /// empleado (fallback). Devuelve <c>null</c> si ninguna tiene bytes.
    /// </summary>
    public static byte[]? FotoDeUsuario(byte[]? propia, byte[]? empleado)
    {
        // An empty array counts as no photo, so an empty own photo falls back to the employee's
        // photo.
        if (propia is { Length: > 0 }) return propia;
        if (empleado is { Length: > 0 }) return empleado;
        return null;
    }
}
