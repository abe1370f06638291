using System.Globalization;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Contabilidad;
using IxriZo.Core.Cajas;
using IxriZo.Core.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;

namespace IxriZo.Cajas;

/// <summary>
/// Traspasos de una forma de pago entre cajas.
///
///   ENVIAR (origen): con el turno abierto de la caja activa, genera un folio TC y
///     registra el traspaso con su IdOperacion (un reintento devuelve el mismo registro).
///     Config TRASPASO_CAJA_REQUIERE_ACEPTACION=True -> Pendiente (el destino acepta
///     o rechaza); False -> Aceptado directo, con el retiro en el origen y el incremento
///     en el destino escritos en la misma transacción.
///   ACEPTAR (destino): escribe los dos movimientos en la misma transacción.
///   RECHAZAR (destino) / CANCELAR (origen): cierran un pendiente sin mover efectivo.
///
/// Sólo se opera contra la base central: en modo local se niega. Envío y aceptación
/// toman el candado del Corte Z de las tiendas involucradas y el del turno origen.
/// </summary>
internal static class TraspasoCajaService
{
    /// <summary>
    /// This value is stored in the Canal column, declared as NVarChar(10).
    /// </summary>
    public const string Canal = "Escritorio";

    /// <summary>Clave de Config global con la política de aceptación de traspasos.
    /// Ausente = True (que requieran aceptación).</summary>
    public const string ClaveRequiereAceptacion = "TRASPASO_CAJA_REQUIERE_ACEPTACION";

    private const int EsperaCandadoTurnoMs = 10000;

    /// <summary>
    /// The same parameter name has to appear in the SQL from TraspasoCajaSql, because these methods
    /// bind the server time under it.
    /// </summary>
    private const string ParamAhora = "@Ahora";

    /// <summary>Gancho de pruebas: se invoca justo antes de escribir el traspaso.</summary>
    internal static Action? AntesDeEscribirParaPrueba;

    private const string SqlPorId =
        "SELECT t.IdTraspasoCaja, t.Folio, t.IdOperacion, t.IdCajaOrigen, t.IdTiendaOrigen, t.IdTurnoOrigen, t.IdCajaDestino, t.IdTiendaDestino, t.IdTurnoDestino, t.IdFormaPago, t.Monto, t.Estatus, t.Motivo, t.MotivoResolucion, t.IdUsuarioEnvia, t.IdUsuarioResuelve, t.FechaEnvio, t.FechaRegistro, t.FechaResolucion, t.Canal, t.Dispositivo, t.EnviadoSinConexion, t.IdMovimientoRetiro, t.IdMovimientoIngreso " +
        "FROM dbo.TraspasosCaja t WHERE t.IdTraspasoCaja = @IdTraspasoCaja";

    /// <summary>Quién recibe: el que resolvió, salvo que el traspaso se haya cancelado en el origen.</summary>
    internal const string UsuarioQueRecibe = "CASE WHEN t.Estatus <> N'Cancelado' THEN t.IdUsuarioResuelve END";

    /// <summary>
    /// Contexto para el modal, en UNA conexión: la caja propia y su turno abierto,
    /// el catálogo de cajas, cuáles destinos están en una versión que acepta traspasos
    /// y cuáles formas de pago se pueden traspasar.
    /// </summary>
    public static Contexto LeerContexto()
    {
        var ctx = ContextoCaja.EfectivoRequerido();
        // EfectivoRequerido is relied on to supply both the till and the store. The "!" would
        // throw otherwise.
        int idCaja = ctx.IdCaja!.Value;
        int idTienda = ctx.IdTienda!.Value;
        bool requiereAceptacion = RequiereAceptacion();

        using var cnn = SqlConnectionFactory.OpenNew(nameof(LeerContexto));
        AsegurarEsquema(cnn, null);

        int? idTurno = CajaService.ObtenerAperturaEnTrx(cnn, null, idTienda, idCaja);
        IReadOnlyList<CajaDelCatalogo> catalogo =
            CatalogoCajas.Listar(cnn, null, soloActivas: false, out bool falloLectura);
        // Without the catalog the modal cannot offer any destination, so it fails instead of
        // showing an empty list.
        if (falloLectura)
            throw new InvalidOperationException("No se pudo leer el catálogo de cajas, y sin él no se sabe a qué caja se puede enviar. Intente de nuevo.");
        // The till's own name is looked up in the full catalog, inactive tills included.
        string nombreCaja = catalogo.FirstOrDefault(c => c.IdCaja == idCaja)?.Nombre ?? $"Caja {idCaja}";
        Func<int, int, bool> conTurno = TurnosAbiertos(cnn, null);

        // Destinos posibles: activos, de otra caja, con tienda y de la misma razón social.
        // De ellos se ofrecen sólo los que están en una versión que acepta traspasos.
        var rs = RazonesSocialesService.Resolutor(cnn, null);
        DateTime hoy = HorarioSistema.AhoraServidor(cnn);
        var destinosDePaso = catalogo
            .Where(c => c.Activa && c.IdCaja != idCaja && c.IdTienda is > 0
                     && MismaRazonSocial(rs, idCaja, c.IdCaja, hoy))
            .ToList();
        var conVersion = Actualizacion.VersionCajaService.CajasConVersion(
            cnn, null, v => TraspasoCajaReglas.VersionAceptaTraspasos(v));
        var destinos = destinosDePaso
            .Where(c => conVersion.Contains(c.IdCaja))
            .Select(c => new Destino(c.IdCaja, c.IdTienda!.Value, c.Nombre, c.Tienda, conTurno(c.IdTienda.Value, c.IdCaja))).ToList();
        // This counts the destinations left out only because of their version, so the modal can
        // say why they are missing.
        int sinVersion = destinosDePaso.Count - destinos.Count;

        var formasCatalogo = FormasPagoFlags.LeerCatalogo(cnn).Where(PuedeTraspasarse).ToList();
        IReadOnlyDictionary<int, CajaService.SaldoCajaForma>? brutos = null;
        IReadOnlyDictionary<int, decimal> apartadosPorForma = new Dictionary<int, decimal>();
        // Without an open turn, or with no transferable form, no balance is read and every form
        // shows 0 available.
        if (idTurno is int turno && formasCatalogo.Count > 0)
        {
            apartadosPorForma = ApartadosDelTurno(cnn, null, turno);
            brutos = CajaService.ObtenerSaldosBrutosPorForma(
                idTienda, idCaja, formasCatalogo.Select(f => f.Id));
        }

        // The balance dictionary is indexed by every form id in the catalog list. It was requested
        // for exactly those ids.
        var formas = formasCatalogo.Select(f => new FormaTraspaso(
            f.Id, f.Nombre, f.EsEfectivo,
            brutos is null
                ? 0m
                : TraspasoCajaReglas.Disponible(
                    brutos[f.Id].Esperado, apartadosPorForma.GetValueOrDefault(f.Id)))).ToList();

        return new Contexto(idCaja, idTurno, nombreCaja, requiereAceptacion, destinos, formas,
                            DestinosSinVersion: sinVersion);
    }

    public sealed record Destino(int IdCaja, int IdTienda, string Nombre, string Tienda, bool TurnoAbierto);
    public sealed record FormaTraspaso(int IdFormaPago, string Nombre, bool EsEfectivo, decimal Disponible);
    public sealed record Contexto(int IdCaja, int? IdTurno, string NombreCaja, bool RequiereAceptacion,
                                  IReadOnlyList<Destino> Destinos, IReadOnlyList<FormaTraspaso> Formas,
                                  int DestinosSinVersion = 0);

    public sealed record Traspaso(int IdTraspasoCaja, string Folio, string Estatus,
                                  int IdCajaOrigen, string Origen, string TiendaOrigen, string FolioTurnoOrigen,
                                  int IdCajaDestino, string Destino, string TiendaDestino,
                                  int IdFormaPago, string FormaPago, decimal Monto,
                                  string? Motivo, string? MotivoResolucion,
                                  string EnviadoPor, string? ResueltoPor,
                                  DateTime FechaEnvio, DateTime FechaRegistro, DateTime? FechaResolucion,
                                  string Canal, bool EnviadoSinConexion,
                                  string? FolioTurnoDestino = null, int? IdUsuarioEnvia = null, int? IdUsuarioResuelve = null);

    public sealed record Resultado(Traspaso? Traspaso, TraspasoCajaReglas.Rechazo? Rechazo, bool Repetido);

    // ---------------------------- Lectura con filtros ----------------------------

    /// <summary>Pendientes que esta caja debe aceptar. La barra del gestor llama esto.</summary>
    public static int ContarPorRecibir(int idCaja)
    {
        using var cnn = SqlConnectionFactory.OpenNew(nameof(ContarPorRecibir));
        using var cmd = new SqlCommand(
            "IF OBJECT_ID(N'dbo.TraspasosCaja', N'U') IS NULL SELECT 0 " +
            "ELSE SELECT COUNT(*) FROM dbo.TraspasosCaja WHERE IdCajaDestino = @IdCaja AND Estatus = N'Pendiente'", cnn);
        cmd.Parameters.Add("@IdCaja", System.Data.SqlDbType.Int).Value = idCaja;
        // When the table does not exist yet, the query returns 0, so the bar shows no pending
        // transfers instead of failing.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);
    }

    /// <summary>Firma de lo que esta caja debe aceptar: cuántos son y el mayor IdTraspasoCaja.
    /// El sondeo de la barra compara la firma entera y no sólo el número, porque rechazar
    /// uno y recibir otro deja la cuenta igual. Null cuando la conexión es la base local.</summary>
    public static (int Cantidad, int UltimoId)? FirmaPorRecibir(int idCaja)
    {
        using var cnn = SqlConnectionFactory.OpenNew(nameof(FirmaPorRecibir));
        // Against the local database the signature is unknown, not zero. Null lets the polling
        // tell the two apart.
        if (EsBaseLocal(cnn)) return null;
        using var cmd = new SqlCommand(
            "IF OBJECT_ID(N'dbo.TraspasosCaja', N'U') IS NULL SELECT 0, 0 " +
            "ELSE SELECT COUNT(*), ISNULL(MAX(IdTraspasoCaja), 0) FROM dbo.TraspasosCaja WHERE IdCajaDestino = @IdCaja AND Estatus = N'Pendiente'",
            cnn);
        cmd.Parameters.Add("@IdCaja", System.Data.SqlDbType.Int).Value = idCaja;
        using var rd = cmd.ExecuteReader();
        // Both aggregates always return one row. The fallback (0, 0) matches the empty case, where
        // MAX gives 0 through ISNULL.
        return rd.Read()
            ? (rd.GetInt32(0), rd.GetInt32(1))
            : (0, 0);
    }

    public static IReadOnlyList<Traspaso> PorRecibir(int idCaja)
    {
        using var cnn = SqlConnectionFactory.OpenNew(nameof(PorRecibir));
        AsegurarEsquema(cnn, null);
        return LeerTraspasos(cnn, null, "t.IdCajaDestino = @IdCaja AND t.Estatus = N'Pendiente'",
                             cmd => cmd.Parameters.Add("@IdCaja", System.Data.SqlDbType.Int).Value = idCaja,
                             orden: "t.FechaRegistro, t.IdTraspasoCaja");
    }

    public static Traspaso? Obtener(int idTraspasoCaja)
    {
        using var cnn = SqlConnectionFactory.OpenNew(nameof(Obtener));
        AsegurarEsquema(cnn, null);
        return LeerUno(cnn, null, idTraspasoCaja);
    }

    /// <summary>
    /// Historial por FILTROS, rango de fechas y grupo. La dirección la fija
    /// el caller: «enviados» (sobre el origen), «recibidos» (sobre el destino) o «todos».
    /// </summary>
    public static IReadOnlyList<Traspaso> Historial(DateTime desde, DateTime hasta, int? idTienda,
                                                    int? idCaja, int? idUsuario, string? estatus, string direccion)
    {
        string dir = (direccion ?? "").Trim().ToLowerInvariant();
        if (dir is not ("enviados" or "recibidos" or "todos"))
            throw new ArgumentException("La dirección del historial es «enviados», «recibidos» o «todos».", nameof(direccion));

        var condiciones = new List<string>
            { "t.FechaRegistro >= @Desde", "t.FechaRegistro < @HastaMasUno" };
        if (idTienda is not null)
            condiciones.Add(Sobre($"t.IdTiendaOrigen = @IdTienda", $"t.IdTiendaDestino = @IdTienda"));
        if (idCaja is not null)
            condiciones.Add(Sobre($"t.IdCajaOrigen = @IdCaja", $"t.IdCajaDestino = @IdCaja"));
        // The receiving user matches only when the transfer was not cancelled, the same rule as
        // UsuarioQueRecibe.
        if (idUsuario is not null)
            condiciones.Add(Sobre($"t.IdUsuarioEnvia = @IdUsuario",
                $"CASE WHEN t.Estatus <> N'Cancelado' THEN t.IdUsuarioResuelve END = @IdUsuario"));
        if (!string.IsNullOrWhiteSpace(estatus))
            condiciones.Add("t.Estatus = @Estatus");

        // Candado de franquicia sobre el lado que se mira; en «todos», sobre cualquiera de los dos.
        string candadoOrigen = Consultas.ReporteFiltros.CandadoFranquicia("t.IdTiendaOrigen");
        string candadoDestino = Consultas.ReporteFiltros.CandadoFranquicia("t.IdTiendaDestino");
        string candadoDir = dir switch
        {
            "enviados" => candadoOrigen,
            "recibidos" => candadoDestino,
            _ => (candadoOrigen.Length == 0 && candadoDestino.Length == 0 ? "" : $" AND ((1 = 1{candadoOrigen}) OR (1 = 1{candadoDestino}))"),
        };

        using var cnn = SqlConnectionFactory.OpenNew(nameof(Historial));
        AsegurarEsquema(cnn, null);
        return LeerTraspasos(cnn, null, string.Join(" AND ", condiciones) + candadoDir, cmd =>
        {
            cmd.Parameters.Add("@Desde", System.Data.SqlDbType.DateTime).Value = desde.Date;
            cmd.Parameters.Add("@HastaMasUno", System.Data.SqlDbType.DateTime).Value = hasta.Date.AddDays(1);
            if (idTienda is not null) cmd.Parameters.Add("@IdTienda", System.Data.SqlDbType.Int).Value = idTienda.Value;
            if (idCaja is not null) cmd.Parameters.Add("@IdCaja", System.Data.SqlDbType.Int).Value = idCaja.Value;
            if (idUsuario is not null) cmd.Parameters.Add("@IdUsuario", System.Data.SqlDbType.Int).Value = idUsuario.Value;
            if (!string.IsNullOrWhiteSpace(estatus))
                cmd.Parameters.Add("@Estatus", System.Data.SqlDbType.NVarChar, 12).Value = estatus.Trim();
        }, orden: "t.FechaRegistro DESC, t.IdTraspasoCaja DESC");

        string Sobre(string origen, string destino) => dir switch
        {
            "enviados" => origen,
            "recibidos" => destino,
            _ => $"({origen} OR {destino})",
        };
    }

    /// <summary>
    /// Columnas de cada lado del traspaso para los filtros de la barra del histórico.
    /// </summary>
    internal static readonly Consultas.FiltroMovimientosColumnas ColumnasLadoOrigen =
        new() { ColFecha = "t.FechaRegistro", ColTienda = "t.IdTiendaOrigen", ColCaja = "t.IdCajaOrigen", ColCajero = "t.IdUsuarioEnvia" };

    internal static readonly Consultas.FiltroMovimientosColumnas ColumnasLadoDestino =
        new() { ColFecha = "t.FechaRegistro", ColTienda = "t.IdTiendaDestino", ColCaja = "t.IdCajaDestino", ColCajero = "CASE WHEN t.Estatus <> N'Cancelado' THEN t.IdUsuarioResuelve END" };

    internal static string FiltroPorDireccion(string direccion, string whereOrigen, string whereDestino)
    {
        string dir = (direccion ?? "").Trim().ToLowerInvariant();
        if (dir is not ("enviados" or "recibidos" or "todos"))
            throw new ArgumentException("La dirección del historial es «enviados», «recibidos» o «todos».", nameof(direccion));
        // The where fragments from the bar are appended directly, so "1 = 1" keeps each side valid
        // when a fragment is empty.
        string porOrigen = "1 = 1" + whereOrigen;
        string porDestino = "1 = 1" + whereDestino;
        return dir switch { "enviados" => porOrigen, "recibidos" => porDestino, _ => $"(({porOrigen}) OR ({porDestino}))" };
    }

    /// <summary>
    /// El mismo listado con el filtro ARMADO por la barra del histórico. Las fechas van
    /// como parámetros @desde/@hasta, que el filtro ya usa en sus predicados. El estatus
    /// va aparte.
    /// </summary>
    public static IReadOnlyList<Traspaso> Historial(string filtro, DateTime desde, DateTime hasta, string? estatus)
    {
        if (string.IsNullOrWhiteSpace(filtro))
            throw new ArgumentException("El historial necesita su filtro (el de la barra).", nameof(filtro));

        string where = filtro + (string.IsNullOrWhiteSpace(estatus) ? "" : " AND t.Estatus = @Estatus");
        using var cnn = SqlConnectionFactory.OpenNew(nameof(Historial));
        AsegurarEsquema(cnn, null);
        return LeerTraspasos(cnn, null, where, cmd =>
        {
            cmd.Parameters.Add("@desde", System.Data.SqlDbType.DateTime).Value = desde.Date;
            // The dates are passed at midnight. Whether the end day is included depends on the
            // predicates in the bar's filter.
            cmd.Parameters.Add("@hasta", System.Data.SqlDbType.DateTime).Value = hasta.Date;
            if (!string.IsNullOrWhiteSpace(estatus))
                cmd.Parameters.Add("@Estatus", System.Data.SqlDbType.NVarChar, 12).Value = estatus.Trim();
        }, orden: "t.FechaRegistro DESC, t.IdTraspasoCaja DESC");
    }

    // ---------------------------- Enviar / Resolver ----------------------------

    public static Resultado Enviar(bool tienePermiso, Guid idOperacion, int idCajaDestino,
                                   int idFormaPago, decimal monto, string? motivo)
    {
        // Local mode is refused before anything else, even before the operation id is validated.
        if (ConexionRouter.EnModoLocal) return Negado("sin_conexion");
        if (idOperacion == Guid.Empty)
            throw new ArgumentException("El envío necesita su número de operación: es lo que impide registrarlo dos veces.", nameof(idOperacion));

        var ctx = Program.ContextoEfectivo();
        if (ctx.Estado != EstadoCaja.Usable) return CajaNoUsable(ctx);
        int idCaja = ctx.IdCaja!.Value;
        int idTienda = ctx.IdTienda!.Value;
        int usuario = UsuarioDeLaSesion();
        string? motivoN = string.IsNullOrWhiteSpace(motivo) ? null : motivo.Trim();
        var propuesto = new TraspasoCajaReglas.EnvioPropuesto(idCaja, idCajaDestino, idFormaPago, monto, motivoN);

        bool requiereAceptacion = RequiereAceptacion();

        // Antes de los candados: un reintento de la misma operación devuelve lo ya
        // registrado; y se leen la caja destino, el nombre del origen y si el destino
        // está en una versión que acepta traspasos.
        CajaDelCatalogo? destino;
        string nombreOrigen;
        bool destinoConVersion;
        using (var c = SqlConnectionFactory.OpenNew(nameof(Enviar)))
        {
            AsegurarEsquema(c, null);
            var pendiente = PorOperacion(c, null, idOperacion);
            if (pendiente is not null) return ComoRepetido(pendiente, propuesto);

            destino = CatalogoCajas.Buscar(c, null, idCajaDestino, out bool fallo);
            if (fallo)
                throw new InvalidOperationException("No se pudo leer la caja destino. Intente de nuevo.");
            nombreOrigen = NombreCaja(c, idCaja);
            destinoConVersion = Actualizacion.VersionCajaService.CajasConVersion(
                c, null, v => TraspasoCajaReglas.VersionAceptaTraspasos(v)).Contains(idCajaDestino);
        }

        // Permission is checked after the retry lookup. A retry of an already recorded send gets
        // its result back even without the permission.
        if (!tienePermiso) return Negado("sin_permiso");

        // An unknown destination becomes store 0. CandadosCorte skips that id, and the rules later
        // reject the inactive destination.
        int idTiendaDestino = destino?.IdTienda ?? 0;
        string nombreDestino = destino?.Nombre ?? $"Caja {idCajaDestino}";

        // The Corte Z locks are held on their own connections until the finally block. They cover
        // the whole transaction below.
        var candadosCorte = CandadosCorte.Tomar(idTienda, idTiendaDestino);
        try
        {
        if (candadosCorte.FueraDeLaCentral) return Negado("sin_conexion");
        // Sin el candado del Corte Z de alguna de las tiendas, se RECHAZA.
        if (candadosCorte.TiendaSinCandado is int tiendaOcupada)
        {
            string? cajaEnCierre = CajaEnCierre(tiendaOcupada, idTienda, nombreOrigen, idTiendaDestino, nombreDestino);
            return new Resultado(null, TraspasoCajaReglas.RechazoDe("cierre_en_curso", caja: cajaEnCierre), false);
        }

        using var cnn = SqlConnectionFactory.OpenNew(nameof(Enviar));
        if (!EsDeLaCentral(cnn)) return Negado("sin_conexion");

        using var trx = cnn.BeginTransaction();
        try
        {
            int? turnoOrigen = CajaService.ObtenerAperturaEnTrx(cnn, trx, idTienda, idCaja);
            // With no open turn there is nothing to lock. The rules then reject on the turno check
            // below.
            if (turnoOrigen is int idTurnoOrigen)
            {
                // Antes de la idempotencia y de la política: el turno no debe cerrarse
                // mientras se registra el traspaso.
                if (!TomarCandadoTurno(cnn, trx, idTurnoOrigen))
                    return Revertir(trx, "turno_ocupado");
            }

            // Releído bajo candado: si el turno abierto ya no es el que se tomó, otro
            // proceso lo cambió en medio.
            int? turnoActual = TurnoAbiertoConCandado(cnn, trx, idTienda, idCaja);
            // A null re-read is not rejected here. It reaches the rules as "no open turn" and is
            // rejected there with that reason instead.
            if (turnoActual is int && turnoActual != turnoOrigen)
                return Revertir(trx, "turno_ocupado");

            // Reintento de la misma operación: mismo resultado, no un segundo movimiento.
            var ya = PorOperacion(cnn, trx, idOperacion);
            // The transaction is rolled back before returning the recorded transfer, so a retry
            // writes nothing and releases the turn lock.
            if (ya is not null) { Revertir(trx); return ComoRepetido(ya, propuesto); }

            DateTime ahora = HorarioSistema.AhoraServidor(cnn, trx);
            // A destination that is inactive or has no store is never asked for its turn, so its
            // turno stays null.
            bool destinoActivo = destino is { Activa: true, IdTienda: > 0 };
            int? turnoDestino = destinoActivo
                ? TurnoAbiertoConCandado(cnn, trx, idTiendaDestino, idCajaDestino) : null;

            var forma = FormaDe(cnn, trx, idFormaPago);
            var rs = RazonesSocialesService.Resolutor(cnn, trx);
            // Disponible goes in as -1 on this first pass. The saldo query and the pending sum run
            // only when the other rules leave at most "destino_sin_turno".
            var situacion = new TraspasoCajaReglas.SituacionEnvio(
                tienePermiso,
                true,
                turnoActual is not null,
                destinoActivo,
                MismaRazonSocial(rs, idCaja, idCajaDestino, ahora),
                forma is { Activo: true, PermiteRetiroTraspaso: true } && NaturalezaAdmiteTraspaso(forma),
                forma is { Activo: true, PermiteIngresoTraspaso: true } && NaturalezaAdmiteTraspaso(forma),
                -1m,
                turnoDestino is not null);

            var rechazo = TraspasoCajaReglas.ValidarEnvio(propuesto, situacion);
            // A "destino_sin_turno" rejection does not stop the flow here. The version rule can
            // still replace it with "destino_sin_version", and the balance is still measured
            // below.
            if (rechazo is null or { Codigo: "destino_sin_turno" })
            {
                if (!destinoConVersion)
                    rechazo = TraspasoCajaReglas.RechazoDe("destino_sin_version");
            }
            if (rechazo is null or { Codigo: "destino_sin_turno" })
            {
                // El disponible es el saldo bruto de la forma menos lo apartado por pendientes.
                decimal saldo = CajaService.ObtenerSaldoBrutoPorForma(
                    cnn, trx, idFormaPago, idTienda, idCaja).Esperado;
                decimal disponible = TraspasoCajaReglas.Disponible(
                    saldo, Apartados(cnn, trx, turnoActual!.Value, idFormaPago, excluir: null));
                // This is the same validation repeated with the measured availability. Whatever it
                // returns replaces the earlier rejection.
                rechazo = TraspasoCajaReglas.ValidarEnvio(propuesto, situacion with { Disponible = disponible });
            }
            if (rechazo is not null)
            {
                Revertir(trx);
                return new Resultado(null, rechazo, false);
            }

            // Última parada: si el modo híbrido conmutó a la base local mientras se medía
            // el saldo, no se registra.
            AntesDeEscribirParaPrueba?.Invoke();
            // This check runs after all reads and before the folio, so a switch to the local
            // database during the measurement leaves nothing written.
            if (!RouterSigueEnLaCentral())
                return Revertir(trx, "sin_conexion");

            string folio = new Servicios.FolioService().GenerarFolioEnTx(cnn, trx, "TC", idCaja);

            // In a direct send the receiving turn and the resolving user are filled in at insert
            // time. A pending transfer leaves both null until Aceptar.
            int idTraspaso = InsertarTraspaso(cnn, trx, folio, idOperacion, idCaja, idTienda, turnoActual!.Value,
                idCajaDestino, idTiendaDestino, requiereAceptacion ? null : turnoDestino,
                idFormaPago, monto, requiereAceptacion ? "Pendiente" : "Aceptado", motivoN,
                usuario, requiereAceptacion ? null : (int?)usuario, ahora);

            // Sólo un envío DIRECTO escribe movimientos: un Pendiente no mueve efectivo
            // hasta que quien recibe lo acepta.
            if (!requiereAceptacion)
                EscribirMovimientos(cnn, trx, idTraspaso, folio, idFormaPago, monto,
                                    idTienda, idCaja, turnoActual.Value, usuario, nombreOrigen,
                                    idTiendaDestino, idCajaDestino, turnoDestino!.Value, usuario, nombreDestino, ahora);

            var creado = LeerUno(cnn, trx, idTraspaso)!;
            trx.Commit();
            return new Resultado(creado, null, false);
        }
        catch (SqlException ex) when (ex.Number is 2601 or 2627)
        {
            // Dos Enviar simultáneos con el mismo IdOperacion.
            Revertir(trx);
            // The transaction is already rolled back, so the winning row is looked up on a fresh
            // connection. 2601 and 2627 are SQL Server's duplicate-key errors on a unique index or
            // constraint.
            using var c = SqlConnectionFactory.OpenNew(nameof(Enviar));
            var ya = PorOperacion(c, null, idOperacion);
            if (ya is not null) return ComoRepetido(ya, propuesto);
            // A duplicate key that is not on IdOperacion, or an operation that vanished, is
            // rethrown unchanged.
            throw;
        }
        catch
        {
            Revertir(trx);
            throw;
        }
        }
        finally { candadosCorte.Dispose(); }
    }

    public static Resultado Aceptar(bool tienePermiso, int idTraspasoCaja)
    {
        if (ConexionRouter.EnModoLocal) return Negado("sin_conexion");
        var ctx = Program.ContextoEfectivo();
        if (ctx.Estado != EstadoCaja.Usable) return CajaNoUsable(ctx);
        int idCaja = ctx.IdCaja!.Value;
        int idTienda = ctx.IdTienda!.Value;
        int usuario = UsuarioDeLaSesion();

        // Leer qué es, por otra conexión, ANTES de pedir los candados: a cuáles tiendas
        // afecta la aceptación, y si esta caja ni pertenece al traspaso no hay más que ver.
        Fila aConocer;
        string nombreCaja, nombreDestino;
        using (var c = SqlConnectionFactory.OpenNew(nameof(Aceptar)))
        {
            AsegurarEsquema(c, null);
            aConocer = Leer(c, null, SqlPorId, idTraspasoCaja)
                        ?? throw NoExiste(idTraspasoCaja);
            nombreCaja = NombreCaja(c, aConocer.IdCajaOrigen);
            nombreDestino = NombreCaja(c, idCaja);
        }
        // This validation uses only the pre-lock read. A wrong till, a missing permission or a
        // non-pending status is rejected without taking any Corte Z or turn lock.
        var viaRapida = TraspasoCajaReglas.ValidarAceptacion(SoloLoConocido(tienePermiso, idCaja == aConocer.IdCajaDestino, aConocer));
        if (viaRapida is not null) return new Resultado(null, viaRapida, false);

        // Locks are taken for the origin store and this till's store. The destination store
        // recorded on the row is not used.
        var candadosCorte = CandadosCorte.Tomar(aConocer.IdTiendaOrigen, idTienda);
        try
        {
        if (candadosCorte.FueraDeLaCentral) return Negado("sin_conexion");
        // Sin el candado del Corte Z de alguna de las tiendas, se RECHAZA.
        if (candadosCorte.TiendaSinCandado is int tiendaOcupada)
        {
            string? cajaEnCierre = CajaEnCierre(tiendaOcupada, aConocer.IdTiendaOrigen, nombreCaja, idTienda, nombreDestino);
            return new Resultado(null, TraspasoCajaReglas.RechazoDe("cierre_en_curso", caja: cajaEnCierre), false);
        }

        using var cnn = SqlConnectionFactory.OpenNew(nameof(Aceptar));
        if (!EsDeLaCentral(cnn)) return Negado("sin_conexion");
        using var trx = cnn.BeginTransaction();
        try
        {
            // Ver Enviar: el turno origen no debe cerrarse mientras se acepta.
            if (!TomarCandadoTurno(cnn, trx, aConocer.IdTurnoOrigen))
                return Revertir(trx, "turno_ocupado");

            // UPDLOCK on the row keeps a concurrent Rechazar, Cancelar or Aceptar from changing it
            // until this transaction ends.
            var f = Leer(cnn, trx,
                "SELECT t.IdTraspasoCaja, t.Folio, t.IdOperacion, t.IdCajaOrigen, t.IdTiendaOrigen, t.IdTurnoOrigen, t.IdCajaDestino, t.IdTiendaDestino, t.IdTurnoDestino, t.IdFormaPago, t.Monto, t.Estatus, t.Motivo, t.MotivoResolucion, t.IdUsuarioEnvia, t.IdUsuarioResuelve, t.FechaEnvio, t.FechaRegistro, t.FechaResolucion, t.Canal, t.Dispositivo, t.EnviadoSinConexion, t.IdMovimientoRetiro, t.IdMovimientoIngreso " +
                "FROM dbo.TraspasosCaja t WITH (UPDLOCK, ROWLOCK) WHERE t.IdTraspasoCaja = @IdTraspasoCaja", idTraspasoCaja)
                ?? throw NoExiste(idTraspasoCaja);

            int? turnoOrigen = TurnoAbiertoConCandado(cnn, trx, f.IdTiendaOrigen, f.IdCajaOrigen);
            int? turnoDestino = TurnoAbiertoConCandado(cnn, trx, idTienda, idCaja);
            var forma = FormaDe(cnn, trx, f.IdFormaPago);
            var situacion = new TraspasoCajaReglas.SituacionAceptacion(
                tienePermiso,
                idCaja == f.IdCajaDestino,
                f.Estatus,
                false,
                turnoOrigen is not null,
                turnoOrigen == f.IdTurnoOrigen,
                turnoDestino is not null,
                -1m,
                f.Monto,
                null,
                forma is { Activo: true, PermiteRetiroTraspaso: true } && NaturalezaAdmiteTraspaso(forma),
                forma is { Activo: true, PermiteIngresoTraspaso: true } && NaturalezaAdmiteTraspaso(forma));

            var rechazo = TraspasoCajaReglas.ValidarAceptacion(situacion);
            if (rechazo is null)
            {
                decimal saldo = CajaService.ObtenerSaldoBrutoPorForma(
                    cnn, trx, f.IdFormaPago, f.IdTiendaOrigen, f.IdCajaOrigen).Esperado;
                decimal disponible = TraspasoCajaReglas.Disponible(
                    saldo, Apartados(cnn, trx, f.IdTurnoOrigen, f.IdFormaPago, excluir: f.Id));
                rechazo = TraspasoCajaReglas.ValidarAceptacion(situacion with { DisponibleSinEsteApartado = disponible });
            }
            if (rechazo is not null)
            {
                Revertir(trx);
                return new Resultado(null, rechazo, false);
            }

            // Última parada, como en Enviar.
            AntesDeEscribirParaPrueba?.Invoke();
            if (!RouterSigueEnLaCentral())
                return Revertir(trx, "sin_conexion");

            DateTime ah = HorarioSistema.AhoraServidor(cnn, trx);
            int filas = ResolverEnTx(cnn, trx, f.Id, "Aceptado", usuario, null, turnoDestino, ah);
            // Only a row still in a resolvable state is updated. Zero rows means another session
            // resolved it first, and everything is rolled back.
            if (filas != 1) return Revertir(trx, "ya_resuelto");   // otro instante ganó el WHERE

            // The withdrawal is booked against the original sender and origin turn. The deposit
            // goes to the accepting user and the destination's current turn.
            EscribirMovimientos(cnn, trx, f.Id, f.Folio, f.IdFormaPago, f.Monto,
                                f.IdTiendaOrigen, f.IdCajaOrigen, f.IdTurnoOrigen, f.IdUsuarioEnvia, nombreCaja,
                                idTienda, idCaja, turnoDestino!.Value, usuario, nombreDestino, ah);

            var aceptado = LeerUno(cnn, trx, f.Id)!;
            trx.Commit();
            return new Resultado(aceptado, null, false);
        }
        catch { Revertir(trx); throw; }
        }
        finally { candadosCorte.Dispose(); }
    }

    public static Resultado Rechazar(bool tienePermiso, int idTraspasoCaja, string? motivo) =>
        Resolver(TraspasoCajaReglas.Accion.Rechazar, tienePermiso, idTraspasoCaja, motivo);

    public static Resultado Cancelar(bool tienePermiso, int idTraspasoCaja, string? motivo) =>
        Resolver(TraspasoCajaReglas.Accion.Cancelar, tienePermiso, idTraspasoCaja, motivo);

    private static Resultado Resolver(TraspasoCajaReglas.Accion accion, bool tienePermiso,
                                      int idTraspasoCaja, string? motivo)
    {
        if (ConexionRouter.EnModoLocal) return Negado("sin_conexion");
        var ctx = Program.ContextoEfectivo();
        if (ctx.Estado != EstadoCaja.Usable) return CajaNoUsable(ctx);
        int idCaja = ctx.IdCaja!.Value;

        bool CajaCorrecta(Fila f) => accion == TraspasoCajaReglas.Accion.Rechazar
            ? idCaja == f.IdCajaDestino : idCaja == f.IdCajaOrigen;

        int usuario = UsuarioDeLaSesion();

        using var cnn = SqlConnectionFactory.OpenNew(nameof(Resolver));
        if (!EsDeLaCentral(cnn)) return Negado("sin_conexion");
        AsegurarEsquema(cnn, null);
        using var trx = cnn.BeginTransaction();
        try
        {
            var f = Leer(cnn, trx, SqlPorId, idTraspasoCaja) ?? throw NoExiste(idTraspasoCaja);
            // This first check rejects early, before waiting on the turn lock.
            var rechazo = TraspasoCajaReglas.ValidarResolucion(accion, f.Estatus, motivo, tienePermiso, CajaCorrecta(f));
            if (rechazo is not null) { Revertir(trx); return new Resultado(null, rechazo, false); }

            if (!TomarCandadoTurno(cnn, trx, f.IdTurnoOrigen))
                return Revertir(trx, "turno_ocupado");

            // De nuevo dentro del candado y releyendo: entre la lectura previa y el pedido
            // del candado otra caja pudo resolverlo.
            var fLocked = Leer(cnn, trx,
                "SELECT t.IdTraspasoCaja, t.Folio, t.IdOperacion, t.IdCajaOrigen, t.IdTiendaOrigen, t.IdTurnoOrigen, t.IdCajaDestino, t.IdTiendaDestino, t.IdTurnoDestino, t.IdFormaPago, t.Monto, t.Estatus, t.Motivo, t.MotivoResolucion, t.IdUsuarioEnvia, t.IdUsuarioResuelve, t.FechaEnvio, t.FechaRegistro, t.FechaResolucion, t.Canal, t.Dispositivo, t.EnviadoSinConexion, t.IdMovimientoRetiro, t.IdMovimientoIngreso " +
                "FROM dbo.TraspasosCaja t WITH (UPDLOCK, ROWLOCK) WHERE t.IdTraspasoCaja = @IdTraspasoCaja", idTraspasoCaja)
                ?? throw NoExiste(idTraspasoCaja);
            var rechazoLocked = TraspasoCajaReglas.ValidarResolucion(accion, fLocked.Estatus, motivo, tienePermiso, CajaCorrecta(fLocked));
            if (rechazoLocked is not null) { Revertir(trx); return new Resultado(null, rechazoLocked, false); }

            DateTime ah = HorarioSistema.AhoraServidor(cnn, trx);
            string nuevo = accion == TraspasoCajaReglas.Accion.Rechazar ? "Rechazado" : "Cancelado";
            // Reject and cancel write no cash movements and no receiving turn. Only the status,
            // user, reason and time change.
            if (ResolverEnTx(cnn, trx, fLocked.Id, nuevo, usuario, motivo!.Trim(), null, ah) != 1)
                return Revertir(trx, "ya_resuelto");

            var resuelto = LeerUno(cnn, trx, fLocked.Id)!;
            trx.Commit();
            return new Resultado(resuelto, null, false);
        }
        catch { Revertir(trx); throw; }
    }

    // ----------------------------- Internos SQL -----------------------------

    /// <summary>Una fila cruda de `TraspasosCaja` con lo que sirve para decidir.</summary>
    private sealed record Fila(int Id, string Folio, Guid IdOperacion,
        int IdCajaOrigen, int IdTiendaOrigen, int IdTurnoOrigen,
        int IdCajaDestino, int IdTiendaDestino, int? IdTurnoDestino,
        int IdFormaPago, decimal Monto, string Estatus, int IdUsuarioEnvia);

    private static Fila LeerFila(SqlDataReader rd)
    {
        int id = Convert.ToInt32(rd["IdTraspasoCaja"], CultureInfo.InvariantCulture);
        string folio = Convert.ToString(rd["Folio"], CultureInfo.InvariantCulture) ?? "";
        var idOp = (Guid)rd["IdOperacion"];
        int idCajaO = Convert.ToInt32(rd["IdCajaOrigen"], CultureInfo.InvariantCulture);
        int idTiendaO = Convert.ToInt32(rd["IdTiendaOrigen"], CultureInfo.InvariantCulture);
        int idTurnoO = Convert.ToInt32(rd["IdTurnoOrigen"], CultureInfo.InvariantCulture);
        int idCajaD = Convert.ToInt32(rd["IdCajaDestino"], CultureInfo.InvariantCulture);
        int idTiendaD = Convert.ToInt32(rd["IdTiendaDestino"], CultureInfo.InvariantCulture);
        // IdTurnoDestino stays null while a transfer is pending or after it is rejected or
        // cancelled.
        int? idTurnoD = rd["IdTurnoDestino"] is DBNull ? null : Convert.ToInt32(rd["IdTurnoDestino"], CultureInfo.InvariantCulture);
        int idForma = Convert.ToInt32(rd["IdFormaPago"], CultureInfo.InvariantCulture);
        decimal monto = Convert.ToDecimal(rd["Monto"], CultureInfo.InvariantCulture);
        string estatus = Convert.ToString(rd["Estatus"], CultureInfo.InvariantCulture) ?? "";
        int idUsuarioEnvia = Convert.ToInt32(rd["IdUsuarioEnvia"], CultureInfo.InvariantCulture);

        return new Fila(id, folio, idOp, idCajaO, idTiendaO, idTurnoO, idCajaD, idTiendaD, idTurnoD,
                        idForma, monto, estatus, idUsuarioEnvia);
    }

    private static Fila? Leer(SqlConnection cnn, SqlTransaction? trx, string sql, int idTraspasoCaja)
    {
        using var cmd = new SqlCommand(sql, cnn, trx);
        cmd.Parameters.Add("@IdTraspasoCaja", System.Data.SqlDbType.Int).Value = idTraspasoCaja;
        using var rd = cmd.ExecuteReader();
        return rd.Read() ? LeerFila(rd) : null;
    }

    private static Fila? PorOperacion(SqlConnection cnn, SqlTransaction? trx, Guid idOperacion)
    {
        using var cmd = new SqlCommand(
            "SELECT t.IdTraspasoCaja, t.Folio, t.IdOperacion, t.IdCajaOrigen, t.IdTiendaOrigen, t.IdTurnoOrigen, t.IdCajaDestino, t.IdTiendaDestino, t.IdTurnoDestino, t.IdFormaPago, t.Monto, t.Estatus, t.Motivo, t.MotivoResolucion, t.IdUsuarioEnvia, t.IdUsuarioResuelve, t.FechaEnvio, t.FechaRegistro, t.FechaResolucion, t.Canal, t.Dispositivo, t.EnviadoSinConexion, t.IdMovimientoRetiro, t.IdMovimientoIngreso " +
            "FROM dbo.TraspasosCaja t WHERE t.IdOperacion = @IdOperacion", cnn, trx);
        cmd.Parameters.Add("@IdOperacion", System.Data.SqlDbType.UniqueIdentifier).Value = idOperacion;
        using var rd = cmd.ExecuteReader();
        return rd.Read() ? LeerFila(rd) : null;
    }

    /// <summary>La operación ya estaba registrada: repetido si el envío es el mismo; un
    /// rechazo si lo que trae es otro.</summary>
    private static Resultado ComoRepetido(Fila ya, TraspasoCajaReglas.EnvioPropuesto propuesto)
    {
        // The reason is not compared, so a retry that changes only the reason still counts as the
        // same send.
        var visto = new TraspasoCajaReglas.EnvioPropuesto(ya.IdCajaOrigen, ya.IdCajaDestino,
                                                          ya.IdFormaPago, ya.Monto, null);
        // A matching retry is reread through Obtener, on its own connection, to return the full
        // view. A different payload under the same IdOperacion is refused.
        return TraspasoCajaReglas.MismoEnvio(visto, propuesto)
            ? new Resultado(Obtener(ya.Id), null, Repetido: true)
            : Negado("operacion_distinta");
    }

    /// <summary>La situación con la que se evalúa la fila leída antes de los candados:
    /// sólo lo que se conoce sin ellos (permiso, caja, estatus); lo demás se da por bueno.</summary>
    private static TraspasoCajaReglas.SituacionAceptacion SoloLoConocido(bool tienePermiso,
        bool cajaEsDeQuienAcepta, Fila f) =>
        new(tienePermiso, cajaEsDeQuienAcepta, f.Estatus, false,
            true, true, true,
            -1m, f.Monto, null,
            true, true);

    private static int InsertarTraspaso(SqlConnection cnn, SqlTransaction trx, string folio, Guid idOperacion,
        int cajaO, int tiendaO, int turnoO, int cajaD, int tiendaD, int? turnoD,
        int idFormaPago, decimal monto, string estatus, string? motivo,
        int usuarioEnvia, int? usuarioResuelve, DateTime ahora)
    {
        // FechaEnvio y FechaRegistro llevan la MISMA lectura del reloj del servidor.
        using var cmd = new SqlCommand(TraspasoCajaSql.Insertar(ParamAhora), cnn, trx);
        cmd.Parameters.Add("@Folio", System.Data.SqlDbType.NVarChar, 20).Value = folio;
        cmd.Parameters.Add("@IdOperacion", System.Data.SqlDbType.UniqueIdentifier).Value = idOperacion;
        cmd.Parameters.Add("@IdCajaOrigen", System.Data.SqlDbType.Int).Value = cajaO;
        cmd.Parameters.Add("@IdTiendaOrigen", System.Data.SqlDbType.Int).Value = tiendaO;
        cmd.Parameters.Add("@IdTurnoOrigen", System.Data.SqlDbType.Int).Value = turnoO;
        cmd.Parameters.Add("@IdCajaDestino", System.Data.SqlDbType.Int).Value = cajaD;
        cmd.Parameters.Add("@IdTiendaDestino", System.Data.SqlDbType.Int).Value = tiendaD;
        cmd.Parameters.Add("@IdTurnoDestino", System.Data.SqlDbType.Int).Value = (object?)turnoD ?? DBNull.Value;
        cmd.Parameters.Add("@IdFormaPago", System.Data.SqlDbType.Int).Value = idFormaPago;
        // Decimal(18,2) explícito.
        var p = cmd.Parameters.Add("@Monto", System.Data.SqlDbType.Decimal);
        // Precision 18 and scale 2 are set so the parameter matches the column instead of being
        // inferred from the value.
        p.Precision = 18; p.Scale = 2; p.Value = monto;
        cmd.Parameters.Add("@Estatus", System.Data.SqlDbType.NVarChar, 12).Value = estatus;
        cmd.Parameters.Add("@Motivo", System.Data.SqlDbType.NVarChar, 300).Value = (object?)motivo ?? DBNull.Value;
        cmd.Parameters.Add("@MotivoResolucion", System.Data.SqlDbType.NVarChar, 300).Value = DBNull.Value;
        cmd.Parameters.Add("@IdUsuarioEnvia", System.Data.SqlDbType.Int).Value = usuarioEnvia;
        cmd.Parameters.Add("@IdUsuarioResuelve", System.Data.SqlDbType.Int).Value = (object?)usuarioResuelve ?? DBNull.Value;
        cmd.Parameters.Add("@FechaEnvio", System.Data.SqlDbType.DateTime).Value = ahora;
        cmd.Parameters.Add("@Canal", System.Data.SqlDbType.NVarChar, 10).Value = Canal;
        string equipo = Environment.MachineName ?? "";
        // The machine name is cut to the 100 characters of the column, so a long host name cannot
        // fail the insert.
        cmd.Parameters.Add("@Dispositivo", System.Data.SqlDbType.NVarChar, 100).Value = equipo.Length > 100 ? equipo[..100] : equipo;
        cmd.Parameters.Add("@EnviadoSinConexion", System.Data.SqlDbType.Bit).Value = false;
        cmd.Parameters.Add(ParamAhora, System.Data.SqlDbType.DateTime).Value = ahora;

        // The insert returns the new IdTraspasoCaja as its single scalar.
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// El UPDATE compartido por Aceptar y Resolver. Devuelve las filas afectadas: si
    /// otro proceso ya lo resolvió, da 0.
    /// </summary>
    internal static int ResolverEnTx(SqlConnection cnn, SqlTransaction trx, int idTraspasoCaja, string nuevo,
                                     int usuario, string? motivo, int? turnoDestino, DateTime ahora)
    {
        using var cmd = new SqlCommand(TraspasoCajaSql.Resolver(ParamAhora), cnn, trx);
        cmd.Parameters.Add("@IdTraspasoCaja", System.Data.SqlDbType.Int).Value = idTraspasoCaja;
        cmd.Parameters.Add("@Nuevo", System.Data.SqlDbType.NVarChar, 12).Value = nuevo;
        cmd.Parameters.Add("@IdUsuario", System.Data.SqlDbType.Int).Value = usuario;
        cmd.Parameters.Add("@Motivo", System.Data.SqlDbType.NVarChar, 300).Value = (object?)motivo ?? DBNull.Value;
        cmd.Parameters.Add("@IdTurnoDestino", System.Data.SqlDbType.Int).Value = (object?)turnoDestino ?? DBNull.Value;
        cmd.Parameters.Add(ParamAhora, System.Data.SqlDbType.DateTime).Value = ahora;
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Dos movimientos vinculados al traspaso: el retiro en el origen, el ingreso en el
    /// destino. Los dos ids quedan en la fila del traspaso.
    /// </summary>
    private static void EscribirMovimientos(SqlConnection cnn, SqlTransaction trx, int idTraspasoCaja, string folio,
        int idFormaPago, decimal monto, int tiendaO, int cajaO, int turnoO, int usuarioO, string nombreO,
        int tiendaD, int cajaD, int turnoD, int usuarioD, string nombreD, DateTime ahora)
    {
        // Descriptions are cut to 250 characters. Long till names only shorten the text of the
        // movement.
        int idRetiro = CajaService.InsertarMovimientoCajaEnTrx(cnn, trx, "Retiro", monto, Recortar($"Traspaso {folio} a {nombreD}"),
            tiendaO, cajaO, turnoO, usuarioO, ahora, idFormaPago, idTraspasoCaja, "TraspasoCaja").Item1;
        int idIngreso = CajaService.InsertarMovimientoCajaEnTrx(cnn, trx, "Incremento", monto, Recortar($"Traspaso {folio} de {nombreO}"),
            tiendaD, cajaD, turnoD, usuarioD, ahora, idFormaPago, idTraspasoCaja, "TraspasoCaja").Item1;

        using var cmd = new SqlCommand(@"
UPDATE dbo.TraspasosCaja
   SET IdMovimientoRetiro = @IdMovimientoRetiro, IdMovimientoIngreso = @IdMovimientoIngreso
 WHERE IdTraspasoCaja = @IdTraspasoCaja;", cnn, trx);
        cmd.Parameters.Add("@IdMovimientoRetiro", System.Data.SqlDbType.Int).Value = idRetiro;
        cmd.Parameters.Add("@IdMovimientoIngreso", System.Data.SqlDbType.Int).Value = idIngreso;
        cmd.Parameters.Add("@IdTraspasoCaja", System.Data.SqlDbType.Int).Value = idTraspasoCaja;
        // Anything other than one row means the link was not written. Throwing makes the caller
        // roll back both movements together with the transfer.
        if (cmd.ExecuteNonQuery() != 1)
            throw new InvalidOperationException($"El traspaso {folio} no quedó ligado a sus movimientos de caja; no se registró nada.");
    }

    /// <summary>
    /// Lo comprometido y todavía sin aceptar por una forma en un turno. Sólo los PENDIENTES:
    /// mientras el destino no acepta, el efectivo sigue siendo de quien envía. Al aceptar,
    /// el propio traspaso se excluye.
    /// </summary>
    private static decimal Apartados(SqlConnection cnn, SqlTransaction? trx, int idTurno, int idFormaPago, int? excluir)
    {
        using var cmd = new SqlCommand(@"
SELECT ISNULL(SUM(Monto), 0)
  FROM dbo.TraspasosCaja
 WHERE IdTurnoOrigen = @IdTurnoOrigen AND IdFormaPago = @IdFormaPago AND Estatus = N'Pendiente'
   AND (@ExcluirId IS NULL OR IdTraspasoCaja <> @ExcluirId)", cnn, trx);
        cmd.Parameters.Add("@IdTurnoOrigen", System.Data.SqlDbType.Int).Value = idTurno;
        cmd.Parameters.Add("@IdFormaPago", System.Data.SqlDbType.Int).Value = idFormaPago;
        // A null "excluir" disables the exclusion through the "@ExcluirId IS NULL" branch.
        cmd.Parameters.Add("@ExcluirId", System.Data.SqlDbType.Int).Value = (object?)excluir ?? DBNull.Value;
        // SUM over no rows is NULL, and ISNULL turns it into 0. So a turn with nothing pending
        // reserves nothing.
        return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Todo lo apartado por forma de pago en un turno, en UNA consulta por modal abierto.
    /// </summary>
    private static IReadOnlyDictionary<int, decimal> ApartadosDelTurno(SqlConnection cnn, SqlTransaction? trx, int idTurno)
    {
        var porForma = new Dictionary<int, decimal>();
        using var cmd = new SqlCommand(@"
SELECT IdFormaPago, SUM(Monto) AS Apartado
  FROM dbo.TraspasosCaja
 WHERE IdTurnoOrigen = @IdTurnoOrigen AND Estatus = N'Pendiente'
 GROUP BY IdFormaPago", cnn, trx);
        cmd.Parameters.Add("@IdTurnoOrigen", System.Data.SqlDbType.Int).Value = idTurno;
        using var rd = cmd.ExecuteReader();
        // There is one row per form with pending amounts. Forms that are absent default to 0
        // through GetValueOrDefault.
        while (rd.Read())
            porForma[Convert.ToInt32(rd.GetValue(0), CultureInfo.InvariantCulture)] =
                Convert.ToDecimal(rd.GetValue(1), CultureInfo.InvariantCulture);
        return porForma;
    }

    /// <summary>
    /// Candado transaccional del turno (sp_getapplock, dueño la transacción): serializa
    /// en el SQL Server las operaciones sobre el mismo turno.
    /// </summary>
    /// <returns>False cuando no se obtuvo el candado (timeout o deadlock-victim).</returns>
    internal static bool TomarCandadoTurno(SqlConnection cnn, SqlTransaction trx, int idTurno)
    {
        using var cmd = new SqlCommand(@"
DECLARE @resultado INT;
EXEC @resultado = sp_getapplock @Resource = @Recurso, @LockMode = N'Exclusive', @LockOwner = N'Transaction', @LockTimeout = @EsperaMs;
SELECT @resultado;", cnn, trx);
        // The command timeout is in seconds and has to outlast the lock wait, which is in
        // milliseconds: 10000 / 1000 + 30 = 40 s against a 10 s wait. If it were shorter, the
        // client would abort the command while sp_getapplock is still waiting.
        cmd.CommandTimeout = EsperaCandadoTurnoMs / 1000 + 30;
        cmd.Parameters.Add("@Recurso", System.Data.SqlDbType.NVarChar, 255).Value = TraspasoCajaSql.RecursoTurno(idTurno);
        cmd.Parameters.Add("@EsperaMs", System.Data.SqlDbType.Int).Value = EsperaCandadoTurnoMs;
        int resultado = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        if (resultado < 0)
            AppLogger.Warn($"[TraspasoCajaService] el candado del turno {idTurno} no se obtuvo (sp_getapplock devolvió {resultado}).");
        // sp_getapplock returns 0 or 1 when it grants the lock and a negative value on timeout,
        // cancel or deadlock. Only a negative result counts as not holding the turn lock.
        return resultado >= 0;
    }

    /// <summary>
    /// El turno abierto de una caja, releído con UPDLOCK: null si no hay turno o si ya
    /// no está «Abierta».
    /// </summary>
    private static int? TurnoAbiertoConCandado(SqlConnection cnn, SqlTransaction trx, int idTienda, int idCaja)
    {
        int? turno = CajaService.ObtenerAperturaEnTrx(cnn, trx, idTienda, idCaja);
        if (turno is not int id) return null;
        using var cmd = new SqlCommand(
            "SELECT Estatus FROM dbo.CorteCaja WITH (UPDLOCK, ROWLOCK) WHERE IdCorteCaja = @IdCorteCaja", cnn, trx);
        cmd.Parameters.Add("@IdCorteCaja", System.Data.SqlDbType.Int).Value = id;
        string estatus = Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "";
        // A turn counts only while its status reads "Abierta", compared without regard to case.
        // Any other status or a missing row gives null.
        return string.Equals(estatus, "Abierta", StringComparison.OrdinalIgnoreCase) ? id : null;
    }

    /// <summary>
    /// Predicado sobre (tienda, caja) con los turnos «Abierta». En esquemas sin la columna
    /// IdCaja en CorteCaja, basta la tienda.
    /// </summary>
    private static Func<int, int, bool> TurnosAbiertos(SqlConnection cnn, SqlTransaction? trx)
    {
        bool conCaja;
        using (var cmdColumna = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH('dbo.CorteCaja','IdCaja') IS NULL THEN 0 ELSE 1 END", cnn, trx))
        {
            conCaja = Convert.ToInt32(cmdColumna.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
        }
        var abiertos = new HashSet<(int Tienda, int Caja)>();

        using var cmd = new SqlCommand(conCaja
            ? "SELECT IdTienda, ISNULL(IdCaja, 0) FROM dbo.CorteCaja WHERE Estatus = N'Abierta'"
            : "SELECT IdTienda, 0 FROM dbo.CorteCaja WHERE Estatus = N'Abierta'", cnn, trx);
        using (var rd = cmd.ExecuteReader())
        {
            while (rd.Read())
                abiertos.Add((Convert.ToInt32(rd.GetValue(0), CultureInfo.InvariantCulture),
                              Convert.ToInt32(rd.GetValue(1), CultureInfo.InvariantCulture)));
        }

        // Without an IdCaja column every row carries till 0, so the till argument is ignored and
        // any open turn in the store matches.
        return conCaja
            ? (t, c) => abiertos.Contains((t, c))
            : (t, _) => abiertos.Contains((t, 0));
    }

    /// <summary>
    /// Falso si la conexión quedó en la base local de la tienda: el traspaso no se
    /// registra sin conexión con la central.
    /// </summary>
    private static bool EsDeLaCentral(SqlConnection cnn)
    {
        if (!EsBaseLocal(cnn)) return true;
        AppLogger.Warn("[TraspasoCajaService] la conexión quedó en la base LOCAL de la tienda (el modo híbrido conmutó a mitad de la operación): el traspaso no se registra sin conexión con la central.");
        return false;
    }

    internal static bool EsBaseLocal(SqlConnection cnn)
    {
        string local = ConexionRouter.CadenaLocalConfigurada();
        // With no local connection string configured, no connection is ever considered local.
        return !string.IsNullOrWhiteSpace(local) && ConexionRouter.MismaBaseDeDatos(cnn.ConnectionString, local);
    }

    /// <summary>Que el router siga apuntando a la central: si conmutó a la base local,
    /// el saldo medido pudo salir de la réplica.</summary>
    private static bool RouterSigueEnLaCentral()
    {
        bool local = ConexionRouter.EnModoLocal;
        if (!local)
        {
            string cadenaLocal = ConexionRouter.CadenaLocalConfigurada();
            // The active connection string is compared as well as the mode flag, because the
            // router can point at the local database without the flag having changed.
            local = !string.IsNullOrWhiteSpace(cadenaLocal)
                    && ConexionRouter.MismaBaseDeDatos(ConexionRouter.CadenaActiva(), cadenaLocal);
        }
        if (local) AppLogger.Warn("[TraspasoCajaService] el modo híbrido conmutó a la base LOCAL mientras se medía el saldo: el traspaso no se registra (el saldo pudo salir de la réplica).");
        return !local;
    }

    /// <summary>
    /// La forma de pago de un folio, aunque esté inactiva. Null si no existe.
    /// </summary>
    private static FormasPagoFlags.Flags? FormaDe(SqlConnection cnn, SqlTransaction? trx, int idFormaPago)
    {
        // Ids of zero or below return null without reading the catalog. The rules then treat the
        // form as not allowing the transfer.
        if (idFormaPago <= 0) return null;
        return FormasPagoFlags.LeerCatalogo(cnn, trx).FirstOrDefault(f => f.Id == idFormaPago);
    }

    /// <summary>Que la naturaleza de la forma admita el traspaso, según las reglas del núcleo.</summary>
    private static bool NaturalezaAdmiteTraspaso(FormasPagoFlags.Flags f) =>
        TraspasoCajaReglas.NaturalezaPermiteTraspaso(new TraspasoCajaReglas.NaturalezaDeLaForma(
            f.CreditoClientes, f.CreditoProveedores, f.EsLanvevikEjad, f.PorPuntos,
            f.EsAplicacionAnticipo, f.EsMonedero, f.EsHabitacion));

    /// <summary>Que el modal le ofrezca la forma: activa, con los dos lados
    /// habilitados y una naturaleza que admite el traspaso.</summary>
    private static bool PuedeTraspasarse(FormasPagoFlags.Flags f) =>
        f.Activo && f.PermiteRetiroTraspaso && f.PermiteIngresoTraspaso && NaturalezaAdmiteTraspaso(f);

    /// <summary>Que las dos cajas sean de la misma razón social a la fecha. Sin razones
    /// resueltas, la referencia es el RFC emisor.</summary>
    private static bool MismaRazonSocial(ResolutorRazonSocial rs, int cajaA, int cajaB, DateTime fecha)
    {
        // When the resolver does not separate legal entities on that date, any two tills count as
        // the same entity.
        if (!rs.Separa(fecha)) return true;
        var a = rs.DeCaja(cajaA, fecha);
        var b = rs.DeCaja(cajaB, fecha);
        if (a.Resuelta && b.Resuelta) return a.IdRazonSocial == b.IdRazonSocial;

        string rfcA = rs.RfcDeCaja(cajaA);
        string rfcB = rs.RfcDeCaja(cajaB);
        // An empty RFC never matches, not even another empty one. Two tills without an RFC are
        // treated as different entities.
        return rfcA.Length > 0 && rfcA == rfcB;
    }

    /// <summary>El nombre de la caja cuya tienda está en cierre, para el aviso; null si las
    /// dos cajas son de la misma tienda o la tienda no es ninguna de las dos.</summary>
    private static string? CajaEnCierre(int tiendaOcupada, int tiendaO, string nombreO, int tiendaD, string nombreD)
    {
        // When both tills are in the same store, the message names no till, since the busy store
        // is both sides.
        if (tiendaO == tiendaD) return null;
        if (tiendaOcupada == tiendaO) return nombreO;
        return tiendaOcupada == tiendaD ? nombreD : null;
    }

    /// <summary>Nombre de la caja desde el catálogo; «Caja {id}» cuando no se encontró.</summary>
    private static string NombreCaja(SqlConnection cnn, int idCaja)
    {
        var c = CatalogoCajas.Buscar(cnn, null, idCaja, out _);
        return c?.Nombre ?? $"Caja {idCaja}";
    }

    /// <summary>
    /// A missing or unreadable setting falls back to true, so transfers need acceptance.
    /// </summary>
    private static bool RequiereAceptacion() =>
        TraspasoCajaReglas.LeerBool(new ConfigService().GetGlobal(ClaveRequiereAceptacion), porOmision: true);

    private static void AsegurarEsquema(SqlConnection cnn, SqlTransaction? trx)
    {
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(N'dbo.TraspasosCaja', N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
        if (Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) != 1)
            throw new InvalidOperationException(
                "Esta base todavía no tiene los traspasos entre cajas (actualización V701): " +
                "use «Verificar/Reparar tablas» o actualice IxriZo.");
    }

    private static int UsuarioDeLaSesion()
    {
        // Every transfer is booked under a real user id. With no session, the operation stops
        // before touching the database.
        int id = Program.UsuarioActual?.IdUsuario ?? 0;
        if (id <= 0)
            throw new InvalidOperationException("No hay una sesión iniciada: el traspaso entre cajas se registra a nombre de quien lo opera.");
        return id;
    }

    private static Resultado Negado(string codigo) =>
        new(null, TraspasoCajaReglas.RechazoDe(codigo), false);

    private static Resultado CajaNoUsable(ResultadoContextoCaja ctx) =>
        new(null, new TraspasoCajaReglas.Rechazo("caja_ajena",
            string.IsNullOrWhiteSpace(ctx.Motivo) ? TraspasoCajaReglas.RechazoDe("caja_ajena").Texto : ctx.Motivo), false);

    private static InvalidOperationException NoExiste(int idTraspasoCaja) =>
        new($"El traspaso {idTraspasoCaja} no existe.");

    private static Resultado Revertir(SqlTransaction trx, string codigo) { Revertir(trx); return Negado(codigo); }

    private static void Revertir(SqlTransaction trx)
    {
        // Once a transaction has been committed or rolled back its Connection is null. The check
        // lets this be called more than once on the same path.
        try { if (trx.Connection is not null) trx.Rollback(); }
        catch (Exception ex) { AppLogger.Debug("[TraspasoCajaService] rollback: " + ex.Message); }
    }

    private static string Recortar(string s) => s.Length <= 250 ? s : s[..250];

    /// <summary>
    /// Lista de traspasos con sus nombres visibles: cajas y tiendas desde el catálogo,
    /// forma de pago, folios de turno y usuarios desde el SQL.
    /// </summary>
    private static List<Traspaso> LeerTraspasos(SqlConnection cnn, SqlTransaction? trx, string filtro,
                                                Action<SqlCommand>? parametros, string orden = "t.IdTraspasoCaja")
    {
        var nombreCaja = new Dictionary<int, string>();
        var nombreTienda = new Dictionary<int, string>();
        // Names come from the full catalog, inactive tills included, so old transfers still show
        // their till names.
        foreach (var caja in CatalogoCajas.Listar(cnn, trx, soloActivas: false, out _))
        {
            nombreCaja[caja.IdCaja] = caja.Nombre;
            // The first non-blank store name seen for an id wins.
            if (caja.IdTienda is int idTienda && !string.IsNullOrWhiteSpace(caja.Tienda))
                nombreTienda.TryAdd(idTienda, caja.Tienda.Trim());
        }
        // The user name expression depends on which columns dbo.Users has. It is built once per
        // list.
        Func<string, string> nombreUsuario = ExpresionUsuario(cnn, trx);
        string sql = $@"
SELECT {"t.IdTraspasoCaja, t.Folio, t.IdOperacion, t.IdCajaOrigen, t.IdTiendaOrigen, t.IdTurnoOrigen, t.IdCajaDestino, t.IdTiendaDestino, t.IdTurnoDestino, t.IdFormaPago, t.Monto, t.Estatus, t.Motivo, t.MotivoResolucion, t.IdUsuarioEnvia, t.IdUsuarioResuelve, t.FechaEnvio, t.FechaRegistro, t.FechaResolucion, t.Canal, t.Dispositivo, t.EnviadoSinConexion, t.IdMovimientoRetiro, t.IdMovimientoIngreso"}, ISNULL(f.Nombre, N'') AS NombreForma, ISNULL(co.Folio, N'') AS FolioTurno,
       ISNULL(cd.Folio, N'') AS FolioTurnoDestino, {nombreUsuario("ue")} AS EnviadoPor, {nombreUsuario("ur")} AS ResueltoPor
  FROM dbo.TraspasosCaja t
  LEFT JOIN dbo.FormasPago f ON f.IdFormaPago = t.IdFormaPago
  LEFT JOIN dbo.CorteCaja co ON co.IdCorteCaja = t.IdTurnoOrigen
  LEFT JOIN dbo.CorteCaja cd ON cd.IdCorteCaja = t.IdTurnoDestino
  LEFT JOIN dbo.Usuarios ue ON ue.IdUsuario = t.IdUsuarioEnvia
  LEFT JOIN dbo.Usuarios ur ON ur.IdUsuario = t.IdUsuarioResuelve
 WHERE {filtro}
 ORDER BY {orden}";

        var lista = new List<Traspaso>();
        using var cmd = new SqlCommand(sql, cnn, trx);
        parametros?.Invoke(cmd);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            var f = LeerFila(rd);
            lista.Add(new Traspaso(
                f.Id, f.Folio, f.Estatus,
                f.IdCajaOrigen, NomCaja(f.IdCajaOrigen), NomTienda(f.IdTiendaOrigen), Txt("FolioTurno") ?? "",
                f.IdCajaDestino, NomCaja(f.IdCajaDestino), NomTienda(f.IdTiendaDestino),
                f.IdFormaPago, Txt("NombreForma") ?? "",
                f.Monto, Txt("Motivo"), Txt("MotivoResolucion"),
                Txt("EnviadoPor") ?? $"Usuario {Convert.ToInt32(rd["IdUsuarioEnvia"], CultureInfo.InvariantCulture)}",
                rd["IdUsuarioResuelve"] is DBNull ? null : (Txt("ResueltoPor") ?? $"Usuario {Convert.ToInt32(rd["IdUsuarioResuelve"], CultureInfo.InvariantCulture)}"),
                Convert.ToDateTime(rd["FechaEnvio"], CultureInfo.InvariantCulture),
                Convert.ToDateTime(rd["FechaRegistro"], CultureInfo.InvariantCulture),
                rd["FechaResolucion"] is DBNull ? null : Convert.ToDateTime(rd["FechaResolucion"], CultureInfo.InvariantCulture),
                Txt("Canal") ?? "",
                Convert.ToBoolean(rd["EnviadoSinConexion"], CultureInfo.InvariantCulture),
                FolioTurnoDestino: (Txt("FolioTurnoDestino") is { Length: > 0 } fd ? fd : null),
                IdUsuarioEnvia: f.IdUsuarioEnvia,
                IdUsuarioResuelve: rd["IdUsuarioResuelve"] is DBNull ? null : Convert.ToInt32(rd["IdUsuarioResuelve"], CultureInfo.InvariantCulture)
            ));
        }
        return lista;

        // These local functions read "rd" and the dictionaries, which are all assigned before the
        // loop calls them.
        string NomCaja(int id) => nombreCaja.TryGetValue(id, out var n) ? n : $"Caja {id}";
        string NomTienda(int id) => nombreTienda.TryGetValue(id, out var n) ? n : $"Tienda {id}";
        string? Txt(string col) => rd[col] is DBNull ? null : Convert.ToString(rd[col], CultureInfo.InvariantCulture);
    }

    private static Traspaso? LeerUno(SqlConnection cnn, SqlTransaction? trx, int idTraspasoCaja) =>
        LeerTraspasos(cnn, trx, "t.IdTraspasoCaja = @IdTraspasoCaja",
                      cmd => cmd.Parameters.Add("@IdTraspasoCaja", System.Data.SqlDbType.Int).Value = idTraspasoCaja,
                      orden: "t.IdTraspasoCaja").FirstOrDefault();

    /// <summary>Expresión SQL del nombre visible de un usuario del alias dado, según las
    /// columnas que tenga <c>dbo.Usuarios</c>: <c>Nombre</c>, con respaldo en <c>Usuario</c>;
    /// NULL si no tiene ninguna.</summary>
    private static Func<string, string> ExpresionUsuario(SqlConnection cnn, SqlTransaction? trx)
    {
        bool nombre, usuario;
        using (var cmd = new SqlCommand(@"SELECT CASE WHEN COL_LENGTH('dbo.Usuarios','Nombre') IS NULL THEN 0 ELSE 1 END,
                                                     CASE WHEN COL_LENGTH('dbo.Usuarios','Usuario') IS NULL THEN 0 ELSE 1 END", cnn, trx))
        using (var rd = cmd.ExecuteReader())
        {
            // Both checks always return exactly one row, so the single Read is enough.
            rd.Read(); nombre = rd.GetInt32(0) == 1; usuario = rd.GetInt32(1) == 1;
        }
        // A blank Nombre falls back to Usuario through NULLIF and COALESCE. With neither column
        // present, the name is NULL and the caller uses "Usuario {id}".
        return alias => nombre
            ? (usuario
                ? $"COALESCE(NULLIF(LTRIM(RTRIM(CONVERT(NVARCHAR(200), {alias}.Nombre))), N''), CONVERT(NVARCHAR(200), {alias}.Usuario))"
                : $"NULLIF(LTRIM(RTRIM(CONVERT(NVARCHAR(200), {alias}.Nombre))), N'')")
            : usuario
                ? $"CONVERT(NVARCHAR(200), {alias}.Usuario)"
                : "CAST(NULL AS NVARCHAR(200))";
    }

    /// <summary>
    /// Candados del Corte Z de las tiendas involucradas, uno por conexión. Se toman en
    /// orden de tienda; al faltar uno se sueltan los ya tomados.
    /// </summary>
    private sealed class CandadosCorte : IDisposable
    {
        private readonly List<SqlConnection> _conexiones = new();

        public int? TiendaSinCandado { get; private set; }
        public bool FueraDeLaCentral { get; private set; }

        public static CandadosCorte Tomar(params int[] tiendas)
        {
            var candados = new CandadosCorte();
            // Zero and negative ids are skipped, so a destination with no store (id 0) takes no
            // lock. Duplicates collapse, so a same-store transfer takes one lock. Taking the locks
            // in ascending store order means two transfers over the same pair of stores never hold
            // them in opposite orders.
            foreach (int tienda in tiendas.Where(t => t > 0).Distinct().OrderBy(t => t))
            {
                SqlConnection? cnn = CajaService.AdquirirCandadoCorte(tienda, out CajaService.EstadoCandadoCorte estado);
                if (cnn is null)
                {
                    AppLogger.Warn($"[TraspasoCajaService] sin el candado del Corte Z de la tienda {tienda} ({estado}): el traspaso no se mueve.");
                    candados.TiendaSinCandado = tienda;
                    // On any missing lock, the ones already held are released at once. The caller
                    // still disposes, which is harmless because the list is cleared.
                    candados.Dispose();
                    break;
                }
                // The connection is added before the central check so that Dispose also releases
                // the lock that has just been taken.
                candados._conexiones.Add(cnn);
                if (!EsDeLaCentral(cnn))
                {
                    candados.FueraDeLaCentral = true;
                    candados.Dispose();
                    break;
                }
            }
            return candados;
        }

        public void Dispose()
        {
            foreach (var cnn in _conexiones)
            {
                try { cnn.Dispose(); }
                catch (Exception ex) { AppLogger.Debug("[TraspasoCajaService] al soltar un candado del Z: " + ex.Message); }
            }
            // Clearing the list makes a second Dispose a no-op.
            _conexiones.Clear();
        }
    }
}
