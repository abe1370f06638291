namespace IxriZo.Core.Restaurante;

/// <summary>
/// Cómo se redondea el tiempo a fracciones.
/// </summary>
public enum ModoRedondeoTiempo
{
    /// <summary>Fracción iniciada = fracción completa, salvo la tolerancia.</summary>
    FraccionIniciada,

    /// <summary>Al múltiplo de fracción más cercano, mínimo una.</summary>
    Cercano,

    /// <summary>Con decimales: 2 h 05 min = 2.083 fracciones de 60 min si la fracción es 60.</summary>
    Exacto
}

/// <summary>
/// La tarifa de tiempo de un TIPO de mesa.
/// </summary>
public readonly struct TarifaTiempo
{
    /// <summary>Tarifa de <b>una fracción</b> — no la hora. 0 = tipo de mesa sin tiempo.</summary>
    public decimal TarifaFraccion { get; }

    /// <summary>Minutos que mide una fracción. 0 = sin fracción (sin tarifa de tiempo).</summary>
    public int MinutosFraccion { get; }

    /// <summary>Minutos de cobro mínimo.</summary>
    public int MinutosMinimo { get; }

    /// <summary>Holgura: si los minutos excedentes sobre la última fracción completa son
    /// ≤ esto, NO se abre una fracción nueva.</summary>
    public int ToleranciaMinutos { get; }

    /// <summary>Tope de minutos cobrables, 0 = sin tope.</summary>
    public int MinutosMaximo { get; }

    public ModoRedondeoTiempo Modo { get; }

    public TarifaTiempo(decimal tarifaFraccion, int minutosFraccion, int minutosMinimo = 0,
                        int toleranciaMinutos = 0, int minutosMaximo = 0,
                        ModoRedondeoTiempo modo = ModoRedondeoTiempo.FraccionIniciada)
    {
        TarifaFraccion = tarifaFraccion;
        MinutosFraccion = minutosFraccion;
        MinutosMinimo = minutosMinimo;
        ToleranciaMinutos = toleranciaMinutos;
        MinutosMaximo = minutosMaximo;
        Modo = modo;
    }
}

/// <summary>
/// Lo que se cobra por el tiempo de una mesa.
/// </summary>
public readonly struct CobroTiempo
{
    /// <summary>Minutos enteros abajo entre inicio y fin.</summary>
    public int MinutosTranscurridos { get; }

    /// <summary>Minutos por los que se cobró.</summary>
    public int MinutosCobrados { get; }

    /// <summary>Fracciones cobradas, con decimales.</summary>
    public decimal Fracciones { get; }
    public decimal Importe { get; }

    /// <summary>Pesó el cobro mínimo.</summary>
    public bool AplicoMinimo { get; }

    /// <summary>Lo recortó el tope.</summary>
    public bool AplicoTope { get; }

    /// <summary>Por qué no se cobró nada (sin tarifa de tiempo, etc.). Vacío = sin motivo.</summary>
    public string MotivoSinCobro { get; }

    public CobroTiempo(int minutosTranscurridos, int minutosCobrados, decimal fracciones,
                       decimal importe, bool aplicoMinimo, bool aplicoTope, string motivoSinCobro)
    {
        MinutosTranscurridos = minutosTranscurridos;
        MinutosCobrados = minutosCobrados;
        Fracciones = fracciones;
        Importe = importe;
        AplicoMinimo = aplicoMinimo;
        AplicoTope = aplicoTope;
        MotivoSinCobro = motivoSinCobro ?? string.Empty;
    }

    /// <summary>True si hay algo que cobrar por el tiempo.</summary>
    public bool HayCobro => Fracciones > 0m && Importe > 0m;
}

/// <summary>
/// El <b>cobro de tiempo</b>: el tiempo que una mesa lleva puesta se
/// redondea a fracciones y se cobra aparte de la comida. El cálculo es
/// puro y recibe las fechas; no lee el reloj.
/// </summary>
public static class TiempoMesaCalculo
{
    /// <summary>
    /// Decimales de las fracciones en el modo exacto.
    /// </summary>
    private const int DecimalesFracciones = 3;

    /// <summary>
    /// Calcula el cobro entre la apertura y el cierre de la mesa.
    /// </summary>
    /// <param name="inicio">Apertura de la cuenta.</param>
    /// <param name="fin">Cierre de la cuenta.</param>
    /// <param name="tarifa">Tarifa de tiempo del tipo de mesa.</param>
    public static CobroTiempo Calcular(DateTime inicio, DateTime fin, TarifaTiempo tarifa)
    {
        if (fin < inicio)
            return SinCobro(0, "La hora de fin es anterior a la de inicio; no se cobró tiempo.");

        var minutosReales = (fin - inicio).TotalMinutes;
        // Un lapso enorme no cabe en Int32: se topa antes del cast.
        int minutosTranscurridos = minutosReales >= int.MaxValue 
            ? int.MaxValue 
            : (int)Math.Floor(minutosReales);
        if (minutosTranscurridos < 0)
            minutosTranscurridos = 0;

        // Checked before the division by MinutosFraccion that happens in FraccionesDe, so a zero
        // fraction never reaches it.
        if (tarifa.MinutosFraccion <= 0)
            return SinCobro(minutosTranscurridos, "El tipo de mesa no tiene definida la fracción de tiempo (minutos).");
        if (tarifa.TarifaFraccion <= 0m)
            return SinCobro(minutosTranscurridos, "El tipo de mesa no tiene tarifa de tiempo; el tiempo no se cobró.");
        // Zero elapsed minutes charges nothing even if a minimum is configured.
        if (minutosTranscurridos <= 0)
            return SinCobro(0, string.Empty);

        var minutosCobrables = minutosTranscurridos;
        bool aplicoMinimo = false;
        // Example: minimum 60 and 25 elapsed charges 60.
        if (tarifa.MinutosMinimo > 0 && minutosCobrables < tarifa.MinutosMinimo)
        {
            minutosCobrables = tarifa.MinutosMinimo;
            aplicoMinimo = true;
        }

        bool aplicoTope = false;
        // The cap is applied after the minimum, so a cap below the minimum still cuts the minimum
        // down.
        if (tarifa.MinutosMaximo > 0 && minutosCobrables > tarifa.MinutosMaximo)
        {
            minutosCobrables = tarifa.MinutosMaximo;
            aplicoTope = true;
            // Un mínimo mayor que el tope no se superpone: gana el tope.
            if (minutosCobrables < tarifa.MinutosMinimo)
                aplicoMinimo = false;
        }

        if (minutosCobrables <= 0)
            return SinCobro(minutosTranscurridos, string.Empty);

        var fracciones = FraccionesDe(minutosCobrables, tarifa);
        if (fracciones <= 0m)
            return SinCobro(minutosTranscurridos, string.Empty);

        // Amount is rounded to 2 decimals with halves away from zero, after multiplying by the
        // exact fraction count.
        var importe = Math.Round(fracciones * tarifa.TarifaFraccion, 2, MidpointRounding.AwayFromZero);
        // En modo exacto se muestran los minutos cobrables; en los demás, las fracciones en minutos.
        int minutosMostrados = tarifa.Modo == ModoRedondeoTiempo.Exacto
            ? minutosCobrables
            : (int)Math.Round(fracciones * tarifa.MinutosFraccion, MidpointRounding.AwayFromZero);
        return new CobroTiempo(minutosTranscurridos, minutosMostrados, fracciones, importe,
                               aplicoMinimo, aplicoTope, string.Empty);
    }

    private static decimal FraccionesDe(int minutosCobrables, TarifaTiempo tarifa)
    {
        int m = tarifa.MinutosFraccion;
        switch (tarifa.Modo)
        {
            case ModoRedondeoTiempo.Exacto:
                // Example: 125 min over a 60-min fraction gives 2.083.
                return Math.Round((decimal)minutosCobrables / m, DecimalesFracciones, MidpointRounding.AwayFromZero);

            case ModoRedondeoTiempo.Cercano:
                // Al múltiplo de fracción más cercano, mínimo una.
                decimal cercano = Math.Round((decimal)minutosCobrables / m, 0, MidpointRounding.AwayFromZero);
                return cercano < 1m ? 1m : cercano;

            default: // FraccionIniciada
            {
                int cajas = minutosCobrables / m;
                int resto = minutosCobrables % m;
                if (resto == 0)
                    return cajas;
                // Un excedente dentro de la tolerancia no abre fracción nueva.
                if (cajas >= 1 && tarifa.ToleranciaMinutos > 0 && resto <= tarifa.ToleranciaMinutos)
                    return cajas;
                return cajas + 1;
            }
        }
    }

    private static CobroTiempo SinCobro(int minutos, string motivo)
        => new CobroTiempo(minutos, 0, 0m, 0m, false, false, motivo);

    /// <summary>
    /// m:ss (o h:mm:ss) para el cronómetro en vivo.
    /// </summary>
    public static string FormatoCronometro(int segundos)
    {
        if (segundos < 0)
            segundos = 0;
        int h = segundos / 3600;
        int m = (segundos % 3600) / 60;
        int s = segundos % 60;
        // Example: 3725 s gives "1:02:05"; 65 s gives "1:05".
        return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m}:{s:00}";
    }

    /// <summary>
    /// "2:35 h" / "45 min".
    /// </summary>
    public static string FormatoDuracion(int minutos)
    {
        if (minutos < 0)
            minutos = 0;
        int h = minutos / 60;
        int m = minutos % 60;
        // Example: 155 gives "2:35 h"; 45 gives "45 min".
        return h > 0 ? $"{h}:{m:00} h" : $"{m} min";
    }

    /// <summary>
    /// Rango, duración y fracciones cobradas, para lo que mira el cliente.
    /// </summary>
    public static string Describir(DateTime inicio, DateTime fin, CobroTiempo cobro, TarifaTiempo tarifa)
    {
        // Shows only the clock time, so a range that crosses midnight loses the day.
        string rango = $"{inicio:HH:mm}–{fin:HH:mm}";
        string durada = FormatoDuracion(cobro.MinutosTranscurridos);
        // With no charge, the actual elapsed time is shown along with the reason, if there is one.
        if (!cobro.HayCobro)
            return string.IsNullOrEmpty(cobro.MotivoSinCobro)
                ? $"{rango} · {durada}"
                : $"{rango} · {durada} · {cobro.MotivoSinCobro}";

        string txt = $"{rango} · {durada} · {cobro.Fracciones:0.###} × {tarifa.MinutosFraccion} min";
        if (cobro.AplicoMinimo)
            txt += $" · mínimo {FormatoDuracion(tarifa.MinutosMinimo)}";
        if (cobro.AplicoTope)
            txt += $" · TOPE {FormatoDuracion(tarifa.MinutosMaximo)}";
        return txt;
    }
}
