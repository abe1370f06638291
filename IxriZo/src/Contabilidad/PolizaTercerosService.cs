using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

/// <summary>
/// Las dos pólizas que salen de los libros de Clientes y de Proveedores.
/// </summary>
public static class PolizaTercerosService
{
    #region =========================================================Esquema
    /// <summary>Antes de leer: si el equipo se quedó sin libro de terceros, el apartado queda
    /// tal como estaba.</summary>
    internal static ResultadoSonda SondearEsquema()
    {
        const string q = @"SELECT CASE WHEN OBJECT_ID('dbo.MovimientosClientes','U')    IS NOT NULL
                                   OR OBJECT_ID('dbo.MovimientosProveedores','U') IS NOT NULL
                              THEN 1 ELSE 0 END";

        return SondaEsquema.Preguntar("PolizaTercerosService", q, null, null);
    }

    public static bool EsquemaDisponible()
        => SondearEsquema().Disponible;
    #endregion

    #region =================================================================Lectura
    public static PolizaTercerosSql.Opcionales Sondear(SqlConnection cnn, LibroTercero libro, out bool hayLibro)
        => Sondear(cnn, null, libro, out hayLibro);

    internal static PolizaTercerosSql.Opcionales Sondear(SqlConnection cnn, SqlTransaction? trx,
                                                         LibroTercero libro, out bool hayLibro)
    {
        hayLibro = false;
        using var cmd = new SqlCommand(PolizaTercerosSql.Sonda(libro), cnn, trx);
        using var rd = cmd.ExecuteReader();
        // No row leaves hayLibro false and returns the default, with every optional flag off.
        if (!rd.Read()) return default;

        // Column 4 says whether the book table exists. Callers read nothing when it is false.
        hayLibro = rd.GetInt32(4) == 1;

        // The later columns may be missing from the probe, so FieldCount guards each of them and a
        // missing column counts as false. Flags that belong to one book are forced to false for
        // the other.
        // Las columnas en el orden de PolizaTercerosSql.Sonda (la 4 es la del libro).
        bool B(int i) => rd.FieldCount > i && rd.GetInt32(i) == 1;
        return new PolizaTercerosSql.Opcionales(
            Concepto: B(0), Referencia: B(1), Activo: B(2), TablaTercero: B(3),
            FormaPago: B(5), PagoLigado: B(6), DocumentoLigado: B(7), Ligas: B(8),
            Caja: B(9), Tienda: B(10), DocumentoOrigen: B(11), PropinaHabitacion: B(12),
            DescuentoPactado: B(13), RebajaCliente: B(14), NotaGasto: B(15), CargoIva: B(16),
            DevolucionProveedorCredito: B(17));
    }

    public static List<MovimientoTercero> Leer(SqlConnection cnn, LibroTercero libro,
                                               DateTime desde, DateTime hasta)
        => Leer(cnn, null, libro, desde, hasta);

    internal static List<MovimientoTercero> Leer(SqlConnection cnn, SqlTransaction? trx, LibroTercero libro,
                                                 DateTime desde, DateTime hasta)
    {
        var lista = new List<MovimientoTercero>();
        var op = Sondear(cnn, trx, libro, out bool hayLibro);
        if (!hayLibro) return lista;

        using var cmd = new SqlCommand(PolizaTercerosSql.Movimientos(libro, op), cnn, trx);
        cmd.Parameters.AddWithValue("@desde", desde.Date);
        cmd.Parameters.AddWithValue("@hasta", hasta.Date);

        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // Any value other than "Abono", including null or blank, is taken as a Cargo.
            var abono = string.Equals(rd["TipoMovimiento"]?.ToString()?.Trim(), "Abono",
                                      StringComparison.OrdinalIgnoreCase);

            DestinoPagoProveedor? destino = null;
            // The payment destination is read only when the probe found the IdFormaPago column.
            // Otherwise it stays null.
            if (op.FormaPago)
                destino = ComprasPagosContables.DestinoDe(rd["IdFormaPago"] == DBNull.Value
                                                              ? null
                                                              : Convert.ToInt32(rd["IdFormaPago"]));

            // The cross-razón fields start empty here. Only the marking in DelLibro sets them.
            lista.Add(new MovimientoTercero(
                IdMovimiento:        Convert.ToInt64(rd["IdMov"]),
                IdTercero:           Convert.ToInt32(rd["IdTercero"]),
                NombreTercero:       rd["NombreTercero"]?.ToString() ?? "",
                Fecha:               Convert.ToDateTime(rd["Fecha"]),
                Concepto:            rd["Concepto"]?.ToString() ?? "",
                Direccion:           abono ? DireccionLibro.Abono : DireccionLibro.Cargo,
                Monto:               Convert.ToDecimal(rd["Monto"]),
                Referencia:          rd["Referencia"]?.ToString() ?? "",
                Destino:             destino,
                FechaDocumento:         rd["FechaPago"] == DBNull.Value ? null : Convert.ToDateTime(rd["FechaPago"]),
                AsentadoPor:         rd["AsentadoPor"] == DBNull.Value ? null : rd["AsentadoPor"]?.ToString(),
                YaLigado:            Convert.ToBoolean(rd["YaLigado"]),
                IdCaja:              IntoNull(rd["IdCaja"]),
                IdTienda:            IntoNull(rd["IdTienda"]),
                IdDocumentoOrigen:   IntoNull(rd["IdDocumentoOrigen"]),
                CruzaRazonSocial:    false,
                EsPropinaHabitacion: Convert.ToBoolean(rd["EsPropinaHabitacion"]),
                RzDinero:            null,
                SoloDinero:          false));
        }
        return lista;
    }

    /// <summary>
    /// Both null and DBNull become null. Any other value must convert to int.
    /// </summary>
    private static int? IntoNull(object? v) => v == null || v == DBNull.Value ? null : Convert.ToInt32(v);

    /// <summary>
    /// De los movimientos de un libro, los que entran en la póliza de la razón social elegida.
    ///
    /// Varias razones pueden conectarse al mismo equipo y atienden físicamente en la misma casa,
    /// así que los cobros vienen de todas juntas. La póliza, no: cada razón cierra contabilidad
    /// por su cuenta. Por eso lo que se registra son los movimientos de esa razón y no del equipo.
    ///
    /// Los que están sin razón no entran en ninguna, y se avisa cuántos son y por cuánto.
    /// </summary>
    internal static List<MovimientoTercero> DelLibro(SqlConnection cnn, SqlTransaction? trx,
                                                        RazonSocialDeDocumentos docs,
                                                        LibroTercero libro,
                                                        IReadOnlyList<MovimientoTercero> movimientos,
                                                        int? idRazonSocial, List<string> avisos)
    {
        // A null idRazonSocial falls back to the principal razón, so without separation everything
        // resolves to one book.
        int? elegida = idRazonSocial ?? docs.Rs.Principal;   // una sola si no se está separando todavía
        var resueltos = new List<(MovimientoTercero Mov, int? Rs)>();
        // Holds positions in resueltos, not movement ids. The marking methods replace entries in
        // place and never reorder or remove them, so these positions stay valid. Appending in any
        // other order would attach the wrong flag.
        var limpios   = new HashSet<int>();   // los que sí cruzan por un documento y sin problema
        var sinResolver = new List<string>();

        foreach (var mv in movimientos)
        {
            // With an origin document, the razón comes from the sale or purchase. Without one, it
            // is the principal razón while the date is not yet separated. Otherwise it comes from
            // caja and tienda on that date.
            var r = mv.IdDocumentoOrigen is > 0
                ? (libro == LibroTercero.Clientes
                    ? docs.DeVenta(cnn, mv.IdDocumentoOrigen.Value, null, mv.IdTienda, mv.Fecha, trx)
                    : docs.DeCompraDelRenglon(cnn, mv.IdDocumentoOrigen.Value, mv.IdTienda, mv.Fecha, trx))
                : (!docs.Rs.Separa(mv.Fecha)
                    ? new ResolucionRazonSocial(docs.Rs.Principal)
                    : docs.Rs.DeDocumento(mv.IdCaja, null, mv.IdTienda, mv.Fecha));

            RazonSocialDeDocumentos.Avisar(avisos, r);

            if (!r.Resuelta)
                sinResolver.Add($"{mv.Concepto} del {mv.Fecha:dd/MM/yyyy} por {mv.Monto:C2}: {r.Error}");
            else
            {
                // resueltos.Count is read before the Add, so it is exactly the position the next
                // entry takes. Entries resolved with an aviso stay out of the set, and no
                // cross-razón marking touches them.
                if (r.Aviso is null) limpios.Add(resueltos.Count);   // resuelto sin aviso: no está en duda
                resueltos.Add((mv, r.IdRazonSocial));
            }
        }

        // At most three examples are listed. For 5 unresolved movements, 3 are shown followed by
        // "y 2 más".
        if (sinResolver.Count > 0)
            avisos.Add($"{(libro == LibroTercero.Clientes ? "Clientes" : "Proveedores")}: {sinResolver.Count} movimiento(s) no " +
                       "entran a ningún libro porque no se reconoce su razón social. " +
                       string.Join(" · ", sinResolver.Take(3)) +
                       (sinResolver.Count > 3 ? $" · y {sinResolver.Count - 3} más." : ""));

        // En proveedores se marcan el saldo a favor y los pagos que pasan de una razón a otra; en
        // clientes, los cobros. Esos renglones se asientan en las dos partes contra las cuentas de
        // «Partes relacionadas».
        if (libro == LibroTercero.Proveedores)
        {
            // Saldo a favor pairs are marked before payments. The two methods look at different
            // conceptos, so the same entry is never marked twice.
            MarcarParEntreRazones(docs, resueltos, limpios, avisos);
            MarcarPagoEntreRazones(docs, resueltos, limpios, avisos);
        }
        else
            MarcarCobroEntreRazones(docs, resueltos, limpios, avisos);

        // Se ofrecen los de esta razón y los de otra razón cuyo dinero quedó en esta.
        return resueltos
            .Where(x => x.Rs == elegida)
            .Select(x => x.Mov)
            .Concat(resueltos.Where(x => x.Rs != elegida && x.Mov.CruzaRazonSocial && x.Mov.RzDinero is int rz && rz == elegida).Select(x =>
            {
                // el documento que pagó es de otra razón: va solo al lado del dinero
                return x.Mov with { SoloDinero = true };
            }))
            .ToList();
    }

    /// <summary>
    /// El saldo a favor que sale de una razón y se aplica a una compra de otra.
    ///
    /// Se aparejan por tercero, referencia, monto y fecha, en el orden de la captura: no hay un
    /// vínculo entre los dos renglones. Si alguno de los dos venía con duda, no se marca.
    /// </summary>
    internal static void MarcarParEntreRazones(RazonSocialDeDocumentos docs,
        List<(MovimientoTercero Mov, int? Rs)> resueltos, HashSet<int> limpios, List<string> avisos)
    {
        var grupos = resueltos.Select((x, i) => (x.Mov, x.Rs, I: i))
            .Where(x => x.Mov.Concepto == "SaldoFavorEnviado" || x.Mov.Concepto == "SaldoFavorRecibido")
            .GroupBy(x => (x.Mov.IdTercero, Ref: x.Mov.Referencia, Monto: Math.Round(x.Mov.Monto, 2), Dia: x.Mov.Fecha.Date));

        foreach (var g in grupos)
        {
            // Ordering by IdMovimiento follows the capture order. The i-th sent entry is paired
            // with the i-th received one. With 3 sent and 2 received in a group, the third sent
            // entry stays unmarked.
            var enviados  = g.Where(x => x.Mov.Concepto == "SaldoFavorEnviado").OrderBy(x => x.Mov.IdMovimiento).ToList();
            var recibidos = g.Where(x => x.Mov.Concepto == "SaldoFavorRecibido").OrderBy(x => x.Mov.IdMovimiento).ToList();

            for (int i = 0; i < Math.Min(enviados.Count, recibidos.Count); i++)
            {
                var ap = enviados[i]; var cg = recibidos[i];
                // Moving a balance inside the same razón is not a crossing.
                if (ap.Rs == cg.Rs) continue;
                // Both halves must come from a resolution without aviso, or the pair is left as
                // is.
                if (!limpios.Contains(ap.I) || !limpios.Contains(cg.I)) continue;   // alguno venía con duda: no se marca

                // Both halves are flagged, but RzDinero stays null. Each half is therefore offered
                // only to its own razón, not to the other one's SoloDinero list.
                resueltos[ap.I] = (ap.Mov with { CruzaRazonSocial = true }, ap.Rs);
                resueltos[cg.I] = (cg.Mov with { CruzaRazonSocial = true }, cg.Rs);

                avisos.Add($"Proveedores: el saldo a favor {ap.Mov.Referencia} de {ap.Mov.NombreTercero} por {ap.Mov.Monto:C2} " +
                           $"(del {ap.Mov.Fecha:dd/MM/yyyy}) pasó de «{docs.Rs.NombreDe(ap.Rs)}» a una compra de " +
                           $"«{docs.Rs.NombreDe(cg.Rs)}»: se asienta en los dos libros contra las cuentas de partes relacionadas.");
            }
        }
    }

    /// <summary>
    /// El pago o su cancelación que se registró en una razón y es de una compra de otra.
    /// </summary>
    internal static void MarcarPagoEntreRazones(RazonSocialDeDocumentos docs,
        List<(MovimientoTercero Mov, int? Rs)> resueltos, HashSet<int> limpios, List<string> avisos)
    {
        for (int i = 0; i < resueltos.Count; i++)
        {
            var (mv, rs) = resueltos[i];
            if (mv.Concepto is not ("Pago" or "CancelacionPago")) continue;
            // Skips movements that did not resolve cleanly or have no origin document. Without a
            // document there is no purchase owner to compare against.
            if (mv.IdDocumentoOrigen is not int idDoc || idDoc <= 0 || !limpios.Contains(i) || rs is null) continue;

            // If the date is not separated, or there is no caja or tienda, the place where the
            // money went cannot be told apart, so nothing is marked.
            if (!docs.Rs.Separa(mv.Fecha) || (mv.IdCaja is null && mv.IdTienda is null)) continue;

            var r = docs.Rs.DeDocumento(mv.IdCaja, null, mv.IdTienda, mv.Fecha);
            // donde equal to rs means the money stayed in the purchase's own razón, which is not a
            // crossing.
            if (!r.Resuelta || r.Aviso is not null || r.IdRazonSocial is not int donde || donde == rs) continue;

            // rs stays the razón of the purchase and RzDinero records where the money went.
            // DelLibro then offers the movement to the first as a full entry and to the second
            // with SoloDinero.
            resueltos[i] = (mv with { CruzaRazonSocial = true, RzDinero = donde }, rs);

            avisos.Add($"Proveedores: {(mv.Concepto == "Pago" ? "el pago" : "la cancelación del pago")} {mv.Referencia} a {mv.NombreTercero} por {mv.Monto:C2} (del {mv.Fecha:dd/MM/yyyy}) " +
                       $"se registró en «{docs.Rs.NombreDe(donde)}» y es de una compra de «{docs.Rs.NombreDe(rs)}»: se asienta en los dos " +
                       $"libros contra las cuentas de partes relacionadas.");
        }
    }

    /// <summary>
    /// El cobro que entró en una caja de una razón y paga una venta de otra.
    /// </summary>
    internal static void MarcarCobroEntreRazones(RazonSocialDeDocumentos docs,
        List<(MovimientoTercero Mov, int? Rs)> resueltos, HashSet<int> limpios, List<string> avisos)
    {
        for (int i = 0; i < resueltos.Count; i++)
        {
            var (mv, rs) = resueltos[i];
            if (!PolizaTercerosPlan.EsCobroDeCliente(mv)) continue;
            if (mv.IdDocumentoOrigen is not int idDoc || idDoc <= 0 || !limpios.Contains(i) || rs is null) continue;

            if (!docs.Rs.Separa(mv.Fecha) || (mv.IdCaja is null && mv.IdTienda is null)) continue;

            var r = docs.Rs.DeDocumento(mv.IdCaja, null, mv.IdTienda, mv.Fecha);
            if (!r.Resuelta || r.Aviso is not null || r.IdRazonSocial is not int donde || donde == rs) continue;

            // Same rule as for suppliers. The sale's razón is kept as owner, and the razón of the
            // caja receives the money side.
            resueltos[i] = (mv with { CruzaRazonSocial = true, RzDinero = donde }, rs);

            avisos.Add($"Clientes: el cobro {mv.Referencia} de {mv.NombreTercero} por {mv.Monto:C2} (del {mv.Fecha:dd/MM/yyyy}) entró " +
                       $"en una caja de «{docs.Rs.NombreDe(donde)}» y paga una venta de «{docs.Rs.NombreDe(rs)}»: se asienta " +
                       $"en los dos libros contra las cuentas de partes relacionadas.");
        }
    }
    #endregion

    #region ==============================================================Preparación
    public static CuentasTerceros CuentasDesdeCatalogo(Dictionary<string, string> porRol)
    {
        // A role that is present but blank counts as missing.
        string? Rol(string rol)
            => porRol.TryGetValue(rol, out var cuenta) && !string.IsNullOrWhiteSpace(cuenta) ? cuenta : null;

        // Clientes and Proveedores become "" rather than null, so the check in Preparar reports
        // them as missing. The other roles stay null.
        return new CuentasTerceros(Rol("CLIENTES") ?? "", Rol("PROVEEDORES") ?? "", Rol("CAJA"), Rol("BANCOS"),
                                   Rol("SALDOS_INICIALES"), Rol("OTROS_CARGOS"), Rol("OTROS_ABONOS"))
        {
            OtrosCargosClientes          = Rol("OTROS_CARGOS_CLIENTES"),
            OtrosAbonosClientes          = Rol("OTROS_ABONOS_CLIENTES"),
            OtrosCargosProveedores       = Rol("OTROS_CARGOS_PROVEEDORES"),
            PropinasPorPagar             = Rol("PROPINAS_POR_PAGAR"),
            DeudoresPartesRelacionadas   = Rol("DEUDORES_PARTES_RELACIONADAS"),
            AcreedoresPartesRelacionadas = Rol("ACREEDORES_PARTES_RELACIONADAS"),
            OtrosAbonosProveedores       = Rol("OTROS_ABONOS_PROVEEDORES"),
        };
    }

    /// <summary>Lo que falta del catálogo se nombra para completarlo, como en las otras pólizas.</summary>
    public static ResultadoTerceros Preparar(DateTime desde, DateTime hasta,
                                             AlcanceTerceros alcance = AlcanceTerceros.IncluyeCobroDeClientes,
                                             int? idRazonSocial = null)
    {
        // Any failure returns a result carrying only Aviso, with both plans null.
        try
        {
            using var cnn    = SqlConnectionFactory.OpenNew();
            // The account catalog is read once, and every plan below shares it.
            var       cuentas = CuentasDesdeCatalogo(PolizaPeriodoService.LeerCuentasPorRol(cnn));

            var faltan = new List<string>();
            if (string.IsNullOrWhiteSpace(cuentas.Clientes))    faltan.Add("CLIENTES");
            if (string.IsNullOrWhiteSpace(cuentas.Proveedores)) faltan.Add("PROVEEDORES");

            var avisos = new List<string>();

            // Una sola vez para proveedores y clientes: no se vuelve a la base por cada movimiento.
            var docs = RazonSocialDeDocumentos.Leer(cnn);

            // Clients are read before suppliers, so their avisos appear first in the joined
            // message.
            var clientes    = DelLibro(cnn, null, docs, LibroTercero.Clientes,    Leer(cnn, LibroTercero.Clientes,    desde, hasta), idRazonSocial, avisos);
            var proveedores = DelLibro(cnn, null, docs, LibroTercero.Proveedores, Leer(cnn, LibroTercero.Proveedores, desde, hasta), idRazonSocial, avisos);

            return new ResultadoTerceros
            {
                Clientes        = PolizaTercerosPlan.Calcular(LibroTercero.Clientes,    clientes,    cuentas, alcance,
                                                              null,
                                                              ContabilizacionAutomaticaConfig.FechaInicio(),
                                                              FechasInicioContables.Leer("DEVOLUCIONES_SALDO_FAVOR"),
                                                              LeerReversas(cnn, null, LibroTercero.Clientes, idRazonSocial),
                                                              FechasInicioContables.Leer("OTROS_CARGOS_IVA"),
                                                              FechasInicioContables.Leer("DEVOLUCIONES_NOTAS_PROVEEDOR")),
                Proveedores     = PolizaTercerosPlan.Calcular(LibroTercero.Proveedores, proveedores, cuentas, alcance,
                                                              ComprasPagosContables.FechaInicio(),
                                                              null,
                                                              null,
                                                              LeerReversas(cnn, null, LibroTercero.Proveedores, idRazonSocial),
                                                              FechasInicioContables.Leer("OTROS_CARGOS_IVA"),
                                                              FechasInicioContables.Leer("DEVOLUCIONES_NOTAS_PROVEEDOR")),
                RolesFaltantes  = faltan,
                Aviso           = string.Join("\n", (faltan.Count == 0 ? Array.Empty<string>() : new[]
                {
                    "Falta capturar la cuenta de: " + string.Join(", ", faltan) +
                        ". Se asigna en Contabilidad → Catálogo de cuentas, en la columna «Rol».",
                }).Concat(avisos))
            };
        }
        catch (Exception ex)
        {
            AppLogger.Error("[PolizaTercerosService] " + ex.Message, ex);
            return new ResultadoTerceros { Aviso = "No se pudieron leer los movimientos de clientes y proveedores.\n" + ex.Message };
        }
    }

    /// <summary>
    /// Lo que se había asentado antes y hoy no toca.
    ///
    /// Va aparte de la lectura de los movimientos porque la reversa se busca por
    /// el identificador del renglón, no por la fecha ni por la caja: el movimiento
    /// puede ser de afuera del periodo que se está consultando.
    /// </summary>
    internal static List<ReversaTercero> LeerReversas(SqlConnection cnn, SqlTransaction? trx,
                                                        LibroTercero libro, int? idRazonSocial)
    {
        var lista = new List<ReversaTercero>();
        var op = Sondear(cnn, trx, libro, out bool hay);
        // Reversals are sought only when the book exists and the probe reports the feature as
        // active.
        if (!hay || !op.Activo) return lista;

        // La bandera sola no alcanza: en una base a medias faltan las tablas o las
        // columnas. Sin la tabla no hay asientos que leer; sin la razón social en las
        // pólizas no se filtra por ella.
        bool esquema, filtroRazon;
        using (var c = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(N'dbo.PolizaDocumentos','U') IS NULL OR COL_LENGTH('dbo.PolizaDocumentos','Asiento') IS NULL
            THEN 0 ELSE 1 END AS L,
       CASE WHEN COL_LENGTH('dbo.Polizas','IdRazonSocial') IS NULL OR OBJECT_ID(N'dbo.fn_RazonSocialPrincipal') IS NULL
            THEN 0 ELSE 1 END AS R", cnn, trx))
        using (var rd = c.ExecuteReader())
        {
            // An empty probe row is treated like a missing schema.
            if (!rd.Read()) return lista;
            esquema     = rd.GetInt32(0) == 1;
            filtroRazon = rd.GetInt32(1) == 1;
        }
        if (!esquema) return lista;

        using var cmd = new SqlCommand(PolizaTercerosSql.ReversasPendientes(libro, filtroRazon, op.Concepto), cnn, trx)
        {
            CommandTimeout = 120,
        };
        cmd.Parameters.AddWithValue("@t",  PolizaTercerosPlan.LigaRenglon(libro));
        cmd.Parameters.AddWithValue("@tr", PolizaTercerosPlan.LigaReversa(libro));
        // @rz is sent only when the query was built with the razón filter. A null razón is passed
        // as DBNull.
        if (filtroRazon) cmd.Parameters.AddWithValue("@rz", (object?)idRazonSocial ?? DBNull.Value);

        using var rd2 = cmd.ExecuteReader();
        while (rd2.Read())
        {
            var a = ContabilizacionAutomatica.Deserializar(rd2["Asiento"]?.ToString());
            // An asiento that deserializes to nothing has nothing to reverse, so it is skipped.
            if (a.Count == 0) continue;

            lista.Add(new ReversaTercero(
                Convert.ToInt64(rd2["IdMov"]), rd2["Concepto"]?.ToString() ?? "", a));
        }
        return lista;
    }
    #endregion

    #region ==============================================================Escritura
    /// <summary>Devuelve el identificador de la póliza recién creada (o null si no se pudo).</summary>
    public static int? Registrar(LibroTercero libro, PlanPolizaTerceros plan,
                                 DateTime desde, DateTime hasta, out string motivo,
                                 int? idRazonSocial = null)
    {
        motivo = "";
        // A null plan or one that emits nothing never opens a connection.
        if (plan is null || !plan.Emite)
        {
            motivo = "No hay asiento que registrar.";
            return null;
        }

        var partidas = new List<PolizaLibro.Partida>();
        foreach (var p in plan.Partidas)
            partidas.Add(new PolizaLibro.Partida(p.Cuenta, p.Concepto, p.Cargo, p.Abono));

        bool esCobro  = libro == LibroTercero.Clientes;
        string origen = esCobro ? "LibroClientes" : "LibroProveedores";

        // Period key is year×100 + month, so month 11 adds 11 to year×100 and the values sort in
        // calendar order.
        int ejercicio = hasta.Year * 100 + hasta.Month;

        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();

            try
            {
            // Con razones separadas cada una lleva su propio folio. Sin ellas sigue siendo una sola
            // póliza que cierra por todas.
            string sufijo = idRazonSocial is int rz && RazonesSocialesService.Resolutor(cnn, trx, false).Separa(hasta)
                ? $"-RS{rz}" : "";

            var nuevoId = PolizaLibro.RegistrarEnTrx(cnn, trx,
                esCobro ? "Clientes" : "Proveedores", origen, ejercicio,
                $"{(esCobro ? "CXC" : "CXP")}-{hasta:yyyyMM}{sufijo}",
                $"{(esCobro ? "Cuentas por cobrar" : "Cuentas por pagar")}: movimientos del {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}",
                partidas, out motivo, null, hasta.Date, TipoPoliza.Diario, false, false, idRazonSocial);

            // No id means nothing was recorded. The transaction is rolled back and motivo keeps
            // the reason from RegistrarEnTrx.
            if (nuevoId is null)
            {
                // A failure while rolling back is ignored, so the original outcome is what gets
                // returned.
                try { trx.Rollback(); } catch { /* ya cerrada */ }
                return null;
            }

            // When YaEstaba reports the póliza already existed, no links are written again, which
            // avoids duplicate rows.
            if (esCobro && !PolizaLibro.YaEstaba(motivo) && plan.CobrosAmparados.Count > 0)
            {
                // Los cobros sin póliza propia que este corte deja dentro quedan ligados a ella. La
                // tabla de vínculos se comprueba en el mismo registro: sin ella no se liga nada.
                using var cCobro = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(N'dbo.PolizaDocumentos','U') IS NULL " +
                    "THEN 0 ELSE 1 END", cnn, trx);
                // A cobro is linked only if the table exists inside this same transaction.
                bool hayVinculo = Convert.ToInt32(cCobro.ExecuteScalar()) == 1;

                foreach (var (idMov, importe) in hayVinculo ? plan.CobrosAmparados : Enumerable.Empty<(long,decimal)>())
                {
                    // IdDocumento is stored as int. Larger ids are skipped rather than truncated
                    // by the cast.
                    if (idMov > int.MaxValue) continue;
                    using var c = new SqlCommand(@"
INSERT INTO dbo.PolizaDocumentos (IdPoliza, TipoDocumento, IdDocumento, Folio, Importe, Asiento, Vigente, IdLote)
VALUES (@p, @t, @d, @f, @i, @a, 1, @l);", cnn, trx);
                    c.Parameters.AddWithValue("@p", nuevoId.Value);
                    c.Parameters.AddWithValue("@t", "CobroCliente");
                    c.Parameters.AddWithValue("@d", (int)idMov);
                    // The cobro folio has no -RS suffix, unlike the póliza folio.
                    c.Parameters.AddWithValue("@f", $"CXC-{hasta:yyyyMM}");
                    c.Parameters.AddWithValue("@i", importe);
                    c.Parameters.AddWithValue("@a", DBNull.Value);
                    c.Parameters.AddWithValue("@l", DBNull.Value);
                    c.ExecuteNonQuery();
                }
            }

            // Cada renglón incluido y cada reversa se ligan a la póliza con el asiento con que se
            // registraron, para que el siguiente cierre sepa qué quedó asentado.
            if (!PolizaLibro.YaEstaba(motivo) && (plan.Incluidos.Count > 0 || plan.Revertidos.Count > 0))
            {
                // Sin la columna del asiento en la base este registro no se liga.
                using var cCtx = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(N'dbo.PolizaDocumentos','U') IS NULL OR "
                  + "COL_LENGTH('dbo.PolizaDocumentos','Asiento') IS NULL "
                  + "THEN 0 ELSE 1 END AS L,"
                  + "CASE WHEN COL_LENGTH('dbo.Polizas','IdRazonSocial') IS NULL OR "
                  + "OBJECT_ID(N'dbo.fn_RazonSocialPrincipal') IS NULL "
                  + "THEN 0 ELSE 1 END AS R", cnn, trx);
                using var rCtx = cCtx.ExecuteReader();
                // Only the first column, L, decides this. R is read but not used.
                bool contextoEsquema = rCtx.Read() && rCtx.GetInt32(0) == 1;
                // The reader is closed before the Ligar inserts run on the same connection and
                // transaction.
                rCtx.Close();

                if (contextoEsquema)
                {
                    string folioLiga = $"{(esCobro ? "CXC" : "CXP")}-{hasta:yyyyMM}";

                    void Ligar(string tipoLiga, long idMov, decimal importe,
                               IReadOnlyList<PartidaIngreso> asiento)
                    {
                        // Ids that are zero, negative or above int range are not linked.
                        if (idMov <= 0 || idMov > int.MaxValue) return;
                        using var c = new SqlCommand(@"
INSERT INTO dbo.PolizaDocumentos (IdPoliza, TipoDocumento, IdDocumento, Folio, Importe, Asiento, Vigente, IdLote)
VALUES (@p, @t, @d, @f, @i, @a, 1, @l);", cnn, trx);
                        c.Parameters.AddWithValue("@p", nuevoId.Value);
                        c.Parameters.AddWithValue("@t", tipoLiga);
                        c.Parameters.AddWithValue("@d", (int)idMov);
                        c.Parameters.AddWithValue("@f", folioLiga);
                        c.Parameters.AddWithValue("@i", importe);
                        // The asiento is stored serialized, so the next close can rebuild a
                        // reversal from it.
                        c.Parameters.AddWithValue("@a", ContabilizacionAutomatica.Serializar(asiento));
                        c.Parameters.AddWithValue("@l", DBNull.Value);
                        c.ExecuteNonQuery();
                    }

                    foreach (var (idMov, importe, asiento) in plan.Incluidos)
                        Ligar(PolizaTercerosPlan.LigaRenglon(libro), idMov, importe, asiento);

                    // La reversa se guarda con cargo y abono invertidos respecto del asiento original.
                    foreach (var rv in plan.Revertidos)
                        Ligar(PolizaTercerosPlan.LigaReversa(libro), rv.IdMovimiento,
                              ContabilizacionAutomatica.Importe(rv.Asiento), rv.Asiento.Select(p =>
                              new PartidaIngreso(p.Cuenta, p.Concepto, p.Abono, p.Cargo)).ToList());
                }
            }

            // Nothing is visible to others until this commit. The póliza and all its links land
            // together or not at all.
            trx.Commit();
            return nuevoId;
            }
            catch { try { trx.Rollback(); } catch { /* ya cerrada */ } throw; }
        }
        catch (SqlException ex) when (ex.Number is 2601 or 2627)
        {
            // Índice único: lo mismo se registró por otro lado mientras se consultaba.
            motivo = "Uno de los cobros de este periodo se contabilizó por otro lado mientras tanto " +
                     "(la contabilización automática): no se registró nada para no asentarlo dos " +
                     "veces. Vuelva a consultar.";
            // Unique-index errors 2601 and 2627 reach here after the inner catch rolled everything
            // back, so no partial póliza remains.
            return null;
        }
        catch (Exception ex)
        {
            // Se informa de lo que falló, como las demás pólizas, en vez de abortar.
            motivo = "No se pudo registrar la póliza: " + ex.Message;
            // Other failures are logged with the book and period and reported through motivo
            // instead of being rethrown.
            AppLogger.Error($"[PolizaTercerosService] {origen} {hasta:yyyyMM}: {ex.Message}", ex);
            return null;
        }
    }
    #endregion

    #region Nested Types

    /// <summary>
    /// Plans stay null when reading failed. Aviso then carries the error text.
    /// </summary>
    public sealed class ResultadoTerceros
    {
        public PlanPolizaTerceros? Clientes    { get; init; }
        public PlanPolizaTerceros? Proveedores { get; init; }
        public IReadOnlyList<string> RolesFaltantes { get; init; } = Array.Empty<string>();
        public string Aviso { get; init; } = "";
    }

    #endregion
}
