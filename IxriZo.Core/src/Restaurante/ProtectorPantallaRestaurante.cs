/*
 * Decides when the restaurant screen saver appears and what it shows. LeerMinutos turns the stored
 * setting into an idle time, Decidir weighs it against the idle milliseconds and the screen state
 * to return a Veredicto, and Motivo gives a readable reason for that verdict. While it is shown,
 * DespiertaPorMovimiento tells whether the pointer moved enough to close it, and for each turn
 * QueMostrar picks the content and Colocar sizes and places it.
 */
namespace IxriZo.Core.Restaurante;

public static class ProtectorPantallaRestaurante
{
    public enum Veredicto { Mostrar, Apagado, YaVisible, HayCaptura, PlanoNoVisible, HayAviso, FaltaTiempo }
    public enum Contenido { LogoIxriZo = 0, LogoNegocio = 1, NombreNegocio = 2 }

    public const string Clave = "REST_PROTECTOR_MINUTOS";
    public const int MinutosPorOmision = 5;
    public const int MinutosMaximo = 240;
    public const int ToleranciaMovimientoPx = 8;
    public const double FraccionAlto = 0.60;
    public const double FraccionAncho = 0.80;

    /// <summary>
    /// Empty or non-integer text gives the default of 5 minutes, zero or negative turns the saver
    /// off, and larger values are capped at 240.
    /// </summary>
    public static int LeerMinutos(string? valor)
    {
        string t = (valor ?? string.Empty).Trim();
        if (t.Length == 0)
            return MinutosPorOmision;
        if (!int.TryParse(t, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int minutos))
            return MinutosPorOmision;
        if (minutos <= 0)
            return 0;
        return Math.Min(minutos, MinutosMaximo);
    }

    public static Veredicto Decidir(int minutosConfigurados, long msInactivo,
                                    bool hayCapturaModal, bool planoVisible, bool yaVisible,
                                    bool hayAvisoPendiente = false)
    {
        // Checks run in a fixed precedence: off, already visible, open capture, floor plan hidden,
        // pending notice, then time, so only the first matching reason is reported.
        if (minutosConfigurados <= 0)
            return Veredicto.Apagado;
        if (yaVisible)
            return Veredicto.YaVisible;
        if (hayCapturaModal)
            return Veredicto.HayCaptura;
        if (!planoVisible)
            return Veredicto.PlanoNoVisible;
        if (hayAvisoPendiente)
            return Veredicto.HayAviso;
        if (msInactivo < 0)
            return Veredicto.FaltaTiempo;
        // Minutes are capped again for callers that skip LeerMinutos; 5 minutes gives 300,000 ms,
        // and the saver shows once idle time reaches it.
        long umbral = Math.Min(minutosConfigurados, MinutosMaximo) * 60_000L;
        return msInactivo >= umbral ? Veredicto.Mostrar : Veredicto.FaltaTiempo;
    }

    public static string Motivo(Veredicto v)
    {
        return v switch
        {
            Veredicto.Mostrar => "Se cumplió el tiempo sin actividad: se muestra el protector.",
            Veredicto.Apagado => "El protector de pantalla está apagado en esta caja (0 minutos).",
            Veredicto.YaVisible => "El protector ya está en pantalla.",
            Veredicto.HayCaptura => "Hay una captura abierta (comanda, cobro o autorización): el protector espera.",
            Veredicto.PlanoNoVisible => "El plano de mesas no está a la vista: no hay nada que cubrir.",
            Veredicto.HayAviso => "Hay un aviso esperando (orden de plataforma): el protector no lo tapa.",
            Veredicto.FaltaTiempo => "Todavía no se cumple el tiempo sin actividad.",
            _ => "Veredicto desconocido.",
        };
    }

    /// <summary>
    /// Moving exactly 8 px on an axis does not wake it; more than 8 on either axis does.
    /// </summary>
    public static bool DespiertaPorMovimiento(int x0, int y0, int x, int y)
        => Math.Abs(x - x0) > ToleranciaMovimientoPx
           || Math.Abs(y - y0) > ToleranciaMovimientoPx;

    public static Contenido QueMostrar(int turno, bool hayLogoNegocio, bool hayNombreNegocio)
    {
        // Odd turns always show the IxriZo logo; even turns show the business logo, or the
        // business name when there is no logo, or fall back to the IxriZo logo.
        if ((turno & 1) != 0)
            return Contenido.LogoIxriZo;

        if (hayLogoNegocio)
            return Contenido.LogoNegocio;
        if (!hayNombreNegocio)
            return Contenido.LogoIxriZo;
        return Contenido.NombreNegocio;
    }

    public static (int X, int Y, int Ancho, int Alto) Colocar(
        int turno, int anchoArea, int altoArea, int anchoImagen, int altoImagen, int margen = 0)
    {
        // A negative margin counts as none, and a working area or image with no size yields an
        // empty rectangle.
        margen = Math.Max(0, margen);
        int anchoTrabajo = anchoArea - 2 * margen;
        int altoTrabajo = altoArea - 2 * margen;
        if (anchoTrabajo <= 0 || altoTrabajo <= 0 || anchoImagen <= 0 || altoImagen <= 0)
            return (0, 0, 0, 0);

        // The image keeps its aspect ratio and fits within 80% of the working width and 60% of its
        // height: 500×250 in 1000×800 gets factor min(1.6, 1.92) = 1.6 and is drawn 800×400.
        double factor = Math.Min(anchoTrabajo * FraccionAncho / anchoImagen,
                                 altoTrabajo * FraccionAlto / altoImagen);

        int anchoDibujo = Math.Max(1, Math.Min(anchoTrabajo, (int)Math.Floor(anchoImagen * factor)));
        int altoDibujo = Math.Max(1, Math.Min(altoTrabajo, (int)Math.Floor(altoImagen * factor)));

        int anchoHolgura = anchoTrabajo - anchoDibujo;
        int altoHolgura = altoTrabajo - altoDibujo;

        // Five positions, centre then four corner areas, as fractions of the free space; in the
        // example turn 0 lands at (100, 200) and turn 1 at (30, 60).
        var xs = new[] { 0.50, 0.15, 0.85, 0.85, 0.15 };
        var ys = new[] { 0.50, 0.15, 0.85, 0.15, 0.85 };

        int posiciones = xs.Length;
        // The double modulo keeps negative turns in range, so turn −1 maps to position 4.
        int posicion = (turno % posiciones + posiciones) % posiciones;

        int x = margen + (int)Math.Round(anchoHolgura * xs[posicion]);
        int y = margen + (int)Math.Round(altoHolgura * ys[posicion]);
        return (x, y, anchoDibujo, altoDibujo);
    }
}
