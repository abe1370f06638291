namespace IxriZo.Core.Ui;

/// <summary>
/// Resultado del cálculo del pie de venta: las cajas de cada elemento, qué
/// se muestra y los avisos de lo que no cupo.
/// </summary>
public sealed record PlanPie(
    int PuntosFuente,
    int AltoPie,
    Caja Logo,
    bool MostrarLogo,
    Caja Marca,
    bool MostrarMarca,
    Caja RotuloArticulos,
    Caja ValorArticulos,
    Caja RotuloUnidades,
    Caja ValorUnidades,
    bool MostrarContadores,
    Caja RotuloAPagar,
    Caja ValorAPagar,
    Caja RotuloPagado,
    Caja ValorPagado,
    Caja RotuloCambio,
    Caja ValorCambio,
    Caja Basurero,
    Caja BotonCobrar,
    bool MostrarBotonCobrar,
    Caja Lupa,
    bool MostrarLupa,
    IReadOnlyList<string> Avisos);

/// <summary>
/// Cálculo del pie de venta: logo, marca, contadores, bloque del dinero,
/// basurero y, en el modo táctil, las teclas COBRAR y LUPA, con un aviso
/// por cada cosa que no cabe.
/// </summary>
public static class PieVentaLayout
{
    /// <summary>Ancho del pie al 100% en el DPI de diseño.</summary>
    public const int AnchoPieDiseno = 1280;

    /// <summary>Alto del pie al 100% en el DPI de diseño.</summary>
    public const int AltoPieDiseno = 180;

    /// <summary>
    /// Design font size in points; Escala divides by it, so a font of this size yields the design
    /// measurements unchanged.
    /// </summary>
    public const int PuntosDiseno = 22;

    /// <summary>Aire a la izquierda del logo y de los bloques del dinero.</summary>
    private const int MargenIzq = 8;

    /// <summary>Aire a la derecha hasta el borde de la ventana.</summary>
    private const int MargenDer = 60;

    /// <summary>Aire entre el basurero y los bloques del dinero.</summary>
    private const int SepBasurero = 30;

    /// <summary>Aire entre los rotulos y los valores del dinero.</summary>
    private const int SepRotuloValor = 10;

    /// <summary>Aire del bloque del dinero al techo y al piso del pie.</summary>
    private const int MargenSup = 10;

    /// <summary>Aire mínimo cuando ya no cabe la altura completa.</summary>
    private const int MargenSupCompacto = 4;

    /// <summary>
    /// Side of the trash-can square and also the design height of one money row, since AltoFila
    /// scales this value.
    /// </summary>
    private const int LadoBasurero = 40;
    /// <summary>
    /// Width reserved for the item and unit counters between the margin and the money block.
    /// </summary>
    private const int AnchoContadores = 110;
    /// <summary>
    /// Desde el inicio del rotulo de los contadores hasta el inicio de su
    /// valor: la caja del rotulo mide 60 de ancho y la del valor nace 42 px
    /// corridos y mide 8.
    /// </summary>
    private const int OffsetValorContador = 102;
    private const int AnchoRotuloContador = 60;
    private const int AnchoValorContador = 8;
    private const int AltoContador = 16;
    /// <summary>Aire entre el bloque de los contadores y el bloque del dinero.</summary>
    private const int SepContadores = 17;
    /// <summary>
    /// The counters start this far below the first money row and repeat every PasoContadores.
    /// </summary>
    private const int OffsetContadorY = 10;
    private const int PasoContadores = 26;
    /// <summary>Ancho máximo de la marca de agua en el DPI de diseño.</summary>
    private const int AnchoMarcaDiseno = 460;
    private const int AltoMarca = 26;
    private const int AnchoLogoDiseno = 150;
    /// <summary>Alto máximo del recuadro del logo / miniatura.</summary>
    private const int AltoLogoDiseno = 144;
    private const int YLogo = 2;
    /// <summary>
    /// Below this side the logo is hidden rather than drawn unreadably small.
    /// </summary>
    private const int LadoLogoMinimo = 48;
    private const int AireLogo = 12;

    /// <summary>
    /// Tira reservada en el extremo derecho del pie para la tecla táctil
    /// COBRAR. El bloque del dinero se corre para que no se encimen.
    /// </summary>
    public const int ReservaBotonCobrarTouch = 256;
    private const int AireBotonCobrar = 16;
    /// <summary>
    /// Without at least this width plus its air the COBRAR key is withdrawn and a notice is added.
    /// </summary>
    private const int AnchoBotonCobrarMinimo = 120;
    /// <summary>
    /// Alto máximo de COBRAR; deja YBotonCobrar de aire arriba y abajo.
    /// </summary>
    private const int AltoBotonCobrarDiseno = 150;
    private const int YBotonCobrar = 15;
    /// <summary>
    /// Lado de la tecla LUPA del modo táctil. Cuadrada, nace 3 px bajo la
    /// arista superior de COBRAR.
    /// </summary>
    private const int LadoLupaDiseno = 96;
    private const int YLupa = 18;
    private const int LadoLupaMinimo = 56;
    private const int AireLupa = 10;
    /// <summary>
    /// Public, and never used by Calcular.
    /// </summary>
    public const int AltoMinimoDetalle = 120;

    /// <summary>
    /// Altura de un renglón de los bloques del dinero al 100% en la escala
    /// de diseño: 40 px, escalados igual que su fuente de 22 pt.
    /// </summary>
    public static int AltoFila(int pt) => Escala(pt, LadoBasurero);

    // Lo mismo para el paso entre renglones, el ancho de los rotulos y el
    // ancho de los valores.
    public static int PasoFila(int pt) => Escala(pt, 45);
    public static int AnchoRotulo(int pt) => Escala(pt, 200);
    public static int AnchoValor(int pt) => Escala(pt, 250);

    /// <summary>
    /// Alto que ocupan los tres renglones del dinero a <paramref name="pt"/>
    /// puntos: el del ÚLTIMO renglón termina donde termina su caja (renglón
    /// + alto de fila), así que se suma un alto de fila al paso de 2.
    /// </summary>
    public static int AltoBloque(int pt) => (2 * PasoFila(pt)) + AltoFila(pt);

    /// <summary>
    /// Ancho que ocupa UN renglón del dinero a <paramref name="pt"/> puntos:
    /// el rótulo, el aire y el valor, o sea el bloque entero.
    /// </summary>
    public static int AnchoBloque(int pt)
        => AnchoRotulo(pt) + SepRotuloValor + AnchoValor(pt);

    /// <summary>
    /// Height of the whole money block plus top and bottom air. At 22 pt that is 130 + 20 = 150,
    /// and in compact mode 130 + 8 = 138.
    /// </summary>
    public static int AltoNecesario(int pt, bool compacto = false)
        => AltoBloque(pt) + (2 * (compacto ? MargenSupCompacto : MargenSup));

    /// <summary>
    /// Tamaños de fuente que prueba <see cref="Calcular"/> en orden
    /// descendente: se usa el primero cuyo bloque del dinero cabe en el alto
    /// y en el ancho disponibles; si ninguno cabe, el más chico.
    /// </summary>
    public static readonly int[] Escalones = { 22, 18, 15, 12 };

    /// <summary>
    /// <paramref name="modoTouch"/> reserva en el extremo derecho del pie la
    /// tecla táctil COBRAR y agrega la tecla LUPA; sin él no se reserva
    /// nada. El bloque del dinero se corre para no invadir la reserva.
    /// </summary>
    public static PlanPie Calcular(int ancho, int altoDisponible, bool modoTouch = false)
    {
        List<string> avisos = new();
        // A zero or negative width is clamped so the later subtractions work from a defined base;
        // the result will still carry overflow notices.
        if (ancho < 1)
        {
            ancho = 1;
            avisos.Add("El pie recibió un ancho no positivo; se calcula con 1 px.");
        }

        // Ancho mínimo aunque se encoja todo: aire izquierdo + los bloques del
        // dinero al tamaño mínimo + aire frente al basurero (30) + el recuadro
        // del basurero + aire a la derecha.
        int anchoMinimo = MargenIzq + AnchoBloque(Escalones[^1])
                          + SepBasurero + LadoBasurero + MargenDer;

        // Both stay 0 outside touch mode, so finVenta and the COBRAR box take no space.
        int reservaBoton = 0;
        int anchoBoton = 0;
        if (modoTouch)
        {
            // Reserva máxima solo si no encoge el bloque del dinero por
            // debajo de su ancho mínimo; si no cabe, el botón no se dibuja.
            int anchoCajaBoton = ancho - anchoMinimo;
            // The key must keep at least its minimum width plus air after the money block gets its
            // minimum width. With ancho 1280: 1280 - 393 = 887, so the reservation is min(256,
            // 887) = 256 and the key is 240 wide.
            if (anchoCajaBoton >= AnchoBotonCobrarMinimo + AireBotonCobrar)
            {
                reservaBoton = Math.Min(ReservaBotonCobrarTouch, anchoCajaBoton);
                anchoBoton = reservaBoton - AireBotonCobrar;
            }
            else
            {
                avisos.Add("El pie no da para el botón COBRAR grande: se retira y el cobro queda en la tecla Insert y en el botón de la barra.");
            }
        }

        // El recuadro del basurero termina a MargenDer del borde derecho (o
        // del inicio de la reserva del botón); el bloque del dinero termina
        // SepBasurero antes del basurero.
        int finVenta = ancho - MargenDer - reservaBoton;
        // The trash can sits immediately left of finVenta, and everything in the money block is
        // positioned leftward from it.
        int xBasurero = finVenta - LadoBasurero;
        // Ancho disponible del bloque del dinero: libre de la reserva del
        // botón y del aire hasta el recuadro del basurero.
        int anchoMaxDinero = xBasurero - SepBasurero - MargenIzq;
        // Any height under the design 180 switches to compact margins for both the font search and
        // the final pie height.
        bool altoMuyBajo = altoDisponible < AltoPieDiseno;

        int margenSup = altoMuyBajo ? MargenSupCompacto : MargenSup;

        int puntos = Escalones[^1];
        // Steps are tried from largest to smallest. If none fits both height and width, puntos
        // keeps the smallest value set above. Example: height 130 rules out 22 (needs 138 compact)
        // and picks 18 (2*37 + 33 + 8 = 115).
        foreach (int pt in Escalones)
        {
            if (AltoNecesario(pt, altoMuyBajo) <= altoDisponible
                && AnchoBloque(pt) <= anchoMaxDinero)
            {
                puntos = pt;
                break;
            }
        }

        int altoFila = AltoFila(puntos);
        int pasoFila = PasoFila(puntos);
        int anchoRot = AnchoRotulo(puntos);
        int anchoVal = AnchoValor(puntos);

        // This can only happen when even 12 pt did not fit; the pie is still laid out at 12 pt.
        if (AltoNecesario(puntos, altoMuyBajo) > altoDisponible)
            avisos.Add($"El pie necesita {AltoNecesario(puntos, altoMuyBajo)} px de alto y solo hay {altoDisponible}: el detalle de la venta se queda con menos renglones.");

        // Positive only when the chosen size is the smallest and the block is still wider than the
        // space. At 12 pt the block is 109 + 10 + 136 = 255.
        int excedente = (anchoRot + SepRotuloValor + anchoVal) - anchoMaxDinero;
        if (excedente > 0)
        {
            // El rótulo cede primero, solo hasta su ancho mínimo legible.
            int recorte = Math.Min(excedente, Math.Max(0, anchoRot - AnchoRotuloMinimo(puntos)));
            anchoRot -= recorte;
            excedente -= recorte;
            avisos.Add($"El pie mide {ancho} px: el rótulo del importe se recorta a {anchoRot} px.");

            if (excedente > 0)
            {
                // También la caja del IMPORTE cede si todavía hace falta ancho,
                // hasta su ancho mínimo.
                int anchoValEncogido = Math.Max(
                    AnchoValorMinimo(puntos),
                    anchoVal - excedente);
                if (anchoValEncogido < anchoVal)
                    avisos.Add("El pie es tan angosto que hubo que recortar también la caja del IMPORTE: revisar la resolución de esta caja.");
                anchoVal = anchoValEncogido;
            }
        }

        // Con poco alto el pie toma lo disponible, sin bajar del alto que
        // necesita el bloque del dinero compacto.
        int altoPie = altoMuyBajo
            ? Math.Max(AltoNecesario(puntos, true), Math.Max(0, altoDisponible))
            : AltoPieDiseno;
        // Positions are computed right to left from the trash can, so recorte only moves the
        // block's left edge.
        int xValorActual = xBasurero - SepBasurero - anchoVal;
        int xRotuloActual = xValorActual - SepRotuloValor - anchoRot;
        // When the block still does not fit, it is shifted right to the margin. It then overlaps
        // the trash can or the reservation instead of leaving the window on the left.
        if (xRotuloActual < MargenIzq)
        {
            avisos.Add($"El pie no alcanza ni recortando: el bloque del dinero arranca en {xRotuloActual} px. La ventana es demasiado angosta para el punto de venta.");
            int empuje = MargenIzq - xRotuloActual;
            xRotuloActual += empuje;
            xValorActual += empuje;
        }

        // The rows start at the top margin and are one PasoFila apart. The third row's box ends at
        // margenSup + AltoBloque.
        int y1 = margenSup;
        int y2 = y1 + pasoFila;
        int y3 = y2 + pasoFila;

        // Contadores (artículos/unidades) a la izquierda del bloque del dinero.
        int anchoBloqueCont = (xRotuloActual - SepContadores) - AnchoContadores;
        // The counters are shown only if their 110 px column plus 17 px of air still leaves room
        // for the left margin.
        bool mostrarContadores = anchoBloqueCont >= MargenIzq;
        int xValorContadores = anchoBloqueCont;
        int yContArticulos = y1 + OffsetContadorY;
        int yContUnidades = yContArticulos + PasoContadores;
        // The logo and watermark column ends where the counters start, or where the money block
        // starts if the counters are hidden.
        int anchoMaxLogoMarca = mostrarContadores ? anchoBloqueCont : xRotuloActual;

        // The watermark needs the full design height; in a compact pie it is never shown.
        bool mostrarMarca = altoPie >= AltoPieDiseno;
        int anchoMaxColumna = anchoMaxLogoMarca - MargenIzq;

        // The 6 px leaves air below the square. With altoPie 180 the side is min(96, 156) = 96. A
        // result under 56 hides the magnifier key.
        int anchoBotonLupa = modoTouch
            ? Math.Min(LadoLupaDiseno, altoPie - YLupa - 6)
            : 0;
        if (anchoBotonLupa < LadoLupaMinimo)
            anchoBotonLupa = 0;

        int reservaLupa = anchoBotonLupa > 0 ? anchoBotonLupa + AireLupa : 0;
        // When the watermark shows, 32 px are kept under the logo for its 26 px box plus air.
        int margenVert = mostrarMarca ? 32 : 8;
        int logoAltoMaximo = Math.Min(AltoLogoDiseno, altoPie - margenVert - YLogo);
        // Logo al tamaño de diseño cuando cabe; si no, se ajusta al alto y al
        // ancho disponibles, pero no se dibuja por debajo de LadoLogoMinimo.
        int logoAltoMaximoEnColumna = anchoMaxColumna - AireLogo - reservaLupa;
        // The logo is never wider than its design width. Its column also gives up the logo air
        // and, in touch mode, the magnifier width.
        int anchoLogo = Math.Min(AnchoLogoDiseno, logoAltoMaximoEnColumna);
        bool mostrarLogo = anchoLogo >= LadoLogoMinimo && logoAltoMaximo >= LadoLogoMinimo;

        bool mostrarColumnaLogoMarca = mostrarMarca && mostrarLogo;
        // Ancho de la marca, que sirve también para centrar el logo sobre ella.
        int anchoMarcaReal = Math.Min(AnchoMarcaDiseno, Math.Max(0, anchoMaxLogoMarca));

        // Zeroing the hidden logo makes the magnifier key start at the margin and keeps the logo
        // box empty.
        if (!mostrarLogo)
        {
            anchoLogo = 0;
            logoAltoMaximo = 0;
        }
        // The logo is centred over the watermark only when there is no magnifier key beside it.
        // With a 460 px watermark and a 150 px logo, x = 155.
        int xLogoMarca = mostrarColumnaLogoMarca && reservaLupa == 0
            ? Math.Max(MargenIzq, (anchoMarcaReal - anchoLogo) / 2)
            : MargenIzq;
        // La lupa va a la derecha del logo y no puede invadir los contadores
        // ni el bloque del dinero.
        int xLupa = mostrarLogo ? xLogoMarca + anchoLogo + 10 : MargenIzq;
        // The key must end 10 px before the counters or the money block; otherwise it is hidden
        // and its size is set to 0.
        bool mostrarLupa = anchoBotonLupa > 0 && xLupa + anchoBotonLupa <= anchoMaxLogoMarca - 10;
        if (!mostrarLupa)
            anchoBotonLupa = 0;

        if (!mostrarContadores) avisos.Add("El pie es angosto: se ocultan los contadores de artículos y unidades.");
        if (!mostrarLogo) avisos.Add("El pie es angosto o bajo: se oculta el recuadro del logo / miniatura.");
        if (modoTouch && !mostrarLupa)
            avisos.Add("El pie no da para el botón de LUPA: la búsqueda de artículos queda en Ctrl+B.");

        return new PlanPie(
            PuntosFuente: puntos,
            AltoPie: altoPie,
            Logo: new Caja(xLogoMarca, YLogo, anchoLogo, logoAltoMaximo),
            MostrarLogo: mostrarLogo,
            Marca: new Caja(0, altoPie - AltoMarca - 6, anchoMarcaReal, AltoMarca),
            MostrarMarca: mostrarColumnaLogoMarca,
            RotuloArticulos: new Caja(xValorContadores, yContArticulos, AnchoRotuloContador, AltoContador),
            ValorArticulos: new Caja(xValorContadores + OffsetValorContador, yContArticulos, AnchoValorContador, AltoContador),
            RotuloUnidades: new Caja(xValorContadores, yContUnidades, AnchoRotuloContador, AltoContador),
            ValorUnidades: new Caja(xValorContadores + OffsetValorContador, yContUnidades, AnchoValorContador, AltoContador),
            MostrarContadores: mostrarContadores,
            RotuloAPagar: new Caja(xRotuloActual, y1, anchoRot, altoFila),
            ValorAPagar: new Caja(xValorActual, y1, anchoVal, altoFila),
            RotuloPagado: new Caja(xRotuloActual, y2, anchoRot, altoFila),
            ValorPagado: new Caja(xValorActual, y2, anchoVal, altoFila),
            RotuloCambio: new Caja(xRotuloActual, y3, anchoRot, altoFila),
            ValorCambio: new Caja(xValorActual, y3, anchoVal, altoFila),
            Basurero: new Caja(xBasurero, y1, LadoBasurero, LadoBasurero),
            BotonCobrar: new Caja(ancho - reservaBoton, YBotonCobrar, anchoBoton, Math.Min(AltoBotonCobrarDiseno, Math.Max(0, altoPie - (2 * YBotonCobrar)))),
            MostrarBotonCobrar: anchoBoton >= AnchoBotonCobrarMinimo,
            Lupa: new Caja(xLupa, YLupa, anchoBotonLupa, anchoBotonLupa),
            MostrarLupa: mostrarLupa,
            Avisos: avisos);
    }

    /// <summary>
    /// Scales a design measurement proportionally to the font size, rounding halves away from zero.
    /// Example: 12 pt of 200 gives 109.09, so 109.
    /// </summary>
    private static int Escala(int pt, int medidaDiseno)
        => (int)Math.Round((double)pt * medidaDiseno / PuntosDiseno,
            MidpointRounding.AwayFromZero);

    /// <summary>Ancho mínimo legible del rótulo: 3.5 veces los puntos.</summary>
    private static int AnchoRotuloMinimo(int pt)
        => (int)Math.Round(pt * 3.5, MidpointRounding.AwayFromZero);

    /// <summary>Ancho mínimo de la caja del importe: 8.5 veces los puntos.</summary>
    private static int AnchoValorMinimo(int pt)
        => (int)Math.Round(pt * 8.5, MidpointRounding.AwayFromZero);
}
