/*
 * Handles cheque issuance in SQL Server for supplier payments. It reads a payment to propose an
 * account, a number and a concept. It then validates the request and writes the cheque, advances
 * the account's counter and links the payment to that account, all inside one transaction.
 * Validation facts are gathered here by queries and judged by ChequeReglas; on the write paths the
 * private Revisar reads them with update and range locks so they cannot change before commit.
 * Cancellation marks the cheque cancelled, then either cancels the payment or reissues it through
 * the same EmitirEnTx and links the old cheque to the new one. Overloads without a connection open
 * their own; the EnTx and internal overloads reuse the caller's connection and transaction.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Bancos;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using IxriZo.Proveedores;
using static IxriZo.Configuracion.HorarioSistema;

namespace IxriZo.Bancos;

/// <summary>
/// Operaciones de base de datos de la emisión de cheques: propone los
/// datos de un pago a proveedor, numera y registra el cheque, cancela o
/// repone, y lee lo que se imprime. Las escrituras se hacen dentro de una
/// transacción. Las decisiones viven en ChequeReglas.
/// </summary>
public static class ChequeService
{
    // =====================================================================
    //  Listado de cheques pendientes de emitir (desde un pago a proveedor)
    // =====================================================================
    internal const string SqlPendientes = """

        SELECT p.IdPagoProveedor,
               p.Folio                       AS FolioPago,
               p.Fecha,
               pr.Nombre                     AS Proveedor,
               CAST(p.Monto AS DECIMAL(18,2)) AS Importe,
               p.Moneda,
               fp.Nombre                     AS FormaPago,
               p.Referencia,
               cb.Nombre                     AS CuentaBancaria
          FROM dbo.PagosProveedores p
          JOIN dbo.FormasPago fp ON fp.IdFormaPago = p.IdFormaPago AND ISNULL(fp.EsCheque, 0) = 1
          LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = p.IdProveedor
          LEFT JOIN dbo.CuentasBancarias cb ON cb.IdCuentaBancaria = p.IdCuentaBancaria
         WHERE ISNULL(p.Cancelado, 0) = 0
           AND p.Fecha >= @desde AND p.Fecha < @hasta
           AND NOT EXISTS (SELECT 1 FROM dbo.Cheques ch
                            WHERE ch.IdPagoProveedor = p.IdPagoProveedor AND ch.Estatus = N'Emitido')
         ORDER BY p.Fecha, p.IdPagoProveedor
        """;

    // =====================================================================
    //  Emitidos (consulta)
    // =====================================================================
    internal const string SqlEmitidos = """

        SELECT ch.IdCheque,
               cb.Nombre            AS CuentaBancaria,
               ch.Numero,
               ch.Fecha,
               ch.Beneficiario,
               ch.Importe,
               ch.Moneda,
               ch.Estatus,
               CAST(ch.ParaAbonoEnCuenta AS BIT) AS ParaAbonoEnCuenta,
               p.Folio              AS FolioPago,
               ch.Concepto,
               ch.Impresiones,
               ch.FechaEmision,
               ue.Usuario           AS EmitidoPor,
               ch.FechaCancelacion,
               uc.Usuario           AS CanceladoPor,
               ch.MotivoCancelacion,
               rep.Numero           AS RepuestoConCheque
          FROM dbo.Cheques ch
          JOIN dbo.CuentasBancarias cb ON cb.IdCuentaBancaria = ch.IdCuentaBancaria
          LEFT JOIN dbo.PagosProveedores p ON p.IdPagoProveedor = ch.IdPagoProveedor
          LEFT JOIN dbo.Usuarios ue ON ue.IdUsuario = ch.IdUsuarioEmite
          LEFT JOIN dbo.Usuarios uc ON uc.IdUsuario = ch.IdUsuarioCancela
          LEFT JOIN dbo.Cheques rep ON rep.IdCheque = ch.IdChequeReposicion
         WHERE ch.Fecha >= @desde AND ch.Fecha <= @hasta
           AND (@cuenta IS NULL OR ch.IdCuentaBancaria = @cuenta)
         ORDER BY cb.Nombre, ch.Numero
        """;

    /// <summary>
    /// Returns true only when both cheque tables exist and both added columns exist: the bank
    /// account on payments and the cheque flag on payment forms. The CASE folds the four checks
    /// into one 1-or-0 scalar. The optional transaction lets the check run inside a caller's open
    /// transaction.
    /// </summary>
    public static bool EsquemaDisponible(SqlConnection cnn, SqlTransaction? trx = null)
    {
        using var cmd = new SqlCommand("""

            SELECT CASE WHEN OBJECT_ID(N'dbo.Cheques', N'U') IS NOT NULL
                         AND OBJECT_ID(N'dbo.CuentasBancarias', N'U') IS NOT NULL
                         AND COL_LENGTH('dbo.PagosProveedores','IdCuentaBancaria') IS NOT NULL
                         AND COL_LENGTH('dbo.FormasPago','EsCheque') IS NOT NULL THEN 1 ELSE 0 END
            """, cnn, trx);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>
    /// Runs the schema check through SondaEsquema under this class's name and passes no
    /// transaction. The parameterless EsquemaDisponible reads only the Disponible flag of the
    /// result.
    /// </summary>
    internal static ResultadoSonda SondearEsquema()
        => SondaEsquema.Preguntar(nameof(ChequeService),
            cnn => EsquemaDisponible(cnn, null), null);

    public static bool EsquemaDisponible()
    {
        return SondearEsquema().Disponible;
    }

    // =====================================================================
    //  Catálogo de cuentas bancarias para el combo
    // =====================================================================
    public static List<CuentaOpcion> Cuentas(bool soloActivas)
    {
        // Builds one option per bank account, with active accounts first and then ordered by Orden
        // and Nombre. When soloActivas is false, inactive accounts are included and their label
        // gets the " (inactiva)" suffix. A null Activo counts as active, both in the SQL filter
        // and in the flag read back.
        var list = new List<CuentaOpcion>();
        using var cnn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand("""

            SELECT IdCuentaBancaria, Nombre, NumeroCuenta, Moneda, SiguienteCheque, CAST(ISNULL(Activo, 1) AS BIT)
              FROM dbo.CuentasBancarias
             WHERE (@solo = 0 OR ISNULL(Activo, 1) = 1)
             ORDER BY CASE WHEN ISNULL(Activo, 1) = 1 THEN 0 ELSE 1 END, Orden, Nombre
            """, cnn);
        cmd.Parameters.AddWithValue("@solo", soloActivas ? 1 : 0);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // A null currency falls back to MXN, the same default Revisar and LeerParaImprimir
            // apply; a present value is trimmed before it is used in the label.
            string moneda = rd.IsDBNull(3) ? "MXN" : rd.GetString(3).Trim();
            bool activa = rd.GetBoolean(5);
            string etiqueta = CuentaBancariaReglas.Etiqueta(
                rd.GetString(1), rd.IsDBNull(2) ? null : rd.GetString(2), moneda);
            // SiguienteCheque stays null when the account has no stored counter. Callers get no
            // derived next number here, unlike Proponer, which computes one from the highest
            // cheque already issued.
            list.Add(new CuentaOpcion(
                rd.GetInt32(0),
                activa ? etiqueta : etiqueta + " (inactiva)",
                moneda,
                rd.IsDBNull(4) ? null : rd.GetInt32(4),
                activa));
        }
        return list;
    }

    // =====================================================================
    //  Datos de un pago para proponer el cheque
    // =====================================================================
    public static Propuesta? Proponer(int idPagoProveedor)
    {
        // Opens its own connection and reads without a transaction or locks, so the proposal is
        // only a snapshot; Emitir checks everything again under locks.
        using var cnn = SqlConnectionFactory.OpenNew();
        return Proponer(cnn, null, idPagoProveedor);
    }

    internal static Propuesta? Proponer(SqlConnection cnn, SqlTransaction? trx, int idPagoProveedor)
    {
        // Read without locks because proposing writes nothing; a missing payment yields null
        // instead of a proposal.
        DatosPago? p = LeerPago(cnn, trx, idPagoProveedor, bloquear: false);
        if (p == null) return null;

        // Cuenta destino: la del pago si ya se eligió; si no, la de la
        // forma de pago. Número sugerido: el de la cuenta, o el siguiente
        // disponible en ella.
        int? idCuenta = p.IdCuentaBancaria ?? CuentaDeLaForma(cnn, trx, p.IdFormaPago);
        int? numero = null;
        if (idCuenta is int ci)
        {
            // When the account has no stored counter, the number is the highest cheque already on
            // that account plus one, or 1 when it has none; e.g. a highest number of 57 gives 58.
            // An account id that matches no row returns nothing and leaves numero null.
            using var cmd = new SqlCommand("""

                SELECT CASE WHEN cb.SiguienteCheque IS NOT NULL THEN cb.SiguienteCheque
                            ELSE ISNULL((SELECT MAX(Numero) FROM dbo.Cheques WHERE IdCuentaBancaria = cb.IdCuentaBancaria), 0) + 1 END
                  FROM dbo.CuentasBancarias cb WHERE cb.IdCuentaBancaria = @c
                """, cnn, trx);
            cmd.Parameters.AddWithValue("@c", ci);
            var o = cmd.ExecuteScalar();
            // Both a missing row (null) and a NULL column (DBNull) are excluded, so
            // Convert.ToInt32 only ever sees a real number.
            numero = o is not null and not DBNull
                ? Convert.ToInt32(o) : null;
        }

        // The amount is rounded to cents away from zero, the same rounding used when the cheque is
        // stored; 10.125 proposes 10.13, not the banker's 10.12. The cancelled, cheque-form,
        // live-cheque and accounted flags let the caller show problems before it tries to issue.
        return new Propuesta(
            IdPagoProveedor: p.IdPago,
            FolioPago: p.Folio,
            FechaPago: p.Fecha,
            IdProveedor: p.IdProveedor,
            Beneficiario: p.Beneficiario,
            Rfc: p.Rfc,
            Importe: Math.Round(p.Monto, 2, MidpointRounding.AwayFromZero),
            Moneda: p.Moneda,
            FormaPago: p.FormaPago,
            Referencia: p.Referencia,
            IdCuentaSugerida: idCuenta,
            NumeroSugerido: numero,
            ConceptoSugerido: ConceptoDe(cnn, trx, p),
            PagoCancelado: p.Cancelado,
            FormaEsCheque: p.FormaEsCheque,
            TieneChequeVivo: TieneChequeVivo(cnn, trx, p.IdPago, bloquear: false),
            PagoContabilizado: PagoContabilizado(cnn, trx, p.IdPago));
    }

    // =====================================================================
    //  Revisión previa (badges de la ventana): sin escribir nada
    // =====================================================================
    public static ChequeReglas.Veredicto Revisar(Solicitud s)
    {
        // Runs the same validation as issuing but without a transaction or locks, so the verdict
        // can differ by the time Emitir runs it again; only the verdict is returned.
        using var cnn = SqlConnectionFactory.OpenNew();
        return Revisar(cnn, null, s, bloquear: false).Veredicto;
    }

    // =====================================================================
    //  Emisión: numera, registra y reserva el pago. Todo en una transacción.
    // =====================================================================
    /// <summary>Emite el cheque y devuelve su id.</summary>
    public static int Emitir(Solicitud s, int? idUsuario)
    {
        // Owns the connection and the transaction and commits only after EmitirEnTx has finished
        // every write. On any exception it rolls back, so no cheque row, counter change, payment
        // link or audit entry survives a partial failure.
        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        try
        {
            var idCheque = EmitirEnTx(cnn, trx, s, idUsuario);
            trx.Commit();
            return idCheque;
        }
        catch
        {
            // A rollback failure is only logged at debug level; the bare throw then rethrows the
            // original exception with its stack, not the rollback error.
            try { trx.Rollback(); }
            catch (Exception ex) { AppLogger.Debug("[ChequeService] " + ex.Message, null); }
            throw;
        }
    }

    internal static int EmitirEnTx(SqlConnection cnn, SqlTransaction trx, Solicitud s, int? idUsuario)
    {
        // Validation runs with bloquear true. The payment row, the account row, and the Cheques
        // rows matched by number and by payment take UPDLOCK and HOLDLOCK until commit. A second
        // transaction issuing for the same payment or number therefore waits instead of passing
        // the same checks at the same time.
        var (veredicto, pago, moneda, sugerido) = Revisar(cnn, trx, s, bloquear: true);
        // All errors from ChequeReglas go into one exception message, one per line; warnings alone
        // never stop issuance.
        if (!veredicto.Procede)
            throw new ChequeRechazadoException(string.Join("\n", veredicto.Errores));
        var p = pago!; // Procede ⇒ el pago existe

        int idCheque;
        // Inserts the cheque and returns its identity in one round trip. Beneficiary and amount
        // come from the payment read under lock, not from the request, so the cheque matches the
        // payment as validated. Estatus Emitido is the value the live-cheque and pending queries
        // look for.
        using (var cmd = new SqlCommand($"""

            INSERT INTO dbo.Cheques
                (IdCuentaBancaria, Numero, IdPagoProveedor, Beneficiario, Importe, Moneda, Fecha, Concepto,
                 ParaAbonoEnCuenta, IdUsuarioAutorizaSinLeyenda, Estatus, FechaEmision, IdUsuarioEmite)
            VALUES
                (@c, @n, @p, @b, @i, @m, @f, @con, @leyenda, @aut, N'Emitido', {SqlAhora()}, @u);
            SELECT CAST(SCOPE_IDENTITY() AS INT);
            """, cnn, trx))
        {
            cmd.Parameters.AddWithValue("@c", s.IdCuentaBancaria);
            cmd.Parameters.AddWithValue("@n", s.Numero);
            cmd.Parameters.AddWithValue("@p", s.IdPagoProveedor);
            cmd.Parameters.AddWithValue("@b", p.Beneficiario.Trim());
            // Sent as a Decimal and rounded to two places away from zero, the same value
            // ChequeReglas was given in Revisar.
            cmd.Parameters.Add("@i", SqlDbType.Decimal).Value = Math.Round(p.Monto, 2, MidpointRounding.AwayFromZero);
            cmd.Parameters.AddWithValue("@m", ChequeReglas.NormalizarMoneda(moneda));
            // Only the date part is stored in Fecha; the moment of issue goes into FechaEmision
            // through SqlAhora.
            cmd.Parameters.Add("@f", SqlDbType.Date).Value = s.Fecha.Date;
            // A blank or whitespace concept is stored as NULL; any other concept is trimmed.
            cmd.Parameters.AddWithValue("@con", string.IsNullOrWhiteSpace(s.Concepto) ? DBNull.Value : s.Concepto.Trim());
            cmd.Parameters.AddWithValue("@leyenda", s.ParaAbonoEnCuenta);
            // The authorizer is stored only when the legend is omitted and an authorizer was
            // given. A cheque that carries the legend never keeps an authorizer, even if the
            // request had one.
            cmd.Parameters.AddWithValue("@aut",
                !s.ParaAbonoEnCuenta && s.IdUsuarioAutorizaSinLeyenda.HasValue
                    ? (object)s.IdUsuarioAutorizaSinLeyenda.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@u", (object?)idUsuario ?? DBNull.Value);
            idCheque = Convert.ToInt32(cmd.ExecuteScalar());
        }

        // Avanza el contador de la cuenta.
        using (var cmd = new SqlCommand("UPDATE dbo.CuentasBancarias SET SiguienteCheque = @s WHERE IdCuentaBancaria = @c", cnn, trx))
        {
            // The new counter value comes from ChequeReglas, given both the number just used and
            // the suggestion read under lock in Revisar, instead of a plain increment done here.
            cmd.Parameters.AddWithValue("@s",
                ChequeReglas.SiguienteTrasEmitir(s.Numero, sugerido));
            cmd.Parameters.AddWithValue("@c", s.IdCuentaBancaria);
            cmd.ExecuteNonQuery();
        }

        // El pago queda ligado a la cuenta (referencia para conciliar).
        if (p.IdCuentaBancaria != s.IdCuentaBancaria)
        {
            // Runs only when the payment was unlinked or linked to another account; in the second
            // case Revisar has already passed the change through the accounted-payment check.
            using var cmd = new SqlCommand("UPDATE dbo.PagosProveedores SET IdCuentaBancaria = @c WHERE IdPagoProveedor = @p", cnn, trx);
            cmd.Parameters.AddWithValue("@c", s.IdCuentaBancaria);
            cmd.Parameters.AddWithValue("@p", s.IdPagoProveedor);
            cmd.ExecuteNonQuery();
        }

        // La omisión de la leyenda queda en bitácora.
        if (!s.ParaAbonoEnCuenta)
            AuditLogService.LogEnTrx(cnn, trx, "Bancos", "ChequeSinLeyenda",
                $"Cheque {s.Numero} del pago {p.Folio} a {p.Beneficiario} por {p.Monto:N2} {moneda} SIN la leyenda " +
                "«PARA ABONO EN CUENTA DEL BENEFICIARIO»" +
                (s.IdUsuarioAutorizaSinLeyenda is int a ? $"; autorizó el usuario {a}" : "; con permiso propio"),
                "Cheque", idCheque.ToString(CultureInfo.InvariantCulture), "Advertencia", nameof(ChequeService));

        return idCheque;
    }

    /// <summary>
    /// Gathers every fact ChequeReglas.ValidarEmision needs and returns the verdict together with
    /// the payment, its currency and the suggested number, so EmitirEnTx can write without querying
    /// again. The public Revisar calls it without locks; EmitirEnTx calls it with locks inside its
    /// transaction.
    /// </summary>
    private static (ChequeReglas.Veredicto Veredicto, DatosPago? Pago, string? Moneda, int? Sugerido) Revisar(
        SqlConnection cnn, SqlTransaction? trx, Solicitud s, bool bloquear)
    {
        // The hint is spliced into the SQL text because table hints cannot be parameters; it is an
        // empty string on the read-only path.
        string bloqueo = bloquear ? "WITH (UPDLOCK, HOLDLOCK)" : string.Empty;
        DatosPago? p = LeerPago(cnn, trx, s.IdPagoProveedor, bloquear);

        // These defaults describe a missing account (it does not exist, is not active, has no
        // currency and no suggestion), which is what the rules receive when the id matches no row.
        bool cuentaExiste = false;
        bool cuentaActiva = false;
        string? monedaCuenta = null;
        int? sugerido = null;
        using (var cmd = new SqlCommand($"""

            SELECT CAST(ISNULL(Activo, 1) AS BIT), Moneda, SiguienteCheque
              FROM dbo.CuentasBancarias {bloqueo} WHERE IdCuentaBancaria = @c
            """, cnn, trx))
        {
            cmd.Parameters.AddWithValue("@c", s.IdCuentaBancaria);
            using var rd = cmd.ExecuteReader();
            if (rd.Read())
            {
                cuentaExiste = true;
                cuentaActiva = rd.GetBoolean(0);
                monedaCuenta = rd.IsDBNull(1) ? "MXN" : rd.GetString(1).Trim();
                sugerido = rd.IsDBNull(2) ? null : rd.GetInt32(2);
            }
        }

        // Counts cheques already using this number on this account. Under the lock hint, the key
        // range is also held, so another transaction cannot insert the same number before this one
        // commits.
        bool numeroOcupado;
        using (var cmd = new SqlCommand($"""

            SELECT COUNT(*) FROM dbo.Cheques {bloqueo} WHERE IdCuentaBancaria = @c AND Numero = @n
            """, cnn, trx))
        {
            cmd.Parameters.AddWithValue("@c", s.IdCuentaBancaria);
            cmd.Parameters.AddWithValue("@n", s.Numero);
            numeroOcupado = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        // Sin contador en la cuenta, el siguiente al mayor ya emitido.
        if (sugerido is null && cuentaExiste)
        {
            // When the account has cheques, the suggestion is the highest number plus one; e.g. a
            // highest of 57 suggests 58. Unlike Proponer, an account with no cheques leaves
            // sugerido null here instead of 1. This query carries no lock hint.
            using var cmd = new SqlCommand("SELECT MAX(Numero) FROM dbo.Cheques WHERE IdCuentaBancaria = @c", cnn, trx);
            cmd.Parameters.AddWithValue("@c", s.IdCuentaBancaria);
            var o = cmd.ExecuteScalar();
            if (o is not null and not DBNull) sugerido = Convert.ToInt32(o) + 1;
        }

        // True only when the payment is already linked to a different account and has an
        // accounting entry. A payment not yet linked to any account gives false. ChequeReglas
        // judges whether such a payment may move to another account.
        bool cambiaCuentaContabilizado = p is not null
            && p.IdCuentaBancaria is int cuentaPago
            && cuentaPago != s.IdCuentaBancaria
            && PagoContabilizado(cnn, trx, p.IdPago);

        // A missing payment becomes neutral values (not cancelled, not a cheque form, amount 0,
        // null currency and beneficiary), so the rules decide from the first flag being false. The
        // live-cheque query runs only when a payment was read. The suggested number is passed
        // alongside the request.
        var veredicto = ChequeReglas.ValidarEmision(new ChequeReglas.SolicitudEmision(
            p != null,
            p?.Cancelado ?? false,
            p?.FormaEsCheque ?? false,
            p != null && TieneChequeVivo(cnn, trx, p.IdPago, bloquear),
            cuentaExiste,
            cuentaActiva,
            monedaCuenta,
            p?.Moneda,
            Math.Round(p?.Monto ?? 0m, 2, MidpointRounding.AwayFromZero),
            p?.Beneficiario,
            s.Numero,
            numeroOcupado,
            s.ParaAbonoEnCuenta,
            s.PuedeQuitarLeyenda,
            s.Concepto,
            cambiaCuentaContabilizado), sugerido);

        // A reference on the payment only adds a warning, and only when issuance can proceed. The
        // Veredicto is rebuilt with the same errors and the longer warning list.
        if (p != null && !string.IsNullOrWhiteSpace(p.Referencia) && veredicto.Procede)
        {
            var advertencias = veredicto.Advertencias.ToList();
            advertencias.Add("El pago trae la referencia «" + p.Referencia.Trim() +
                "». Si es el número de un cheque que ya se entregó, no emita otro: regístrelo con ese número y sin imprimir.");
            veredicto = new ChequeReglas.Veredicto(veredicto.Errores, advertencias);
        }

        // The currency returned is the payment's, not the account's; EmitirEnTx normalizes it
        // before storing it.
        return (veredicto, p, p?.Moneda, sugerido);
    }

    // =====================================================================
    //  Cancelación: cancela también el pago, o lo rehace en otro cheque
    // =====================================================================
    /// <summary>Devuelve el id del cheque que repone (si se eligió rehacer el pago).</summary>
    public static int? Cancelar(int idCheque, OpcionCancelacionCheque opcion, string motivo, int? idUsuario,
        int? numeroReposicion = null)
    {
        // Uses the same commit-or-rollback wrapper as Emitir. The cheque cancellation, any payment
        // cancellation and any replacement cheque commit together or not at all.
        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        try
        {
            var idRepuesto = CancelarEnTx(cnn, trx, idCheque, opcion, motivo, idUsuario, numeroReposicion);
            trx.Commit();
            return idRepuesto;
        }
        catch
        {
            try { trx.Rollback(); }
            catch (Exception ex) { AppLogger.Debug("[ChequeService] " + ex.Message, null); }
            throw;
        }
    }

    /// <summary>
    /// Locks the cheque, its payment and its account row, then lets ChequeReglas.ValidarCancelacion
    /// decide. It marks the cheque cancelled and then cancels the payment or reissues it. Returns
    /// the replacement cheque id, or null when nothing is reissued.
    /// </summary>
    internal static int? CancelarEnTx(SqlConnection cnn, SqlTransaction trx, int idCheque,
        OpcionCancelacionCheque opcion, string motivo, int? idUsuario, int? numeroReposicion = null)
    {
        int idCuenta; int? idPago; string estatus; bool abono; int? idAutoriza; string? concepto;
        // UPDLOCK and HOLDLOCK keep the cheque row fixed until commit, so two cancellations of the
        // same cheque run one after the other. Legend, authorizer and concept are read so that a
        // replacement can copy them.
        using (var cmd = new SqlCommand("""

            SELECT IdCuentaBancaria, IdPagoProveedor, Estatus, ParaAbonoEnCuenta, IdUsuarioAutorizaSinLeyenda, Concepto
              FROM dbo.Cheques WITH (UPDLOCK, HOLDLOCK) WHERE IdCheque = @id
            """, cnn, trx))
        {
            cmd.Parameters.AddWithValue("@id", idCheque);
            using var rd = cmd.ExecuteReader();
            // A cheque that no longer exists is reported as a rule rejection with a user message.
            if (!rd.Read()) throw new ChequeRechazadoException("El cheque ya no existe.");
            idCuenta = rd.GetInt32(0);
            idPago = rd.IsDBNull(1) ? null : rd.GetInt32(1);
            estatus = rd.GetString(2);
            abono = rd.GetBoolean(3);
            idAutoriza = rd.IsDBNull(4) ? null : rd.GetInt32(4);
            concepto = rd.IsDBNull(5) ? null : rd.GetString(5);
        }

        // Holds the payment id, or 0 when the cheque has none. It is used only after the idPago
        // null check below, so the 0 never reaches a query.
        int idUsuarioPago = idPago ?? 0;
        // The payment is locked as well because both branches below either cancel it or issue
        // against it.
        DatosPago? pago = idPago is int ip ? LeerPago(cnn, trx, ip, bloquear: true) : null;
        bool cuentaActiva;
        int? siguiente;
        using (var cmd = new SqlCommand("""

            SELECT CAST(ISNULL(Activo, 1) AS BIT), SiguienteCheque FROM dbo.CuentasBancarias WITH (UPDLOCK, HOLDLOCK)
             WHERE IdCuentaBancaria = @c
            """, cnn, trx))
        {
            cmd.Parameters.AddWithValue("@c", idCuenta);
            using var rd = cmd.ExecuteReader(); rd.Read();
            cuentaActiva = rd.GetBoolean(0);
            siguiente = rd.IsDBNull(1) ? null : rd.GetInt32(1);
        }

        // A cheque with no payment is presented as having a cancelled payment (true), and its
        // purchase-capture flag as false. The rules return an error message, or null when
        // cancellation may go ahead.
        var veredicto = ChequeReglas.ValidarCancelacion(new ChequeReglas.SolicitudCancelacion(
            estatus, opcion, motivo,
            pago?.Cancelado ?? true,
            pago?.CapturadoConCompra ?? false,
            cuentaActiva));
        if (veredicto is not null) throw new ChequeRechazadoException(veredicto);

        // The cheque is cancelled before any reissue, so the live-cheque check in the nested
        // EmitirEnTx finds no emitted cheque for this payment. A cheque without a payment stops
        // here with nothing more to do.
        MarcarCancelado(cnn, trx, idCheque, motivo.Trim(), idUsuario);
        if (idPago is null) return null;

        // CancelarPago cancels the payment through the supplier-movements service inside the same
        // transaction and reissues nothing; every other option goes on to reissue.
        if (opcion == OpcionCancelacionCheque.CancelarPago)
        {
            // El pago se cancela junto con el cheque.
            MovimientosProveedoresService.CancelarPagoProveedor(idUsuarioPago,
                "Cheque cancelado: " + motivo.Trim(), idUsuario, trx);
            return null;
        }

        // Rehacer el pago en un cheque nuevo, ligado al cancelado.
        if (siguiente is null)
        {
            // Without a stored counter, the next number is the highest on the account plus one.
            // The cancelled cheque still counts, so its number is never picked again this way.
            using var cmd = new SqlCommand("SELECT ISNULL(MAX(Numero), 0) + 1 FROM dbo.Cheques WHERE IdCuentaBancaria = @c", cnn, trx);
            cmd.Parameters.AddWithValue("@c", idCuenta);
            siguiente = Convert.ToInt32(cmd.ExecuteScalar());
        }
        // An explicit replacement number takes precedence over the computed one; either is checked
        // again by EmitirEnTx, including the occupied-number check.
        int nuevo = numeroReposicion ?? siguiente.Value;
        // The replacement keeps the account, concept, legend and authorizer of the cancelled
        // cheque and is dated today by HorarioSistema. PuedeQuitarLeyenda is set to true so a
        // cheque first issued without the legend can be reissued the same way. Amount and
        // beneficiary again come from the payment.
        int idNuevo = EmitirEnTx(cnn, trx, new Solicitud(
            idUsuarioPago, idCuenta, nuevo, HorarioSistema.Ahora().Date, concepto, abono, idAutoriza, true), idUsuario);
        // Links the cancelled cheque to its replacement; SqlEmitidos shows this link as
        // RepuestoConCheque.
        using (var cmd = new SqlCommand("UPDATE dbo.Cheques SET IdChequeReposicion = @n WHERE IdCheque = @id", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@n", idNuevo);
            cmd.Parameters.AddWithValue("@id", idCheque);
            cmd.ExecuteNonQuery();
        }
        return idNuevo;
    }

    /// <summary>
    /// Anula el cheque vivo de un pago, dentro de la transacción que ajusta
    /// o cancela ese pago. No repone nada.
    /// </summary>
    public static void CancelarDelPagoEnTx(SqlConnection cnn, SqlTransaction trx, int idPagoProveedor,
        string motivo, int? idUsuario)
    {
        // Checks for the table first, so that on a database without cheques the caller's payment
        // transaction continues with nothing to cancel.
        using (var cmdTabla = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(N'dbo.Cheques', N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx))
        {
            if (Convert.ToInt32(cmdTabla.ExecuteScalar()) is 0)
                return; // sin la tabla no hay cheques
        }

        // Cancels every emitted cheque of the payment in one statement and leaves already
        // cancelled cheques untouched. ChequeReglas builds the stored motive from the payment's
        // motive. Nothing is reissued.
        using var cmd = new SqlCommand($"""

            UPDATE dbo.Cheques
               SET Estatus = N'Cancelado', FechaCancelacion = {SqlAhora()},
                   IdUsuarioCancela = @u, MotivoCancelacion = @m
             WHERE IdPagoProveedor = @p AND Estatus = N'Emitido'
            """, cnn, trx);
        cmd.Parameters.AddWithValue("@p", idPagoProveedor);
        cmd.Parameters.AddWithValue("@u", (object?)idUsuario ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@m", ChequeReglas.MotivoPorPagoCancelado(motivo));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Only changes a cheque that is still Emitido, so a repeated call keeps the first
    /// cancellation's date, user and motive.
    /// </summary>
    private static void MarcarCancelado(SqlConnection cnn, SqlTransaction trx, int idCheque, string motivo, int? idUsuario)
    {
        using var cmd = new SqlCommand($"""

            UPDATE dbo.Cheques
               SET Estatus = N'Cancelado', FechaCancelacion = {SqlAhora()},
                   IdUsuarioCancela = @u, MotivoCancelacion = @m
             WHERE IdCheque = @id AND Estatus = N'Emitido'
            """, cnn, trx);
        cmd.Parameters.AddWithValue("@id", idCheque);
        cmd.Parameters.AddWithValue("@u", (object?)idUsuario ?? DBNull.Value);
        // The motive is cut to 300 characters; a 350-character motive keeps its first 300.
        cmd.Parameters.AddWithValue("@m", motivo.Length <= 300 ? motivo : motivo[..300]);
        cmd.ExecuteNonQuery();
    }

    // =====================================================================
    //  Reposición: lectura del siguiente número, registro de la impresión
    // =====================================================================
    public static int NumeroParaReponer(int idCheque)
    {
        // Suggests a replacement number for a cheque: the account's stored counter, or else the
        // highest number on that account plus one. An unknown cheque id returns no row, and the
        // method then returns 1.
        using var cnn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand("""

            SELECT CASE WHEN cb.SiguienteCheque IS NOT NULL THEN cb.SiguienteCheque
                        ELSE ISNULL((SELECT MAX(x.Numero) FROM dbo.Cheques x WHERE x.IdCuentaBancaria = cb.IdCuentaBancaria), 0) + 1 END
              FROM dbo.Cheques ch JOIN dbo.CuentasBancarias cb ON cb.IdCuentaBancaria = ch.IdCuentaBancaria
             WHERE ch.IdCheque = @id
            """, cnn);
        cmd.Parameters.AddWithValue("@id", idCheque);
        var r = cmd.ExecuteScalar();
        return r is null or DBNull ? 1 : Convert.ToInt32(r);
    }

    /// <summary>
    /// Adds one to the print count and stamps the time on its own connection, with one increment
    /// per call and no status check.
    /// </summary>
    public static void MarcarImpreso(int idCheque)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand($"""

            UPDATE dbo.Cheques SET Impresiones = Impresiones + 1, FechaUltimaImpresion = {SqlAhora()}
             WHERE IdCheque = @id
            """, cnn);
        cmd.Parameters.AddWithValue("@id", idCheque);
        cmd.ExecuteNonQuery();
    }

    // =====================================================================
    //  Consultas
    // =====================================================================
    public static DataTable PendientesDeEmitir(DateTime desde, DateTime hasta)
    {
        // @hasta is exclusive in SqlPendientes, so the end moves to midnight of the next day and
        // the whole last day is included; a range from day D to day D covers D 00:00 up to, but
        // not including, D+1 00:00. Only cheque-form payments that are not cancelled and have no
        // emitted cheque are listed.
        var dt = new DataTable();
        using var cnn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(SqlPendientes, cnn);
        cmd.Parameters.Add("@desde", SqlDbType.DateTime).Value = desde.Date;
        cmd.Parameters.Add("@hasta", SqlDbType.DateTime).Value = hasta.Date.AddDays(1);
        using var da = new SqlDataAdapter(cmd);
        da.Fill(dt);
        return dt;
    }

    public static DataTable Emitidos(DateTime desde, DateTime hasta, int? idCuentaBancaria)
    {
        var dt = new DataTable();
        using var cnn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(SqlEmitidos, cnn);
        // SqlEmitidos compares cheque dates with an inclusive end, so no day is added here; a null
        // account lists all accounts.
        cmd.Parameters.Add("@desde", SqlDbType.Date).Value = desde.Date;
        cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = hasta.Date;
        cmd.Parameters.AddWithValue("@cuenta", (object?)idCuentaBancaria ?? DBNull.Value);
        using var da = new SqlDataAdapter(cmd);
        da.Fill(dt);
        return dt;
    }

    public static DatosImpresion? LeerParaImprimir(int idCheque)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        return LeerParaImprimir(cnn, null, idCheque);
    }

    /// <summary>
    /// Reads one cheque with its account, payment, supplier, payment form and ledger account for
    /// printing, and returns null when the id matches nothing. The outer joins leave the
    /// payment-related fields null for a cheque without a payment.
    /// </summary>
    internal static DatosImpresion? LeerParaImprimir(SqlConnection cnn, SqlTransaction? trx, int idCheque)
    {
        using var cmd = new SqlCommand("""

            SELECT ch.IdCheque, ch.Numero, ch.Estatus, ch.Fecha, ch.Beneficiario, ch.Importe, ch.Moneda, ch.ParaAbonoEnCuenta,
                   ch.Concepto, cb.Nombre, cb.Banco, cb.NumeroCuenta, cb.IdPlantillaCheque, p.Folio, pr.RFC, fp.Nombre,
                   cc.Codigo, ch.IdPagoProveedor
              FROM dbo.Cheques ch
              JOIN dbo.CuentasBancarias cb ON cb.IdCuentaBancaria = ch.IdCuentaBancaria
              LEFT JOIN dbo.PagosProveedores p ON p.IdPagoProveedor = ch.IdPagoProveedor
              LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = p.IdProveedor
              LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = p.IdFormaPago
              LEFT JOIN dbo.CuentasContables cc ON cc.IdCuenta = cb.IdCuentaContable
             WHERE ch.IdCheque = @id
            """, cnn, trx);
        cmd.Parameters.AddWithValue("@id", idCheque);
        int? idPagoEnlazado;
        DatosImpresion datos;
        // The reader is closed before FacturasDelPago runs, because a SqlConnection without
        // multiple active result sets cannot run a second command while a reader is open.
        using (var rd = cmd.ExecuteReader())
        {
            if (!rd.Read()) return null;
            // Reads any column as text, giving null for DBNull.
            string? texto(int i) => rd.IsDBNull(i) ? null : Convert.ToString(rd.GetValue(i));
            idPagoEnlazado = rd.IsDBNull(17) ? (int?)null : rd.GetInt32(17);
            datos = new DatosImpresion(
                IdCheque: rd.GetInt32(0),
                Numero: rd.GetInt32(1),
                Estatus: rd.GetString(2),
                Fecha: rd.GetDateTime(3),
                Beneficiario: rd.GetString(4),
                Importe: rd.GetDecimal(5),
                Moneda: (texto(6)?.Trim() ?? "MXN"),
                ParaAbonoEnCuenta: rd.GetBoolean(7),
                Concepto: texto(8),
                CuentaBancaria: rd.GetString(9),
                Banco: texto(10),
                NumeroCuenta: texto(11),
                IdPlantillaCheque: rd.IsDBNull(12) ? (int?)null : rd.GetInt32(12),
                FolioPago: texto(13),
                Rfc: texto(14),
                FormaPago: texto(15),
                CuentaContable: texto(16),
                Facturas: string.Empty);
        }
        // Invoice folios are filled in only when the cheque has a payment; otherwise Facturas
        // stays the empty string set above.
        return idPagoEnlazado is int id
            ? datos with { Facturas = FacturasDelPago(cnn, trx, id) }
            : datos;
    }

    // =====================================================================
    //  Privados
    // =====================================================================
    private static DatosPago? LeerPago(SqlConnection cnn, SqlTransaction? trx, int idPago, bool bloquear)
    {
        // Probes for CapturadoConCompra so the same query runs whether or not that column exists;
        // when it is absent, every payment reads as not captured with a purchase.
        bool hayCapturado = Columna(cnn, trx, "PagosProveedores", "CapturadoConCompra");
        // A missing folio, supplier name or form name becomes an empty string and a missing
        // currency becomes MXN. With bloquear, the payment row stays locked until the transaction
        // ends.
        using var cmd = new SqlCommand($"""

            SELECT p.IdPagoProveedor, ISNULL(p.Folio, N''), p.Fecha, p.IdProveedor, ISNULL(pr.Nombre, N''), pr.RFC, p.Monto,
                   ISNULL(p.Moneda, N'MXN'), p.IdFormaPago, ISNULL(fp.Nombre, N''), CAST(ISNULL(fp.EsCheque, 0) AS BIT),
                   CAST(ISNULL(p.Cancelado, 0) AS BIT), {(hayCapturado ? "CAST(ISNULL(p.CapturadoConCompra, 0) AS BIT)" : "CAST(0 AS BIT)")},
                   p.IdCuentaBancaria, p.Referencia
              FROM dbo.PagosProveedores p {(bloquear ? "WITH (UPDLOCK, HOLDLOCK)" : string.Empty)}
              LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = p.IdProveedor
              LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = p.IdFormaPago
             WHERE p.IdPagoProveedor = @p
            """, cnn, trx);
        cmd.Parameters.AddWithValue("@p", idPago);
        using var rd = cmd.ExecuteReader();
        if (!rd.Read()) return null;
        return new DatosPago(
            IdPago: rd.GetInt32(0),
            Folio: rd.GetString(1),
            Fecha: rd.GetDateTime(2),
            IdProveedor: rd.GetInt32(3),
            Beneficiario: rd.GetString(4),
            Rfc: rd.IsDBNull(5) ? null : rd.GetString(5),
            Monto: rd.GetDecimal(6),
            Moneda: rd.GetString(7).Trim(),
            IdFormaPago: rd.IsDBNull(8) ? null : rd.GetInt32(8),
            FormaPago: rd.GetString(9),
            FormaEsCheque: rd.GetBoolean(10),
            Cancelado: rd.GetBoolean(11),
            CapturadoConCompra: rd.GetBoolean(12),
            IdCuentaBancaria: rd.IsDBNull(13) ? null : rd.GetInt32(13),
            Referencia: rd.IsDBNull(14) ? null : rd.GetString(14));
    }

    /// <summary>
    /// Returns the bank account set on the payment form only when that account is active. A null
    /// form, a form without an account or an inactive account gives null.
    /// </summary>
    private static int? CuentaDeLaForma(SqlConnection cnn, SqlTransaction? trx, int? idFormaPago)
    {
        if (idFormaPago is not int f) return null;
        using var cmd = new SqlCommand("""

            SELECT fp.IdCuentaBancaria FROM dbo.FormasPago fp
              JOIN dbo.CuentasBancarias cb ON cb.IdCuentaBancaria = fp.IdCuentaBancaria AND ISNULL(cb.Activo, 1) = 1
             WHERE fp.IdFormaPago = @f
            """, cnn, trx);
        cmd.Parameters.AddWithValue("@f", f);
        var o = cmd.ExecuteScalar();
        return o is null or DBNull ? null : Convert.ToInt32(o);
    }

    /// <summary>
    /// A live cheque is one with Estatus Emitido. With bloquear, the matching range stays locked,
    /// so no other transaction can issue for this payment until commit.
    /// </summary>
    private static bool TieneChequeVivo(SqlConnection cnn, SqlTransaction? trx, int idPago, bool bloquear)
    {
        using var cmd = new SqlCommand($"""

            SELECT COUNT(*) FROM dbo.Cheques {(bloquear ? "WITH (UPDLOCK, HOLDLOCK)" : string.Empty)}
             WHERE IdPagoProveedor = @p AND Estatus = N'Emitido'
            """, cnn, trx);
        cmd.Parameters.AddWithValue("@p", idPago);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// True when the payment has a suppliers-module journal entry that passes the
    /// PolizaLibroSql.SinContraAsiento filter. When the Estatus column exists, the entry must also
    /// be Registrada or have a null status. A database without Polizas counts as not accounted.
    /// </summary>
    private static bool PagoContabilizado(SqlConnection cnn, SqlTransaction? trx, int idPago)
    {
        if (!TablaExiste(cnn, trx, "Polizas")) return false;
        bool tieneEstatus = Columna(cnn, trx, "Polizas", "Estatus");
        using var cmd = new SqlCommand($"""

            SELECT COUNT(*) FROM dbo.Polizas p
             WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento = @id
               {(tieneEstatus ? "AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'" : string.Empty)}
               AND {PolizaLibroSql.SinContraAsiento("p")}
            """, cnn, trx);
        cmd.Parameters.AddWithValue("@m", "Proveedores");
        cmd.Parameters.AddWithValue("@o", "PagoProveedor");
        cmd.Parameters.AddWithValue("@id", idPago);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Builds "Pago " plus the folio, then " · " and the invoice folios when there are any; e.g.
    /// folio P-10 with purchases C-1 and C-2 gives "Pago P-10 · C-1, C-2". The result is cut to 300
    /// characters.
    /// </summary>
    private static string ConceptoDe(SqlConnection cnn, SqlTransaction? trx, DatosPago p)
    {
        var facturas = FacturasDelPago(cnn, trx, p.IdPago);
        string c = "Pago " + p.Folio + (facturas.Length > 0 ? " · " + facturas : string.Empty);
        return c.Length <= 300 ? c : c[..300];
    }

    /// <summary>
    /// Lists the distinct folios of purchases this payment was applied to, sorted ordinally and
    /// joined with ", ". The result is empty when either table is missing or no purchase applies.
    /// Ordinal order compares characters, so "C-10" sorts before "C-9".
    /// </summary>
    private static string FacturasDelPago(SqlConnection cnn, SqlTransaction? trx, int idPago)
    {
        if (!TablaExiste(cnn, trx, "PagosProveedoresAplicaciones") || !TablaExiste(cnn, trx, "Compras")) return string.Empty;
        using var cmd = new SqlCommand("""

            SELECT DISTINCT c.Folio
              FROM dbo.PagosProveedoresAplicaciones a
              JOIN dbo.Compras c ON c.IdCompra = a.IdDocumento
             WHERE a.IdPagoProveedor = @p AND a.TipoDocumento = N'COMPRA' AND c.Folio IS NOT NULL
            """, cnn, trx);
        cmd.Parameters.AddWithValue("@p", idPago);
        var lista = new List<string>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) lista.Add(rd.GetString(0));
        return string.Join(", ", lista.OrderBy(x => x, StringComparer.Ordinal));
    }

    /// <summary>
    /// OBJECT_ID with type U matches only user tables; the name is prefixed with dbo and passed as
    /// a parameter.
    /// </summary>
    private static bool TablaExiste(SqlConnection cnn, SqlTransaction? trx, string tabla)
    {
        using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>
    /// COL_LENGTH returns NULL when the table or the column is missing, which maps to false.
    /// </summary>
    private static bool Columna(SqlConnection cnn, SqlTransaction? trx, string tabla, string columna)
    {
        using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@c", columna);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    // =====================================================================
    //  Tipos
    // =====================================================================
    public sealed record Solicitud(
        int IdPagoProveedor,
        int IdCuentaBancaria,
        int Numero,
        DateTime Fecha,
        string? Concepto,
        bool ParaAbonoEnCuenta,
        int? IdUsuarioAutorizaSinLeyenda,
        bool PuedeQuitarLeyenda);

    /// <summary>
    /// A snapshot of a payment for proposing a cheque. The amount is already rounded to cents, the
    /// suggested account and number may be null, and the flags report conditions the issuing rules
    /// check.
    /// </summary>
    public sealed record Propuesta(
        int IdPagoProveedor,
        string FolioPago,
        DateTime FechaPago,
        int IdProveedor,
        string Beneficiario,
        string? Rfc,
        decimal Importe,
        string Moneda,
        string FormaPago,
        string? Referencia,
        int? IdCuentaSugerida,
        int? NumeroSugerido,
        string? ConceptoSugerido,
        bool PagoCancelado,
        bool FormaEsCheque,
        bool TieneChequeVivo,
        bool PagoContabilizado);

    /// <summary>
    /// One combo entry. Etiqueta already carries the inactive suffix, and SiguienteCheque is the
    /// stored counter, null when the account has none.
    /// </summary>
    public sealed record CuentaOpcion(
        int IdCuentaBancaria,
        string Etiqueta,
        string Moneda,
        int? SiguienteCheque,
        bool Activo);

    /// <summary>Datos del cheque que la plantilla necesita para imprimir.</summary>
    public sealed record DatosImpresion(
        int IdCheque,
        int Numero,
        string Estatus,
        DateTime Fecha,
        string Beneficiario,
        decimal Importe,
        string Moneda,
        bool ParaAbonoEnCuenta,
        string? Concepto,
        string CuentaBancaria,
        string? Banco,
        string? NumeroCuenta,
        int? IdPlantillaCheque,
        string? FolioPago,
        string? Rfc,
        string? FormaPago,
        string? CuentaContable,
        string Facturas);

    /// <summary>
    /// The payment as read by LeerPago. Folio, Beneficiario, Moneda and FormaPago are never null
    /// because the query substitutes defaults, and Moneda is trimmed.
    /// </summary>
    private sealed record DatosPago(
        int IdPago,
        string Folio,
        DateTime Fecha,
        int IdProveedor,
        string Beneficiario,
        string? Rfc,
        decimal Monto,
        string Moneda,
        int? IdFormaPago,
        string FormaPago,
        bool FormaEsCheque,
        bool Cancelado,
        bool CapturadoConCompra,
        int? IdCuentaBancaria,
        string? Referencia);
}
