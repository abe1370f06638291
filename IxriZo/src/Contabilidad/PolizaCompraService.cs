/*
 * Turns the purchases of a date range into expense (Egresos) journal entries. Sondear checks which
 * purchase tables and optional tax columns exist. Leer uses that result to pick its SQL, groups
 * detail rows by purchase id and attaches them to each header row. Preparar maps catalog roles to
 * accounts, notes missing roles and runs every purchase through PolizaCompraPlan.Calcular.
 * Registrar and RegistrarTodas then post the plans that emit an entry to the ledger, opening extra
 * connections to resolve the legal entity and the store.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using ACtx = IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Compras que entraron al inventario se vuelven póliza de Egresos.
    ///
    /// La póliza de Ingresos toma lo VENDIDO y aquí se toma lo COMPRADO.
    /// Se considera también la importación: el IVA de importación y el
    /// pedimento viajan con cada compra. La lógica vive en
    /// PolizaCompraPlan; aquí solo se lee SQL.
    /// </summary>
    public static class PolizaCompraService
    {
        /// <summary>
        /// The probe counts as available only when both Compras and DetalleCompras exist; the
        /// optional-column flags are discarded here.
        /// </summary>
        internal static IxriZo.Helpers.ResultadoSonda SondearEsquema()
            => IxriZo.Helpers.SondaEsquema.Preguntar(nameof(PolizaCompraService),
                cnn => { Sondear(cnn, out var hay); return hay; });

        public static bool EsquemaDisponible() => SondearEsquema().Disponible;

        /// <summary>
        /// Qué tablas y columnas opcionales hay en la base.
        /// </summary>
        public static ACtx.PolizaCompraSql.Opcionales Sondear(SqlConnection cnn, out bool hayTablas)
        {
            hayTablas = false;
            // Each column is 1 when its table or column exists. The reader reads them by position,
            // so their order must stay: Compras.Ieps, DetalleCompras.Ieps, Proveedores, Compras,
            // DetalleCompras, Compras.IvaImportacion.
            using var cmd = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.Compras','Ieps')        IS NULL THEN 0 ELSE 1 END AS E,
       CASE WHEN COL_LENGTH('dbo.DetalleCompras','Ieps') IS NULL THEN 0 ELSE 1 END AS D,
       CASE WHEN OBJECT_ID('dbo.Proveedores','U')        IS NULL THEN 0 ELSE 1 END AS P,
       CASE WHEN OBJECT_ID('dbo.Compras','U')            IS NULL THEN 0 ELSE 1 END AS C,
       CASE WHEN OBJECT_ID('dbo.DetalleCompras','U')     IS NULL THEN 0 ELSE 1 END AS T,
       CASE WHEN COL_LENGTH('dbo.Compras','IvaImportacion') IS NULL THEN 0 ELSE 1 END AS I", cnn);
            using var r = cmd.ExecuteReader();
            // With no row, the result is the default Opcionales and hayTablas stays false.
            if (!r.Read()) return default;
            // Positions 3 and 4 are the two required tables. The optional flags only change the
            // SQL text that PolizaCompraSql builds.
            hayTablas = r.GetInt32(3) == 1 && r.GetInt32(4) == 1;
            // Positions 0, 1, 2 and 5 become the optional flags; positions 3 and 4 were used for
            // hayTablas.
            return new ACtx.PolizaCompraSql.Opcionales(r.GetInt32(0) == 1, r.GetInt32(1) == 1, r.GetInt32(2) == 1, r.GetInt32(5) == 1);
        }

        /// <summary>
        /// Compras del periodo, con sus partidas de impuestos. Las canceladas
        /// también se leen y se le pasan al plan.
        /// </summary>
        public static List<ACtx.CompraParaAsentar> Leer(SqlConnection cnn, DateTime desde, DateTime hasta)
        {
            var salida = new List<ACtx.CompraParaAsentar>();
            // Leer probes again on the caller's connection, so it also works when called outside
            // Preparar.
            var op = Sondear(cnn, out var hayTablas);
            if (!hayTablas) return salida;

            // Detail rows are read first, keyed by purchase id, so each header row can pick up its
            // lines in a single pass.
            var partidas = new Dictionary<int, List<ACtx.LineaCompra>>();
            using (var cmd = new SqlCommand(ACtx.PolizaCompraSql.Detalle(op), cnn))
            {
                // Only the date part of each bound is sent. Whether the bounds are inclusive is
                // decided by the SQL from PolizaCompraSql.
                cmd.Parameters.Add("@desde", SqlDbType.Date).Value = desde.Date;
                cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = hasta.Date;
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // Convert throws on a DBNull value, so a NULL in any of these columns aborts
                    // the whole read. Preparar then reports it as a notice.
                    int idc = Convert.ToInt32(r["IdCompra"]);
                    if (!partidas.TryGetValue(idc, out var lineas))
                        partidas[idc] = lineas = new List<ACtx.LineaCompra>();
                    lineas.Add(new ACtx.LineaCompra(
                        Convert.ToInt32(r["IdArticulo"]),
                        Convert.ToDecimal(r["Subtotal"]),
                        Convert.ToDecimal(r["Iva"]),
                        Convert.ToDecimal(r["Ieps"]),
                        Convert.ToDecimal(r["Total"])));
                }
            }

            using (var cmd = new SqlCommand(ACtx.PolizaCompraSql.Encabezados(op), cnn))
            {
                cmd.Parameters.Add("@desde", SqlDbType.Date).Value = desde.Date;
                cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = hasta.Date;
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    int idc = Convert.ToInt32(r["IdCompra"]);
                    // A purchase without detail rows is still returned, with an empty line list.
                    var lineas = partidas.TryGetValue(idc, out var l) ? (IReadOnlyList<ACtx.LineaCompra>)l : Array.Empty<ACtx.LineaCompra>();
                    salida.Add(new ACtx.CompraParaAsentar(
                        idc,
                        r["Folio"]?.ToString() ?? "",
                        Convert.ToDateTime(r["Fecha"]),
                        r["Proveedor"]?.ToString() ?? "",
                        Convert.ToDecimal(r["Subtotal"]),
                        Convert.ToDecimal(r["Impuestos"]),
                        Convert.ToDecimal(r["Total"]),
                        Convert.ToBoolean(r["Cancelada"]),
                        lineas,
                        Convert.ToDecimal(r["IvaImportacion"]),
                        Convert.ToDecimal(r["ImpuestosImportacion"]),
                        r["Pedimento"] == DBNull.Value ? null : r["Pedimento"]?.ToString()));
                }
            }
            return salida;
        }

        /// <summary>
        /// Cuentas que el plan necesita. Se leen por ROL y no por número.
        /// </summary>
        public static ACtx.CuentasCompra CuentasDesdeCatalogo(Dictionary<string, string> porRol)
        {
            // A missing role and a blank account number are treated alike and both give null.
            string Rol(string rol) => porRol.TryGetValue(rol, out var n) && !string.IsNullOrWhiteSpace(n) ? n : null;
            return new ACtx.CuentasCompra(
                Rol("INVENTARIOS") ?? "",
                Rol("PROVEEDORES") ?? "",
                Rol("IVA_ACREDITABLE"),
                Rol("IEPS_ACREDITABLE"),
                Rol("IVA_PENDIENTE_ACREDITAR"),
                Rol("IVA_ACREDITABLE_IMPORTACION"),
                Rol("BANCOS"));
        }

        /// <summary>
        /// The derived properties re-evaluate Compras on every access. A purchase falls under
        /// Emitibles or Descartadas depending only on Plan.Emite.
        /// </summary>
        public sealed class ResultadoCompras
        {
            public IReadOnlyList<CompraConPlan> Compras { get; init; } = Array.Empty<CompraConPlan>();
            /// <summary>Roles que pide el plan y el catálogo no tiene asignados.</summary>
            public IReadOnlyList<string> RolesFaltantes { get; init; } = Array.Empty<string>();
            public string Aviso { get; init; } = "";

            public IEnumerable<CompraConPlan> Emitibles => Compras.Where(x => x.Plan.Emite);
            public IEnumerable<CompraConPlan> Descartadas => Compras.Where(x => !x.Plan.Emite);
            public decimal TotalAsiento => Emitibles.Sum(x => x.Plan.TotalCargos);
            public decimal IvaPendiente => Emitibles.Sum(x => x.Plan.IvaPendiente);
        }

        public readonly record struct CompraConPlan(ACtx.CompraParaAsentar Compra, ACtx.PlanPolizaCompra Plan);

        /// <summary>
        /// Any exception from the connection, the role read, Leer or the plans is logged and
        /// returned as an Aviso with no purchases. Callers never receive the exception.
        /// </summary>
        public static ResultadoCompras Preparar(DateTime desde, DateTime hasta)
        {
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(nameof(Preparar));
                var sondeo = Sondear(cnn, out var hayTablas);
                if (!hayTablas)
                    return new ResultadoCompras { Aviso =
                        "Esta base no tiene el módulo de compras, así que no hay de dónde sacar la póliza de lo comprado." };

                var porRolLeido = PolizaPeriodoService.LeerCuentasPorRol(cnn);
                var ctas = CuentasDesdeCatalogo(porRolLeido);

                var faltan = new List<string>();
                if (string.IsNullOrWhiteSpace(ctas.Inventarios)) faltan.Add("INVENTARIOS");
                if (string.IsNullOrWhiteSpace(ctas.Proveedores)) faltan.Add("PROVEEDORES");
                // The pending-VAT role is reported missing only when both it and the plain
                // creditable VAT account are blank; either one is enough.
                if (string.IsNullOrWhiteSpace(ctas.IvaPendienteAcreditar)
                    && string.IsNullOrWhiteSpace(ctas.IvaAcreditable))
                    faltan.Add("IVA_PENDIENTE_ACREDITAR");

                // Plans are computed even when roles are missing. Sorting by date and then by id
                // gives a fixed order for purchases on the same day.
                var compras = Leer(cnn, desde, hasta)
                    .OrderBy(x => x.Fecha).ThenBy(x => x.IdCompra)
                    .Select(x => new CompraConPlan(x, ACtx.PolizaCompraPlan.Calcular(x, ctas)))
                    .ToList();

                string aviso = "";
                // The missing-accounts notice takes priority. For example, with INVENTARIOS
                // unassigned and zero purchases, only the missing-account text is shown.
                if (faltan.Count > 0)
                    aviso = "Falta capturar la cuenta de: " + string.Join(", ", faltan)
                          + ". Se asigna en Contabilidad → Catálogo de cuentas, en la columna «Rol».";
                else if (compras.Count == 0)
                    aviso = $"No hay compras capturadas entre el {desde:dd/MM/yyyy} y el {hasta:dd/MM/yyyy}, "
                          + "así que no hay nada que asentar.";

                return new ResultadoCompras { Compras = compras, RolesFaltantes = faltan, Aviso = aviso };
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Error("[PolizaCompraService] " + ex.Message, ex);
                return new ResultadoCompras { Aviso = "No se pudieron leer las compras del periodo.\n" + ex.Message };
            }
        }

        /// <summary>
        /// Asienta una compra en el libro de Compras. Idempotente por el
        /// origen (tipo + IdOrigen), como las ventas: rehacer una compra ya
        /// registrada no duplica su póliza.
        /// </summary>
        public static int? Registrar(CompraConPlan compra, out string motivo,
                                     RazonSocialDeDocumentos razones = null)
        {
            motivo = "";
            var plan = compra.Plan;
            // A null plan, or one that emits nothing, returns null with the plan's reason or a
            // generic text.
            if (plan is null || !plan.Emite) { motivo = plan?.Motivo ?? "No hay asiento que registrar."; return null; }

            // La razón social de la compra; si no se resuelve, no se asienta.
            var resR = RazonDeCompra(plan.IdCompra, plan.Fecha, razones);
            // When razones is not supplied, RazonDeCompra reads the mapping again on its own
            // connection for this single call.
            if (!resR.Resuelta) { motivo = resR.Error; return null; }

            var lineas = plan.Partidas.Select(p => new IxriZo.Contabilidad.PolizaLibro.Partida(
                p.Cuenta, p.Concepto, p.Cargo, p.Abono)).ToList();

            // The placeholder name is used only in the concept text. A blank folio becomes "CMP-"
            // plus the id, for example "CMP-42".
            var proveedor = string.IsNullOrWhiteSpace(compra.Compra.Proveedor) ? "proveedor sin nombre" : compra.Compra.Proveedor;
            // PolizaLibro.Registrar sets motivo through its out parameter. RegistrarTodas uses
            // that text to tell a new entry from one that already existed.
            return IxriZo.Contabilidad.PolizaLibro.Registrar(
                modulo: "Compras",
                origen: "Compra",
                idDocumento: plan.IdCompra,
                folio: string.IsNullOrWhiteSpace(plan.Folio) ? $"CMP-{plan.IdCompra}" : plan.Folio,
                concepto: $"Compra {plan.Folio} — {proveedor}",
                partidas: lineas,
                motivo: out motivo,
                idTienda: TiendaDeCompra(plan.IdCompra),
                // La póliza se fecha con la compra.
                fecha: plan.Fecha.Date,
                tipo: ACtx.TipoPoliza.Egresos,
                // El emisor de la póliza es el de la compra, siempre como parámetro.
                idRazonSocial: resR.IdRazonSocial);
        }

        /// <summary>La tienda de la compra, o nulo si el esquema no tiene
        /// columna de tienda.</summary>
        private static int? TiendaDeCompra(int idCompra)
        {
            // Each lookup opens its own connection, separate from the caller's.
            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(nameof(TiendaDeCompra));
            // The SELECT runs through sp_executesql so that the batch still compiles on databases
            // where Compras has no IdTienda column.
            using var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.Compras','IdTienda') IS NOT NULL
    EXEC sp_executesql N'SELECT IdTienda FROM dbo.Compras WHERE IdCompra = @c', N'@c INT', @c = @c;
ELSE SELECT CAST(NULL AS INT);", cn);
            cmd.Parameters.AddWithValue("@c", idCompra);
            var v = cmd.ExecuteScalar();
            // ExecuteScalar gives null when there is no row and DBNull for a NULL store; both
            // become a null store.
            return v is null or DBNull ? (int?)null : Convert.ToInt32(v);
        }

        /// <summary>La razón social que corresponde a la compra.</summary>
        internal static ACtx.ResolucionRazonSocial RazonDeCompra(int idCompra, DateTime fecha,
            RazonSocialDeDocumentos razones = null)
        {
            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(nameof(RazonDeCompra));
            // The document-to-entity mapping is loaded here only when the caller passed none.
            razones ??= RazonSocialDeDocumentos.Leer(cn);
            return razones.DeCompra(cn, idCompra, null, fecha);
        }

        /// <summary>Registra las compras que se reconocen y reporta las que no se pudieron asentar.</summary>
        public static (int asentadas, int yaEstaban, List<string> porAsentar) RegistrarTodas(IEnumerable<CompraConPlan> compras)
        {
            int hechas = 0, ya = 0;
            var pendientes = new List<string>();
            // A null sequence is treated as empty, which returns (0, 0, empty list).
            foreach (var c in compras ?? Array.Empty<CompraConPlan>())
            {
                // Las que no se reconocen no se mandan a registrar.
                if (!c.Plan.Emite) continue;
                // Registrar gets no razones here, so each purchase reloads the mapping.
                var id = Registrar(c, out var motivo);
                // A failed purchase is listed with its folio and reason, and the loop moves on to
                // the next one.
                if (id is null) { pendientes.Add($"Compra {c.Plan.Folio}: {motivo}"); continue; }
                // A non-null id counts as already posted or newly posted, decided only by the
                // motivo text.
                if (PolizaLibro.YaEstaba(motivo)) ya++; else hechas++;
            }
            return (hechas, ya, pendientes);
        }
    }
}
