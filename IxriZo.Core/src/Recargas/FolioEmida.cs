using System.Globalization;

namespace IxriZo.Core.Recargas;

/// <summary>
/// El siguiente folio de la serie numérica de las recargas, y lo que no se le permite decidir al que captura.
///
/// El proveedor contesta un folio repetido como duplicado y no hace la recarga, así que el folio nunca baja.
/// </summary>
public static class FolioEmida
{
    /// <summary>El tope del folio: nueve cifras.</summary>
    public const int Maximo = 999999999;

    /// <summary>
    /// El primer folio libre.
    ///
    /// El máximo entre lo guardado (o, si no hay, la semilla) y el mayor folio ya registrado, más uno. Al llegar al tope, la serie vuelve a empezar en 1.
    /// </summary>
    public static int Siguiente(int? guardado, int? semilla, int? mayorRegistrado)
    {
        // La semilla solo cuenta si está dentro del rango válido.
        var desDeEste = semilla is >= 0 and <= Maximo ? semilla.Value : 0;
        // A saved value wins over the seed even when it is 0 or outside the range; the registered
        // maximum counts only if it is between 1 and the cap.
        var desdeAqui = Math.Max(guardado ?? desDeEste, mayorRegistrado is > 0 and <= Maximo ? mayorRegistrado.Value : 0);
        // At the cap the series wraps to 1 instead of overflowing int; 999999998 yields 999999999,
        // then 1.
        return desdeAqui < Maximo
            ? desdeAqui + 1
            : 1;
    }

    /// <summary>
    /// ¿El que captura puede fijar el número que le sigue?
    ///
    /// Solo hacia arriba y dentro del rango válido: un folio más bajo que el siguiente actual se rechaza con el motivo para el cliente.
    /// </summary>
    public static AjusteFolioEmida AjusteManual(int solicitado, int siguienteActual)
    {
        // Asking for the current next folio is a no-op with no message, so the caller can tell
        // "nothing to do" from a rejection by the empty reason.
        if (solicitado == siguienteActual)
        {
            return new AjusteFolioEmida(false, 0, string.Empty);
        }
        // The range is checked before the downward rule, so out-of-range values get the range
        // message even when they are also lower.
        if (solicitado < 1 || solicitado > Maximo)
        {
            return new AjusteFolioEmida(false, 0, "El siguiente folio tiene que estar entre 1 y "
                + Maximo.ToString("#,##0", CultureInfo.InvariantCulture)
                + ".");
        }

        // Only an increase reaches the end; e.g. next 500, requested 800 stores 799 as last used.
        if (solicitado < siguienteActual)
        {
            return new AjusteFolioEmida(false, 0,
                $"El siguiente folio de recargas no puede bajar: esta terminal ya llegó al {(siguienteActual - 1).ToString(CultureInfo.InvariantCulture)}, así que el siguiente es el {siguienteActual.ToString(CultureInfo.InvariantCulture)}. "
                + "Un folio repetido el proveedor lo contesta como «duplicado» y la recarga no se hace. Solo se puede capturar un número mayor.");
        }

        // Se guarda como último usado el anterior, para que el siguiente sea justo el que se tecleó.
        return new AjusteFolioEmida(true, solicitado - 1, string.Empty);
    }
}

/// <summary>
/// Un ajuste manual del siguiente folio, tal como lo devuelve <c>FolioEmida.AjusteManual</c>: si aplica, el último folio que se da por usado,
/// y el motivo que se le dice al cliente, o ninguno si no aplica (ya es el que toca).
/// </summary>
public readonly record struct AjusteFolioEmida(bool Aplica, int UltimoUsado, string Motivo);
