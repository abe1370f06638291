namespace IxriZo.Cajas;

/// <summary>
/// Sentencias SQL del traspaso entre cajas. Viven aparte de `TraspasoCajaService` para que se revisen en línea recta, sin mezclarse con la lógica.
/// </summary>
public static class TraspasoCajaSql
{
    /// <summary>
    /// Yields 1 when dbo.TraspasosCaja exists as a user table and 0 otherwise, so callers can probe
    /// for the table before touching it instead of failing on a missing object.
    /// </summary>
    public const string ExisteTabla =
        "SELECT CASE WHEN OBJECT_ID(N'dbo.TraspasosCaja', N'U') IS NULL THEN 0 ELSE 1 END";

    /// <summary>
    /// The same columns, in the same order, are spelled out again in BuscarPorOperacion and
    /// LeerConCandado. Whatever reads these rows by position needs all three lists kept in step.
    /// </summary>
    public const string Columnas =
        "t.IdTraspasoCaja, t.Folio, t.IdOperacion, t.IdCajaOrigen, t.IdTiendaOrigen, t.IdTurnoOrigen, t.IdCajaDestino, t.IdTiendaDestino, " +
        "t.IdTurnoDestino, t.IdFormaPago, t.Monto, t.Estatus, t.Motivo, t.MotivoResolucion, t.IdUsuarioEnvia, t.IdUsuarioResuelve, " +
        "t.FechaEnvio, t.FechaRegistro, t.FechaResolucion, t.Canal, t.Dispositivo, t.EnviadoSinConexion, t.IdMovimientoRetiro, t.IdMovimientoIngreso";

    /// <summary>
    /// Candado exclusivo de aplicación sobre el turno, cuyo dueño es la transacción: mientras no termine, nadie más toma el mismo recurso.
    /// Devuelve el resultado de <c>sp_getapplock</c>.
    /// </summary>
    public const string CandadoTurno =
        "\r\nDECLARE @resultado INT;\r\nEXEC @resultado = sp_getapplock @Resource = @Recurso, @LockMode = N'Exclusive', @LockOwner = N'Transaction', @LockTimeout = @EsperaMs;\r\nSELECT @resultado;";

    /// <summary>
    /// One resource name per shift. Two sessions working on the same shift collide on the same app
    /// lock, while different shifts never block each other. The invariant culture keeps the digits
    /// identical on every machine; for example, shift 42 always gives "IxriZo:TraspasoTurno:42".
    /// </summary>
    public static string RecursoTurno(int idTurno) =>
        "IxriZo:TraspasoTurno:" + idTurno.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Lee el traspaso que guardó la operación con ese identificador, para que reintentar el envío no lo duplique.
    /// </summary>
    public const string BuscarPorOperacion =
        "SELECT t.IdTraspasoCaja, t.Folio, t.IdOperacion, t.IdCajaOrigen, t.IdTiendaOrigen, t.IdTurnoOrigen, t.IdCajaDestino, t.IdTiendaDestino, " +
        "t.IdTurnoDestino, t.IdFormaPago, t.Monto, t.Estatus, t.Motivo, t.MotivoResolucion, t.IdUsuarioEnvia, t.IdUsuarioResuelve, " +
        "t.FechaEnvio, t.FechaRegistro, t.FechaResolucion, t.Canal, t.Dispositivo, t.EnviadoSinConexion, t.IdMovimientoRetiro, t.IdMovimientoIngreso " +
        "FROM dbo.TraspasosCaja t WHERE t.IdOperacion = @IdOperacion";

    /// <summary>
    /// Lo que apartaron los traspasos pendientes de un turno en una forma de pago, opcionalmente sin contar uno de ellos.
    /// </summary>
    public const string ApartadosPorForma =
        "\r\nSELECT ISNULL(SUM(Monto), 0)\r\n  FROM dbo.TraspasosCaja\r\n WHERE IdTurnoOrigen = @IdTurnoOrigen AND IdFormaPago = @IdFormaPago AND Estatus = N'Pendiente'\r\n   AND (@ExcluirId IS NULL OR IdTraspasoCaja <> @ExcluirId)";

    /// <summary>
    /// Lo que cada forma de pago lleva apartada en un turno, en una sola consulta en vez de una por forma.
    /// </summary>
    public const string ApartadosDelTurno =
        "\r\nSELECT IdFormaPago, SUM(Monto) AS Apartado\r\n  FROM dbo.TraspasosCaja\r\n WHERE IdTurnoOrigen = @IdTurnoOrigen AND Estatus = N'Pendiente'\r\n GROUP BY IdFormaPago";

    /// <summary>
    /// Lee la fila dando por hecho que va a cambiar: toma el bloqueo de actualización del registro (`UPDLOCK`, `ROWLOCK`) dentro de la transacción que lo llama.
    /// Una segunda sesión que haga la misma lectura espera detrás de la primera y ve el estatus ya cambiado.
    /// </summary>
    public const string LeerConCandado =
        "SELECT t.IdTraspasoCaja, t.Folio, t.IdOperacion, t.IdCajaOrigen, t.IdTiendaOrigen, t.IdTurnoOrigen, t.IdCajaDestino, t.IdTiendaDestino, " +
        "t.IdTurnoDestino, t.IdFormaPago, t.Monto, t.Estatus, t.Motivo, t.MotivoResolucion, t.IdUsuarioEnvia, t.IdUsuarioResuelve, " +
        "t.FechaEnvio, t.FechaRegistro, t.FechaResolucion, t.Canal, t.Dispositivo, t.EnviadoSinConexion, t.IdMovimientoRetiro, t.IdMovimientoIngreso " +
        "FROM dbo.TraspasosCaja t WITH (UPDLOCK, ROWLOCK) WHERE t.IdTraspasoCaja = @IdTraspasoCaja";

    /// <summary>
    /// Unlike Resolver, this statement does not check the status. It overwrites both movement ids
    /// on whatever row has that id, so the caller must already hold the row it is linking.
    /// </summary>
    public const string LigarMovimientos =
        "\r\nUPDATE dbo.TraspasosCaja\r\n   SET IdMovimientoRetiro = @IdMovimientoRetiro, IdMovimientoIngreso = @IdMovimientoIngreso\r\n WHERE IdTraspasoCaja = @IdTraspasoCaja;";

    /// <summary>Los pendientes que tocan al cierre: los que salieron de este turno o los que van a esta caja.</summary>
    public const string PendientesDelCierre =
        "\r\nSELECT t.IdTraspasoCaja, t.Folio,\r\n       CAST(CASE WHEN t.IdTurnoOrigen = @IdTurno THEN 1 ELSE 0 END AS BIT) AS EsSaliente,\r\n       t.Monto, t.IdFormaPago, ISNULL(f.Nombre, N'') AS FormaPago,\r\n       CASE WHEN t.IdTurnoOrigen = @IdTurno THEN t.IdCajaDestino ELSE t.IdCajaOrigen END AS IdOtraCaja,\r\n       t.IdTurnoOrigen\r\n  FROM dbo.TraspasosCaja t\r\n  LEFT JOIN dbo.FormasPago f ON f.IdFormaPago = t.IdFormaPago\r\n WHERE t.Estatus = N'Pendiente' AND (t.IdTurnoOrigen = @IdTurno OR t.IdCajaDestino = @IdCaja)\r\n ORDER BY t.IdTraspasoCaja";

    /// <summary>Cuántos pendientes esperan en la caja destino a que se les acepte o se les rechace.</summary>
    public const string ContarPorRecibir =
        "SELECT COUNT(*) FROM dbo.TraspasosCaja WHERE IdCajaDestino = @IdCaja AND Estatus = N'Pendiente'";

    /// <summary>
    /// Firma barata de lo que aguarda a la caja: cuántos hay y el mayor identificador. Alcanza para saber que llegó otro sin bajar cada vez la lista.
    /// </summary>
    public const string FirmaPorRecibir =
        "SELECT COUNT(*), ISNULL(MAX(IdTraspasoCaja), 0) FROM dbo.TraspasosCaja WHERE IdCajaDestino = @IdCaja AND Estatus = N'Pendiente'";

    /// <summary>
    /// Inserta el traspaso y devuelve su identificador. La fecha de resolución queda vacía si nace Pendiente; si no, toma la expresión de ahora que se recibe.
    /// </summary>
    public static string Insertar(string exprAhora)
        => "\r\nINSERT INTO dbo.TraspasosCaja\r\n    (Folio, IdOperacion, IdCajaOrigen, IdTiendaOrigen, IdTurnoOrigen, IdCajaDestino, IdTiendaDestino, IdTurnoDestino,\r\n     IdFormaPago, Monto, Estatus, Motivo, MotivoResolucion, IdUsuarioEnvia, IdUsuarioResuelve, FechaEnvio, FechaResolucion,\r\n     Canal, Dispositivo, EnviadoSinConexion)\r\nOUTPUT INSERTED.IdTraspasoCaja\r\nVALUES\r\n    (@Folio, @IdOperacion, @IdCajaOrigen, @IdTiendaOrigen, @IdTurnoOrigen, @IdCajaDestino, @IdTiendaDestino, @IdTurnoDestino,\r\n     @IdFormaPago, @Monto, @Estatus, @Motivo, @MotivoResolucion, @IdUsuarioEnvia, @IdUsuarioResuelve, @FechaEnvio,\r\n     CASE WHEN @Estatus = N'Pendiente' THEN NULL ELSE " + exprAhora + " END,\r\n     @Canal, @Dispositivo, @EnviadoSinConexion);";

    /// <summary>
    /// <c>WHERE … Pendiente</c>: si ya no está pendiente, nada se mueve.
    /// </summary>
    public static string Resolver(string exprAhora)
        => "\r\nUPDATE dbo.TraspasosCaja\r\n   SET Estatus = @Nuevo,\r\n       IdUsuarioResuelve = @IdUsuario,\r\n       FechaResolucion = " + exprAhora + ",\r\n       MotivoResolucion = @Motivo,\r\n       IdTurnoDestino = COALESCE(@IdTurnoDestino, IdTurnoDestino)\r\n WHERE IdTraspasoCaja = @IdTraspasoCaja AND Estatus = N'Pendiente';";
}
