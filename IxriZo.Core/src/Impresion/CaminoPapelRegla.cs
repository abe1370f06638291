namespace IxriZo.Core.Impresion;

/// <summary>
/// Por cuál de las dos imprentas corre un reporte (gráfica o de texto) y si se convierte antes de
/// salir.
/// </summary>
public static class CaminoPapelRegla
{
    /// <param name="esHoja">El reporte sale en hoja: siempre va por el camino gráfico.</param>
    public static CaminoPapel Decidir(bool esHoja, ModoImpresora modo, bool driverSoloTexto)
    {
        // Sheet reports never look at the printer mode.
        if (esHoja) return CaminoPapel.Grafico;
        // Every mode except Windows, after the text-only override, goes by the text path.
        return ModoEfectivo(modo, driverSoloTexto) != ModoImpresora.Windows
            ? CaminoPapel.Texto
            : CaminoPapel.Grafico;
    }

    /// <summary>
    /// El modo con que de verdad se imprime: una impresora de Windows con driver solo-texto se trata
    /// como de texto; cualquier otro modo queda como está configurado.
    /// </summary>
    public static ModoImpresora ModoEfectivo(ModoImpresora configurado, bool driverSoloTexto)
        => configurado == ModoImpresora.Windows && driverSoloTexto ? ModoImpresora.Texto : configurado;

    /// <summary>
    /// Si el reporte se convierte antes de salir, y cómo.
    ///
    /// <para>Con driver solo-texto siempre va como texto crudo. Fuera del rollo, o si el reporte lleva
    /// códigos, no se convierte.</para>
    /// </summary>
    public static ConversionReporte Conversion(bool esRollo, ModoImpresora modoConfigurado, bool driverSoloTexto, bool tieneCodigos)
    {
        // A text-only driver wins over everything else, including the roll check and embedded
        // codes.
        if (driverSoloTexto) return ConversionReporte.TextoCrudo;
        // Outside the roll, or when codes are embedded, the report is never converted, whatever
        // the mode.
        if (!esRollo || tieneCodigos) return ConversionReporte.Ninguna;
        return modoConfigurado switch
        {
            ModoImpresora.Opos => ConversionReporte.TextoPorOpos,
            ModoImpresora.Texto => ConversionReporte.TextoCrudo,
            _ => ConversionReporte.Ninguna,
        };
    }
}
