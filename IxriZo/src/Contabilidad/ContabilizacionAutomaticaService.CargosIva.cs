/*
 * Posts journal entries for charges that carry IVA, either for customers or for suppliers
 * depending on libro, and posts the reversal of such entries once the charge has been deactivated.
 * CargosConIva reads every charge in the date range in a single query. For each active row not yet
 * posted, it resolves the store's accounts, builds a plan and resolves the document's legal
 * entity. It then either reports the row as pending or registers it. CargosConIvaCancelados
 * inverts the entry that was stored for each row its query returns and registers that reversal.
 * Both methods return silently when dbo.CargosTerceroIva is absent, and both report each outcome
 * as a row in r.Renglones.
 */
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

public static partial class ContabilizacionAutomaticaService
{
    public const string RecursoCandado = "IxriZo.ContabilizacionAutomatica";

    // ---------------------------------------------------------------------
    //  OTROS CARGOS Y NOTAS DE DÉBITO CON IVA. Mismo para el cliente y el
    //  proveedor.
    // ---------------------------------------------------------------------

    // Los cargos se leen UNA sola vez, antes de que el libro se mueva.
    private static void CargosConIva(DateTime desde, DateTime hasta, bool escribir,
        Resultado r, RazonSocialDeDocumentos rc, LibroTercero libro)
    {
        // libro selects the side: the query's @t value, the account roles, the concept wording and
        // the summary folio.
        var cliente = libro == LibroTercero.Cliente;
        var tipoPlan = cliente ? "CargoClienteIva" : "CargoProveedorIva";

        // Holds account roles per store for the whole run, so each store is read once. A null
        // store is stored under key 0, so it shares an entry with a store whose id is 0.
        var cache = new Dictionary<int, Dictionary<string, string>>();
        // One connection serves the table check, the charge query and every RolesDe lookup, and it
        // is disposed when the method ends.
        using var cnn = SqlConnectionFactory.OpenNew("CargosConIva");

        Dictionary<string, string> RolesDe(int? tienda)
        {
            var clave = tienda ?? 0;
            if (cache.TryGetValue(clave, out var ya)) return ya;

            var roles = PolizaPeriodoService.LeerCuentasDeTienda(cnn, null, tienda, out var avisos);
            // Warnings are added only when not already present, so several stores reporting the
            // same warning produce it once.
            foreach (var a in avisos)
                if (!r.Avisos.Contains(a)) r.Avisos.Add(a);
            cache[clave] = roles;
            return roles;
        }

        // Por si en esta base aún no se corre la migración (o se instala una
        // versión anterior a ella): sin la tabla no se toca nada —y no se
        // avisa de más—.
        using (var existe = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(N'dbo.CargosTerceroIva', N'U') IS NULL THEN 0 ELSE 1 END", cnn))
        if (Convert.ToInt32(existe.ExecuteScalar() ?? 0) == 0) return;

        // Ya marks rows already posted, which are only counted. Activo marks rows that may be
        // posted.
        var filas = new List<(CargoTerceroIva Cargo, bool Activo, bool Ya,
            int? Tienda, int? IdRazonSocial)>();
        using (var cmd = new SqlCommand(CargoTerceroIvaSql.Cargos(libro), cnn))
        {
            // Allows 120 seconds, since the range may cover many charges.
            cmd.CommandTimeout = 120;
            cmd.Parameters.AddWithValue("@t", tipoPlan);
            Rango(cmd, desde, hasta);
            using (var dr = cmd.ExecuteReader())
                while (dr.Read())
                    filas.Add((
                        new CargoTerceroIva(
                            Convert.ToInt64(dr["IdMov"]),
                            libro,
                            Convert.ToDateTime(dr["Fecha"]),
                            Convert.ToDecimal(dr["Monto"]),
                            Convert.ToDecimal(dr["Tasa"]),
                            Convert.ToDecimal(dr["Base"]),
                            Convert.ToDecimal(dr["Iva"]),
                            dr["Tercero"]?.ToString() ?? "",
                            dr["Referencia"]?.ToString()),
                        Convert.ToBoolean(dr["Activo"]),
                        Convert.ToBoolean(dr["Ya"]),
                        Int(dr["IdTienda"]),
                        Int(dr["IdCaja"])));
        }
        // With no rows, not even the summary row is added.
        if (filas.Count == 0) return;

        var ya = 0;
        foreach (var f in filas)
        {
            var c = f.Cargo;
            // Checked before Activo, so an inactive row that is already posted still counts toward
            // the summary.
            if (f.Ya) { ya++; continue; }
            if (!f.Activo) continue;

            // Demasiado grande para el libro: se avisa y se captura a mano.
            var folio = PolizaCargoTerceroIvaPlan.Folio(libro, c.IdMovimiento);
            // The ledger stores an int id, so a movement above int.MaxValue (2,147,483,647)
            // becomes a Failed row with a null id. The folio, computed from the long id, still
            // identifies it.
            if (c.IdMovimiento > int.MaxValue)
            {
                r.Renglones.Add(new RenglonLote(tipoPlan, null, folio,
                    c.Fecha.Date, c.Monto, ResultadoRenglon.Fallido,
                    "El número del renglón no cabe en el libro de pólizas; capture su póliza a mano.",
                    Documentos: 1, IdTienda: f.Tienda));
                continue;
            }
            var idc = (int)c.IdMovimiento;

            var roles = RolesDe(f.Tienda);
            // Customer side: CLIENTES, then OTROS_CARGOS_CLIENTES falling back to OTROS_CARGOS,
            // then the IVA role chosen by the charge's rate. Supplier side: the same fallback
            // pattern, but with IVA_PENDIENTE_ACREDITAR used for every rate.
            var cuentas = cliente
                ? new CuentasCargoIva(Cuenta(roles, "CLIENTES"),
                    Cuenta(roles, "OTROS_CARGOS_CLIENTES") ?? Cuenta(roles, "OTROS_CARGOS"),
                    Cuenta(roles, RolesCuenta.IvaNoCobrado(c.Tasa)))
                // Rol propio: no cae en la "Otro cargo" de cliente.
                : new CuentasCargoIva(Cuenta(roles, "PROVEEDORES"),
                    Cuenta(roles, "OTROS_CARGOS_PROVEEDORES") ?? Cuenta(roles, "OTROS_CARGOS"),
                    Cuenta(roles, "IVA_PENDIENTE_ACREDITAR"));

            var (plan, error) = PolizaCargoTerceroIvaPlan.Construir(c, cuentas);
            // An empty plan means the accounts or amounts could not be used, and the returned
            // error becomes the row's text.
            if (plan.Count == 0)
            {
                r.Renglones.Add(new RenglonLote(tipoPlan, idc, folio, c.Fecha.Date, c.Monto,
                    ResultadoRenglon.Fallido, error, Documentos: 1, IdTienda: f.Tienda));
                continue;
            }

            // Documento: la razón social del documento que generó el cargo.
            var rs = rc.Rs.DeDocumento(f.IdRazonSocial, null, f.Tienda, c.Fecha);
            // Warnings from the entity lookup are recorded even when it resolves.
            RazonSocialDeDocumentos.Avisar(r.Avisos, rs);
            if (!rs.Resuelta)
            {
                r.Renglones.Add(new RenglonLote(tipoPlan, idc, folio, c.Fecha.Date, c.Monto,
                    ResultadoRenglon.Fallido, rs.Error, Documentos: 1, IdTienda: f.Tienda));
                continue;
            }

            // For a customer with a blank Tercero and a blank Referencia, this gives "Otro cargo
            // con IVA a cliente al " followed by the rate label. A Referencia of "F-12" would add
            // " (F-12)".
            var concepto = (cliente
                    ? "Otro cargo con IVA a " : "Nota de débito con IVA de ")
                + (string.IsNullOrWhiteSpace(c.Tercero)
                    ? (cliente ? "cliente" : "proveedor") : c.Tercero.Trim())
                + " al " + CargosIvaService.Rotulo(c.Tasa)
                + (string.IsNullOrWhiteSpace(c.Referencia)
                    ? "" : " (" + c.Referencia.Trim() + ")");

            // Preview mode writes nothing and lists the row as PorContabilizar with its concept.
            if (!escribir)
            {
                r.Renglones.Add(new RenglonLote(tipoPlan, idc, folio, c.Fecha.Date, c.Monto,
                    ResultadoRenglon.PorContabilizar, concepto, Documentos: 1, IdTienda: f.Tienda));
                continue;
            }

            // The stored concept gets the legal-entity suffix from rc.EnConcepto. y carries the
            // ledger's message, which becomes the row text when no id comes back. When YaEstaba(y)
            // holds, the row is reported as already present.
            var id = RegistrarDocumento(cliente ? "Clientes" : "Proveedores",
                cliente ? "CargoClienteIva" : "CargoProveedorIva", idc,
                folio, concepto + rc.EnConcepto(rs.IdRazonSocial, c.Fecha),
                plan, c.Fecha.Date, f.Tienda, TipoPoliza.Diario, tipoPlan, r.IdLote,
                out var y, idRazonSocial: rs.IdRazonSocial);
            r.Renglones.Add(new RenglonLote(tipoPlan, idc, folio, c.Fecha.Date, c.Monto,
                id == null ? ResultadoRenglon.Fallido
                    : PolizaLibro.YaEstaba(y) ? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado,
                id == null ? y : concepto, id, Documentos: 1, IdTienda: f.Tienda));
        }

        // A single summary row stands for every skipped posted charge. For example, 3 such rows
        // give "3 cargo(s) con IVA ya contabilizado(s).", dated hasta, with amount 0 and
        // Documentos 3.
        if (ya > 0)
            r.Renglones.Add(new RenglonLote(tipoPlan, null,
                cliente ? "CGC" : "CGP", hasta, 0m, ResultadoRenglon.YaEstaba,
                ya + " cargo(s) con IVA ya contabilizado(s).", Documentos: ya));
    }

    // ---------------------------------------------------------------------
    //  CANCELACIÓN DE UN CARGO CON IVA YA CONTABILIZADO. Al cancelarlo se
    //  registra la reversa de lo que se asentó, fechada no antes de la
    //  cancelación.
    // ---------------------------------------------------------------------
    private static void CargosConIvaCancelados(bool escribir, Resultado r, RazonSocialDeDocumentos rc,
        LibroTercero libro)
    {
        var t = libro == LibroTercero.Cliente;
        var tipo = libro == LibroTercero.Cliente ? "CargoClienteIva" : "CargoProveedorIva";
        var menu = t ? "Clientes" : "Proveedores";
        // otro is both the @o query value and the document type under which the reversal is
        // registered.
        var otro = t ? "CancelacionCargoClienteIva" : "CancelacionCargoProveedorIva";

        using var cnn = SqlConnectionFactory.OpenNew("CargosConIvaCancelados");
        using (var existe = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(N'dbo.CargosTerceroIva', N'U') IS NULL THEN 0 ELSE 1 END", cnn))
        if (Convert.ToInt32(existe.ExecuteScalar() ?? 0) == 0) return;

        // Por cargo: su folio y su razón social, el asiento con que se
        // asentó y la fecha.
        var lista = new List<(int IdMov, string Folio, string Asiento, DateTime Fecha, decimal Importe, int? Tienda, int? IdRazonSocial)>();
        using (var cmd = new SqlCommand(CargoTerceroIvaSql.CanceladosPorRevertir(libro), cnn))
        {
            cmd.Parameters.AddWithValue("@t", tipo);
            cmd.Parameters.AddWithValue("@m", menu);
            cmd.Parameters.AddWithValue("@o", otro);
            using var dr = cmd.ExecuteReader();
            // A DBNull Asiento becomes an empty string, which reaches the check below.
            while (dr.Read())
                lista.Add((
                    Convert.ToInt32(dr["IdMov"]),
                    dr["Folio"]?.ToString() ?? "",
                    dr["Asiento"] != DBNull.Value ? dr["Asiento"].ToString() ?? "" : "",
                    Convert.ToDateTime(dr["Fecha"]),
                    Convert.ToDecimal(dr["Importe"]),
                    Int(dr["IdTienda"]),
                    Int(dr["IdRazonSocial"])));
        }

        foreach (var x in lista)
        {
            // Se invierte lo que SE ASENTÓ y nada más: no se recalcula.
            var al = ContabilizacionAutomatica.Invertir(ContabilizacionAutomatica.Deserializar(x.Asiento));
            // Only the stored entry is inverted. If it is empty or does not balance, the row fails
            // with a request for a manual counter-entry rather than a guessed reversal.
            if (al.Count == 0 || !ContabilizacionAutomatica.Cuadra(al))
            {
                r.Renglones.Add(new RenglonLote(tipo, x.IdMov, x.Folio, x.Fecha, x.Importe,
                    ResultadoRenglon.Fallido,
                    "El cargo se desactivó y no se pudo leer el asiento que se guardó al contabilizarlo: no se revierte a ciegas. Capture el contra-asiento a mano.",
                    Documentos: 1, IdTienda: x.Tienda));
                continue;
            }

            // La fecha es la de hoy, o la de la cancelación si es posterior.
            var fSis = HorarioSistema.Ahora().Date;
            // The later of the system date and the cancellation date wins. If the system date is
            // day 5 and the cancellation is on day 8, the reversal is dated day 8.
            var f = fSis > x.Fecha.Date ? fSis : x.Fecha.Date;
            var con = "Cancelación de " + x.Folio + " (el cargo se desactivó)";

            // Preview reports the reversal with its computed date, without writing it.
            if (!escribir)
            {
                r.Renglones.Add(new RenglonLote(tipo, x.IdMov, x.Folio, f, x.Importe,
                    ResultadoRenglon.PorContabilizar, con + ": se invierte lo que se asentó.", Documentos: 1, IdTienda: x.Tienda));
                continue;
            }

            // Registered directly in the ledger under folio "CAN-" plus the original folio, using
            // the inverted lines as partidas and keeping the original legal entity. The outcome
            // mapping matches the posting path.
            var idp = PolizaLibro.Registrar(menu, otro, x.IdMov, "CAN-" + x.Folio, con,
                al.Select(z => new PolizaLibro.Partida(z.Cuenta, z.Concepto, z.Cargo, z.Abono)).ToList(),
                out var yp, x.Tienda, f, TipoPoliza.Diario, idRazonSocial: x.IdRazonSocial);
            r.Renglones.Add(new RenglonLote(tipo, x.IdMov, x.Folio, f, x.Importe,
                idp == null ? ResultadoRenglon.Fallido
                    : PolizaLibro.YaEstaba(yp) ? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado,
                idp == null ? yp : con, idp, Documentos: 1, IdTienda: x.Tienda));
        }
    }
}
