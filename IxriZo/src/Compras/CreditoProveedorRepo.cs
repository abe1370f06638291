using System;
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.Data;
using IxriZo.CuentasPorPagar;
using IxriZo.Consultas;
using IxriZo.Core.Compras;

namespace IxriZo.Compras;

/// <summary>
/// Lectura y aplicación del crédito de las DEVOLUCIONES A PROVEEDOR (V738). Una fila de
/// <c>MovimientosProveedores</c> con <c>Concepto='DevolucionMercancia'</c> y
/// <c>Folio IS NOT NULL</c> es un crédito real; su saldo es el MONTO menos lo
/// aplicado en <c>DevolucionProveedorAplicaciones</c>.
/// </summary>
public static class CreditoProveedorRepo
{
    /// <summary>El crédito se aplica a un pago.</summary>
    public const string TipoPago = "PAGO";
    /// <summary>El crédito se aplica a una compra.</summary>
    public const string TipoCompra = "COMPRA";
    /// <summary>El crédito se aplica a una nota del proveedor.</summary>
    public const string TipoNota = "NOTA";

    /// <summary>
    /// El crédito por NÚMERO DE FOLIO.
    /// <c>Null</c> si el folio no existe, no es un crédito de devolución o la base es
    /// anterior a V738.
    /// </summary>
    public static CreditoLeido? LeerPorFolio(string folio, CandadoCxP candado,
        SqlConnection cnn, SqlTransaction? trx = null)
        => LeerPorFolio(folio, candado, cnn, trx, out _);

    /// <summary>
    /// El crédito por folio Y su llave primaria: la necesita QUIEN se ata a la fila para
    /// aplicárselo. <c>idMovimiento</c> vale 0 si no hay nada.
    /// </summary>
    public static CreditoLeido? LeerPorFolio(string folio, CandadoCxP candado,
        SqlConnection cnn, SqlTransaction? trx, out long idMovimiento)
    {
        // Set before any early return so callers always get 0 when no credit is found, including
        // for a blank folio.
        idMovimiento = 0;

        // A null or whitespace-only folio is treated as absent and returns null without touching
        // the database.
        string f = (folio ?? string.Empty).Trim();
        if (f.Length == 0) return null;

        // topUno with the newest-first ORDER BY means that if several rows share a folio, the most
        // recent one wins; reservar locks it only when a transaction is passed.
        List<(long Id, CreditoLeido Dato)> filas = Leer(cnn, trx, candado,
            "AND mp.Folio = @folio",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@folio", f);
            },
            topUno: true, reservar: true);

        if (filas.Count == 0) return null;

        idMovimiento = filas[0].Id;
        return filas[0].Dato;
    }

    /// <summary>
    /// Los créditos de devolución de UN proveedor, acotados a <c>@prov</c>.
    /// </summary>
    public static List<CreditoLeido> CreditosDelProveedor(int idProveedor,
        CandadoCxP candado, SqlConnection cnn, SqlTransaction? trx = null)
    {
        List<CreditoLeido> lista = new();
        // A non-positive supplier id yields an empty list, never an exception.
        if (idProveedor <= 0) return lista;

        // No TOP and no locking here: this is a listing, so every matching row of that supplier is
        // returned, newest first.
        foreach ((long _, CreditoLeido dato) in Leer(cnn, trx, candado,
            "AND mp.IdProveedor = @prov",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@prov", idProveedor);
            }))
        {
            lista.Add(dato);
        }

        return lista;
    }

    /// <summary>
    /// Saldo vigente del crédito. <c>null</c> si el movimiento no existe o no es un
    /// crédito de devolución. <paramref name="trx"/> acota la lectura a transacción
    /// (la aplicación sí debe leer lo que ella misma acaba de mover).
    /// </summary>
    public static decimal? SaldoDe(long idMovimientoProveedor, SqlConnection cnn,
        SqlTransaction? trx = null)
    {
        if (idMovimientoProveedor <= 0) return null;

        // Always SinRestriccion, so it can run inside a transaction without tripping the
        // franchise-lock check in Leer.
        List<(long Id, CreditoLeido Dato)> filas = Leer(cnn, trx,
            CandadoCxP.SinRestriccion,
            "AND mp.IdMovimientoProveedor = @id",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@id", idMovimientoProveedor);
            },
            topUno: true, reservar: true);

        // The saldo is already clamped at zero and rounded to cents by Leer, so a fully used
        // credit reads 0, not null.
        return filas.Count == 0 ? null : filas[0].Dato.Saldo;
    }

    /// <summary>
    /// Aplica <paramref name="monto"/> del crédito al documento, dentro de la
    /// <paramref name="trx"/> ya abierta.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// el crédito ya no era gastable dentro de esta transacción, o no alcanza.
    /// </exception>
    public static void AplicarEnTx(long idMovimientoProveedor, string tipoDocumento,
        int idDocumento, decimal monto, SqlConnection cnn, SqlTransaction trx)
    {
        if (cnn is null) throw new ArgumentNullException(nameof(cnn));
        if (trx is null) throw new ArgumentNullException(nameof(trx),
            "El crédito se aplica DENTRO de la transacción del documento que lo gasta.");
        if (idMovimientoProveedor <= 0)
            throw new ArgumentException("Falta el renglón de la devolución cuyo crédito se aplica.",
                nameof(idMovimientoProveedor));

        // Normalised so that "pago " and "Pago" both store as PAGO; the stored value must match
        // exactly what DesaplicarEnTx filters on.
        string tipo = (tipoDocumento ?? string.Empty).Trim().ToUpperInvariant();
        if (tipo != TipoPago && tipo != TipoCompra && tipo != TipoNota)
            throw new ArgumentException(
                $"«{tipoDocumento}» no es un tipo de documento del crédito: solo {TipoPago}, {TipoCompra} o {TipoNota}. " +
                "Un cuarto valor sería un renglón que el remanente no sabe restar.",
                nameof(tipoDocumento));
        if (idDocumento <= 0)
            throw new ArgumentException("Falta el documento al que se aplica el crédito.",
                nameof(idDocumento));

        // Rounded to cents before validating, so 0.004 becomes 0 and is rejected, and 10.005 is
        // applied as 10.01.
        decimal m = Math.Round(monto, 2, MidpointRounding.AwayFromZero);
        if (m <= 0m)
            throw new ArgumentException("El importe que se aplica del crédito tiene que ser mayor que cero.",
                nameof(monto));

        // Una base sin la migración no debe llegar al INSERT con una tabla o una
        // columna que todavía no existe.
        if (!Columnas(cnn, trx))
            throw new InvalidOperationException(
                "Esta base todavía no tiene el crédito de las devoluciones a proveedor (migración V738). " +
                "Entre a Configuración → Verificar/Reparar tablas y vuelva a intentarlo.");

        // Reads the credit under UPDLOCK/HOLDLOCK inside this transaction; a concurrent applier
        // waits, so two spenders cannot both see the same saldo and overspend it.
        List<(long Id, CreditoLeido Dato)> filas = Leer(cnn, trx, CandadoCxP.SinRestriccion,
            "AND mp.IdMovimientoProveedor = @id",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@id", idMovimientoProveedor);
            },
            topUno: true, reservar: true);

        if (filas.Count == 0)
            throw new InvalidOperationException(
                "El renglón de la devolución ya no existe o dejó de ser un crédito gastable: no se aplicó nada.");

        CreditoLeido credito = filas[0].Dato;
        // A credit whose reversal exists still comes back from Leer, with Vigente false, so
        // cancellation is checked here separately from existence.
        if (!credito.Vigente)
            throw new InvalidOperationException(
                $"La devolución {credito.Folio} está cancelada: su crédito no se puede aplicar.");

        // Half-cent tolerance: with a saldo of 100.00, an amount of 100.004 would pass, but it was
        // already rounded to 100.00 above.
        if (m > credito.Saldo + 0.005m)
            throw new InvalidOperationException(
                $"La devolución {credito.Folio} tiene {CreditoProveedorPlan.Pesos(credito.Saldo)} de crédito: " +
                $"no se pueden aplicar {CreditoProveedorPlan.Pesos(m)}. No se aplicó nada.");

        using SqlCommand aplicar = new(
            @"INSERT INTO dbo.DevolucionProveedorAplicaciones
                      (IdMovimientoProveedor, TipoDocumento, IdDocumento, ImporteAplicado)
                  VALUES (@mov, @tipo, @doc, @imp)", cnn, trx);
        aplicar.Parameters.Add("@mov", SqlDbType.BigInt).Value = idMovimientoProveedor;
        aplicar.Parameters.AddWithValue("@tipo", tipo);
        aplicar.Parameters.AddWithValue("@doc", idDocumento);
        aplicar.Parameters.AddWithValue("@imp", m);
        aplicar.ExecuteNonQuery();
    }

    /// <summary>
    /// Devuelve LO APLICADO A UN DOCUMENTO: por cada crédito con neto aplicado positivo
    /// agrega una fila del signo contrario, sin borrar ni reescribir las aplicaciones.
    /// </summary>
    /// <returns>Los créditos devueltos, con el importe que se les restituyó.</returns>
    public static List<CreditoDesaplicado> DesaplicarEnTx(
        string tipoDocumento, int idDocumento, SqlConnection cnn, SqlTransaction trx)
    {
        // Created before validation so that the no-migration path can return an empty list.
        List<CreditoDesaplicado> devueltos = new();

        if (cnn is null) throw new ArgumentNullException(nameof(cnn));
        if (trx is null) throw new ArgumentNullException(nameof(trx),
            "El crédito se devuelve DENTRO de la transacción del documento que se deshace.");

        string tipo = (tipoDocumento ?? string.Empty).Trim().ToUpperInvariant();
        if (tipo != TipoPago && tipo != TipoCompra && tipo != TipoNota)
            throw new ArgumentException(
                $"«{tipoDocumento}» no es un tipo de documento del crédito: solo {TipoPago}, {TipoCompra} o {TipoNota}.",
                nameof(tipoDocumento));
        if (idDocumento <= 0)
            throw new ArgumentException("Falta el documento cuyo crédito se devuelve.",
                nameof(idDocumento));

        // Base sin la migración: no había crédito que devolver, y así no se consulta
        // una tabla inexistente.
        if (!Columnas(cnn, trx))
            return devueltos;

        // All rows are read first and the reader is closed before inserting, because the
        // connection cannot run commands while a reader is open.
        List<(long IdMov, string Folio, decimal Importe)> creditos = new();

        // UPDLOCK HOLDLOCK: leer y compensar es un par — dos deshacedores del mismo
        // documento no pueden ver el mismo neto y compensarlo dos veces.
        const string sqlLeer = @"
SELECT a.IdMovimientoProveedor, ISNULL(mp.Folio, N'') AS Folio,
       CAST(SUM(a.ImporteAplicado) AS DECIMAL(18,2)) AS Neto
  FROM dbo.DevolucionProveedorAplicaciones a WITH (UPDLOCK, HOLDLOCK)
  LEFT JOIN dbo.MovimientosProveedores mp ON mp.IdMovimientoProveedor = a.IdMovimientoProveedor
 WHERE a.TipoDocumento = @tipo AND a.IdDocumento = @doc
 GROUP BY a.IdMovimientoProveedor, mp.Folio
HAVING SUM(a.ImporteAplicado) > 0
 ORDER BY a.IdMovimientoProveedor";

        using (SqlCommand leer = new(sqlLeer, cnn, trx) { CommandTimeout = 30 })
        {
            leer.Parameters.AddWithValue("@tipo", tipo);
            leer.Parameters.AddWithValue("@doc", idDocumento);

            using SqlDataReader reader = leer.ExecuteReader();
            while (reader.Read())
                creditos.Add((reader.GetInt64(0), reader.GetString(1), reader.GetDecimal(2)));
        }

        // La compensación va en la MISMA tabla, con el mismo crédito, el mismo tipo y el
        // mismo documento, y el importe de signo contrario: ninguna fila se borra ni se
        // reescribe, y el neto del documento queda en CERO.
        string sqlCompensar = @"INSERT INTO dbo.DevolucionProveedorAplicaciones
                          (IdMovimientoProveedor, TipoDocumento, IdDocumento, ImporteAplicado)
                      VALUES (@mov, @tipo, @doc, @imp)";

        // Each compensation is the exact negative of the net, so applying 50 and then 20 gives one
        // row of -70, and the document nets to zero. Calling it again finds nothing, since HAVING
        // drops zero nets.
        foreach ((long idMov, string folio, decimal importe) in creditos)
        {
            using SqlCommand desaplicar = new(sqlCompensar, cnn, trx);
            desaplicar.Parameters.Add("@mov", SqlDbType.BigInt).Value = idMov;
            desaplicar.Parameters.AddWithValue("@tipo", tipo);
            desaplicar.Parameters.AddWithValue("@doc", idDocumento);
            desaplicar.Parameters.AddWithValue("@imp", -importe);
            desaplicar.ExecuteNonQuery();

            devueltos.Add(new CreditoDesaplicado(idMov, folio, importe));
        }

        return devueltos;
    }

    /// <summary>
    /// Baja el <c>SaldoPendiente</c> de la COMPRA en <paramref name="monto"/>, sin
    /// dejarlo bajo cero. Una base sin esa columna no se toca.
    /// </summary>
    public static void BajarSaldoDocumentoEnTx(int idCompra, decimal monto,
        SqlConnection cnn, SqlTransaction trx)
    {
        if (cnn is null) throw new ArgumentNullException(nameof(cnn));
        if (trx is null) throw new ArgumentNullException(nameof(trx));
        // A zero or negative amount, or a missing purchase id, is a silent no-op rather than an
        // error.
        if (idCompra <= 0 || monto <= 0m) return;
        if (!Consultas.ReporteFiltros.ColExiste(cnn, "Compras", "SaldoPendiente", trx)) return;

        const string sql = @"
UPDATE dbo.Compras SET SaldoPendiente = CASE WHEN ISNULL(SaldoPendiente, Total) - @m < 0 THEN 0
      ELSE ISNULL(SaldoPendiente, Total) - @m END WHERE IdCompra = @c";

        using SqlCommand cmd = new(sql, cnn, trx);
        cmd.Parameters.AddWithValue("@m", monto);
        cmd.Parameters.AddWithValue("@c", idCompra);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Cierra el crédito con la NOTA del proveedor: le aplica a la nota todo el saldo
    /// que le queda al crédito.
    /// </summary>
    /// <returns>El saldo aplicado; cero si el crédito ya no tenía saldo.</returns>
    internal static decimal CerrarPorNotaEnTx(long idMovimientoProveedor, int idNotaCredito,
        SqlConnection cnn, SqlTransaction trx)
    {
        // Invalid ids or an old schema return 0, meaning nothing was applied, instead of throwing.
        if (idMovimientoProveedor <= 0 || idNotaCredito <= 0) return 0m;
        // Bases anteriores a la migración V738: no había crédito que absorber.
        if (!Columnas(cnn, trx)) return 0m;

        // Read and application share trx; SaldoDe locks the row, so the saldo cannot change
        // between this read and AplicarEnTx.
        decimal aplicar = SaldoDe(idMovimientoProveedor, cnn, trx) ?? 0m;
        if (aplicar <= 0m) return 0m;

        AplicarEnTx(idMovimientoProveedor, TipoNota, idNotaCredito, aplicar, cnn, trx);
        return aplicar;
    }

    /// <summary>Filtro SQL de "esta devolución ya se canceló": su reverso en
    /// <c>MovimientosProveedores</c>, vigente. Vacío si la base no tiene la columna
    /// <c>Referencia</c>.</summary>
    internal static string CanceladaSql(string alias, SqlConnection cnn, SqlTransaction? trx)
    {
        // Without Referencia, no reversal can be linked, so the caller treats every active row as
        // current.
        if (!Consultas.ReporteFiltros.ColExiste(cnn, "MovimientosProveedores", "Referencia", trx))
            return string.Empty;

        string vigente = Consultas.ReporteFiltros.ColExiste(cnn, "MovimientosProveedores",
            "Activo", trx)
            ? " AND ISNULL(cx.Activo, 1) = 1"
            : string.Empty;

        // A blank folio never counts as cancelled, so a reversal with an empty Referencia cannot
        // cancel every credit without a folio.
        return $@"EXISTS (SELECT 1 FROM dbo.MovimientosProveedores cx
                               WHERE cx.Concepto = N'CancelacionDevolucion'
                                 AND cx.Referencia = {alias}.Folio AND ISNULL({alias}.Folio, N'') <> N''{vigente})";
    }

    /// <summary>Columnas mínimas para leer/aplicar el crédito (migración V738).</summary>
    internal static bool Columnas(SqlConnection cnn, SqlTransaction? trx)
        => Consultas.ReporteFiltros.ColExiste(cnn, "MovimientosProveedores", "Folio", trx) &&
           Consultas.ReporteFiltros.ColExiste(cnn, "MovimientosProveedores", "CanalCredito", trx) &&
           Consultas.ReporteFiltros.ColExiste(cnn, "MovimientosProveedores", "Concepto", trx) &&
           Consultas.ReporteFiltros.TablaExiste(cnn, "DevolucionProveedorAplicaciones", trx);

    /// <summary>
    /// Returns the primary key next to each credit so callers can reread exactly the same row later
    /// with SinRestriccion.
    /// </summary>
    private static List<(long IdMovimiento, CreditoLeido Dato)> Leer(
        SqlConnection cnn, SqlTransaction? trx, CandadoCxP candado, string filtro,
        Action<SqlCommand> atar, bool topUno = false, bool reservar = false)
    {
        List<(long, CreditoLeido)> lista = new();

        // Un candado restringido no se puede resolver dentro de una transacción.
        if (trx != null && (candado ?? CandadoCxP.SinRestriccion).Restringido)
            throw new InvalidOperationException(
                "CreditoProveedorRepo: el candado de franquicia NO se puede resolver dentro " +
                "de una transacción (CandadoCxP.Resolver sondea el esquema sin transacción y " +
                "SqlClient lo rechaza). Resuelva el crédito ACOTADO antes del BeginTransaction " +
                "y vuelva a leerlo adentro con CandadoCxP.SinRestriccion exigiendo el MISMO " +
                "IdMovimientoProveedor, como hace AsignacionSaldoService.AplicarCreditoDevolucion.");

        // Falta el renglón → lista vacía, no una excepción: el llamador pinta «no se
        // encontró». Base sin migración: no hay columnas que pedir.
        if (cnn is null || !Columnas(cnn, trx)) return lista;

        // Resolve runs without the transaction; that is why the check above forbids restricted
        // locks when trx is set.
        string libro = (candado ?? CandadoCxP.SinRestriccion).Resolver(cnn).LibroRegistro;
        // Locks are only taken when a transaction is present, because outside one they would be
        // released immediately.
        string lock_ = trx is not null && reservar ? " WITH (UPDLOCK, HOLDLOCK)" : string.Empty;
        string cancelada = CanceladaSql("mp", cnn, trx);
        // Without the cancellation filter, Vigente depends only on Activo, and a NULL Activo
        // counts as active.
        string vigente = cancelada.Length == 0
            ? "CAST(ISNULL(mp.Activo, 1) AS BIT)"
            : $"CAST(CASE WHEN ISNULL(mp.Activo, 1) = 1 AND NOT {cancelada} THEN 1 ELSE 0 END AS BIT)";

        string sql = $@"
SELECT {(topUno ? "TOP 1 " : "")}mp.IdMovimientoProveedor, mp.Folio, mp.IdProveedor,
       ISNULL(pr.Nombre, N'') AS NombreProveedor,
       CAST(ISNULL(mp.Monto, 0) AS DECIMAL(18,2)) AS Monto,
       CAST(ISNULL((SELECT SUM(a.ImporteAplicado) FROM dbo.DevolucionProveedorAplicaciones a{lock_}
                     WHERE a.IdMovimientoProveedor = mp.IdMovimientoProveedor), 0) AS DECIMAL(18,2)) AS Aplicado,
       {vigente} AS Vigente,
       mp.Fecha,
       mp.CanalCredito
FROM dbo.MovimientosProveedores mp{lock_}
LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = mp.IdProveedor
WHERE mp.Folio IS NOT NULL
  AND mp.Concepto = @concepto
  {filtro}{libro}
ORDER BY mp.Fecha DESC, mp.IdMovimientoProveedor DESC";

        using SqlCommand cmd = new(sql, cnn, trx) { CommandTimeout = 30 };
        cmd.Parameters.AddWithValue("@concepto", "DevolucionMercancia");
        atar(cmd);

        using SqlDataReader rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // Solo cuentan los canales de crédito reconocidos; una fila con otro canal
            // o sin canal no es un crédito de devolución.
            CanalCreditoProveedor? canalBase = CreditoDevolucionProveedor.CanalDeLetra(rd.IsDBNull(8) ? null : rd.GetString(8));
            // Only these two channels are returned, so a Folio/Concepto match with another
            // channel, or with none, is silently skipped.
            if (canalBase is CanalCreditoProveedor.NotaCredito or CanalCreditoProveedor.SaldoFavor)
            {
                decimal total = rd.GetDecimal(4);
                decimal usado = rd.GetDecimal(5);
                // Overapplied rows clamp to 0; for example, Monto 100 with 100.01 applied yields
                // saldo 0, not -0.01.
                decimal saldo = total - usado;
                lista.Add((rd.GetInt64(0), new CreditoLeido(
                    Folio: rd.GetString(1),
                    IdProveedor: rd.GetInt32(2),
                    NombreProveedor: rd.GetString(3),
                    Saldo: saldo > 0m ? Math.Round(saldo, 2, MidpointRounding.AwayFromZero) : 0m,
                    Vigente: rd.GetBoolean(6),
                    Fecha: rd.IsDBNull(7) ? DateTime.MinValue : rd.GetDateTime(7))));
            }
        }

        return lista;
    }

    /// <summary>Un crédito que se DEVUELVE al deshacer un documento: qué movimiento
    /// y cuánto se le restituyó.</summary>
    public readonly record struct CreditoDesaplicado(
        long IdMovimientoProveedor, string Folio, decimal Importe);
}
