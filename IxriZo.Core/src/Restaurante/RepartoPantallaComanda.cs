/*
 * Lays out the order-entry screen: the scale of item cards, the sizes derived from it, and how
 * many card columns fit beside the bill. The scale comes from the chosen card size or
 * automatically from the screen size, and each size helper clamps it to 1–1.5 before multiplying
 * base pixels. Columnas uses the card footprint to choose the column count, and AnchoArticulos
 * turns that count into the width of the item area.
 */
namespace IxriZo.Core.Restaurante;

public static class RepartoPantallaComanda
{
    public const int AnchoTarjetaBase = 150;
    public const int MargenTarjeta = 8;
    /// <summary>
    /// One card plus its margin, 158 px at scale 1.
    /// </summary>
    public const int HuellaTarjeta = AnchoTarjetaBase + MargenTarjeta;

    public const int Extra = 33;

    public const int MinimoCuenta = 440;

    public const int MinColumnas = 1;
    public const int MaxColumnas = 8;

    public const int AnchoDiseno = 1366;
    public const int AltoDiseno = 768;
    public const float EscalaMin = 1f;
    public const float EscalaMax = 1.5f;

    public const float TopeAutomatico = 1.25f;

    public const double FraccionAutomatica = 0.5;

    public static float Escala(int ancho, int alto)
    {
        if (ancho <= 0 || alto <= 0)
            return 1f;

        // Only half the growth over the 1366×768 design is applied, in 0.05 steps between 1 and
        // 1.25: 1920×1080 gives ratio 1.4055, scale 1.2027, floored to 1.20. The 1e-9 keeps a
        // value meant to land on a step from dropping below it.
        double razon = Math.Min(ancho / (double)AnchoDiseno, alto / (double)AltoDiseno);
        double escala = 1.0 + (razon - 1.0) * FraccionAutomatica;

        escala = Math.Floor(escala * 20d + 1e-9) / 20d;
        if (escala < 1d) escala = 1d;
        if (escala > TopeAutomatico) escala = TopeAutomatico;
        return (float)escala;
    }

    /// <summary>
    /// Fixed sizes ignore the screen; Automatico and any other value use the automatic scale.
    /// </summary>
    public static float Escala(int ancho, int alto, TamanoTarjetasComanda tamano)
    {
        return tamano switch
        {
            TamanoTarjetasComanda.Normal => 1.0f,
            TamanoTarjetasComanda.Grande => 1.15f,
            TamanoTarjetasComanda.MasGrande => 1.30f,
            _ => Escala(ancho, alto),
        };
    }

    public static TamanoTarjetasComanda LeerTamano(string? valor)
    {
        // Matching ignores case and surrounding spaces; unknown text, including "AUTO", reads as
        // Automatico, so each ATexto output reads back as the same size.
        return (valor ?? "").Trim().ToUpperInvariant() switch
        {
            "NORMAL" => TamanoTarjetasComanda.Normal,
            "GRANDE" => TamanoTarjetasComanda.Grande,
            "MAS_GRANDE" => TamanoTarjetasComanda.MasGrande,
            _ => TamanoTarjetasComanda.Automatico,
        };
    }

    public static string ATexto(TamanoTarjetasComanda tamano)
    {
        return tamano switch
        {
            TamanoTarjetasComanda.Normal => "NORMAL",
            TamanoTarjetasComanda.Grande => "GRANDE",
            TamanoTarjetasComanda.MasGrande => "MAS_GRANDE",
            _ => "AUTO",
        };
    }

    private static float Acotar(float escala)
    {
        if (escala < EscalaMin) return EscalaMin;
        if (escala > EscalaMax) return EscalaMax;
        return escala;
    }

    /// <summary>
    /// Scales outside 1–1.5 are clamped first, so a scale of 2 turns the 150 px card into 225.
    /// </summary>
    private static int Px(int basePx, float escala)
        => (int)Math.Round(basePx * Acotar(escala), MidpointRounding.AwayFromZero);

    public static float Escalar(float basePx, float escala) => basePx * Acotar(escala);

    public static int AnchoTarjeta(float escala) => Px(AnchoTarjetaBase, escala);

    public static int AltoTarjeta(float escala, bool conFoto) => Px(conFoto ? 112 : 84, escala);

    public static int Huella(float escala) => AnchoTarjeta(escala) + MargenTarjeta;

    public static int AnchoAgrupador(float escala) => Px(AnchoTarjetaBase, escala);

    public static int AltoAgrupador(float escala) => Px(86, escala);

    public static int AltoFilaAgrupador(float escala) => AltoAgrupador(escala) + 6;

    public static int AnchoModo(float escala) => Px(100, escala);

    public static int AltoModo(float escala) => Px(22, escala);

    public static int PasoModo(float escala) => AnchoModo(escala) + 4;

    public static int InicioModo(float escala) => Px(96, escala);

    public static int FranjaModo(float escala) => AltoModo(escala) + 8;

    /// <summary>
    /// Font step 0 to 3 grows at the clamped scales 1.15, 1.30 and 1.45.
    /// </summary>
    public static int PasoTipografico(float escala)
    {
        float e = Acotar(escala);
        if (e >= 1.45f) return 3;
        if (e >= 1.30f) return 2;
        if (e >= 1.15f) return 1;
        return 0;
    }

    public static int AnchoPara(int columnas, float escala = 1f) => columnas * Huella(escala) + Extra;

    public static int Columnas(int anchoCliente, int separador = 4, float escala = 1f)
    {
        if (anchoCliente <= 0)
            return MinColumnas;

        // Starts from the cards that fit in half the width minus Extra, capped at 8: 1366 px at
        // scale 1 gives (683 − 33) / 158 = 4.
        int columnas = (anchoCliente / 2 - Extra) / Huella(escala);
        if (columnas > MaxColumnas)
            columnas = MaxColumnas;

        // Columns are removed until the bill keeps at least 440 px, never going below one; in the
        // example 1366 − 665 − 4 = 697, so 4 columns stay.
        while (columnas > MinColumnas
               && anchoCliente - AnchoPara(columnas, escala) - separador < MinimoCuenta)
        {
            columnas--;
        }

        return columnas < MinColumnas ? MinColumnas : columnas;
    }

    public static int AnchoArticulos(int anchoCliente, int separador = 4, float escala = 1f)
        => AnchoPara(Columnas(anchoCliente, separador, escala), escala);
}
