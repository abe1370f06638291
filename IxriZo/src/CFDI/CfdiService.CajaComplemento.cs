using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Core.Cobranza;
using IxriZo.Helpers;

namespace IxriZo.CFDI
{
    /// <summary>
    /// Registro en la caja de los pagos recibidos con un complemento de pago.
    /// </summary>
    internal sealed partial class CfdiService
    {
        /// <summary>
        /// These values are written to origen_documento and compared against it; renaming them
        /// would make earlier movements look unregistered and they would be entered again.
        /// </summary>
        private const string OrigenCajaComplemento = "ComplementoPago";
        private const string OrigenCajaComplementoHdr = "ComplementoPagoHdr";

        /// <summary>
        /// Mueve en la caja lo que un complemento de pago le entregó al cliente, y devuelve
        /// lo que se movió para que la pantalla le diga qué pasó — o que NO se pudo registrar.
        /// </summary>
        internal static ResultadoCajaComplemento AplicarComplementoEnCaja(int idPagoCfdi)
        {
            var dudas = new List<string>();
            // A non-positive id returns an empty result with the not-registered flag false, so the
            // screen reports nothing moved without an error.
            if (idPagoCfdi <= 0) return new ResultadoCajaComplemento(0, 0, dudas, false);

            var (plan, error, dudasLectura, origen) = PlanearComplementoEnCajaConOrigen(idPagoCfdi);

            if (plan == null)
            {
                dudas.Add("no se pudieron leer los pagos del complemento: " + error);
                return new ResultadoCajaComplemento(0, 0, dudas, false);
            }
            dudas.AddRange(dudasLectura);

            foreach (var om in plan.Omitidos)
            {
                string texto =
                    $"${om.Pago.Monto:N2} ({om.Pago.Moneda}): {ComplementoCajaPlan.DescribirMotivo(om)}";

                // An already-registered payment is expected on a re-apply, so it is only logged at
                // debug level and is not shown to the cashier.
                if (om.Motivo == ComplementoCajaPlan.Motivo.YaRegistrado)
                    AppLogger.Debug(
                        $"[CfdiService.AplicarComplementoEnCaja] Complemento {idPagoCfdi}: {texto}");
                else
                {
                    AppLogger.Warn(
                        $"[CfdiService.AplicarComplementoEnCaja] Complemento {idPagoCfdi}: {texto}");
                    dudas.Add(texto);
                }
            }

            string motivo = MotivoDelMovimiento(idPagoCfdi);
            int movidos = 0;
            decimal totalMovido = 0;
            bool algunoSinRegistrar = false;

            foreach (var m in plan.Movimientos)
            {
                try
                {
                    CajaService.RegistrarMovimientoCaja(
                        "Incremento", m.Importe, motivo,
                        idFormaPago: m.IdFormaPago, idDocumento: m.IdPago,
                        origenDocumento: origen);
                    movidos++;
                    totalMovido += m.Importe;
                }
                catch (InvalidOperationException ex)
                {
                    // Sin caja operativa (no hay turno abierto o la sesión quedó inválida):
                    // el ingreso no quedó en caja y la pantalla tiene que decirlo.
                    algunoSinRegistrar = true;
                    AppLogger.Warn(
                        $"[CfdiService.AplicarComplementoEnCaja] Complemento {idPagoCfdi}: no se pudo registrar " +
                        $"${m.Importe:N2} en la caja. {ex.Message}");
                }
                catch (Exception ex)
                {
                    AppLogger.Error(
                        $"[CfdiService.AplicarComplementoEnCaja] Complemento {idPagoCfdi}: falló el movimiento de " +
                        $"${m.Importe:N2}", ex);
                    dudas.Add($"${m.Importe:N2}: {ex.Message}");
                }
            }

            // The loop does not stop at the first failure: each movement is tried independently,
            // and totalMovido adds only the ones that went in.
            if (movidos > 0)
                AppLogger.Info(
                    $"[CfdiService.AplicarComplementoEnCaja] Complemento {idPagoCfdi}: {movidos} movimiento(s) " +
                    $"de caja por ${totalMovido:N2}.");

            return new ResultadoCajaComplemento(movidos, totalMovido, dudas, algunoSinRegistrar);
        }

        /// <summary>
        /// Planea el aplicado sin tocar nada: sirve a la pantalla para decir de antemano
        /// cuánto se va a mover y por qué formas antes de que el cliente confirme.
        /// </summary>
        internal static (ComplementoCajaPlan.Plan? Plan, string Error, List<string> Dudas)
            PlanearComplementoEnCaja(int idPagoCfdi)
        {
            var (plan, error, dudas, _) = PlanearComplementoEnCajaConOrigen(idPagoCfdi);
            return (plan, error, dudas);
        }

        /// <summary>
        /// Origen must go to RegistrarMovimientoCaja unchanged, because the duplicate check in
        /// LeerPagosDelComplemento looked it up with the same value.
        /// </summary>
        internal static (ComplementoCajaPlan.Plan? Plan, string Error, List<string> Dudas, string Origen)
            PlanearComplementoEnCajaConOrigen(int idPagoCfdi)
        {
            var dudas = new List<string>();
            if (idPagoCfdi <= 0) return (null, "id de complemento inválido", dudas, OrigenCajaComplemento);

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    "PlanearComplementoEnCajaConOrigen");
                var formas = FormaPagoSat.Mapa(cnn);
                string origen;
                var pagos = LeerPagosDelComplemento(
                    idPagoCfdi, formas, cnn, dudas, out origen);
                // The MinValue..MaxValue window puts no date limit on the plan;
                // VentanaDelTurnoAbierto is not used here.
                return (ComplementoCajaPlan.Planear(pagos, DateTime.MinValue, DateTime.MaxValue),
                    string.Empty, dudas, origen);
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    $"[CfdiService.PlanearComplementoEnCaja] No se pudieron leer los pagos del complemento {idPagoCfdi}",
                    ex);
                return (null, ex.Message, dudas, OrigenCajaComplemento);
            }
        }

        /// <summary>
        /// Rango de tiempo del turno operativo abierto: desde el inicio de operación hasta
        /// sin límite. Sin turno abierto (o si no se puede leer) es el día de hoy.
        /// </summary>
        internal static (DateTime Inicio, DateTime Fin) VentanaDelTurnoAbierto()
        {
            DateTime hoy = HorarioSistema.Ahora().Date;

            try
            {
                // Sin turno abierto la ventana es el día completo.
                DateTime? inicio = CajaService.ObtenerFechaHoraInicioOperacion(Program.IdTienda, Program.IdCaja);
                // With no open shift the range is today from midnight to the next midnight, end
                // exclusive; for example, today 00:00 to tomorrow 00:00.
                if (!inicio.HasValue) return (hoy, hoy.AddDays(1));
                return (inicio.Value, DateTime.MaxValue);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CfdiService.VentanaDelTurnoAbierto] " + ex.Message);
                return (hoy, hoy.AddDays(1));
            }
        }

        /// <summary>Serie-Folio — Cliente (factura) para identificar el movimiento de caja en vez del IdDocumento.</summary>
        private static string MotivoDelMovimiento(int idPagoCfdi)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(
                    "MotivoDelMovimiento");
                // Serie y Folio del complemento solo se leen si las columnas existen; el folio
                // se convierte siempre a texto.
                string serieNull = ExisteColumna("PagosCFDI", "Serie") ? "ISNULL(p.Serie,'')" : "''";
                string folioNull = ExisteColumna("PagosCFDI", "Folio")
                    ? "ISNULL(CONVERT(NVARCHAR(30), p.Folio),'')" : "''";
                using var cmd = new SqlCommand($@"
SELECT TOP 1 {serieNull} AS Serie, {folioNull} AS Folio,
       ISNULL(cl.Nombre, '') AS Cliente,
       ISNULL(f.Serie, '') + ISNULL(CONVERT(NVARCHAR(30), f.Folio), '') AS Factura
FROM dbo.PagosCFDI p
LEFT JOIN dbo.Facturas f ON f.IdFactura = p.IdFactura
LEFT JOIN dbo.Clientes cl ON cl.IdCliente = f.IdCliente
WHERE p.IdPagoCFDI = @Id", cnn);
                cmd.Parameters.AddWithValue("@Id", idPagoCfdi);
                using var dr = cmd.ExecuteReader();
                if (!dr.Read()) return "Complemento de pago " + idPagoCfdi;

                string serie = (dr["Serie"]?.ToString() ?? string.Empty).Trim();
                string folio = (dr["Folio"]?.ToString() ?? string.Empty).Trim();
                string cliente = (dr["Cliente"]?.ToString() ?? string.Empty).Trim();
                string fac = (dr["Factura"]?.ToString() ?? string.Empty).Trim();

                // Falls back to the id when there is no folio. For example, serie "A" and folio
                // "15" give "A-15", and serie "A" with an empty folio gives the id.
                string folioLegible = folio.Length > 0
                    ? (serie.Length > 0 ? serie + "-" + folio : folio)
                    : idPagoCfdi.ToString();
                var motivo = "Complemento de pago " + folioLegible;
                if (cliente.Length > 0) motivo += " — " + cliente;
                if (fac.Length > 0) motivo += " (factura " + fac + ")";
                return motivo;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CfdiService.MotivoDelMovimiento] " + ex.Message);
                // Any read failure still returns text, so the movement is never lost just because
                // its label failed.
                return "Complemento de pago " + idPagoCfdi;
            }
        }

        /// <summary>
        /// Lee los pagos de un complemento: primero los del detalle (PagosCFDIPago) y, si no
        /// hay, el de la cabecera (PagosCFDI). Marca los que ya tienen su movimiento de caja.
        /// </summary>
        private static List<ComplementoCajaPlan.PagoRecibido> LeerPagosDelComplemento(
            int idPagoCfdi, Dictionary<string, int> formas, SqlConnection cnn, List<string> dudas,
            out string origen)
        {
            var pagos = new List<ComplementoCajaPlan.PagoRecibido>();
            // Sin la columna IdFormaPago la forma se resuelve por la clave SAT del pago.
            string sqlDetalle = SqlPagosDelComplemento(deDetalle: true,
                conForma: ExisteColumna("PagosCFDIPago", "IdFormaPago"));
            string sqlHeader = SqlPagosDelComplemento(deDetalle: false,
                conForma: ExisteColumna("PagosCFDI", "IdFormaPago"));

            // Cada fila se lee completa antes de consultar si ya está en caja: no se puede
            // ejecutar otro comando en la conexión mientras el lector sigue abierto.
            var filas = new List<(int IdDetalle, DateTime Fecha, string FormaPago, string Moneda,
                                  decimal TipoCambio, decimal Monto, int IdFormaPago)>();
            void Leer(string sql)
            {
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@Id", idPagoCfdi);
                using var dr = cmd.ExecuteReader();
                while (dr.Read())
                    filas.Add((Convert.ToInt32(dr[0]),
                        dr.IsDBNull(1) ? DateTime.MinValue : Convert.ToDateTime(dr[1]),
                        dr[2]?.ToString() ?? string.Empty,
                        dr[3]?.ToString() ?? "MXN",
                        Convert.ToDecimal(dr[4]), Convert.ToDecimal(dr[5]),
                        Convert.ToInt32(dr[6])));
            }

            bool delDetalle = false;
            if (TablaExiste("PagosCFDIPago"))
            {
                Leer(sqlDetalle);
                // Header rows are read only when the detail has none; mixing both would count the
                // same money twice under two different origins.
                delDetalle = filas.Count > 0;
            }
            if (filas.Count == 0) Leer(sqlHeader);
            // Detail rows are keyed by IdPagoCFDIPago and the header by IdPagoCFDI. Because those
            // ids can collide, the origin is what keeps the two apart.
            origen = delDetalle ? OrigenCajaComplemento : OrigenCajaComplementoHdr;

            foreach (var p in filas)
            {
                // A catalog form that is missing or used for customer credit is replaced by the
                // SAT-key lookup; if that key is unknown too, the result is 0.
                int forma = FormaCatalogoValida(p.IdFormaPago) ? p.IdFormaPago
                    : (formas.TryGetValue((p.FormaPago ?? string.Empty).Trim(), out var id) ? id : 0);

                // El origen distingue el ingreso del detalle del de la cabecera.
                var existencia = MovimientoCajaYaExiste(p.IdDetalle, origen, cnn);
                bool yaRegistrado = existencia.Registrado;
                // An indeterminate check still lets the payment through, using the yaRegistrado
                // value returned; only the warning tells the cashier a re-apply would double the
                // money.
                if (existencia.Indeterminada)
                {
                    // No se puede saber si el movimiento ya entró: se le avisa al cajero.
                    dudas.Add(
                        $"${p.Monto:N2}: esta base NO puede ligar el movimiento de caja con su pago " +
                        "(le falta la migración V381: movimientos_caja.id_documento / origen_documento). " +
                        "Sin eso el sistema no puede saber si ese cobro ya entró, así que el complemento va " +
                        "a seguir apareciendo aunque se aplique — y aplicarlo otra vez metería el dinero DOS " +
                        "veces. Corra Configuración → Verificar/Reparar tablas antes de usar esta pantalla.");
                }
                pagos.Add(new ComplementoCajaPlan.PagoRecibido(
                    p.IdDetalle, p.Fecha, p.FormaPago, forma, p.Monto, p.Moneda, p.TipoCambio,
                    yaEnCaja: yaRegistrado));
            }

            return pagos;
        }

        /// <summary>
        /// SELECT de los pagos de un complemento, del detalle (PagosCFDIPago) o de la cabecera
        /// (PagosCFDI). Las columnas salen en el mismo orden en las dos variantes.
        /// </summary>
        private static string SqlPagosDelComplemento(bool deDetalle, bool conForma)
        {
            // Readers access columns by position 0–6, so both variants must keep this exact column
            // order and these types.
            return deDetalle
                ? $@"
SELECT pg.IdPagoCFDIPago, pg.FechaPago, ISNULL(pg.FormaPago,'') AS FormaPago,
       ISNULL(pg.Moneda,'MXN') AS Moneda, ISNULL(pg.TipoCambio,1) AS TipoCambio,
       CONVERT(DECIMAL(18,2), ISNULL(pg.Monto,0)) AS Monto,
       {(conForma ? "ISNULL(pg.IdFormaPago, 0)" : "0")} AS IdFormaPago
FROM dbo.PagosCFDIPago pg
WHERE pg.IdPagoCFDI = @Id
ORDER BY pg.Orden, pg.IdPagoCFDIPago"
                : $@"
SELECT p.IdPagoCFDI, p.FechaPago, ISNULL(p.FormaPago,'') AS FormaPago,
       'MXN' AS Moneda, CONVERT(DECIMAL(18,6),1) AS TipoCambio,
       CONVERT(DECIMAL(18,2), ISNULL(p.Monto,0)) AS Monto,
       {(conForma ? "ISNULL(p.IdFormaPago, 0)" : "0")} AS IdFormaPago
FROM dbo.PagosCFDI p
WHERE p.IdPagoCFDI = @Id";
        }

        /// <summary>
        /// Forma de pago TIENDA de un abono AL CRÉDITO del cliente, según los pagos del
        /// complemento que acreditó el abono. <see cref="Core.Cobranza.ComplementoFormaPago"/>.
        /// </summary>
        internal static int? FormaDelAbonoComplemento(
            SqlConnection cnn, int idPagoCfdi, DateTime? fechaAbono,
            Dictionary<string, int> mapaSat)
        {
            if (idPagoCfdi <= 0) return null;

            var pagos = new List<ComplementoFormaPago.PagoDelComplemento>();
            void Leer(string sql)
            {
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@Id", idPagoCfdi);
                using var dr = cmd.ExecuteReader();
                while (dr.Read())
                    pagos.Add(new ComplementoFormaPago.PagoDelComplemento(
                        dr.IsDBNull(1) ? (DateTime?)null : Convert.ToDateTime(dr[1]),
                        Convert.ToInt32(dr[6]),
                        dr[2]?.ToString() ?? string.Empty));
            }

            // Misma precedencia que LeerPagosDelComplemento: el detalle manda cuando tiene filas.
            if (TablaExiste("PagosCFDIPago"))
                Leer(SqlPagosDelComplemento(deDetalle: true,
                    conForma: ExisteColumna("PagosCFDIPago", "IdFormaPago")));
            if (pagos.Count == 0)
                Leer(SqlPagosDelComplemento(deDetalle: false,
                    conForma: ExisteColumna("PagosCFDI", "IdFormaPago")));

            // Only the date, the store form id and the SAT key are passed on; amounts and currency
            // are not used to choose the form.
            return ComplementoFormaPago.DeAbono(pagos, fechaAbono,
                idf => FormaCatalogoValida(idf), mapaSat);
        }

        /// <summary>
        /// IdFormaPago válido del catálogo tienda: existe y no es de crédito a clientes.
        /// Si no lo es, la forma se busca por su clave SAT.
        /// </summary>
        private static bool FormaCatalogoValida(int idFormaPago)
        {
            if (idFormaPago <= 0) return false;
            var f = FormasPagoFlags.De(idFormaPago);
            // An id that is not in the catalog returns false, just as a credit form does.
            return f != null && !f.CreditoClientes;
        }

        /// <summary>
        /// ¿Ya se registró el movimiento de caja de este pago?
        /// </summary>
        /// <returns>
        /// <c>Registrado</c> dice si ya existe el movimiento e <c>Indeterminada</c> si esa
        /// respuesta no es confiable: sin las columnas de enlace o si la consulta falla.
        /// Si la consulta falla se asume que ya estaba registrado.
        /// </returns>
        private static (bool Registrado, bool Indeterminada) MovimientoCajaYaExiste(
            int idDocumento, string origen, SqlConnection cnn)
        {
            try
            {
                // Without the link columns the answer is "not registered, indeterminate", so the
                // payment is planned and flagged rather than silently skipped.
                if (!ExisteColumna("movimientos_caja", "id_documento")
                    || !ExisteColumna("movimientos_caja", "origen_documento"))
                    return (false, true);

                using var cmd = new SqlCommand(@"
SELECT COUNT(1) FROM dbo.movimientos_caja
WHERE id_documento = @doc AND origen_documento = @org", cnn);
                cmd.Parameters.AddWithValue("@doc", idDocumento);
                cmd.Parameters.AddWithValue("@org", origen);
                return (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0, false);
            }
            catch (Exception ex)
            {
                AppLogger.Warn(
                    $"[CfdiService.MovimientoCajaYaExiste] No se pudo comprobar el pago {idDocumento}; " +
                    "se asume que YA estaba registrado para no duplicar el ingreso.", ex);
                // On error the code assumes the movement is already registered, so the payment is
                // skipped; a missed deposit is preferred over a duplicated one.
                return (true, true);
            }
        }
    }
}
