using Dapper;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

/// <summary>
/// Capa de datos del presupuesto contable. Convive con los presupuestos
/// "informales" de <c>PuntoDeVentaService</c> (otra cosa, reordenamiento de productos):
/// remiten al mismo libro entre sí, aquí con el nombre propio "presupuesto contable".
/// </summary>
public static class PresupuestosService
{
    /// <summary>ES-MX para "0.##" del motivo (el historial/versiones son visibles en la impresión).</summary>
    private static readonly System.Globalization.CultureInfo Mx =
        System.Globalization.CultureInfo.GetCultureInfo("es-MX");

    /// <summary>
    /// Razón social concreta para los datos de un presupuesto: la indicada, o si es null
    /// la principal (activa). Un presupuesto siempre va anclado a una razón social: no
    /// existe la "consolidada" del libro.
    /// </summary>
    internal static int RazonConcreta(SqlConnection cnn, SqlTransaction? trx, int? idRazonSocial)
    {
        if (idRazonSocial is { } id)
        {
            return id;
        }

        try
        {
            // The main company sorts first, and ties are broken by the lowest id. An empty list
            // gives 0 through FirstOrDefault.
            return RazonesSocialesService.Leer(cnn, trx)
                .OrderByDescending(r => r.EsPrincipal).ThenBy(r => r.IdRazonSocial)
                .Select(r => r.IdRazonSocial).FirstOrDefault();
        }
        catch (SqlException)
        {
            // Sin migración V709 no hay razón principal que inferir.
            return 0;
        }
    }

    /// <summary>Versiones de presupuesto del ejercicio, de la más nueva a la más antigua.</summary>
    public static List<PresupuestoVersion> Versiones(int? idRazonSocial, int ejercicio)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        return Versiones(cnn, null, idRazonSocial, ejercicio);
    }

    /// <inheritdoc cref="Versiones(int?, int)"/>
    /// <remarks>Conexión compartida: para no congelar la UI durante una reapertura.</remarks>
    internal static List<PresupuestoVersion> Versiones(SqlConnection cnn, SqlTransaction? trx, int? idRazonSocial, int ejercicio)
    {
        if (!CentrosCostoService.EsquemaDisponible(cnn, trx))
        {
            throw new InvalidOperationException(
                "Esta base todavía no tiene los centros de costo. Se crean con Administración → " +
                "Verificar/Reparar tablas (migración V699).");
        }

        var lista = new List<PresupuestoVersion>();
        using var cmd = new SqlCommand(@"
SELECT IdPresupuesto, Version, Nombre, Estatus, Motivo, Fecha FROM dbo.Presupuestos
 WHERE IdRazonSocial = @rz AND Ejercicio = @ej ORDER BY Version DESC", cnn, trx);
        // The company is resolved on the same connection and transaction, so a null id means the
        // main company, as it does when saving.
        cmd.Parameters.Add("@rz", SqlDbType.Int).Value = RazonConcreta(cnn, trx, idRazonSocial);
        cmd.Parameters.Add("@ej", SqlDbType.Int).Value = ejercicio;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            lista.Add(new PresupuestoVersion(
                r.GetInt32(0), r.GetInt32(1), r.GetString(2), r.GetString(3),
                r.IsDBNull(4) ? null : r.GetString(4), r.GetDateTime(5)));
        }

        return lista;
    }

    /// <summary>
    /// Renglones de un presupuesto: el indicado, o el vigente si no se indica. Vacía
    /// si no hay nada capturado: SIEMPRE se puede revisar el contra real aunque no
    /// haya presupuesto.
    /// </summary>
    public static List<RenglonPresupuesto> Renglones(int? idRazonSocial, int ejercicio, int? idPresupuesto = null)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        return Renglones(cnn, null, idRazonSocial, ejercicio, idPresupuesto);
    }

    /// <inheritdoc cref="Renglones(int?, int, int?)"/>
    /// <remarks>Conexión compartida: para no congelar la UI durante una reapertura.</remarks>
    internal static List<RenglonPresupuesto> Renglones(
        SqlConnection cnn, SqlTransaction? trx, int? idRazonSocial, int ejercicio, int? idPresupuesto)
    {
        if (!CentrosCostoService.EsquemaDisponible(cnn, trx))
        {
            throw new InvalidOperationException(
                "Esta base todavía no tiene los centros de costo. Se crean con Administración → " +
                "Verificar/Reparar tablas (migración V699).");
        }

        var lista = new List<RenglonPresupuesto>();
        using var cmd = new SqlCommand(@"
SELECT r.Cuenta, r.IdCentroCosto, r.Mes, r.Importe
  FROM dbo.PresupuestoRenglones r
  JOIN dbo.Presupuestos p ON p.IdPresupuesto = r.IdPresupuesto
 WHERE p.IdRazonSocial = @rz AND p.Ejercicio = @ej
   AND (( @id IS NULL AND p.Estatus = N'Vigente') OR p.IdPresupuesto = @id)
 ORDER BY r.Cuenta, r.IdCentroCosto, r.Mes", cnn, trx);
        cmd.Parameters.Add("@rz", SqlDbType.Int).Value = RazonConcreta(cnn, trx, idRazonSocial);
        cmd.Parameters.Add("@ej", SqlDbType.Int).Value = ejercicio;
        // The null id has to be sent as DBNull.Value, because a parameter whose value is null is
        // not sent at all.
        cmd.Parameters.Add("@id", SqlDbType.Int).Value = (object?)idPresupuesto ?? DBNull.Value;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Mes is read as a byte because the column is tinyint, the same type Guardar writes.
            lista.Add(new RenglonPresupuesto(
                r.GetString(0),
                r.IsDBNull(1) ? null : r.GetInt32(1),
                r.GetByte(2),
                r.GetDecimal(3)));
        }

        return lista;
    }

    /// <summary>
    /// Guarda el presupuesto del ejercicio en una transacción: la versión nueva queda
    /// Vigente y, si ya había un presupuesto vigente, éste queda Sustituido (no se
    /// borra: es la trazabilidad). <paramref name="renglones"/> son los importes
    /// CONTABLES del ejercicio completo —el llamador vacía los 12 meses de cada cuenta
    /// y reparte aquí solo el resto—.
    /// </summary>
    public static int Guardar(int? idRazonSocial, int ejercicio, string? nombre,
        IReadOnlyList<RenglonPresupuesto> renglones, string? motivo)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        // The user is read here and passed down explicitly, so GuardarEnTrx itself does not depend
        // on the logged-in session.
        int version = GuardarEnTrx(cnn, trx, idRazonSocial, ejercicio, nombre, renglones, motivo, Program.UsuarioActual?.IdUsuario);
        // Any exception before this point leaves the transaction uncommitted, and disposing it
        // rolls everything back, including the replaced status and the audit entry.
        trx.Commit();
        return version;
    }

    /// <inheritdoc cref="Guardar(int?, int, string?, IReadOnlyList&lt;RenglonPresupuesto&gt;, string?)"/>
    /// <remarks>
    /// Sobre una transacción existente y con el <paramref name="idUsuario"/> explícito
    /// (validado por quien lo llama), para que la reapertura de ejercicios pueda guardar
    /// los presupuestos re-expresados DENTRO de su misma operación transaccional y no
    /// crear razón social desde un hilo de fondo. El llamador hace Commit/Rollback.
    /// </remarks>
    internal static int GuardarEnTrx(SqlConnection cnn, SqlTransaction? trx, int? idRazonSocial, int ejercicio,
        string? nombre, IReadOnlyList<RenglonPresupuesto> renglones, string? motivo, int? idUsuario)
    {
        if (!CentrosCostoService.EsquemaDisponible(cnn, trx))
        {
            throw new InvalidOperationException(
                "Esta base todavía no tiene los centros de costo. Se crean con Administración → " +
                "Verificar/Reparar tablas (migración V699).");
        }

        // Zero amounts are dropped before validating, so an all-zero grid ends up empty and is
        // rejected below. Account codes are trimmed and amounts rounded half away from zero to two
        // decimals (12.345 becomes 12.35, -12.345 becomes -12.35), matching the decimal(18,2)
        // column written later.
        var depurados = (renglones ?? Array.Empty<RenglonPresupuesto>())
            .Where(r => r.Importe != 0)
            .Select(r =>
            {
                // This writes back into the caller's objects, so the caller sees the trimmed code
                // and the rounded amount after the call.
                return r with
                {
                    Cuenta = (r.Cuenta ?? "").Trim(),
                    Importe = Math.Round(r.Importe, 2, MidpointRounding.AwayFromZero),
                };
            })
            .ToList();
        string errores = PresupuestoContable.Validar(depurados);
        if (errores.Length > 0)
        {
            throw new InvalidOperationException(errores);
        }

        if (depurados.Count == 0)
        {
            throw new InvalidOperationException("El presupuesto no tiene ningún importe capturado.");
        }

        if (string.IsNullOrWhiteSpace(nombre))
        {
            nombre = $"Presupuesto {ejercicio}";
        }

        // Integridad REAL (no el módulo 12: 3C valora toda cuenta de resultados) y
        // nombres desde la fuente única: el motivo del dueño se conecta con quién y qué.
        var cuentas = ContabilidadService.LeerCuentas(cnn, trx, false)
            .ToDictionary(c => c.Codigo.Trim(), c => c, StringComparer.OrdinalIgnoreCase);
        // Every line is checked before anything is written, so one unknown or balance-sheet
        // account aborts the whole save with nothing changed.
        foreach (var ren in depurados)
        {
            if (!cuentas.TryGetValue(ren.Cuenta, out var cuenta))
            {
                throw new InvalidOperationException($"La cuenta {ren.Cuenta} no está en el catálogo.");
            }

            if (!EstadosFinancieros.EsDeResultados(EstadosFinancieros.RubroDe(cuenta.CodigoAgrupador)))
            {
                throw new InvalidOperationException(
                    $"La cuenta {ren.Cuenta} — {cuenta.Nombre} no es de resultados (ingreso, costo o gasto); " +
                    "el presupuesto se compara contra el estado de resultados.");
            }
        }

        // Resolved after validation, inside the same transaction, so the version query, the header
        // and the audit record all use the same company id.
        int idRazon = RazonConcreta(cnn, trx, idRazonSocial);

        // Versión nueva: el siguiente número POR RAZÓN SOCIAL y ejercicio (la V699 dejó
        // hueco a propósito para esto); el vigente que hubiera se sustituye, conservado. La
        // cabecera vigente se lee con bloqueo de actualización para que dos guardados
        // simultáneos de la misma razón/ejercicio no tomen los dos "vigente" (y el segundo
        // no sustituya un presupuesto que no vio).
        int? idVigente = null;
        int ultimaVersion = 0;
        // Only one row ever comes back, since both columns are aggregates: with no budget yet it
        // is a single row of NULLs, so the first version becomes 0 + 1 = 1. UPDLOCK with HOLDLOCK
        // keeps the range locked until the transaction ends, so a second save for the same company
        // and year waits here instead of reading the same maximum.
        using (var verCmd = new SqlCommand(@"
SELECT MAX(Version), MAX(CASE WHEN Estatus = N'Vigente' THEN IdPresupuesto END)
  FROM dbo.Presupuestos WITH (UPDLOCK, HOLDLOCK) WHERE IdRazonSocial = @rz AND Ejercicio = @ej", cnn, trx))
        {
            verCmd.Parameters.Add("@rz", SqlDbType.Int).Value = idRazon;
            verCmd.Parameters.Add("@ej", SqlDbType.Int).Value = ejercicio;
            using var r = verCmd.ExecuteReader();
            if (r.Read())
            {
                ultimaVersion = r.IsDBNull(0) ? 0 : r.GetInt32(0);
                idVigente = r.IsDBNull(1) ? null : r.GetInt32(1);
            }
        }

        // The reason is required only when a current budget is replaced; the first version of a
        // year may be saved without one, and Motivo is then stored as NULL.
        if (idVigente is not null && string.IsNullOrWhiteSpace(motivo))
        {
            throw new InvalidOperationException(
                "Ya hay un presupuesto vigente para ese ejercicio: escriba el motivo del cambio. " +
                "La versión anterior se conserva como sustituida.");
        }

        // The old header is only relabelled, never deleted, so its lines remain readable by id
        // through Renglones.
        if (idVigente is not null)
        {
            using var sust = new SqlCommand(
                "UPDATE dbo.Presupuestos SET Estatus = N'Sustituido' WHERE IdPresupuesto = @id", cnn, trx);
            sust.Parameters.Add("@id", SqlDbType.Int).Value = idVigente.Value;
            sust.ExecuteNonQuery();
        }

        // The version number counts every earlier version of this company and year, replaced ones
        // included. For example, with versions 1 to 3 on file the new one is 4 and the audit text
        // says it replaces version 3.
        int version = ultimaVersion + 1;
        int idPresupuesto;
        using (var cab = new SqlCommand(@"
INSERT INTO dbo.Presupuestos (IdRazonSocial, Ejercicio, Version, Nombre, Estatus, Motivo, IdUsuario, Fecha)
VALUES (@rz, @ej, @v, @n, N'Vigente', @m, @u, " + HorarioSistema.SqlAhora() + @");
SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, trx))
        {
            cab.Parameters.Add("@rz", SqlDbType.Int).Value = idRazon;
            cab.Parameters.Add("@ej", SqlDbType.Int).Value = ejercicio;
            cab.Parameters.Add("@v", SqlDbType.Int).Value = version;
            // Name and reason are trimmed and cut to the parameter lengths, 120 and 300, so an
            // over-long text is truncated rather than failing the insert.
            cab.Parameters.Add("@n", SqlDbType.NVarChar, 120).Value = nombre.Trim().Length > 120 ? nombre.Trim().Substring(0, 120) : nombre.Trim();
            cab.Parameters.Add("@m", SqlDbType.NVarChar, 300).Value = string.IsNullOrWhiteSpace(motivo)
                ? DBNull.Value : (object)(motivo.Trim().Length > 300 ? motivo.Trim().Substring(0, 300) : motivo.Trim());
            cab.Parameters.Add("@u", SqlDbType.Int).Value = (object?)idUsuario ?? DBNull.Value;
            // SCOPE_IDENTITY runs in the same batch as the insert, so it returns this header's id
            // and not one produced by a trigger.
            idPresupuesto = Convert.ToInt32(cab.ExecuteScalar());
        }

        foreach (var ren in depurados)
        {
            using var det = new SqlCommand(@"
INSERT INTO dbo.PresupuestoRenglones (IdPresupuesto, Cuenta, IdCentroCosto, Mes, Importe) VALUES (@p, @c, @cc, @m, @i)", cnn, trx);
            det.Parameters.Add("@p", SqlDbType.Int).Value = idPresupuesto;
            det.Parameters.Add("@c", SqlDbType.NVarChar, 150).Value = ren.Cuenta;
            det.Parameters.Add("@cc", SqlDbType.Int).Value = (object?)ren.IdCentroCosto ?? DBNull.Value;
            det.Parameters.Add("@m", SqlDbType.TinyInt).Value = (byte)ren.Mes;
            var pi = det.Parameters.Add("@i", SqlDbType.Decimal);
            pi.Precision = 18;
            pi.Scale = 2;
            pi.Value = ren.Importe;
            det.ExecuteNonQuery();
        }

        // El RESUMEN por centro de costo no es dato: la vista dbo.vPresupuestoCentro lo
        // deriva del detalle reconciliado igual a la grilla; un resumen escrito aparte
        // podría divergir y no tiene lugar en el modelo.
        string detalle = $"Presupuesto {ejercicio} (razón social {idRazon}) versión {version}: {depurados.Count} importe(s), " +
                         $"total {depurados.Sum(r => r.Importe).ToString("N2", Mx)}"
                       + (idVigente is null ? "." : $"; sustituye a la versión {ultimaVersion}. Motivo: {motivo!.Trim()}");
        // The audit entry joins the caller's transaction, so a rollback removes it together with
        // the budget. The text is cut to 1000 characters.
        AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "Presupuesto guardado",
            detalle.Length > 1000 ? detalle.Substring(0, 1000) : detalle,
            "Presupuesto", idPresupuesto.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "Info", "PresupuestosService");
        return version;
    }

    /// <summary>
    /// Real del ejercicio para comparar (3C.4): los movimientos contables por centro
    /// se convierten al SIGNO ECONÓMICO de la fila del EdR —un ingreso en positivo, un
    /// costo o un gasto en negativo, sea cual sea su movimiento de crédito o débito: un
    /// descuento sobre ventas resta al ingreso y una devolución de compra abona al costo
    /// — y se restringen al estado de resultados del
    /// día: es lo que el presupuesto compara, la facturación diaria del POS es otra fuente y
    /// aún no va a la contabilidad formal.
    /// </summary>
    public static List<RealPresupuesto> Real(int? idRazonSocial, int ejercicio, int desdeMes = 1, int hastaMes = 12)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        return Real(cnn, null, idRazonSocial, ejercicio, desdeMes, hastaMes);
    }

    /// <inheritdoc cref="Real(int?, int, int, int)"/>
    /// <remarks>Conexión compartida: para no congelar la UI durante una reapertura.</remarks>
    internal static List<RealPresupuesto> Real(SqlConnection cnn, SqlTransaction? trx, int? idRazonSocial, int ejercicio, int desdeMes, int hastaMes)
    {
        var cuentas = ContabilidadService.LeerCuentas(cnn, trx, false)
            .ToDictionary(c => c.Codigo.Trim(), c => c, StringComparer.OrdinalIgnoreCase);
        // Months are clamped to 1–12, so an out-of-range month never throws. The end date is the
        // last day of the final month, for example hastaMes 2 gives the 28th or 29th of February.
        var desde = new DateTime(ejercicio, Math.Clamp(desdeMes, 1, 12), 1);
        var hasta = new DateTime(ejercicio, Math.Clamp(hastaMes, 1, 12), 1).AddMonths(1).AddDays(-1);

        // Por cuenta y centro para que el desglose pueda comparar cada presupuesto
        // contra SU centro; el llamador agrupa a total o por centro.
        var lista = new List<RealPresupuesto>();
        foreach (var m in ContabilidadService.MovimientosPorCentro(cnn, trx, ejercicio, desde, hasta, idRazonSocial))
        {
            // Codes are compared trimmed and case-insensitively, the same way Guardar matches
            // them, so an account saved in a budget also finds its real amount here.
            if (!cuentas.TryGetValue(m.Cuenta.Trim(), out var c))
            {
                continue; // cuenta fuera del catálogo (inactiva o de otra razón): sin rubro → fuera
            }

            // El mismo criterio que en la reapertura validada: una cuenta de resultados
            // pero fuera de ingreso/costo/gasto (p. ej. retiros) no entra al real.
            var rubro = EstadosFinancieros.RubroDe(c.CodigoAgrupador);
            if (!EstadosFinancieros.EsDeResultados(rubro))
            {
                continue;
            }

            // The net amount is first taken in the direction of the account's nature: debit minus
            // credit for debit accounts, credit minus debit for credit accounts.
            decimal neto = c.Naturaleza == NaturalezaCuenta.Deudora
                ? m.Debe - m.Haber
                : m.Haber - m.Debe;
            decimal efecto = EstadosFinancieros.EfectoEnUtilidad(c.Naturaleza, neto);

            // EfectoEnUtilidad es el efecto sobre LA UTILIDAD (ingresos suman, gastos restan);
            // el presupuesto y su real viven en MAGNITUDES (positivo = ingreso o costo). Para
            // un costo de venta el efecto es negativo, así que sin esta conversión su real
            // salía negativo y se comparaba contra su propio presupuesto con el signo
            // cambiado, haciendo más el consumo de presupuesto y la utilización de una
            // empresa mayorista.
            decimal importe = EstadosFinancieros.SumaAIngresos(rubro, c.Naturaleza) ? efecto : -efecto;

            // Zero results are left out, just as Guardar drops zero amounts, so neither side of
            // the comparison lists empty cells.
            if (importe != 0)
            {
                lista.Add(new RealPresupuesto(m.Cuenta.Trim(), m.IdCentroCosto, m.Mes, importe));
            }
        }

        return lista;
    }

    /// <summary>
    /// Lector de cuentas (tipo + rubro de presupuestos) para la migración suave de
    /// presupuestos a centro de costo: convive con ContabilidadService (fuente única
    /// de las cuentas disponibles).
    /// </summary>
    public static Func<string, CuentaPresupuesto?> LectorCuentas()
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        return LectorCuentas(cnn, null);
    }

    /// <inheritdoc cref="LectorCuentas()"/>
    /// <remarks>Conexión compartida: para no congelar la UI durante una reapertura.</remarks>
    internal static Func<string, CuentaPresupuesto?> LectorCuentas(SqlConnection cnn, SqlTransaction? trx)
    {
        // GroupBy + First por código, no ToDictionary: un catálogo sucio con duplicados
        // case-insensitive no debe tumbar la reapertura (la deduplicación real es 3C.1b).
        var mapa = ContabilidadService.LeerCuentas(cnn, trx, false)
            .GroupBy(c => c.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // El SIGNO lo da la misma regla única de 3C.1 (SumaAIngresos): nueve cuentas
        // deudoras están en rubro de ingreso (ventas netas, otros ingresos, capital de
        // la ley) y valen en positivo, no en el negativo de su naturaleza.
        return cta => mapa.TryGetValue((cta ?? "").Trim(), out var c)
            ? new CuentaPresupuesto(c.Nombre,
                EstadosFinancieros.SumaAIngresos(EstadosFinancieros.RubroDe(c.CodigoAgrupador), c.Naturaleza))
            : null;
    }
}
