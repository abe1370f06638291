using System.Globalization;
using System.Text;

namespace IxriZo.Core.Compras;

/// <summary>
/// Lo que le pasa a una orden de compra cuando se le recibe mercancía, cuando se
/// cancela una compra que le había recibido algo, y cuando se manda al proveedor o
/// se cancela desde la lista.
///
/// Aquí no hay SQL contra la base ni archivos: solo se decide el estatus, las
/// cantidades a asentar en el histórico y los textos para el humano. Los pocos
/// fragmentos de SQL que se arman aquí llevan solo constantes del código.
///
/// El histórico de la orden lleva cuatro tipos de movimiento: una Recepcion suma,
/// una Reversa resta, un Cierre cuenta +1 y una Reapertura −1; la orden está
/// cerrada mientras la suma de cierres sea positiva.
/// </summary>
public static class RecepcionOrdenCompra
{
    // Los textos con los que se guarda el estatus de la orden.
    public const string Borrador = "Borrador";
    /// <summary>
    /// These texts are what the Estatus column holds and what CondicionAbiertaSql compares against,
    /// so changing one stops matching rows already stored.
    /// </summary>
    public const string Aprobada = "Aprobada";
    public const string Enviada = "Enviada";
    public const string Parcial = "Parcial";
    public const string Recibida = "Recibida";
    public const string Cerrada = "Cerrada";
    public const string Cancelada = "Cancelada";

    // Los tipos de movimiento de su tabla histórica.
    public const string TipoRecepcion = "Recepcion";
    /// <summary>
    /// The Tipo texts are embedded in SumaRecibidoSql and SumaCierresSql, so stored rows must carry
    /// exactly these values.
    /// </summary>
    public const string TipoReversa = "Reversa";
    public const string TipoCierre = "Cierre";
    public const string TipoReapertura = "Reapertura";

    /// <summary>Los decimales de las cantidades del histórico.</summary>
    public const int Decimales = 4;

    /// <summary>Todos los estatus, en el orden en que la orden avanza.</summary>
    public static readonly IReadOnlyList<string> Estatus =
        new[] { Borrador, Aprobada, Enviada, Parcial, Recibida, Cerrada, Cancelada };

    /// <summary>Los estatus con los que la orden sigue ESPERANDO mercancía.</summary>
    public static readonly IReadOnlyList<string> Abiertas =
        new[] { Borrador, Aprobada, Enviada, Parcial };

    /// <summary>Los tipos de los movimientos del histórico de la orden.</summary>
    public static readonly IReadOnlyList<string> Tipos =
        new[] { TipoRecepcion, TipoReversa, TipoCierre, TipoReapertura };

    /// <summary>Los estatus con los que la orden queda Enviada al mandársela al proveedor.</summary>
    public static readonly IReadOnlyList<string> QuedanEnviadaAlMandar =
        new[] { Borrador, Aprobada, Enviada };

    /// <summary>
    /// El estatus tal como se guarda, sin importar mayúsculas ni espacios; <c>null</c>
    /// si viene vacío o el sistema no lo conoce.
    /// </summary>
    public static string? Normalizar(string? estatus)
    {
        if (string.IsNullOrWhiteSpace(estatus)) return null;
        string limpio = estatus.Trim();
        foreach (string conocido in Estatus)
        {
            // This returns the constant itself rather than the input, so callers can match the
            // result against the constants with ordinal equality. Matching ignores case after
            // trimming.
            if (string.Equals(conocido, limpio, StringComparison.OrdinalIgnoreCase)) return conocido;
        }
        return null;
    }

    /// <summary>Si la orden sigue esperando mercancía.</summary>
    public static bool EstaAbierta(string? estatus) => Normalizar(estatus) is Borrador or Aprobada or Enviada or Parcial;

    /// <summary>Si la orden todavía se puede editar.</summary>
    public static bool SePuedeEditar(string? estatus) => Normalizar(estatus) is Borrador or Aprobada;

    /// <summary>
    /// Qué lugar tiene el estatus: del lado bueno, del lado malo, en alerta o neutro.
    /// </summary>
    public static JuicioEstatus Juicio(string? estatus) => Normalizar(estatus) switch
    {
        Recibida => JuicioEstatus.Bueno,
        Parcial => JuicioEstatus.Alerta,
        Cancelada => JuicioEstatus.Malo,
        _ => JuicioEstatus.Neutro,   // borrador, aprobada, enviada, cerrada o desconocido
    };

    /// <summary>
    /// El estatus con el que queda la orden DESPUÉS de mandársela al proveedor, o
    /// <c>null</c> si no se le puede mandar. Una orden Parcial se vuelve a mandar y
    /// sigue Parcial: marcarla Enviada diría que no llegó nada. Una orden recibida,
    /// cerrada, cancelada o con un estatus que el sistema no conoce no se manda.
    /// </summary>
    public static string? EstatusTrasEnviar(string? estatus) => Normalizar(estatus) switch
    {
        Borrador or Aprobada or Enviada => Enviada,
        Parcial => Parcial,
        _ => null,
    };

    /// <summary>
    /// Por qué el estatus deja o no deja mandar la orden al proveedor.
    /// </summary>
    public static string MotivoEnvio(string? estatus) => Normalizar(estatus) switch
    {
        Borrador or Aprobada => "Se manda al proveedor y queda Enviada.",
        Enviada => "Ya se había mandado: se vuelve a mandar y sigue Enviada.",
        Parcial => "Se vuelve a mandar y sigue Parcial: ya se recibió una parte, "
                   + "y marcarla Enviada diría que no llegó nada.",

        Recibida => "La orden ya se recibió completa: ya no se le manda al proveedor.",
        Cerrada => "La orden está cerrada —lo que faltaba ya no se espera—: ya no se le manda al proveedor.",
        Cancelada => "La orden está cancelada: no se le manda al proveedor.",
        _ => "La orden trae un estatus que el sistema no reconoce ("
             + Mostrar(estatus) + "): no se manda.",
    };

    /// <summary>
    /// Qué le pasa a una orden cuando se la cancelan desde la LISTA de órdenes:
    ///
    /// · <b>No se recibió nada de ella</b> → <b>Cancelada</b>.
    /// · <b>Ya se recibió una parte</b> → <b>Cerrada</b>, con su «Cierre»: lo recibido
    ///   se queda y lo que falta ya no se espera.
    /// · <b>Ya está Recibida, Cerrada o Cancelada</b>, o con un estatus desconocido →
    ///   no se le toca.
    /// </summary>
    public static AccionLista AlCancelarDesdeLista(string? estatus) => Normalizar(estatus) switch
    {
        Borrador or Aprobada or Enviada =>
            new AccionLista(Cancelada, false,
                            "No se ha recibido nada de ella: queda Cancelada."),

        Parcial =>
            new AccionLista(Cerrada, true,
                            "Ya se recibió una parte: no se cancela, se CIERRA. "
                            + "Lo recibido se queda y lo que falta ya no se espera ni cuenta como pedido."),

        Recibida => new AccionLista(null, false, "No se puede cancelar una orden ya recibida."),
        Cerrada => new AccionLista(null, false, "La orden ya está cerrada."),
        Cancelada => new AccionLista(null, false, "La orden ya está cancelada."),
        _ => new AccionLista(null, false,
                            "La orden trae un estatus que el sistema no reconoce ("
                            + Mostrar(estatus) + "): no se cancela."),
    };

    /// <summary>Lo que se le pasa a la orden cuando se confirma su cancelación desde la lista.</summary>
    /// <param name="EstatusNuevo">Cancelada, o Cerrada —cuando ya se recibió una parte de ella—; <c>null</c> si no procede.</param>
    /// <param name="AsientaCierre">Si hay que asentar el «Cierre» de la orden en su histórico.</param>
    public readonly record struct AccionLista(string? EstatusNuevo, bool AsientaCierre, string Motivo)
    {
        /// <summary>
        /// A null EstatusNuevo means the cancellation is refused, and Motivo says why.
        /// </summary>
        public bool Procede => EstatusNuevo is not null;
    }

    /// <summary>
    /// Una línea de la orden, tal como se le presenta a la recepción: el artículo y lo
    /// que se le pidió. La llave es la del renglón de <c>OrdenCompraDetalle</c>.
    /// </summary>
    public readonly record struct LineaOrden(int Llave, int IdArticulo, decimal Solicitada);

    /// <summary>Un artículo contra el que va el histórico, con su cantidad.</summary>
    public readonly record struct ArticuloCantidad(int IdArticulo, decimal Cantidad);

    /// <summary>
    /// Cómo ha quedado un artículo de la orden tras esta compra: lo que pidió, lo que
    /// ya traía recibido, lo que trae esta compra, lo recibido en total, lo que queda
    /// pendiente y lo que llegó de más.
    /// </summary>
    public readonly record struct ArticuloRecibido(
        int IdArticulo,
        decimal Solicitada,
        decimal RecibidoAntes,
        decimal RecibidoAhora,
        decimal RecibidoDespues,
        decimal Pendiente,
        decimal DeMas);

    /// <summary>Un artículo de la orden que todavía no se completa.</summary>
    public readonly record struct Faltante(string Articulo, decimal Solicitada, decimal Recibida, decimal Pendiente);

    /// <summary>
    /// The result of Planear. A null EstatusNuevo leaves the status as it is. Recepciones is what
    /// gets recorded, and FueraDeLaOrden is only reported.
    /// </summary>
    public sealed class PlanRecepcion
    {
        public string? EstatusActual { get; init; }

        /// <summary>Si la orden está abierta y se le puede cargar mercancía.</summary>
        public bool SePuedeRecibir { get; init; }

        /// <summary>
        /// Lo que trae la compra de los artículos que la orden pidió. Los artículos de
        /// la compra que la orden no pidió no cuentan aquí.
        /// </summary>
        public decimal TotalRecibidoAhora { get; init; }

        /// <summary>Si esta compra le recibe mercancía a la orden.</summary>
        public bool Involucrada => TotalRecibidoAhora > 0m;

        /// <summary>Si con esta compra ya llegó todo lo de la orden.</summary>
        public bool Completa { get; init; }

        /// <summary>
        /// Si hay qué preguntarle al humano: la orden está abierta, la compra le recibe
        /// mercancía, pero no se completa.
        /// </summary>
        public bool RequierePregunta => SePuedeRecibir && Involucrada && !Completa;

        /// <summary>Si faltó la decisión: aún falta mercancía y no se dijo qué hacer.</summary>
        public bool FaltaDecision { get; init; }

        /// <summary>Con <c>null</c> la orden no cambia de estatus.</summary>
        public string? EstatusNuevo { get; init; }

        /// <summary>Si hay que asentar el «Cierre» de la orden.</summary>
        public bool AsientaCierre { get; init; }

        /// <summary>
        /// Lo que se le asienta a la orden como recepción: lo que trae la compra de cada
        /// artículo que la orden pidió.
        /// </summary>
        public IReadOnlyList<ArticuloCantidad> Recepciones { get; init; } = Array.Empty<ArticuloCantidad>();

        /// <summary>
        /// Lo que trae la compra que la orden no pedía. Se reporta y NO se asienta: no
        /// mueve si la orden se completó ni su estatus.
        /// </summary>
        public IReadOnlyList<ArticuloCantidad> FueraDeLaOrden { get; init; } = Array.Empty<ArticuloCantidad>();

        /// <summary>
        /// Cómo ha quedado cada artículo de la orden tras esta compra, en el orden en que
        /// los pidió la orden.
        /// </summary>
        public IReadOnlyList<ArticuloRecibido> Articulos { get; init; } = Array.Empty<ArticuloRecibido>();

        /// <summary>
        /// Los artículos a los que todavía les falta mercancía: vacío cuando la orden
        /// queda completa.
        /// </summary>
        public IReadOnlyList<ArticuloRecibido> Faltantes =>
            Articulos.Where(a => a.Pendiente > 0m).ToList();

        /// <summary>
        /// Por qué se procede —o no— en términos del negocio.
        /// </summary>
        public string Motivo { get; init; } = string.Empty;
    }

    /// <summary>
    /// The result of PlanearReversa. EstatusNuevo is always set, and CambiaEstatus tells whether it
    /// differs from EstatusActual.
    /// </summary>
    public sealed class PlanReversa
    {
        /// <summary>Si la compra que se cancela había cerrado la orden y hay que reabrirla.</summary>
        public bool Reabre { get; init; }

        public string? EstatusActual { get; init; }

        /// <summary>Si la reversa le regresa algo a la orden o la reabre.</summary>
        public bool HayAlgo => Reversas.Count > 0 || Reabre;

        /// <summary>
        /// The comparison is ordinal. EstatusActual may hold an unknown status as it came in, while
        /// EstatusNuevo is one of the constants except in the no-change plan, where both hold the
        /// same text.
        /// </summary>
        public bool CambiaEstatus => !string.Equals(EstatusActual, EstatusNuevo, StringComparison.Ordinal);

        /// <summary>Lo que se asienta como «Reversa», artículo por artículo.</summary>
        public IReadOnlyList<ArticuloCantidad> Reversas { get; init; } = Array.Empty<ArticuloCantidad>();

        public string EstatusNuevo { get; init; } = string.Empty;

        public string Motivo { get; init; } = string.Empty;
    }

    /// <summary>Lo que decide el humano cuando la compra no completa la orden.</summary>
    public enum Decision { SinDecidir, Esperar, Cerrar }

    /// <summary>Cómo se juzga el estatus de la orden: lo que el encabezado pinta de uno u otro color.</summary>
    public enum JuicioEstatus { Neutro, Bueno, Alerta, Malo }

    /// <summary>
    /// Planea lo que le pasa a la orden cuando se le carga lo que trae esta compra.
    /// </summary>
    /// <param name="estatusActual">El estatus de la orden antes de esta compra.</param>
    /// <param name="lineas">Los renglones de la orden, con lo que pidió cada uno.</param>
    /// <param name="recibidoAntes">
    /// Cuánto de cada artículo ya se había recibido en la orden, contado con el
    /// histórico (Recepcion suma, Reversa resta).
    /// </param>
    /// <param name="recibidoAhora">Cuánto trae ESTA compra de cada artículo.</param>
    /// <param name="decision">
    /// Qué hacer cuando la compra no le alcanza a completar la orden: esperar el resto
    /// o cerrarla.
    /// </param>
    public static PlanRecepcion Planear(
        string? estatusActual,
        IReadOnlyList<LineaOrden> lineas,
        IReadOnlyDictionary<int, decimal> recibidoAntes,
        IReadOnlyDictionary<int, decimal> recibidoAhora,
        Decision decision)
    {
        // A blank or unknown status becomes null and counts as not open.
        string? actual = Normalizar(estatusActual);
        bool abierta = EstaAbierta(actual);

        // Lo que pidió la orden, artículo por artículo: un mismo artículo puede venir
        // en más de un renglón, y se suma lo que piden entre todos.
        var solicitado = new Dictionary<int, decimal>();
        var pedidos = new List<int>();
        // A null list behaves as an empty order, and rows with a non-positive article id are
        // skipped.
        foreach (LineaOrden l in lineas ?? Array.Empty<LineaOrden>())
        {
            if (l.IdArticulo <= 0) continue;
            // An article is registered on its first row even if that row asks for nothing, so it
            // shows in Articulos with Solicitada 0 and never counts as pending. pedidos keeps the
            // order of first appearance, which is the order of Articulos.
            if (!solicitado.ContainsKey(l.IdArticulo)) { solicitado[l.IdArticulo] = 0m; pedidos.Add(l.IdArticulo); }
            if (l.Solicitada > 0m) solicitado[l.IdArticulo] += Redondear(l.Solicitada);
        }

        // Lo que trae ESTA compra, por artículo.
        var ahora = new Dictionary<int, decimal>();
        foreach (KeyValuePair<int, decimal> kv in recibidoAhora ?? new Dictionary<int, decimal>())
        {
            decimal q = Redondear(kv.Value);
            // Rounding happens before the positive check, so an amount that rounds to zero at four
            // decimals is dropped.
            if (kv.Key > 0 && q > 0m) ahora[kv.Key] = q;
        }

        var articulos = new List<ArticuloRecibido>();
        var aRecepcionar = new List<ArticuloCantidad>();
        bool todoCompleto = true;

        foreach (int idArt in pedidos)
        {
            decimal pedido = solicitado[idArt];

            // A negative running total, with more reversed than received, is treated as zero.
            decimal antes = recibidoAntes is not null &&
                            recibidoAntes.TryGetValue(idArt, out decimal ra) && ra > 0m
                ? Redondear(ra)
                : 0m;

            decimal enEsta = ahora.TryGetValue(idArt, out decimal na) ? na : 0m;

            decimal despues = antes + enEsta;
            // Pendiente and DeMas exclude each other. Example: 10 asked, 4 before and 8 now give
            // 12 after, 0 pending and 2 extra.
            decimal pendiente = pedido - despues > 0m ? pedido - despues : 0m;
            decimal deMas = despues - pedido > 0m ? despues - pedido : 0m;

            if (pendiente > 0m) todoCompleto = false;

            articulos.Add(new ArticuloRecibido(idArt, pedido, antes, enEsta, despues, pendiente, deMas));
            if (enEsta > 0m) aRecepcionar.Add(new ArticuloCantidad(idArt, enEsta));
        }

        // These are sorted by article id so the report is stable. They never reach Recepciones.
        var fueraDeLaOrden = ahora
            .Where(kv => !solicitado.ContainsKey(kv.Key))
            .OrderBy(kv => kv.Key)
            .Select(kv => new ArticuloCantidad(kv.Key, kv.Value))
            .ToList();

        // Only articles the order asked for are added up. A purchase that brings only items
        // outside the order gives 0 here.
        decimal totalAhora = aRecepcionar.Sum(r => r.Cantidad);

        // This check runs before the open check. A purchase that brings nothing of the order
        // therefore never gets the "cannot receive" motive, even for a closed or cancelled order,
        // and SePuedeRecibir only mirrors whether the order is open.
        if (totalAhora <= 0m)
        {
            // La compra no trae nada de la orden: la orden no cambia y no se le
            // pregunta nada al humano.
            return new PlanRecepcion
            {
                EstatusActual = actual!,
                SePuedeRecibir = abierta,
                Articulos = articulos,
                FueraDeLaOrden = fueraDeLaOrden,
                Completa = todoCompleto,
                Motivo = fueraDeLaOrden.Count > 0
                    ? "Lo que trae la compra no está en la orden: la orden no cambia."
                    : "La compra no trae nada de la orden: la orden no cambia.",
            };
        }

        // An unknown status normalizes to null and also lands here. Recepciones stays empty, so
        // nothing is recorded. TotalRecibidoAhora is still filled, so Involucrada is true while
        // RequierePregunta is false.
        if (!abierta)
        {
            // La orden ya no espera mercancía: no se le asienta nada.
            return new PlanRecepcion
            {
                EstatusActual = actual!,
                SePuedeRecibir = false,
                Articulos = articulos,
                FueraDeLaOrden = fueraDeLaOrden,
                TotalRecibidoAhora = totalAhora,
                Completa = todoCompleto,
                Motivo = MotivoNoSeRecibe(estatusActual),
            };
        }

        // When everything has arrived, the decision is ignored and the order becomes Recibida,
        // even if the human chose to wait or to close.
        if (todoCompleto)
        {
            // Only articles the order asked for can have DeMas; anything outside the order goes to
            // FueraDeLaOrden instead.
            int excedidos = articulos.Count(x => x.DeMas > 0m);
            return new PlanRecepcion
            {
                EstatusActual = actual!,
                SePuedeRecibir = true,
                Articulos = articulos,
                Recepciones = aRecepcionar,
                FueraDeLaOrden = fueraDeLaOrden,
                TotalRecibidoAhora = totalAhora,
                Completa = true,
                EstatusNuevo = Recibida,
                Motivo = "Con esta compra llegó todo lo pedido: la orden queda Recibida." +
                         (excedidos > 0
                             ? (excedidos == 1
                                 ? " De un artículo llegó más de lo pedido; se registra lo que llegó."
                                 : $" De {excedidos} artículos llegó más de lo pedido; se registra lo que llegó.")
                             : ""),
            };
        }

        // Reaching this point means the order is open, involved and incomplete. Every branch still
        // carries Recepciones, and only Cerrar sets AsientaCierre. Without a decision EstatusNuevo
        // stays null and FaltaDecision is set.
        return decision switch
        {
            // Se espera el resto: la orden queda Parcial y sigue en la lista para
            // cargarse con lo que falte.
            Decision.Esperar => new PlanRecepcion
            {
                EstatusActual = actual!,
                SePuedeRecibir = true,
                Articulos = articulos,
                Recepciones = aRecepcionar,
                FueraDeLaOrden = fueraDeLaOrden,
                TotalRecibidoAhora = totalAhora,
                EstatusNuevo = Parcial,
                Motivo = "Falta mercancía y se espera el resto: la orden queda Parcial, sigue "
                       + "en la lista para cargarse con lo que falta y lo que falta sigue "
                       + "contando como pedido.",
            },

            // Se cierra: sale de la lista para cargar y se asienta su «Cierre».
            Decision.Cerrar => new PlanRecepcion
            {
                EstatusActual = actual!,
                SePuedeRecibir = true,
                Articulos = articulos,
                Recepciones = aRecepcionar,
                FueraDeLaOrden = fueraDeLaOrden,
                TotalRecibidoAhora = totalAhora,
                EstatusNuevo = Cerrada,
                AsientaCierre = true,
                Motivo = "Falta mercancía y la orden se cierra: sale de la lista para cargar "
                       + "y lo que falta deja de contar como pedido.",
            },

            // Sin decisión la orden no cambia de estatus.
            _ => new PlanRecepcion
            {
                EstatusActual = actual!,
                SePuedeRecibir = true,
                Articulos = articulos,
                Recepciones = aRecepcionar,
                FueraDeLaOrden = fueraDeLaOrden,
                TotalRecibidoAhora = totalAhora,
                FaltaDecision = true,
                Motivo = "La compra no trae todo lo de la orden: hay que decidir si se "
                       + "espera el resto o se cierra la orden.",
            },
        };
    }

    /// <summary>
    /// Por qué el estatus de la orden no deja cargarle mercancía.
    /// </summary>
    private static string MotivoNoSeRecibe(string? estatus) => Normalizar(estatus) switch
    {
        Recibida => "La orden ya se recibió completa: ya no se le puede cargar mercancía.",
        Cerrada => "La orden está cerrada: lo que faltaba ya no se espera y no se le puede "
             + "cargar mercancía.",
        Cancelada => "La orden está cancelada: no se le puede cargar mercancía.",
        _ => "La orden trae un estatus que el sistema no reconoce ("
             + Mostrar(estatus) + "): no se le carga mercancía.",
    };

    /// <summary>
    /// Reparte lo recibido de cada artículo entre los renglones de la orden que lo
    /// piden. Los renglones anteriores reciben a lo más lo que pidió cada uno; el
    /// último renglón de cada artículo recoge lo que quede, incluso lo que llegó de más.
    /// </summary>
    public static IReadOnlyList<decimal> RepartirPorLinea(
        IReadOnlyList<LineaOrden> lineas,
        IReadOnlyDictionary<int, decimal> recibidoPorArticulo)
    {
        lineas ??= Array.Empty<LineaOrden>();
        var resultado = new decimal[lineas.Count];

        // El último renglón de cada artículo es el que recoge el resto.
        var ultimoPorArticulo = new Dictionary<int, int>();
        for (int i = 0; i < lineas.Count; i++)
        {
            // A later index overwrites an earlier one, so this keeps the last row of each article.
            if (lineas[i].IdArticulo > 0) ultimoPorArticulo[lineas[i].IdArticulo] = i;
        }

        var porRepartir = new Dictionary<int, decimal>();
        for (int i = 0; i < lineas.Count; i++)
        {
            LineaOrden l = lineas[i];
            if (l.IdArticulo <= 0) { resultado[i] = 0m; continue; }

            decimal pendiente;
            // Only the first row of an article reads the received amount. Later rows carry on from
            // what the earlier rows left in porRepartir.
            if (!porRepartir.TryGetValue(l.IdArticulo, out pendiente))
            {
                pendiente = recibidoPorArticulo is not null &&
                            recibidoPorArticulo.TryGetValue(l.IdArticulo, out decimal q) && q > 0m
                    ? Redondear(q)
                    : 0m;
            }

            decimal aportado;
            // The last row of an article takes whatever is left, excess included, so the shares of
            // one article always add up to its rounded received amount. Example: two rows asking 5
            // and 3, with 10 received, get 5 and 5; with 4 received they get 4 and 0.
            if (ultimoPorArticulo[l.IdArticulo] == i)
            {
                aportado = pendiente;
            }
            else
            {
                // On a row that is not the last one, a non-positive request takes nothing and
                // leaves everything for the later rows.
                decimal solicitado = l.Solicitada > 0m ? Redondear(l.Solicitada) : 0m;
                aportado = pendiente < solicitado ? pendiente : solicitado;
            }

            resultado[i] = aportado;
            porRepartir[l.IdArticulo] = pendiente - aportado;
        }

        return resultado;
    }

    /// <summary>
    /// El estatus que le toca a la orden según lo recibido.
    ///
    /// Una orden Cancelada sigue Cancelada. Si <paramref name="cerrada"/> —el balance
    /// de cierres y reaperturas (<see cref="SumaCierresSql"/>) es positivo— queda
    /// Cerrada. Si no tiene nada recibido vuelve a <paramref name="estatusBase"/>
    /// cuando es Borrador, Aprobada o Enviada, y si no a Borrador. Con todo lo pedido
    /// recibido queda Recibida; con una parte, Parcial.
    /// </summary>
    public static string EstatusDerivado(
        string? estatusActual,
        IReadOnlyList<LineaOrden> lineas,
        IReadOnlyDictionary<int, decimal> recibido,
        bool cerrada,
        string? estatusBase)
    {
        // Cancelada wins over both the closing balance and the quantities.
        if (Normalizar(estatusActual) == Cancelada) return Cancelada;
        // A positive closing balance wins over the quantities, even when everything was received.
        if (cerrada) return Cerrada;

        // El pedido se suma por artículo: una orden puede traer el mismo artículo en
        // más de un renglón, y lo recibido se cuenta por artículo.
        var pedido = new Dictionary<int, decimal>();
        foreach (LineaOrden l in lineas ?? Array.Empty<LineaOrden>())
        {
            if (l.IdArticulo <= 0) continue;
            pedido.TryGetValue(l.IdArticulo, out decimal pedida);
            pedido[l.IdArticulo] = pedida + (l.Solicitada > 0m ? Redondear(l.Solicitada) : 0m);
        }

        decimal totalRecibido = 0m;
        bool todoCompleto = true;
        foreach (KeyValuePair<int, decimal> kv in pedido)
        {
            decimal recibidoArticulo = recibido is not null &&
                recibido.TryGetValue(kv.Key, out decimal r) && r > 0m
                ? Redondear(r)
                : 0m;
            totalRecibido += recibidoArticulo;
            // An article asked with zero counts as complete. Received amounts for articles the
            // order did not ask for are ignored.
            if (recibidoArticulo < kv.Value) todoCompleto = false;
        }

        // This branch is also reached when the order has no valid rows at all.
        if (totalRecibido <= 0m)
        {
            // Sin nada recibido la orden vuelve a su estatus base.
            string? baseFinal = Normalizar(estatusBase);
            // A base of Parcial, Recibida, Cerrada or Cancelada, or an unknown one, falls back to
            // Borrador.
            return baseFinal is Borrador or Aprobada or Enviada ? baseFinal! : Borrador;
        }

        return todoCompleto ? Recibida : Parcial;
    }

    /// <summary>
    /// El plan de la reversa de una compra: las cantidades a asentar como «Reversa»,
    /// si la orden se reabre, el estatus en que queda y el texto del movimiento.
    /// Lo que se regresa es exactamente lo que la compra le había recibido a la
    /// orden, y el estatus nuevo se deriva con <see cref="EstatusDerivado"/>.
    /// </summary>
    /// <param name="estatusActual">El estatus que la orden lleva ahora.</param>
    /// <param name="lineas">Los renglones de la orden, con lo que pidió cada uno.</param>
    /// <param name="recibidoTotal">Lo recibido de cada artículo antes de esta reversa.</param>
    /// <param name="recibidoPorLaCompra">Lo que la compra le había recibido a la orden, artículo por artículo.</param>
    /// <param name="cierresNetosTotales">Cierres menos reaperturas de la orden.</param>
    /// <param name="cierresNetosDeLaCompra">
    /// Lo que esta compra aportó a ese balance: si es positivo, la reversa reabre la orden.
    /// </param>
    /// <param name="estatusBase">
    /// El estatus al que vuelve la orden si la reversa la deja sin nada recibido.
    /// </param>
    public static PlanReversa PlanearReversa(
        string? estatusActual,
        IReadOnlyList<LineaOrden> lineas,
        IReadOnlyDictionary<int, decimal> recibidoTotal,
        IReadOnlyDictionary<int, decimal> recibidoPorLaCompra,
        int cierresNetosTotales,
        int cierresNetosDeLaCompra,
        string? estatusBase)
    {
        string? actual = Normalizar(estatusActual);

        // Amounts are rounded before the filter, and sorted by article id so the Reversa rows come
        // out in a fixed order.
        var reversas = (recibidoPorLaCompra ?? new Dictionary<int, decimal>())
            .Select(kv => new ArticuloCantidad(kv.Key, Redondear(kv.Value)))
            .Where(x => x.IdArticulo > 0 && x.Cantidad > 0m)
            .OrderBy(x => x.IdArticulo)
            .ToList();

        // Only a positive contribution of this purchase to the closing balance reopens the order.
        // A zero or negative one does not.
        bool reabre = cierresNetosDeLaCompra > 0;

        // With nothing to reverse and no reopening, EstatusNuevo equals EstatusActual, so
        // CambiaEstatus is false. An unknown status is kept as its trimmed text.
        if (reversas.Count == 0 && !reabre)
        {
            // La compra no le había dado nada a esta orden —o ya se le regresó en
            // otra reversa—: que no la cambie.
            return new PlanReversa
            {
                EstatusActual = actual ?? (estatusActual ?? string.Empty).Trim(),
                EstatusNuevo = actual ?? (estatusActual ?? string.Empty).Trim(),
                Motivo = "La compra no le había dado nada a esta orden (o ya se le regresó): la orden no cambia.",
            };
        }

        var antes = new Dictionary<int, decimal>();
        foreach (KeyValuePair<int, decimal> kv in recibidoTotal ?? new Dictionary<int, decimal>())
        {
            // Negative totals are clamped to zero before the subtraction.
            antes[kv.Key] = kv.Value > 0m ? Redondear(kv.Value) : 0m;
        }

        // This subtracts the purchase from the running total without going below zero. An article
        // absent from recibidoTotal starts at zero.
        foreach (ArticuloCantidad r in reversas)
        {
            antes.TryGetValue(r.IdArticulo, out decimal hasta);
            antes[r.IdArticulo] = hasta - r.Cantidad > 0m ? hasta - r.Cantidad : 0m;
        }

        // Sin los cierres que aportó esta compra, la orden sigue cerrada solo si le
        // queda un balance de cierres positivo.
        bool cerradaActual = actual != Cancelada &&
                             (cierresNetosTotales - (reabre ? cierresNetosDeLaCompra : 0)) > 0;
        // actual is null for an unknown status, and null is not Cancelada, so the status is
        // derived from the quantities.
        string nuevoEstatus = EstatusDerivado(actual, lineas, antes, cerradaActual, estatusBase);

        return new PlanReversa
        {
            Reversas = reversas,
            Reabre = reabre,
            EstatusActual = actual ?? (estatusActual ?? string.Empty).Trim(),
            EstatusNuevo = nuevoEstatus,
            Motivo = reabre
                ? $"Se cancela la compra con la que la orden se había cerrado: se le regresa lo recibido y queda {nuevoEstatus}."
                : $"Se cancela una compra que había recibido mercancía de la orden: se le regresa lo recibido y queda {nuevoEstatus}.",
        };
    }

    /// <summary>
    /// Lo que se le pregunta al humano cuando la compra no le alcanza a completar la
    /// orden: lo que falta, artículo por artículo, y qué hace cada decisión con ello.
    ///
    /// <paramref name="maximoRenglones"/> acota cuántos artículos se nombran; los
    /// restantes se resumen como «y N artículos más».
    /// </summary>
    public static string TextoPregunta(
        string? folio,
        IReadOnlyList<Faltante> faltantes,
        int maximoRenglones = 8)
    {
        faltantes ??= Array.Empty<Faltante>();
        // At least one article is always named, even with a limit of 0 or below.
        if (maximoRenglones < 1) maximoRenglones = 1;

        var sb = new StringBuilder();
        sb.Append("La compra no trae todo lo de la orden ")
          .Append(Mostrar(folio)).Append('.').AppendLine();
        sb.AppendLine();

        // Only exactly one article gives the singular. An empty list still prints "Faltan:" with
        // no rows under it.
        sb.AppendLine(faltantes.Count == 1 ? "Falta:" : "Faltan:");
        int mostrados = 0;
        foreach (Faltante f in faltantes)
        {
            if (mostrados == maximoRenglones) break;
            sb.Append("  • ").Append(Cantidad(f.Pendiente)).Append(" de ")
              .Append(Mostrar(f.Articulo)).Append("  (pedido ").Append(Cantidad(f.Solicitada))
              .Append(", recibido ").Append(Cantidad(f.Recibida)).AppendLine(")");
            mostrados++;
        }

        // Example: 10 missing articles with the default limit of 8 list eight and end with "y 2
        // artículos más".
        int faltan = faltantes.Count - mostrados;
        if (faltan == 1) sb.AppendLine("  … y 1 artículo más.");
        else if (faltan > 1) sb.Append("  … y ").Append(faltan).AppendLine(" artículos más.");

        sb.AppendLine();
        sb.AppendLine("«Esperar el resto»: la orden queda PARCIAL. Sigue en la lista para cargarse con "
                      + "SOLO lo que falta, y lo que falta sigue contando como pedido.");
        sb.Append("«Cerrar la orden»: queda CERRADA. Ya no aparece para cargarse y lo que falta deja "
                  + "de contar como pedido.");

        return sb.ToString();
    }

    /// <summary>
    /// Lo que se le dice al humano sobre el estatus con el que quedó la orden.
    /// </summary>
    public static string TextoResultado(string? folio, string? estatusNuevo) => Normalizar(estatusNuevo) switch
    {
        Recibida => $"La orden {Mostrar(folio)} quedó Recibida: llegó todo lo pedido.",
        Parcial => $"La orden {Mostrar(folio)} quedó Parcial: se espera el resto.",
        Cerrada => $"La orden {Mostrar(folio)} quedó Cerrada: lo que faltó ya no se espera.",

        Borrador or Aprobada or Enviada =>
            $"La orden {Mostrar(folio)} volvió a {Normalizar(estatusNuevo)}: ya no tiene nada recibido.",

        Cancelada => $"La orden {Mostrar(folio)} quedó Cancelada.",

        // Un estatus que el sistema no conoce: nombrarlo tal cual, que se vea y se rastree.
        _ => $"La orden {Mostrar(folio)} quedó con un estatus que el sistema no reconoce " +
             $"({Mostrar(estatusNuevo)}).",
    };

    /// <summary>
    /// La condición de «sigue abierta» para filtrar órdenes en SQL. Lleva alias para
    /// no chocar con otra columna «Estatus» de un JOIN, e <c>ISNULL</c> para que una
    /// fila sin estatus no cuente como abierta.
    /// </summary>
    public static string CondicionAbiertaSql(string alias)
        => $"ISNULL({Alias(alias)}.Estatus, N'') IN ({ListaSql(Abiertas)})";

    /// <summary>
    /// Cuánto ha recibido una orden: la suma de sus movimientos, con la reversa en
    /// negativo.
    /// </summary>
    public static string SumaRecibidoSql(string alias)
    {
        string a = Alias(alias);
        // Cierre and Reapertura rows add 0 here, and SumaCierresSql ignores Recepcion and Reversa,
        // so both sums can run over the same rows. Over no rows SQL SUM yields NULL, not 0.
        return $"SUM(CASE {a}.Tipo WHEN N'{TipoRecepcion}' THEN {a}.Cantidad " +
               $"WHEN N'{TipoReversa}' THEN -{a}.Cantidad ELSE 0 END)";
    }

    /// <summary>
    /// El balance de cierres de la orden: cierres menos reaperturas. Positivo =
    /// cerrada, cero o negativo = abierta.
    /// </summary>
    public static string SumaCierresSql(string alias)
    {
        string a = Alias(alias);
        return $"SUM(CASE {a}.Tipo WHEN N'{TipoCierre}' THEN 1 WHEN N'{TipoReapertura}' THEN -1 ELSE 0 END)";
    }

    /// <summary>
    /// Lista de textos con comilla simple, para incrustar en un <c>IN (…)</c>. Son
    /// SIEMPRE constantes del código, nunca dato capturado: un dato se pasa como
    /// parámetro, no se incrusta.
    /// </summary>
    public static string ListaSql(IEnumerable<string> valores)
        => string.Join(", ", (valores ?? Array.Empty<string>()).Select(v =>
        {
            // Each value is embedded between N' and ', so an apostrophe would end the literal
            // early. Empty values are rejected too. The exception surfaces while string.Join
            // enumerates.
            if (string.IsNullOrEmpty(v) || v.Contains('\'')) throw new ArgumentException(
                "Valor no válido para la lista SQL.", nameof(valores));
            return $"N'{v}'";
        }));

    /// <summary>Redondea a los decimales del histórico.</summary>
    public static decimal Redondear(decimal cantidad) => Math.Round(cantidad, Decimales, MidpointRounding.AwayFromZero);

    /// <summary>Una cantidad como texto, sin depender de la cultura.</summary>
    public static string Cantidad(decimal q) => Redondear(q).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Blank text is shown as "(sin dato)", so messages never end up with an empty gap.
    /// </summary>
    private static string Mostrar(string? texto) => string.IsNullOrWhiteSpace(texto) ? "(sin dato)" : texto.Trim();

    /// <summary>
    /// El alias que se incrusta en el SQL: se valida en vez de pegarlo a secas.
    /// </summary>
    private static string Alias(string alias)
    {
        if (string.IsNullOrWhiteSpace(alias)) throw new ArgumentException("El alias es obligatorio.", nameof(alias));
        // The blank check above guarantees that a[0] exists after Trim.
        string a = alias.Trim();
        // The first character must be an ASCII letter or an underscore, and the rest letters,
        // digits or underscores, so dots, brackets and spaces are refused.
        bool letra = a[0] is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '_';
        bool resto = a.All(ch => ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '_');
        if (!letra || !resto) throw new ArgumentException($"«{alias}» no es un alias válido.", nameof(alias));
        return a;
    }
}
