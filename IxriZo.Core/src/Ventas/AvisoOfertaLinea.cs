using IxriZo.Core.Impresion;

namespace IxriZo.Core.Ventas;

/// <summary>
/// El aviso de oferta de una partida: si hay algo que mostrar y el texto que se muestra.
/// </summary>
public readonly record struct AvisoLinea(bool Hay, string Texto);

/// <summary>
/// De qué oferta viene una partida del carrito, y cuánto ahorró el cliente en ese renglón.
///
/// <para>
/// <b>Por qué el nombre de la oferta vive en la línea.</b> <see cref="LineaDeVenta"/> no guarda ningún vínculo con la promoción
/// que la bajó (<c>Precio = PrecioBase - Descuento</c>). Así que en el momento en que
/// <see cref="IxriZo.Core.Promociones.ResolvedorDePromociones.Resolver"/> eligió, se copia el nombre del GANADOR a la línea — y el
/// aviso de inmediato no tiene que volver a buscar: lee el estado que ya construyó.
/// </para>
///
/// <para>
/// <b>Por qué reusa <see cref="AhorroTicket"/>.</b> El renglón del ticket ya imprime el ahorro cuando la promoción pasa su umbral;
/// el aviso confirma LO MISMO, así que tiene que usar el mismo cálculo. La única diferencia es el aviso de REGALO, que no es un
/// descuento sino «se lo llevas gratis», y allí el ahorro del renglón no aplica.
/// </para>
/// </summary>
public static class AvisoOfertaLinea
{
    /// <summary>
    /// El aviso de una partida. Puro: el orquestador le pasa lo que ya tiene en la mano.
    /// <para>
    /// Con <paramref name="activo"/> apagado no se muestra nada: el aviso solo prende cuando quien llama lo habilita.
    /// </para>
    /// </summary>
    public static AvisoLinea Componer(bool activo, string nombreOferta, decimal cantidad, decimal precioAnaquel, decimal importeCobrado, bool esRegalo = false)
    {
        // The switch is checked first, so a disabled notice never trims the name or computes the
        // saving.
        if (!activo)
        {
            return new AvisoLinea(false, string.Empty);
        }

        // A null or whitespace-only name counts as having no promotion, so the line shows nothing
        // instead of "Se aplicó: .".
        var nombre = (nombreOferta ?? string.Empty).Trim();
        if (nombre.Length == 0)
        {
            return new AvisoLinea(false, string.Empty);
        }

        // La ley del regalo: el renglón está en CERO y el cliente lo ve ahí mismo — el ahorro no es «cuánto se descontó», ES el
        // artículo entero. Repetir «ahorro X%» debajo de un regalo sería contar dos veces la misma cosa.
        if (esRegalo)
        {
            // A gift returns before AhorroTicket is called, so a line charged at zero never prints
            // a percentage saving.
            return new AvisoLinea(true, nombre + ": partida de REGALO, no se cobra.");
        }

        // The line goes in alone with a second argument of 0m, so the threshold and the percentage
        // are decided exactly as for the receipt line. The false flag marks the line as not a
        // gift, which this branch has already ruled out.
        var ahorro = AhorroTicket.Calcular(new[] { new LineaAhorro(cantidad, precioAnaquel, importeCobrado, false) }, 0m);

        // Both conditions are checked because a saving can pass the threshold at zero or fall
        // below the threshold while still being positive. Either way, only the promotion name is
        // shown.
        if (!ahorro.SeImprime || ahorro.Ahorro <= 0m)
        {
            // Hay oferta ganadora pero la línea no baja precio por ella (paquete que no alcanza bajada, promo por días fuera de
            // rango): se dice de QUÉ oferta viene la partida hayan o no ahorrado por ella.
            return new AvisoLinea(true, "Se aplicó: " + nombre + ".");
        }

        // N2 and N0 use the current culture, so the separators follow the register's locale,
        // unlike the receipt amounts in CancelacionCompleta.
        return new AvisoLinea(true, $"Se aplicó: {nombre}. Ahorro {ahorro.Ahorro:N2} ({ahorro.Porcentaje:N0} %).");
    }
}
