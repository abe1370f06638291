using System.Globalization;

namespace IxriZo.Core.Configuracion;

/// <summary>
/// Compara la hora con la que fecha la base de datos con la hora de esta caja y redacta el aviso de arranque
/// cuando no coinciden. Solo lee y avisa: no cambia la base ni la configuración.
/// </summary>
public static class HoraCajaBase
{
    /// <summary>
    /// Diferencias horarias de «Servidor Azure» que ofrece el combo de Configuración → Generales, en horas.
    /// </summary>
    public static readonly IReadOnlyList<int> DiferenciasAzure = [0, -4, -5, -6, -7, -8];

    /// <summary>Para qué sirve, como se lee en el aviso.</summary>
    public const string Consecuencia = "El corte, los estados de cuenta y los reportes por día pueden asignar operaciones al día que no es.";

    public const string Titulo = "La hora de esta caja no coincide con la de la base de datos";

    /// <summary>Qué resultó de la comparación: cada caso muestra un aviso distinto.</summary>
    public enum Caso
    {
        /// <summary>No se leyó la base (no había conexión); nada que decir.</summary>
        SinLeer,
        /// <summary>Caja sin base de datos (modo local): no hay hora que comparar.</summary>
        ModoLocal,
        /// <summary>Fechan con la misma hora en la zona de esta caja: nada que decir.</summary>
        Coinciden,
        /// <summary>El servidor va en UTC y a esta caja no se le resta la diferencia: falta marcar «Servidor Azure».</summary>
        FaltaServidorAzure,
        /// <summary>«Servidor Azure» marcado y el servidor ya va en la hora local: la resta corre dos veces.</summary>
        SobraServidorAzure,
        /// <summary>Lo que fecha esta caja es otra hora: falta decir en qué zona va la tienda.</summary>
        ZonaDistinta
    }

    /// <summary>
    /// Qué decir al iniciar.
    /// </summary>
    /// <param name="minutosServidor">
    /// Hora de la base en minutos del día. Null = no hubo conexión: no se dice nada.
    /// </param>
    /// <param name="azureEncendido">«Servidor Azure» de esta caja.</param>
    /// <param name="horasAzure">Su diferencia horaria de esta caja, con signo.</param>
    /// <param name="minutosCaja">Hora de esta caja, en minutos del día.</param>
    /// <param name="modoLocal">Caja sin base de datos.</param>
    /// <param name="nombreCaja">Para el texto; vacío = «esta caja».</param>
    public static Resultado Evaluar(int? minutosServidor, bool azureEncendido, int horasAzure,
        int minutosCaja, bool modoLocal, string? nombreCaja = null)
    {
        // Local mode is checked before the server reading, so a register without a database never
        // warns, even when a server time is passed in.
        if (modoLocal) return Nada(Caso.ModoLocal, minutosCaja, null);
        // A null server time means there was no connection, so no warning is given; the base time
        // is left null to mark that it wasn't read.
        if (minutosServidor is not int servidor) return Nada(Caso.SinLeer, minutosCaja, null);

        // Lo que fechará esta caja en la base: con «Servidor Azure» se le suma su diferencia horaria.
        var restaAzure = azureEncendido && horasAzure != 0;
        // Example: a UTC server at 18:00 (1080) with −6 hours gives 1080 − 360 = 720, which is
        // 12:00. A zero difference counts as no subtraction, so a marked box with 0 hours is
        // treated like an unmarked one.
        var fechaBase = servidor + (restaAzure ? horasAzure * 60 : 0);
        // Both sides are rounded to the quarter hour before they are compared, so clocks a few
        // minutes apart still match and give no warning.
        var baseAl15 = ZonaHorariaTienda.AlCuarto(fechaBase);
        var cajaAl15 = ZonaHorariaTienda.AlCuarto(minutosCaja);

        // When the times match, the warning text, reason and action stay empty, and HayQueAvisar
        // comes out false.
        if (baseAl15 == cajaAl15) return Nada(Caso.Coinciden, minutosCaja, fechaBase);

        var nombre = string.IsNullOrWhiteSpace(nombreCaja) ? "esta caja" : nombreCaja.Trim();

        // The text and the sign use the rounded values, so the gap shown is always a whole number
        // of quarter hours.
        var texto = $"La base de datos fecha con {ZonaHorariaTienda.TextoMinutos(baseAl15)} y {nombre} con "
            + $"{ZonaHorariaTienda.TextoMinutos(cajaAl15)}: lo que fecha la base queda "
            + ZonaHorariaTienda.TextoDiferencia(baseAl15 - cajaAl15)
            + (baseAl15 > cajaAl15 ? " adelante" : " atrás") + " de lo que fecha esta caja.";

        // The raw server time is rounded on its own, without the Azure difference. A result of 0
        // means it lands on the quarter hour that ZonaHorariaTienda.AlCuarto maps to 0, and that
        // is read as a clock running in UTC.
        var servidorAl15 = ZonaHorariaTienda.AlCuarto(servidor);

        // The order matters here. A missing Azure subtraction is checked first, then a doubled
        // one, and anything left over is a zone mismatch.
        if (!restaAzure && servidorAl15 == 0)
        {
            var porQue = azureEncendido
                ? "en esta caja «Servidor Azure» está marcado con diferencia horaria 0, que no resta nada"
                : "en esta caja «Servidor Azure» está desmarcado: no se le resta la diferencia horaria";

            return new Resultado(Caso.FaltaServidorAzure, minutosCaja, fechaBase, texto,
                "El servidor de la base de datos va en hora universal (UTC), como los de Azure, y " + porQue + ".",
                AccionMarcarAzure(cajaAl15, azureEncendido));
        }

        // With a subtraction applied and a server whose rounded time is not 0, the server is taken
        // to be on local time already.
        if (restaAzure && servidorAl15 != 0)
            return new Resultado(Caso.SobraServidorAzure, minutosCaja, fechaBase, texto,
                $"En esta caja «Servidor Azure» está marcado con diferencia horaria {TextoHoras(horasAzure)}, pero el servidor "
                    + $"de la base de datos ya va en hora local ({ZonaHorariaTienda.TextoMinutos(servidorAl15)}): la diferencia se resta dos veces.",
                "desmarcando «Servidor Azure» y eligiendo en «Zona horaria de la tienda» la de la tienda; «Servidor Azure» es "
                    + "solo para una base en la nube, cuyo reloj va en hora universal");

        // This is the fallback: the cause is neither Azure case, so the fix points at the store's
        // time zone or the Windows clock on the server.
        return new Resultado(Caso.ZonaDistinta, minutosCaja, fechaBase, texto,
            "Sin «Servidor Azure» la base fecha con el reloj del servidor tal cual, y ese reloj no va en la hora de la tienda.",
            "eligiendo en «Zona horaria de la tienda» la zona donde está la tienda o, si ya es la correcta, poniendo bien "
                + "la zona horaria de Windows en la computadora del servidor de la base de datos");
    }

    /// <summary>
    /// El aviso de arranque completo: qué pasa, por qué, qué consecuencia tiene y dónde corregirlo.
    /// Vacío si no hay que avisar.
    /// </summary>
    public static string AvisoAlIniciar(Resultado resultado)
        => !resultado.HayQueAvisar
            ? string.Empty
            : resultado.Texto + ' ' + resultado.Motivo + "\n\n" + Consecuencia
              + "\n\nSe corrige para esta caja, en Configuración del sistema → sección Empresa → pestaña Generales, "
              + resultado.Accion + ", y presionando Guardar con «Aplicar a» en «Esta caja». Cambiar la hora pide el "
              + "permiso «Configuración de la zona horaria y del servidor Azure».";

    public static string TextoHoras(int horas)
        => horas.ToString(CultureInfo.InvariantCulture);

    private static string AccionMarcarAzure(int minutosCaja, bool yaMarcada)
    {
        var marca = yaMarcada ? string.Empty : "marcando «Servidor Azure (la base de datos usa hora UTC)» y ";

        // A specific hour is suggested only when the register's time is a whole non-zero hour that
        // is in DiferenciasAzure. Example: 1080 minutes is 18 hours, which is not in the list, so
        // it falls to the general text.
        return minutosCaja != 0 && minutosCaja % 60 == 0 && DiferenciasAzure.Contains(minutosCaja / 60)
            ? marca + $"eligiendo en «Diferencia horaria (horas)» la de la tienda ({TextoHoras(minutosCaja / 60)} "
                + $"si la tienda va en {ZonaHorariaTienda.TextoMinutos(minutosCaja)}, la hora con la que fecha hoy esta caja)"
            : marca + "eligiendo en «Diferencia horaria (horas)» la de la tienda; si la de la tienda no está "
                + "en la lista, se le pide a soporte";
    }

    /// <summary>
    /// Used for every case that gives no warning; the three strings are always empty.
    /// </summary>
    private static Resultado Nada(Caso caso, int minutosCaja, int? minutosBase)
        => new(caso, minutosCaja, minutosBase, string.Empty, string.Empty, string.Empty);

    /// <param name="MinutosBase">Lo que fecha la base con la diferencia de esta caja; null si no se leyó.</param>
    /// <param name="Texto">Qué hora fecha cada una y cuánto se separan.</param>
    /// <param name="Motivo">Por qué no coinciden.</param>
    /// <param name="Accion">Qué tocar en la configuración para corregirlo.</param>
    public sealed record Resultado(Caso Caso, int MinutosCaja, int? MinutosBase, string Texto, string Motivo, string Accion)
    {
        /// <summary>
        /// Only these three cases give a warning. SinLeer, ModoLocal and Coinciden never do.
        /// </summary>
        public bool HayQueAvisar => Caso is Caso.FaltaServidorAzure or Caso.SobraServidorAzure or Caso.ZonaDistinta;
    }
}
