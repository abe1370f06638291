using System.Globalization;
using System.Text.RegularExpressions;

namespace IxriZo.Core.Cajas;

/// <summary>
/// Reglas de los traspasos de efectivo entre cajas. Son pura función, sin base
/// ni red: validan el envío, la aceptación, el rechazo y la cancelación, y
/// deciden qué pasa con los traspasos pendientes al cerrar el turno.
/// </summary>
public static class TraspasoCajaReglas
{
    /// <summary>
    /// Sello de los movimientos que nacen de un traspaso entre cajas.
    /// </summary>
    public const string Sello = "TraspasoCaja";

    /// <summary>La serie del folio de los traspasos.</summary>
    public const string SerieFolio = "TC";

    /// <summary>
    /// El motivo de lo que se cancela al cerrar el turno de la caja que lo envió.
    /// </summary>
    public const string MotivoCanceladoAlCerrar = "Cancelado al cerrar el turno de origen";

    /// <summary>Igual, para los que se rechazan porque la caja destino cerró con ellos.</summary>
    public const string MotivoRechazadoAlCerrar = "Rechazado al cerrar el turno de destino";

    /// <summary>
    /// Los caracteres que admite el motivo, ya recortados los espacios.
    /// </summary>
    public const int LargoMotivo = 300;

    /// <summary>
    /// A partir de esta versión el equipo acepta los traspasos entre cajas y se
    /// le puede enviar uno. Cuentan las tres primeras cifras.
    /// </summary>
    public const string VersionMinimaQueAceptaTraspasos = "1.9.350";

    /// <summary>
    /// El texto que queda en la bitácora en lugar del rechazo por saldo
    /// insuficiente, sin el importe disponible.
    /// </summary>
    public const string MotivoSaldoInsuficienteSinImportes =
        "La central rechazó el traspaso: la caja no tenía saldo suficiente en esa forma de pago";

    /// <summary>El rechazo con su código y el texto que se le muestra al usuario.</summary>
    public static Rechazo RechazoDe(string codigo, decimal? disponible = null, string? caja = null)
    {
        // The default branch covers codes without their own text; SaldoInsuficiente only adds the
        // amount when one is passed, and CierreEnCurso only names the cash register when the name
        // is not blank.
        var texto = codigo switch
        {
            Codigos.SinPermiso => "El usuario no tiene permiso para esta operación de traspaso entre cajas",
            Codigos.CajaAjena => "El traspaso solo se opera desde la caja que le corresponde",
            Codigos.TurnoCerrado => "La caja que envía no tiene turno abierto",
            Codigos.MismaCaja => "La caja destino tiene que ser distinta de la que envía",
            Codigos.DestinoInactivo => "La caja destino está desactivada",
            Codigos.RazonSocialDistinta =>
                "Las dos cajas pertenecen a razones sociales distintas: el traspaso entre ellas no se permite",
            Codigos.FormaNoPermitida =>
                "Esa forma de pago no está habilitada para traspasos entre cajas (Catálogos → Formas de pago)",
            Codigos.MontoInvalido => "El monto tiene que ser mayor que cero y con dos decimales a lo más",
            Codigos.SaldoInsuficiente => "El disponible de esa forma de pago no alcanza" +
                (disponible is null ? "" : ": hay " + Dinero(disponible.Value)),
            Codigos.DestinoSinTurno => "La caja destino no tiene turno abierto",
            Codigos.TurnoOrigenCambio =>
                "El turno de la caja que envió ya no es el mismo: el traspaso no se puede aceptar",
            Codigos.TurnoOrigenCerrado =>
                "La caja que envió ya cerró su turno: el traspaso no se puede aceptar",
            Codigos.YaResuelto => "Este traspaso ya se había resuelto desde otra caja",
            Codigos.CierreEnCurso => string.IsNullOrWhiteSpace(caja)
                ? "Una de las dos cajas está cerrando su turno en este momento"
                : "La caja " + caja + " está cerrando su turno en este momento",
            Codigos.MotivoRequerido => "Falta escribir el motivo",
            Codigos.MotivoLargo => $"El motivo admite {LargoMotivo} caracteres a lo más",
            Codigos.OperacionDistinta =>
                "Este número de operación ya se usó con otros datos: el envío no se registró",
            Codigos.SinConexion =>
                "Sin conexión con la central: los traspasos entre cajas se registran solo en línea",
            Codigos.TurnoOcupado =>
                "La caja que envía tiene otra operación de traspaso o de retiro en curso: espere unos segundos y vuelva a intentarlo",
            Codigos.DestinoSinVersion =>
                "La caja destino todavía no tiene la versión de IxriZo que acepta traspasos entre cajas: no se le puede enviar hasta que se actualice",
            _ => "El traspaso no se puede completar"
        };
        return new Rechazo(codigo, texto);
    }

    public sealed record Rechazo(string Codigo, string Texto);

    public enum Accion { Enviar, Aceptar, Rechazar, Cancelar }

    /// <summary>Los códigos de rechazo que comparten servidor y cliente.</summary>
    public static class Codigos
    {
        public const string SinPermiso = "sin_permiso";
        public const string CajaAjena = "caja_ajena";
        public const string TurnoCerrado = "turno_cerrado";
        public const string MismaCaja = "misma_caja";
        public const string DestinoInactivo = "destino_inactivo";
        public const string RazonSocialDistinta = "razon_social_distinta";
        public const string FormaNoPermitida = "forma_no_permitida";
        public const string MontoInvalido = "monto_invalido";
        public const string SaldoInsuficiente = "saldo_insuficiente";
        public const string DestinoSinTurno = "destino_sin_turno";
        public const string TurnoOrigenCambio = "turno_origen_cambio";
        public const string TurnoOrigenCerrado = "turno_origen_cerrado";
        public const string MotivoLargo = "motivo_largo";
        public const string YaResuelto = "ya_resuelto";
        public const string CierreEnCurso = "cierre_en_curso";
        public const string MotivoRequerido = "motivo_requerido";
        public const string OperacionDistinta = "operacion_distinta";
        public const string SinConexion = "sin_conexion";
        public const string TurnoOcupado = "turno_ocupado";
        public const string DestinoSinVersion = "destino_sin_version";
    }

    // --------------------------------------------------------- transiciones --

    /// <summary>
    /// Los estatus del traspaso: nace pendiente y termina en uno de los otros tres.
    /// </summary>
    public static class Estatus
    {
        public const string Pendiente = "Pendiente";
        public const string Aceptado = "Aceptado";
        public const string Rechazado = "Rechazado";
        public const string Cancelado = "Cancelado";
    }

    /// <summary>
    /// Un traspaso que ya quedó en su estatus final no se vuelve a mover: la
    /// segunda vez que llega el mismo aceptar o el mismo cancelar cae aquí y no
    /// en las reglas de saldo.
    /// </summary>
    public static bool PuedeTransitar(string? estatusActual, Accion accion)
    {
        // Only Pendiente can move, compared ordinally, so "pendiente" or null counts as already
        // resolved. Enviar never passes, because a transfer is created rather than transitioned.
        if (!string.Equals(estatusActual, Estatus.Pendiente, StringComparison.Ordinal)) return false;
        return accion is Accion.Aceptar or Accion.Rechazar or Accion.Cancelar;
    }

    /// <summary>
    /// Lo que la forma tiene disponible dejando apartado lo ya mandado y no
    /// resuelto.
    /// </summary>
    public static decimal Disponible(decimal saldoForma, decimal apartadosForma) =>
        saldoForma - apartadosForma;

    // ----------------------------------------------------------- al enviar --

    /// <summary>
    /// Lo que vale el envío, sin tocar nada: lo que manda el cliente junto con
    /// lo que se conoce de las dos cajas, sus turnos, la forma de pago y su
    /// disponible.
    /// </summary>
    public static Rechazo? ValidarEnvio(
        EnvioPropuesto e,
        SituacionEnvio s
    )
    {
        if (!s.TienePermiso) return RechazoDe(Codigos.SinPermiso);
        if (!s.CajaEsDeQuienEnvia) return RechazoDe(Codigos.CajaAjena);
        if (!s.TurnoOrigenAbierto) return RechazoDe(Codigos.TurnoCerrado);
        // Only the ids are compared, so this check needs nothing from the situation.
        if (e.IdCajaOrigen == e.IdCajaDestino) return RechazoDe(Codigos.MismaCaja);
        if (!s.DestinoActivo) return RechazoDe(Codigos.DestinoInactivo);
        if (!s.MismaRazonSocial) return RechazoDe(Codigos.RazonSocialDistinta);
        if (!s.FormaPermiteRetiro || !s.FormaPermiteIngreso)
            return RechazoDe(Codigos.FormaNoPermitida);
        // The amount must be positive and have at most two decimals: 10.5 passes, 10.505 fails.
        if (!MontoValido(e.Monto)) return RechazoDe(Codigos.MontoInvalido);
        // On sending, the motive is optional; it is measured after trimming, so only its length is
        // checked here.
        if ((e.Motivo?.Trim().Length ?? 0) > LargoMotivo) return RechazoDe(Codigos.MotivoLargo);
        // The balance is checked before the destination's shift, so a sender short of funds sees
        // that first even when the destination is closed.
        if (e.Monto > s.Disponible)
            return RechazoDe(Codigos.SaldoInsuficiente, disponible: s.Disponible);
        if (!s.TurnoDestinoAbierto) return RechazoDe(Codigos.DestinoSinTurno);
        return null;
    }

    /// <summary>
    /// Lo que se propone enviar: de qué caja a cuál, con qué forma de pago, el
    /// monto y el motivo opcional.
    /// </summary>
    public sealed record EnvioPropuesto(
        int IdCajaOrigen,
        int IdCajaDestino,
        int IdFormaPago,
        decimal Monto,
        string? Motivo = null
    );

    /// <summary>
    /// Lo que se conoce sobre el envío: el permiso, las cajas, su razón social,
    /// los turnos, la forma de pago y su disponible.
    ///
    /// <paramref name="Disponible"/> es el saldo de la forma dejando apartado
    /// todo lo ya mandado y sin resolver.
    /// </summary>
    public sealed record SituacionEnvio(
        bool TienePermiso,
        bool CajaEsDeQuienEnvia,
        bool TurnoOrigenAbierto,
        bool DestinoActivo,
        bool MismaRazonSocial,
        bool FormaPermiteRetiro,
        bool FormaPermiteIngreso,
        decimal Disponible,
        bool TurnoDestinoAbierto
    );

    // -------------------------------------------------------- al aceptar ---

    /// <summary>
    /// Las reglas de aceptar sin escribir nada: el cajero de la caja que recibe, el
    /// traspaso sigue esperando, que las dos cajas estén en turno y que el
    /// turno de la que envió siga siendo el del envío.
    /// </summary>
    public static Rechazo? ValidarAceptacion(SituacionAceptacion s)
    {
        if (!s.TienePermiso) return RechazoDe(Codigos.SinPermiso);
        if (!s.CajaEsDeQuienAcepta) return RechazoDe(Codigos.CajaAjena);
        // The status check comes before the shift and balance checks, so a repeated acceptance
        // reports YaResuelto and not an error about balance or shifts.
        if (!PuedeTransitar(s.EstatusActual, Accion.Aceptar))
            return RechazoDe(Codigos.YaResuelto);
        if (s.CierreEnCurso)
            return RechazoDe(Codigos.CierreEnCurso, caja: s.CajaEnCierre);
        if (!s.FormaPermiteRetiro || !s.FormaPermiteIngreso)
            return RechazoDe(Codigos.FormaNoPermitida);
        if (!s.TurnoOrigenAbierto) return RechazoDe(Codigos.TurnoOrigenCerrado);
        if (!s.TurnoOrigenEsElDelEnvio) return RechazoDe(Codigos.TurnoOrigenCambio);
        if (!s.TurnoDestinoAbierto) return RechazoDe(Codigos.DestinoSinTurno);
        // The balance excludes this transfer's own reservation, because otherwise it would count
        // against itself.
        if (s.Monto > s.DisponibleSinEsteApartado)
            return RechazoDe(Codigos.SaldoInsuficiente, disponible: s.DisponibleSinEsteApartado);
        return null;
    }

    /// <summary>
    /// Lo que se conoce sobre el traspaso al aceptarlo.
    /// </summary>
    public sealed record SituacionAceptacion(
        bool TienePermiso,
        bool CajaEsDeQuienAcepta,
        string? EstatusActual,
        bool CierreEnCurso,
        bool TurnoOrigenAbierto,
        bool TurnoOrigenEsElDelEnvio,
        bool TurnoDestinoAbierto,
        decimal DisponibleSinEsteApartado,
        decimal Monto,
        string? CajaEnCierre = null,
        bool FormaPermiteRetiro = true,
        bool FormaPermiteIngreso = true
    );

    // ------------------ lo que el envío y la aceptación no se pueden decir --

    /// <summary>
    /// Por qué una forma de pago no se puede traspasar entre cajas, o null
    /// cuando sí se puede.
    ///
    /// Lo que no entró al cajón físico no sale de él, y lo que nació de un
    /// crédito no es dinero que alguien haya entregado. Tampoco la aplicación
    /// de un anticipo, el monedero ni el cargo a la habitación.
    /// </summary>
    public static string? MotivoNaturalezaNoTraspasable(NaturalezaDeLaForma n) =>
        n.CreditoClientes
            ? "es crédito a clientes: es deuda que se otorga, no dinero que alguien entregó"
            : n.CreditoProveedores
                ? "es crédito de proveedores: es deuda que se contrae, no dinero del cajón"
                : n.EsLanvevikEjad
                    ? "es saldo de Lanvevik Ejad: se descuenta en la plataforma y no está en el cajón"
                    : n.PorPuntos
                        ? "se paga con puntos de lealtad: sale del saldo de puntos del cliente y no entra al cajón"
                        : n.EsAplicacionAnticipo
                            ? "es la aplicación de un anticipo: el dinero ya entró al cajón el día en que se recibió"
                            : n.EsMonedero
                                ? "es saldo de monedero o vale: es un pasivo con el cliente y no dinero del cajón"
                                : n.EsHabitacion
                                    ? "es cargo a la habitación: es cuenta por cobrar y no dinero del cajón"
                                    : null;

    /// <summary>
    /// Allowed only when no mark gives a reason, and every mark is false by default.
    /// </summary>
    public static bool NaturalezaPermiteTraspaso(NaturalezaDeLaForma n) =>
        MotivoNaturalezaNoTraspasable(n) is null;

    /// <summary>Las marcas de la forma de pago que impiden traspasarla.</summary>
    public sealed record NaturalezaDeLaForma(
        bool CreditoClientes = false,
        bool CreditoProveedores = false,
        bool EsLanvevikEjad = false,
        bool PorPuntos = false,
        bool EsAplicacionAnticipo = false,
        bool EsMonedero = false,
        bool EsHabitacion = false
    );

    // ------------------------------------------------- al rechazar, cancelar --

    /// <summary>
    /// El cajero de la caja indicada, el traspaso espera y el motivo viene y no
    /// pasa del largo permitido.
    /// </summary>
    public static Rechazo? ValidarResolucion(
        Accion accion,
        string? estatusActual,
        string? motivo,
        bool tienePermiso,
        bool cajaCorrecta
    )
    {
        if (!tienePermiso) return RechazoDe(Codigos.SinPermiso);
        if (!cajaCorrecta) return RechazoDe(Codigos.CajaAjena);
        if (!PuedeTransitar(estatusActual, accion)) return RechazoDe(Codigos.YaResuelto);
        // Rejecting or cancelling requires a motive, unlike sending; blank or whitespace counts as
        // missing.
        if (string.IsNullOrWhiteSpace(motivo)) return RechazoDe(Codigos.MotivoRequerido);
        // The length counts the trimmed text, the same as on sending.
        if (motivo.Trim().Length > LargoMotivo) return RechazoDe(Codigos.MotivoLargo);
        return null;
    }

    // -------------------------------------------------- al reenviar en línea --

    /// <summary>
    /// El mismo número de operación tiene que traer lo mismo: el cliente lo
    /// reutiliza al reenviar y, sin esto, se tomaría por una operación nueva y
    /// movería el dinero dos veces.
    /// </summary>
    public static bool MismoEnvio(EnvioPropuesto existente, EnvioPropuesto propuesto) =>
        existente.IdCajaOrigen == propuesto.IdCajaOrigen
        && existente.IdCajaDestino == propuesto.IdCajaDestino
        && existente.IdFormaPago == propuesto.IdFormaPago
        && existente.Monto == propuesto.Monto;

    // ------------------------------------------- el corte no se queda al aire --

    /// <summary>
    /// Las negativas de permisos, datos mal capturados, operación distinta,
    /// falta de conexión o turno ocupado no dependen del estado del traspaso;
    /// las demás sí, y también una negativa sin código.
    /// </summary>
    public static bool NegativaDependeDelEstado(string? codigo) =>
        string.IsNullOrEmpty(codigo) || !NegativasSinEstado.Contains(codigo);

    /// <summary>
    /// Ordinal set: any code not listed, including a new or unknown one, is treated as depending on
    /// the state.
    /// </summary>
    private static readonly HashSet<string> NegativasSinEstado = new(StringComparer.Ordinal)
    {
        Codigos.SinPermiso, Codigos.MontoInvalido, Codigos.MotivoLargo,
        Codigos.MotivoRequerido, Codigos.OperacionDistinta, Codigos.SinConexion,
        Codigos.TurnoOcupado
    };

    /// <summary>
    /// Si el cierre del turno se bloquea y por qué, y los traspasos que se
    /// cancelan y se rechazan al cerrar.
    /// </summary>
    public sealed record DecisionCierre(
        bool Bloquea,
        string? Motivo,
        IReadOnlyList<int> Cancelar,
        IReadOnlyList<int> Rechazar
    );

    /// <summary>
    /// Un traspaso que sigue esperando en el turno que se cierra: los salientes
    /// los envió esta caja y los entrantes se los enviaron.
    /// </summary>
    public sealed record PendienteTurno(
        int IdTraspasoCaja,
        string Folio,
        bool EsSaliente,
        decimal Monto,
        string FormaPago,
        string OtraCaja
    );

    /// <summary>
    /// Lo que pasa con el cierre del turno: se bloquea si quedan traspasos sin
    /// sincronizar, si hay pendientes sin conexión, si hay pendientes y la
    /// acción es bloquear, o si se exige saldo cero y queda efectivo. Si no, los
    /// salientes se cancelan y los entrantes se rechazan.
    /// </summary>
    public static DecisionCierre DecidirCierre(
        IReadOnlyList<PendienteTurno>? pendientes,
        AccionAlCerrar accion,
        int enColaSinSincronizar,
        bool exigeSaldoCero,
        decimal efectivoEsperado,
        bool sinConexion = false
    )
    {
        var ninguno = Array.Empty<int>();
        // Unsynchronised transfers are checked before anything else, because the pending list may
        // still be missing them; nothing is cancelled or rejected while they exist.
        if (enColaSinSincronizar > 0)
            return new DecisionCierre(true, enColaSinSincronizar == 1
                ? "Hay 1 traspaso sin sincronizar en este dispositivo: sincronice antes de cerrar la caja"
                : $"Hay {enColaSinSincronizar} traspasos sin sincronizar en este dispositivo: sincronice antes de cerrar la caja",
                ninguno, ninguno);

        // A null list counts as no pending transfers.
        var lista = pendientes ?? [];

        string Hay() => $"Hay {lista.Count} {(lista.Count == 1 ? "traspaso pendiente" : "traspasos pendientes")} ("
            + string.Join(", ", lista.Select(p =>
                $"{p.Folio} por {Dinero(p.Monto)} {(p.EsSaliente ? "hacia" : "de")} {p.OtraCaja}"))
            + ")";

        // Without a connection the pending transfers cannot be resolved on the server, so the
        // closing blocks even when the action is CancelarAutomatico.
        if (lista.Count > 0 && sinConexion)
            return new DecisionCierre(true, Hay()
                + (lista.Count == 1
                    ? " y sin conexión con la central no se puede aceptar, rechazar ni cancelar"
                    : " y sin conexión con la central no se pueden aceptar, rechazar ni cancelar")
                + ": espere a que regrese la conexión para hacer el corte", ninguno, ninguno);
        if (lista.Count > 0 && accion == AccionAlCerrar.BloquearCierre)
            return new DecisionCierre(true, Hay() + ". Acéptelos, rechácelos o cancélelos antes del corte",
                ninguno, ninguno);
        // A tolerance of half a cent: 0.004 counts as zero and 0.006 blocks. This check runs after
        // the pending checks, so a blocked closing with pending transfers reports those first.
        if (exigeSaldoCero && efectivoEsperado > 0.005m)
            return new DecisionCierre(true,
                "Queda " + Dinero(efectivoEsperado) + " en efectivo: envíelo a otra caja antes de cerrar",
                ninguno, ninguno);
        // When the list is empty the shared empty array is returned instead of two new lists.
        if (lista.Count == 0) return new DecisionCierre(false, null, ninguno, ninguno);

        // Outgoing transfers are cancelled and incoming ones rejected, so that each side ends its
        // own pending transfers with the status that fits its role.
        return new DecisionCierre(false, null,
            lista.Where(p => p.EsSaliente).Select(p => p.IdTraspasoCaja).ToList(),
            lista.Where(p => !p.EsSaliente).Select(p => p.IdTraspasoCaja).ToList());
    }

    /// <summary>
    /// Lo que habría que decir por lo que se va a cancelar o rechazar a la
    /// fuerza al cerrar, antes o después de hacerlo. Le recuerda al cajero
    /// que el corte da por hecho que ese efectivo no se entregó.
    /// </summary>
    public static string? AvisoResolucionAlCerrar(
        IReadOnlyList<PendienteTurno>? pendientes,
        DecisionCierre? decision,
        bool yaResueltos
    )
    {
        // A blocking decision resolves nothing, so there is nothing to announce.
        if (decision is null || decision.Bloquea) return null;

        // Duplicate ids collapse to the first entry, so ToDictionary cannot throw; ids in the
        // decision that are not in the list are skipped silently.
        var porId = (pendientes ?? []).GroupBy(p => p.IdTraspasoCaja)
            .ToDictionary(g => g.Key, g => g.First());
        var cancelados = (decision.Cancelar ?? []).Where(porId.ContainsKey).Select(id => porId[id]).ToList();
        var rechazados = (decision.Rechazar ?? []).Where(porId.ContainsKey).Select(id => porId[id]).ToList();
        // If no id matches a pending entry, there is nothing to announce and the result is null.
        if (cancelados.Count + rechazados.Count == 0) return null;

        static string Lista(IEnumerable<PendienteTurno> l) => string.Join(", ",
            l.Select(p => $"{p.Folio} por {Dinero(p.Monto)} {(p.EsSaliente ? "hacia" : "de")} {p.OtraCaja}"));

        var partes = new List<string>();
        if (cancelados.Count > 0)
            partes.Add((yaResueltos
                ? cancelados.Count == 1 ? "se canceló 1 traspaso" : $"se cancelaron {cancelados.Count} traspasos"
                : cancelados.Count == 1 ? "se cancelará 1 traspaso" : $"se cancelarán {cancelados.Count} traspasos")
                + $" que envió esta caja ({Lista(cancelados)})");
        if (rechazados.Count > 0)
        {
            var quien = yaResueltos
                ? rechazados.Count == 1 ? "se rechazó 1" : $"se rechazaron {rechazados.Count}"
                : rechazados.Count == 1 ? "se rechazará 1" : $"se rechazarán {rechazados.Count}";
            // When cancellations come first, the second part leaves out the noun and "a esta
            // caja", because the sentence already names them: "se cancelará 1 traspaso … y se
            // rechazarán 2 que le enviaron (…)".
            partes.Add(cancelados.Count == 0
                ? $"{quien} {(rechazados.Count == 1 ? "traspaso" : "traspasos")} que le enviaron a esta caja ({Lista(rechazados)})"
                : quien + $" que le enviaron ({Lista(rechazados)})");
        }
        // The plural covers both lists together, so one cancelled plus one rejected reads "aceptan
        // los traspasos".
        var plural = cancelados.Count + rechazados.Count > 1;
        return "Al cerrar el turno " + string.Join(" y ", partes) + ". "
            + (yaResueltos
                ? "El corte dio por hecho que ese efectivo no se entregó: si se entregó, la diferencia sale en el arqueo de esta caja y, al revés, en el de la otra; anote el folio en las observaciones de los dos arqueos"
                : "El corte da por hecho que ese efectivo no se entregó: si se entregó, primero se " + (plural ? "aceptan los traspasos" : "acepta el traspaso") + " y después se hace el corte");
    }

    /// <summary>
    /// ¿La versión que trae el equipo acepta los traspasos? Sin versión, o una
    /// que no se lea, no: es lo más seguro.
    /// </summary>
    public static bool VersionAceptaTraspasos(string? version)
    {
        // A null, blank or unparsable version always answers false, so a device that reports
        // nothing never receives a transfer; surrounding spaces are trimmed before parsing.
        if (!Version.TryParse((version ?? "").Trim(), out var detectada) || detectada is null)
            return false;
        // The minimum is a constant, but it is parsed here too so that an edited value that fails
        // to parse also answers false instead of throwing.
        if (!Version.TryParse(VersionMinimaQueAceptaTraspasos, out var minima) || minima is null)
            return false;
        // Solo cuentan las tres primeras cifras; una compilación sin número
        // (-1 en .NET) cuenta como 0.
        return new Version(detectada.Major, detectada.Minor, Math.Max(0, detectada.Build))
            >= new Version(minima.Major, minima.Minor, Math.Max(0, minima.Build));
    }

    /// <summary>
    /// El aviso de las cajas que no se ofrecen para mandarles un traspaso
    /// porque su equipo no tiene la versión que los acepta.
    /// </summary>
    public static string? AvisoDestinosSinVersion(int cuantas)
    {
        if (cuantas > 0)
        {
            return cuantas == 1
                ? "1 caja de la misma razón social no se ofrece: todavía no tiene la versión que acepta traspasos"
                : $"{cuantas} cajas de la misma razón social no se ofrecen: todavía no tienen la versión que acepta traspasos";
        }

        return null;
    }

    /// <summary>
    /// El motivo que va a la bitácora, sin importes: el rechazo por saldo
    /// insuficiente se cambia por un texto fijo, y en los demás cada cifra se
    /// sustituye por "…".
    /// </summary>
    public static string MotivoResolucionSinImportes(string? motivo, string? codigo = null)
    {
        // Null comes back as an empty string, while a blank but non-null motive is returned as it
        // is, untrimmed.
        if (string.IsNullOrWhiteSpace(motivo)) return motivo ?? "";
        var m = motivo.Trim();
        // The saldo case is recognised either by its code or by the text prefix, because a stored
        // motive may arrive without its code; the prefix is the message built without an amount,
        // so any amount that follows it is dropped with the rest.
        if (string.Equals(codigo, Codigos.SaldoInsuficiente, StringComparison.Ordinal)
            || m.StartsWith(RechazoDe(Codigos.SaldoInsuficiente).Texto, StringComparison.Ordinal))
            return MotivoSaldoInsuficienteSinImportes;
        // Each run of digits, with an optional leading "$" and inner dots or commas, collapses to
        // a single "…": "hay $1,234.50" becomes "hay …". A lone digit also matches, so folios and
        // counts in the text are masked as well.
        return Regex.Replace(m, @"(?:\$\s*)?\d(?:[\d.,]*\d)?", "…");
    }

    /// <summary>
    /// Lo que no se lee como "CancelarAutomatico" es bloquear: el cierre no se
    /// deja a la mitad por una palabra mal escrita ni por un valor viejo.
    /// </summary>
    public static AccionAlCerrar LeerAccionAlCerrar(string? valor) =>
        string.Equals(valor?.Trim(), nameof(AccionAlCerrar.CancelarAutomatico), StringComparison.OrdinalIgnoreCase)
            ? AccionAlCerrar.CancelarAutomatico
            : AccionAlCerrar.BloquearCierre;

    /// <summary>Al cerrar el turno: o se resuelven primero o se cancelan solos.</summary>
    public enum AccionAlCerrar { BloquearCierre, CancelarAutomatico }

    /// <summary>
    /// Lee un verdadero o falso de la configuración; si el valor es otro, gana
    /// el de omisión.
    /// </summary>
    public static bool LeerBool(string? valor, bool porOmision)
    {
        // The comparison is case-insensitive and accepts "si" with or without an accent; anything
        // unrecognised, including null, returns the default.
        var v = (valor ?? "").Trim().ToUpperInvariant();
        if (v == "TRUE" || v == "1" || v == "SI" || v == "SÍ") return true;
        if (v == "FALSE" || v == "0" || v == "NO") return false;
        return porOmision;
    }

    // ----------------------------------------------------------------- folio --

    /// <summary>
    /// El folio provisional que muestra la pantalla mientras la operación no se
    /// sincroniza: no se parece a uno de la central, así que nadie lo confunde
    /// con un folio cerrado.
    /// </summary>
    public static string FolioProvisional(Guid idOperacion) =>
        "PENDIENTE DE SINCRONIZAR " + idOperacion.ToString("N")[..8].ToUpperInvariant();

    private static bool MontoValido(decimal monto) =>
        monto > 0m && decimal.Round(monto, 2) == monto;

    /// <summary>
    /// The invariant culture always gives a comma for thousands and a dot for decimals: 1234.5
    /// becomes "$1,234.50", and a negative becomes "-$1,234.50".
    /// </summary>
    private static string Dinero(decimal d) => d.ToString("$#,##0.00", CultureInfo.InvariantCulture);
}
