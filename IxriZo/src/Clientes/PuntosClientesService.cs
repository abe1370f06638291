using Microsoft.Data.SqlClient;
using IxriZo.Core.Clientes;
using IxriZo.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace IxriZo.Clientes
{
    /// <summary>
    /// Programa de puntos de clientes.
    ///
    /// Modelo:
    ///   - El saldo del cliente vive en dbo.Clientes.PuntosAcumulados.
    ///   - Cada movimiento queda en dbo.PuntosClientes (Acumulacion, Canje, Ajuste, Reversa,
    ///     Expiracion). El signo de los puntos dice si sumó o restó.
    ///   - La parametrización vive en la configuración: PUNTOS_PESOS_POR_PUNTO (pesos para ganar un
    ///     punto), PUNTOS_VALOR_CANJE (pesos que vale un punto al canjear), PUNTOS_MINIMO_CANJE
    ///     (mínimo para aceptar un canje) y PUNTOS_EXCLUIR_ESPECIALES (excluye al público en general).
    ///
    /// Todo es inerte mientras Habilitado() sea falso, que lo es por defecto.
    /// </summary>
    public static class PuntosClientesService
    {
        // ------------------------------------------------------------------ configuración

        public const string KEY_HABILITADO         = "PUNTOS_HABILITADO";
        public const string KEY_PESOS_POR_PUNTO    = "PUNTOS_PESOS_POR_PUNTO";
        public const string KEY_VALOR_CANJE        = "PUNTOS_VALOR_CANJE";
        public const string KEY_MINIMO_CANJE       = "PUNTOS_MINIMO_CANJE";
        public const string KEY_EXCLUIR_ESPECIALES = "PUNTOS_EXCLUIR_ESPECIALES";
        public const string KEY_DIAS_VIGENCIA          = "PUNTOS_DIAS_VIGENCIA";

        // Resultado de AlgunaVigenciaActiva, guardado un minuto.
        private static (bool Hay, long Vence) _algunaVigencia;

        public const string KEY_EXCLUIR_CREDITO      = "PUNTOS_EXCLUIR_CREDITO";
        public const string KEY_EXCLUIR_CON_DESCUENTO = "PUNTOS_EXCLUIR_CON_DESCUENTO";

        /// <summary>
        /// Prefijo de la referencia de los renglones que regresan al cliente puntos canjeados en
        /// una venta devuelta.
        /// </summary>
        public const string PrefijoDevolucionCanje = "DEVCANJE-";

        /// <summary>El programa está apagado hasta que se parametrice. Por defecto: apagado.</summary>
        public static bool Habilitado()
        {
            try { return EsVerdadero(new IxriZo.Configuracion.ConfigService().Get(KEY_HABILITADO)); }
            catch { return false; }
        }

        /// <summary>Pesos que necesita una compra para ganar 1 punto.</summary>
        public static decimal PesosPorPunto()
        {
            // Zero or negative would give division by zero, or negative points, in PuntosCalculo,
            // so it falls back to 10.
            decimal v = LeerDecimal(KEY_PESOS_POR_PUNTO, 10m);
            return v > 0 ? v : 10m;
        }

        /// <summary>Pesos que descuenta cada punto al pagar con la forma de pago de puntos.</summary>
        public static decimal ValorCanje()
        {
            // Primero el valor de la forma de pago de puntos en el catálogo; la configuración queda
            // como respaldo.
            int? idPuntos = IxriZo.Cajas.FormasPagoFlags.IdPorPuntosPreferido();
            // The value of the points payment method in the catalog takes priority. Configuration
            // is used only if there is no such method or its value is zero or less.
            if (idPuntos.HasValue)
            {
                decimal? desdeCatalogo = IxriZo.Cajas.FormasPagoFlags.ValorPuntoCanjeDe(idPuntos.Value);
                if (desdeCatalogo.HasValue && desdeCatalogo.Value > 0m) return desdeCatalogo.Value;
            }
            decimal v = LeerDecimal(KEY_VALOR_CANJE, 1m);
            return v > 0 ? v : 1m;
        }

        /// <summary>Valor en pesos de un punto para la forma de pago dada.</summary>
        public static decimal? ValorCanjeDeForma(int idFormaPago) =>
            IxriZo.Cajas.FormasPagoFlags.ValorPuntoCanjeDe(idFormaPago);

        /// <summary>Id de la forma de pago de puntos o 0 si no hay.</summary>
        public static int IdFormaPagoPuntos() =>
            IxriZo.Cajas.FormasPagoFlags.IdPorPuntosPreferido() ?? 0;

        public static bool EsFormaPorPuntos(int idFormaPago) =>
            IxriZo.Cajas.FormasPagoFlags.EsPorPuntos(idFormaPago);

        /// <summary>Total en pesos que un cobro paga con puntos (suma de sus renglones de puntos).</summary>
        public static decimal PesosPagadosConPuntos(IEnumerable<(int IdFormaPago, decimal Importe)> pagos)
        {
            decimal t = 0m;
            // A null list adds 0. Negative amounts, such as change or cancellations, are not
            // counted.
            foreach (var (idFormaPago, importe) in pagos ?? Array.Empty<(int, decimal)>())
                if (importe > 0m && EsFormaPorPuntos(idFormaPago)) t += importe;
            return t;
        }

        /// <summary>Mínimo de puntos para aceptar un canje (0 desactiva el mínimo).</summary>
        public static decimal MinimoCanje() => Math.Max(0m, LeerDecimal(KEY_MINIMO_CANJE, 50m));

        /// <summary>Días globales que duran los puntos ganados (0 = nunca caducan).</summary>
        public static int DiasVigencia() =>
            (int)Math.Max(0m, LeerDecimal(KEY_DIAS_VIGENCIA, 0m));

        /// <summary>
        /// Días con los que caduca lo que se gana en una caja: primero lo de la caja, a falta de él
        /// lo de la tienda, y a falta de ése el global.
        /// </summary>
        public static int DiasVigenciaDe(int? idTienda, int? idCaja)
        {
            try
            {
                // Resolution order is register, then store, then global, and it is done by
                // ConfigService.GetScoped. A failure logs and returns 0, which means no expiration
                // for that register.
                return ParseDias(new IxriZo.Configuracion.ConfigService()
                    .GetScoped(KEY_DIAS_VIGENCIA, idTienda, idCaja));
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug(
                    $"[Puntos.DiasVigenciaDe] tienda {idTienda} caja {idCaja}: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// ¿Hay alguna vigencia positiva, global o por tienda/caja? Si no, no vale la pena mirar qué
        /// venció. El resultado se guarda un minuto.
        /// </summary>
        public static bool AlgunaVigenciaActiva(bool usarCache = true)
        {
            // The cache uses TickCount64, which does not depend on clock changes. _algunaVigencia
            // starts with Vence 0, so the first call always queries.
            if (usarCache && Environment.TickCount64 < _algunaVigencia.Vence) return _algunaVigencia.Hay;

            bool hay;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // Una instalación sin la tabla de ámbitos solo tiene el valor global.
                bool alcance;
                // Without dbo.ConfiguracionSistemaScope the UNION is left out of the SQL, because
                // referencing a table that does not exist would fail the whole query.
                using (var existe = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID('dbo.ConfiguracionSistemaScope','U') IS NULL THEN 0 ELSE 1 END",
                    cnn))
                {
                    alcance = Convert.ToInt32(existe.ExecuteScalar()) == 1;
                }
                using var cmd = new SqlCommand(
                    "SELECT Valor FROM dbo.ConfiguracionSistema WHERE Clave = @k" +
                    (alcance ? " UNION ALL SELECT Valor FROM dbo.ConfiguracionSistemaScope WHERE Clave = @k" : ""),
                    cnn);
                cmd.Parameters.AddWithValue("@k", KEY_DIAS_VIGENCIA);
                hay = false;
                using var r = cmd.ExecuteReader();
                // Any positive value, global or scoped, is enough to answer true. The read stops
                // at the first one.
                while (r.Read())
                    if (!r.IsDBNull(0) && ParseDias(Convert.ToString(r.GetValue(0))) > 0) { hay = true; break; }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[Puntos.AlgunaVigenciaActiva] " + ex.Message);
                // On error it falls back to the global value only. That result is cached for a
                // minute too.
                hay = DiasVigencia() > 0;
            }
            _algunaVigencia = (hay, Environment.TickCount64 + 60_000);
            return hay;
        }

        /// <summary>
        /// Tries invariant culture first, then the current culture. Unparseable text gives 0 and
        /// negatives become 0. Decimals are truncated when cast to int, so "30.9" gives 30.
        /// </summary>
        private static int ParseDias(string v)
        {
            decimal d = 0;
            string s = (v ?? "").Trim();
            _ = decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d)
                || decimal.TryParse(s, out d);
            // The upper clamp prevents an overflow on the int cast with very large values.
            return (int)Math.Max(0m, Math.Min(d, int.MaxValue));
        }

        /// <summary>Excluir del programa al público en general.</summary>
        public static bool ExcluirEspeciales()
        {
            try
            {
                string v = new IxriZo.Configuracion.ConfigService().Get(KEY_EXCLUIR_ESPECIALES);
                // Por defecto (más seguro) excluir; sólo si está explícitamente en falso se acumula.
                return string.IsNullOrWhiteSpace(v) || EsVerdadero(v);
            }
            catch { return true; }
        }

        // ------------------------------------------------------------------ cálculo

        /// <summary>Puntos que gana una venta, dado su total.</summary>
        public static decimal CalcularPuntos(decimal totalConIva) => PuntosCalculo.PuntosPorCompra(totalConIva, PesosPorPunto());

        /// <summary>Base que sí acumula de un cobro: el total menos lo pagado con puntos.</summary>
        public static decimal BaseAcumulable(decimal totalVenta, decimal pesosPagadosConPuntos) =>
            PuntosCalculo.BaseAcumulable(totalVenta, pesosPagadosConPuntos);

        public static bool ExcluirCredito() => LeerBandera(KEY_EXCLUIR_CREDITO);
        public static bool ExcluirConDescuento() => LeerBandera(KEY_EXCLUIR_CON_DESCUENTO);

        private static bool LeerBandera(string clave)
        {
            try { return EsVerdadero(new IxriZo.Configuracion.ConfigService().Get(clave)); }
            catch { return false; }
        }

        /// <summary>
        /// Base que genera puntos de una venta; lo pagado a crédito y lo vendido con descuento se
        /// excluyen según PUNTOS_EXCLUIR_CREDITO y PUNTOS_EXCLUIR_CON_DESCUENTO.
        /// </summary>
        public static decimal BaseAcumulable(decimal totalVenta, decimal pesosPagadosConPuntos, decimal pesosACredito, decimal pesosConDescuento) =>
            PuntosCalculo.BaseAcumulable(
                totalVenta, pesosPagadosConPuntos, pesosACredito, pesosConDescuento,
                ExcluirCredito(), ExcluirConDescuento());

        /// <summary>Pesos que vale `puntos` al canjear.</summary>
        public static decimal PuntosAPesos(decimal puntos) => PuntosCalculo.PuntosAPesos(puntos, ValorCanje());

        /// <summary>Máximo en puntos que se pueden canjear sobre un total de venta y un saldo dado.</summary>
        public static decimal MaximoCanjeable(decimal saldoPuntos, decimal totalVenta) => PuntosCalculo.MaximoCanjeable(saldoPuntos, totalVenta, ValorCanje(), MinimoCanje());

        /// <summary>¿Este cliente puede canjear sus puntos? No, si es público en general.</summary>
        public static bool ClienteCanjea(int idCliente, SqlTransaction? trx = null)
            => idCliente > 0 && !EsPublicoEnGeneral(idCliente, trx);

        /// <summary>
        /// ¿A este cliente se le acumulan puntos? No si su tipo no participa en el programa ni si es
        /// público en general.
        /// </summary>
        public static bool ClienteAcumula(int idCliente, SqlTransaction? trx = null)
        {
            if (idCliente <= 0) return false;            // venta de un cliente que no existe
            if (!TipoAcumula(idCliente, trx)) return false;
            return !EsPublicoEnGeneral(idCliente, trx);
        }

        /// <summary>
        /// ¿El cliente es público en general? El cliente 1, el cliente predeterminado de la
        /// configuración y los que así reconoce el cálculo por su nombre. Con <c>siempre</c> se
        /// evalúa aunque PUNTOS_EXCLUIR_ESPECIALES esté apagado.
        /// </summary>
        public static bool EsPublicoEnGeneral(int idCliente, SqlTransaction? trx = null, bool siempre = false)
        {
            // A missing customer (id ≤ 0) always counts as general public, even when the exclusion
            // is off.
            if (idCliente <= 0) return true;
            if (!siempre && !ExcluirEspeciales()) return false;
            if (idCliente == 1 || idCliente == ClientePredeterminado()) return true;
            // siempre: true makes PuntosCalculo apply its name rule without checking the flag
            // again, since the flag was already checked above.
            return !PuntosCalculo.ClienteAcumula(idCliente, ClientePredeterminado(), NombreCliente(idCliente, trx), excluirEspeciales: true);
        }

        /// <summary>
        /// ¿El tipo del cliente está entre los que acumulan? Sin parametrización (o en blanco) acumula
        /// a todos. Con una lista, se acumula solo a esos tipos.
        /// </summary>
        private static bool TipoAcumula(int idCliente, SqlTransaction? trx)
        {
            string cfg;
            try { cfg = new IxriZo.Configuracion.ConfigService().Get("PUNTOS_TIPOS_CLIENTE") ?? ""; }
            catch { return true; }

            // Sin parametrización, cualquier cliente acumula.
            if (PuntosPorTipoCliente.Tipos(cfg).Count == 0) return true;

            try
            {
                object? valor;
                if (trx != null)
                {
                    // The column is checked first and the SELECT runs through sp_executesql.
                    // Without TipoCliente, a direct query would not compile. This way it returns
                    // NULL and PuntosPorTipoCliente decides.
                    using var cmd = new SqlCommand(
                        @"IF COL_LENGTH('dbo.Clientes','TipoCliente') IS NULL SELECT CAST(NULL AS NVARCHAR(60))
                                     ELSE EXEC sp_executesql N'SELECT TipoCliente FROM dbo.Clientes WHERE IdCliente=@id', N'@id INT', @id=@id",
                        trx.Connection, trx);
                    cmd.Parameters.AddWithValue("@id", idCliente);
                    valor = cmd.ExecuteScalar();
                }
                else
                {
                    using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                    using var cmd = new SqlCommand(
                        @"IF COL_LENGTH('dbo.Clientes','TipoCliente') IS NULL SELECT CAST(NULL AS NVARCHAR(60))
                                     ELSE EXEC sp_executesql N'SELECT TipoCliente FROM dbo.Clientes WHERE IdCliente=@id', N'@id INT', @id=@id",
                        cnn);
                    cmd.Parameters.AddWithValue("@id", idCliente);
                    valor = cmd.ExecuteScalar();
                }

                return PuntosPorTipoCliente.Acumula(valor == null || valor == DBNull.Value ? null : valor.ToString(), cfg);
            }
            catch (Exception ex)
            {
                // Ante la duda, no se le quitan los puntos a un cliente que sí los había ganado.
                IxriZo.Helpers.AppLogger.Debug($"[Puntos] tipo de cliente {idCliente}: {ex.Message}");
                // A read error lets the customer accrue rather than denying points.
                return true;
            }
        }

        private static int ClientePredeterminado()
        {
            try
            {
                return int.TryParse((new IxriZo.Configuracion.ConfigService().Get("CLI_CLIENTE_PREDETERMINADO") ?? "").Trim(), out int id) && id > 0 ? id : 0;
            }
            catch { return 0; }
        }

        private static string NombreCliente(int idCliente, SqlTransaction? trx)
        {
            try
            {
                if (trx != null)
                {
                    using var cmd = new SqlCommand("SELECT ISNULL(Nombre,'') FROM dbo.Clientes WHERE IdCliente=@id", trx.Connection, trx);
                    cmd.Parameters.AddWithValue("@id", idCliente);
                    return Convert.ToString(cmd.ExecuteScalar() ?? "") ?? "";
                }
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                using var cmd2 = new SqlCommand("SELECT ISNULL(Nombre,'') FROM dbo.Clientes WHERE IdCliente=@id", cnn);
                cmd2.Parameters.AddWithValue("@id", idCliente);
                return Convert.ToString(cmd2.ExecuteScalar() ?? "") ?? "";
            }
            catch { return ""; }
        }

        /// <summary>Saldo de puntos del cliente, leído de dbo.Clientes.PuntosAcumulados.</summary>
        public static decimal ObtenerSaldo(int idCliente, SqlTransaction? trx = null)
        {
            if (idCliente <= 0) return 0m;
            try
            {
                if (trx != null)
                {
                    using var cmd = new SqlCommand("SELECT ISNULL(PuntosAcumulados,0) FROM dbo.Clientes WHERE IdCliente=@id", trx.Connection, trx);
                    cmd.Parameters.AddWithValue("@id", idCliente);
                    return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
                }
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                using var cmd2 = new SqlCommand("SELECT ISNULL(PuntosAcumulados,0) FROM dbo.Clientes WHERE IdCliente=@id", cnn);
                cmd2.Parameters.AddWithValue("@id", idCliente);
                return Convert.ToDecimal(cmd2.ExecuteScalar() ?? 0m);
            }
            catch { return 0m; }
        }

        /// <summary>Acumula `puntos` al cliente, registrando el movimiento. No-op si puntos &lt;= 0. Requiere la tabla PuntosClientes.</summary>
        public static decimal Acumular(int idCliente, decimal puntos, int? idVenta, string? referencia = null, string? observaciones = null, int? idUsuario = null, SqlTransaction? trx = null)
        {
            // With no customer, or zero or fewer points, nothing is written and the current
            // balance is returned, so callers always get a balance.
            if (idCliente <= 0 || puntos <= 0m) return ObtenerSaldo(idCliente, trx);
            // Una venta no acumula dos veces.
            if (idVenta is > 0 && YaAcumulada(idVenta.Value, trx)) return ObtenerSaldo(idCliente, trx);
            return RegistrarMovimiento(idCliente, "Acumulacion", puntos, idVenta, referencia, observaciones, idUsuario, trx);
        }

        /// <summary>
        /// Acumulación completa de una venta: decide cuánto con el plan por renglón
        /// (<see cref="PuntosLineaCalculo"/>), lo acumula y deja el detalle por artículo.
        /// </summary>
        public static PuntosLineaCalculo.PlanAcumulacion AcumularPorVenta(
            Microsoft.Data.SqlClient.SqlConnection cnn, Microsoft.Data.SqlClient.SqlTransaction tx,
            int idVenta, int idCliente, decimal pesosPagadosConPuntos, decimal pesosACredito,
            string referencia, string observaciones, int? idUsuario,
            IReadOnlyDictionary<int, decimal>? descuentoPropioPorRenglon = null)
        {
            var vacio = new PuntosLineaCalculo.PlanAcumulacion(0m, Array.Empty<PuntosLineaCalculo.LineaPuntos>(), "Sin venta o sin cliente: no hay qué acumular.");
            if (idVenta <= 0 || idCliente <= 0) return vacio;

            // Idempotent per sale: if an active Acumulacion already exists, it neither plans nor
            // writes.
            if (YaAcumulada(idVenta, tx))
                return new PuntosLineaCalculo.PlanAcumulacion(0m, Array.Empty<PuntosLineaCalculo.LineaPuntos>(), "La venta ya tiene su acumulación registrada.");

            var plan = PuntosLineaCalculo.Planear(
                LeerLineasDeVenta(cnn, tx, idVenta, descuentoPropioPorRenglon),
                PesosPorPunto(), pesosPagadosConPuntos, pesosACredito,
                ExcluirCredito(), ExcluirConDescuento());

            // A zero plan returns with no movement. The plan still carries its reason for the
            // screen.
            if (plan.Total <= 0m) return plan;

            RegistrarMovimientoConId(idCliente, "Acumulacion", plan.Total, idVenta, referencia, observaciones,
                                     idUsuario, tx, out int idMovimiento);
            // Detail is stored with sign +1. Reversals use -1, so adding up the detail by row
            // gives the net that is still in force.
            InsertarDetalle(cnn, tx, idMovimiento, idVenta, idCliente, plan.PorLinea, +1m);
            return plan;
        }

        private static List<PuntosLineaCalculo.LineaVenta> LeerLineasDeVenta(
            Microsoft.Data.SqlClient.SqlConnection cnn, Microsoft.Data.SqlClient.SqlTransaction tx, int idVenta,
            IReadOnlyDictionary<int, decimal>? descuentoPropioPorRenglon = null)
        {
            var lista = new List<PuntosLineaCalculo.LineaVenta>();
            // Every optional column is checked, so the same query works on older schemas. Missing
            // columns are replaced by neutral constants.
            bool tieneRenglon = ColExiste(cnn, tx, "DetalleVentas", "Linea");
            bool tieneDesc    = ColExiste(cnn, tx, "DetalleVentas", "Descuento");
            bool tieneFactor  = ColExiste(cnn, tx, "Articulos", "FactorPuntos");
            bool tieneExcluye = ColExiste(cnn, tx, "Articulos", "NoDaPuntos");
            bool tieneAxb       = ColExiste(cnn, tx, "Articulos", "PuntosPorUnidad");

            // El descuento por volumen no cuenta como descuento del renglón.
            bool tieneDescVol = tieneDesc && ColExiste(cnn, tx, "DetalleVentas", "DescuentoVolumen");

            using var cmd = new SqlCommand($@"
SELECT {(tieneRenglon ? "ISNULL(d.Linea, 0)" : "ROW_NUMBER() OVER (ORDER BY (SELECT NULL))")} AS Renglon,
       ISNULL(d.IdArticulo, 0)  AS IdArticulo,
       ISNULL(d.Cantidad, 0)    AS Cantidad,
       ISNULL(d.Total, 0)       AS Importe,
       {(tieneDesc ? (tieneDescVol
            ? "ISNULL(d.Descuento, 0) - ISNULL(d.DescuentoVolumen, 0)"
            : "ISNULL(d.Descuento, 0)") : "0")} AS Descuento,
       {(tieneFactor  ? "a.FactorPuntos"      : "CAST(NULL AS DECIMAL(9,4))")} AS FactorPuntos,
       {(tieneExcluye ? "ISNULL(a.NoDaPuntos, 0)" : "CAST(0 AS BIT)")} AS NoDaPuntos,
       {(tieneAxb       ? "a.PuntosPorUnidad"               : "CAST(NULL AS DECIMAL(9,4))")} AS PuntosPorUnidad
FROM dbo.DetalleVentas d
LEFT JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo
WHERE d.IdVenta = @v", cnn, tx);
            cmd.Parameters.AddWithValue("@v", idVenta);
            using var r = cmd.ExecuteReader();
            int correlativo = 0;
            while (r.Read())
            {
                correlativo++;
                int renglon = Convert.ToInt32(r["Renglon"]);
                decimal? factor = r["FactorPuntos"] == DBNull.Value ? null : Convert.ToDecimal(r["FactorPuntos"]);
                lista.Add(new PuntosLineaCalculo.LineaVenta(
                    renglon: renglon > 0 ? renglon : correlativo,
                    idArticulo: Convert.ToInt32(r["IdArticulo"]),
                    cantidad: Convert.ToDecimal(r["Cantidad"]),
                    importe: Convert.ToDecimal(r["Importe"]),
                    factorPuntos: factor,
                    noDaPuntos: Convert.ToBoolean(r["NoDaPuntos"]),
                    conDescuento: ConDescuento(renglon, Convert.ToDecimal(r["Descuento"]), tieneRenglon ? descuentoPropioPorRenglon : null),
                    puntosPorUnidad: r["PuntosPorUnidad"] == DBNull.Value ? null : Convert.ToDecimal(r["PuntosPorUnidad"])));
            }
            return lista;
        }

        /// <summary>
        /// ¿El renglón tuvo descuento? Si el cobro trae el descuento propio por renglón, manda ése
        /// (a partir de medio centavo); si no, el descuento guardado en la venta.
        /// </summary>
        internal static bool ConDescuento(int renglon, decimal descuentoGuardado,
            IReadOnlyDictionary<int, decimal>? propioPorRenglon)
        {
            if (propioPorRenglon == null || !propioPorRenglon.TryGetValue(renglon, out decimal propio))
                return descuentoGuardado > 0m;
            // The own discount counts only above half a cent, so rounding leftovers do not mark
            // the row. Example: 0.004 does not count and 0.01 does.
            return propio > 0.005m;
        }

        /// <summary>
        /// Renglones de detalle de un movimiento de puntos, con su signo (+1 acumula, -1 revierte).
        /// </summary>
        private static void InsertarDetalle(SqlConnection cnn, SqlTransaction? tx,
            int idMovimiento, int idVenta, int idCliente,
            IEnumerable<PuntosLineaCalculo.LineaPuntos> lineas, decimal signo)
        {
            // With no movement id or no detail table, nothing is written. The movement still
            // stands without detail.
            if (idMovimiento <= 0 || !TablaExiste(cnn, tx, "PuntosVentaDetalle")) return;
            bool tienePorUnidad = ColExiste(cnn, tx, "PuntosVentaDetalle", "PorUnidad");
            string colPu = tienePorUnidad ? ", PorUnidad" : "";
            string valPu = tienePorUnidad ? ", @pu" : "";
            foreach (var l in lineas)
            {
                // Rows with 0 points are skipped. That is why the detail does not reproduce every
                // line of the sale.
                if (l.Puntos == 0m) continue;   // renglón que no aportó nada: no se ensucia el detalle
                using var cmd = new SqlCommand($@"
INSERT INTO dbo.PuntosVentaDetalle
    (IdPuntoCliente, IdVenta, IdCliente, Renglon, IdArticulo, Cantidad, Importe, FactorPuntos, Puntos, Activo{colPu})
VALUES (@mov, @v, @c, @r, @a, @q, @imp, @f, @p, 1{valPu})", cnn, tx);
                cmd.Parameters.AddWithValue("@mov", idMovimiento);
                cmd.Parameters.AddWithValue("@v", idVenta);
                cmd.Parameters.AddWithValue("@c", idCliente);
                cmd.Parameters.AddWithValue("@r", l.Renglon);
                cmd.Parameters.AddWithValue("@a", l.IdArticulo > 0 ? l.IdArticulo : DBNull.Value);
                cmd.Parameters.AddWithValue("@q", l.Cantidad);
                cmd.Parameters.AddWithValue("@imp", l.Importe);
                cmd.Parameters.AddWithValue("@f", l.FactorAplicado);
                cmd.Parameters.AddWithValue("@p", signo * l.Puntos);
                if (tienePorUnidad) cmd.Parameters.AddWithValue("@pu", l.PorUnidad);
                cmd.ExecuteNonQuery();
            }
        }

        // --------------------------------------------------------- reversos por artículo

        private static List<PuntosLineaCalculo.LineaOtorgada> LeerDetalleNeto(SqlConnection cnn, SqlTransaction? tx, int idVenta)
        {
            var list = new List<PuntosLineaCalculo.LineaOtorgada>();
            if (!TablaExiste(cnn, tx, "PuntosVentaDetalle")) return list;
            const string sql = @"
SELECT d.Renglon, ISNULL(d.IdArticulo, 0) AS IdArticulo, MAX(d.Cantidad) AS Cantidad, SUM(d.Puntos) AS Puntos
FROM dbo.PuntosVentaDetalle d
INNER JOIN dbo.PuntosClientes p ON p.IdPuntoCliente = d.IdPuntoCliente
WHERE d.IdVenta = @v AND ISNULL(d.Activo, 1) = 1 AND ISNULL(p.Activo, 1) = 1
GROUP BY d.Renglon, ISNULL(d.IdArticulo, 0)
ORDER BY d.Renglon";
            using var cmd = new SqlCommand(sql, cnn, tx);
            cmd.Parameters.AddWithValue("@v", idVenta);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new PuntosLineaCalculo.LineaOtorgada(
                    Convert.ToInt32(r["Renglon"]), Convert.ToInt32(r["IdArticulo"]),
                    Convert.ToDecimal(r["Cantidad"]), Convert.ToDecimal(r["Puntos"])));
            return list;
        }

        private static bool ColExiste(SqlConnection cnn, SqlTransaction? tx, string tabla, string col)
        {
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, tx);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", col);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; } // transacción en estado rollback → no asumir columna
        }

        private static bool TablaExiste(SqlConnection cnn, SqlTransaction? tx, string tabla)
        {
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(@t, 'U') IS NULL THEN 0 ELSE 1 END", cnn, tx);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// Ajuste de puntos ligado a una venta. Sin cliente o con puntos en cero no escribe nada y
        /// devuelve el saldo actual; un ajuste negativo exige saldo suficiente.
        /// </summary>
        public static decimal Ajustar(int idCliente, decimal puntos, int? idVenta, string? referencia = null, string? observaciones = null, int? idUsuario = null, SqlTransaction? trx = null)
        {
            // Zero points or no customer writes nothing. Negatives must have enough balance, while
            // positives have no limit.
            if (idCliente <= 0 || puntos == 0m) return ObtenerSaldo(idCliente, trx);
            return RegistrarMovimiento(idCliente, "Ajuste", puntos, idVenta, referencia, observaciones, idUsuario, trx,
                                       validarNoNegativo: puntos < 0m);
        }

        /// <summary>Neto de puntos que una venta le dejó al cliente (suma de sus movimientos activos).</summary>
        public static decimal NetoDeVenta(int idVenta, int idCliente, SqlTransaction? trx = null)
        {
            if (idVenta <= 0 || idCliente <= 0) return 0m;
            bool propia = trx == null;
            // It reuses the caller's connection when there is a transaction, and disposes the
            // connection only if it opened it.
            var cnn = trx?.Connection ?? IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            try
            {
                using (var existe = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(N'dbo.PuntosClientes', N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                {
                    if (Convert.ToInt32(existe.ExecuteScalar() ?? 0) == 0) return 0m;
                }
                using var cmd = new SqlCommand(@"
SELECT ISNULL(SUM(ISNULL(Puntos, 0)), 0)
FROM dbo.PuntosClientes
WHERE IdVenta = @v AND IdCliente = @c AND ISNULL(Activo, 1) = 1", cnn, trx);
                cmd.Parameters.AddWithValue("@v", idVenta);
                cmd.Parameters.AddWithValue("@c", idCliente);
                object? valor = cmd.ExecuteScalar();
                return valor == null || valor == DBNull.Value ? 0m : Convert.ToDecimal(valor);
            }
            finally
            {
                if (propia) cnn.Dispose();
            }
        }

        /// <summary>
        /// Ajusta el saldo de un cliente en una cantidad de puntos, sin referir una venta, con un
        /// motivo obligatorio. Un ajuste negativo falla con <see cref="InvalidOperationException"/>
        /// cuando el saldo es insuficiente; un ajuste en cero o sin motivo falla con
        /// <see cref="ArgumentException"/>.
        /// </summary>
        public static decimal Ajustar(int idCliente, decimal puntos, string motivo, int? idUsuario = null, SqlTransaction? trx = null)
        {
            if (idCliente <= 0) throw new ArgumentException("Cliente inválido.", nameof(idCliente));
            if (puntos == 0m) throw new ArgumentException("El ajuste debe ser distinto de cero.", nameof(puntos));
            if (string.IsNullOrWhiteSpace(motivo))
                throw new ArgumentException("El ajuste de puntos exige un motivo.", nameof(motivo));
            return RegistrarMovimiento(idCliente, "Ajuste", puntos, null,
                                       "AJUSTE", motivo.Trim(), idUsuario, trx,
                                       validarNoNegativo: puntos < 0m);
        }

        /// <summary>
        /// Puntos a canjear por un abono pagado con la forma de pago de puntos, a partir del importe y
        /// del saldo del cliente. Devuelve (puntos, motivo-si-no-aplica). Un cobro que no es de
        /// puntos devuelve (0, "").
        /// </summary>
        public static (decimal Puntos, string Motivo) PlanearCanjeDeAbono(int idCliente, decimal importe, int idFormaPago, SqlTransaction? trx = null)
        {
            // A payment that is not made with points returns an empty reason, which callers read
            // as "nothing to redeem", not as an error.
            if (idFormaPago <= 0 || !EsFormaPorPuntos(idFormaPago))
                return (0m, "");   // no es una forma por puntos: no hay nada que canjear
            if (!Habilitado())
                return (0m, "El sistema de puntos no está habilitado (Configuración → Puntos): no hay de dónde descontar los puntos. Use otra forma de pago.");
            if (!ClienteCanjea(idCliente, trx))
                return (0m, "Este cliente no canjea puntos (público en general o un tipo de cliente sin el programa). Use otra forma de pago.");
            // The points value comes from the payment method itself, not from ValorCanje(). A
            // method without a value passes 0 and CanjeDeAbono decides.
            return PuntosCalculo.CanjeDeAbono(importe, ObtenerSaldo(idCliente, trx), ValorCanjeDeForma(idFormaPago) ?? 0m, MinimoCanje());
        }

        /// <summary>
        /// Descuenta del cliente los puntos del abono dentro de la transacción del abono. Lanza
        /// excepción para deshacer la transacción cuando el canje no procede.
        /// </summary>
        public static decimal CanjearPorAbonoEnTx(int idCliente, decimal importe, int idFormaPago, string? referencia, int? idUsuario, SqlTransaction trx)
        {
            if (trx is null) throw new ArgumentNullException(nameof(trx));
            if (idFormaPago <= 0 || !EsFormaPorPuntos(idFormaPago)) return 0m;   // el importe no se canjea
            var (puntos, motivo) = PlanearCanjeDeAbono(idCliente, importe, idFormaPago, trx);
            // A non-empty reason throws so the caller rolls back the payment transaction along
            // with the redemption.
            if (motivo.Length > 0)
                throw new InvalidOperationException("No se registró el abono: " + motivo);

            // With a null reference the text still gets the prefix, which ends up as just
            // "CANJE-".
            Canjear(idCliente, puntos, null, "CANJE-" + referencia,
                    $"Canje de {puntos:N0} puntos en el abono {referencia} ({importe:C2})",
                    idUsuario, trx);
            return puntos;
        }

        /// <summary>Canjea puntos del cliente: negativo en el saldo. Falla si el saldo no alcanza.</summary>
        public static decimal Canjear(int idCliente, decimal puntos, int? idVenta, string? referencia = null, string? observaciones = null, int? idUsuario = null, SqlTransaction? trx = null)
        {
            if (idCliente <= 0) throw new ArgumentException("Cliente inválido.", nameof(idCliente));
            if (puntos <= 0m) throw new ArgumentException("Los puntos a canjear deben ser mayores a cero.");
            // Redemptions are always stored as negative values, and validarNoNegativo makes them
            // fail if the balance is not enough.
            return RegistrarMovimiento(idCliente, "Canje", -Math.Abs(puntos), idVenta, referencia, observaciones, idUsuario, trx, validarNoNegativo: true);
        }

        // ------------------------------------------------------- caducidad de los puntos

        /// <summary>
        /// Retira del saldo del cliente los puntos vencidos, lote por lote: cada ganancia vive los
        /// días de vigencia de la caja donde se ganó (<see cref="DiasVigenciaDe"/>), y lo consumido se
        /// aplica primero a los lotes más viejos. Deja un movimiento "Expiracion" con lo vencido.
        /// </summary>
        public static decimal ExpirarPuntosVencidos(int idCliente, int? idUsuario = null, SqlTransaction? trx = null)
            => ExpirarPuntosVencidos(idCliente, idUsuario, trx, new VigenciaPorCaja());

        /// <summary>
        /// Only this overload takes a VigenciaPorCaja. ExpirarTodosLosClientes shares one instance
        /// across all customers, so each store/register validity is resolved once per run.
        /// </summary>
        private static decimal ExpirarPuntosVencidos(int idCliente, int? idUsuario, SqlTransaction? trx, VigenciaPorCaja vigencias)
        {
            if (idCliente <= 0) return 0m;

            var hoy = IxriZo.Configuracion.HorarioSistema.Ahora().Date;

            // Se bloquea el renglón del cliente para que un cobro simultáneo no cambie los lotes
            // mientras se calcula lo vencido.
            var cnn = trx?.Connection ?? IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            var propia = trx == null;
            var tx = trx ?? cnn.BeginTransaction();
            try
            {
                // This locks the customer row before reading the lots. RegistrarMovimiento takes
                // the same lock again in the same transaction, so a concurrent charge waits until
                // the expiration commits.
                using (var bloqueo = new SqlCommand(
                           "SELECT 1 FROM dbo.Clientes WITH (UPDLOCK, HOLDLOCK) WHERE IdCliente=@id",
                           cnn, tx))
                {
                    bloqueo.Parameters.AddWithValue("@id", idCliente);
                    bloqueo.ExecuteScalar();
                }

                var totalLotes = LeerLotes(cnn, tx, idCliente, vigencias)
                    .TryGetValue(idCliente, out var datos) ? datos : null;

                // The last argument (0) is passed straight to PuntosCaducidadCalculo. Lots come
                // with their per-register days already set by LeerLotes.
                decimal vencidos = totalLotes == null ? 0m : PuntosCaducidadCalculo.PuntosAVencerPorLote(
                    totalLotes.Lotes, totalLotes.Consumido, hoy, 0);

                if (vencidos > 0m)
                {
                    // The reference carries the day (EXP-yyyyMMdd), so several runs on the same
                    // day share a reference. A second run only writes again if a new amount has
                    // expired by then.
                    RegistrarMovimiento(idCliente, "Expiracion", -vencidos, null, $"EXP-{hoy:yyyyMMdd}",
                        $"Caducidad de {vencidos:N0} puntos ({DescribirVigencias(totalLotes!.Lotes, hoy)})", idUsuario, tx, permitirNegativoInterno: true);
                }

                if (propia) tx.Commit();
                return vencidos;
            }
            catch
            {
                if (propia) { try { tx.Rollback(); } catch { } }
                throw;
            }
            finally
            {
                if (propia) { tx.Dispose(); cnn.Dispose(); }
            }
        }

        /// <summary>
        /// La caducidad de todos los clientes con puntos. Un cliente que falla se registra en el log
        /// y no detiene a los demás.
        /// </summary>
        public static decimal ExpirarTodosLosClientes(int? idUsuario = null)
        {
            // Passing false skips the one-minute cache, so a batch run sees configuration changes
            // made moments ago.
            if (!AlgunaVigenciaActiva(false)) return 0m;

            var vigencias = new VigenciaPorCaja();
            var clientes = new List<int>();
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                // Only customers with some active positive movement are listed. A customer with
                // only redemptions or adjustments below zero is never visited.
                using var cmd = new SqlCommand(
                    "SELECT DISTINCT IdCliente FROM dbo.PuntosClientes WHERE ISNULL(Activo,1)=1 AND Puntos > 0",
                    cnn);
                using var r = cmd.ExecuteReader();
                while (r.Read()) clientes.Add(Convert.ToInt32(r[0]));
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[Puntos] listar caducidad: " + ex.Message);
                return 0m;
            }

            decimal total = 0m;
            foreach (int id in clientes)
            {
                // trx is null, so each customer commits in their own transaction. A failure rolls
                // back only that customer and the loop continues.
                try { total += ExpirarPuntosVencidos(id, idUsuario, trx: null, vigencias); }
                catch (Exception ex)
                {
                    IxriZo.Helpers.AppLogger.Debug($"[Puntos] caducidad cliente {id}: {ex.Message}");
                }
            }
            return total;
        }

        // ------------------------------------------------------------------ reversa

        /// <summary>
        /// Revierte el neto de puntos de una venta cancelada o devuelta, por cliente. El detalle por
        /// artículo se escribe una sola vez, en el movimiento del cliente con el mayor neto.
        /// </summary>
        public static void Reversar(int idVenta, int? idUsuario = null, SqlTransaction? trx = null)
        {
            if (idVenta <= 0) return;
            bool propia = trx == null;
            var cnn = trx?.Connection ?? IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            var tx = trx ?? cnn.BeginTransaction();
            try
            {
                var netos = new List<(int IdCliente, decimal Puntos)>();
                // Reversal covers Acumulacion, Canje, Reversa and Ajuste for the sale, grouped by
                // customer. Expiracion rows have no IdVenta and are not included. HAVING skips
                // customers whose net is already zero, so a second call after a full reversal
                // writes nothing.
                using (var cmd = new SqlCommand(@"
SELECT IdCliente, SUM(Puntos) FROM dbo.PuntosClientes
WHERE IdVenta=@v AND ISNULL(Activo,1)=1 AND Concepto IN ('Acumulacion','Canje','Reversa','Ajuste')
GROUP BY IdCliente
HAVING SUM(Puntos) <> 0
ORDER BY IdCliente", cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@v", idVenta);
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) netos.Add((Convert.ToInt32(r[0]), Convert.ToDecimal(r[1])));
                }

                // With nothing to reverse it still commits its own transaction so it can be
                // disposed in finally without a rollback.
                if (netos.Count == 0)
                {
                    if (propia) tx.Commit();
                    return;
                }

                var detalle = LeerDetalleNeto(cnn, tx, idVenta);
                bool detalleEscrito = false;
                foreach (var (idCliente, neto) in netos)
                {
                    // The reversal writes the opposite of the net. For a net redemption
                    // (negative), the customer gets the points back. permitirNegativoInterno lets
                    // the balance go below zero if the points were already spent.
                    RegistrarMovimientoConId(idCliente, "Reversa", -neto, idVenta, $"REV-{idVenta}",
                        "Reversa de puntos por cancelación/devolución", idUsuario, tx, out int idMovimiento,
                        permitirNegativoInterno: true);
                    // The per-item detail is written only once, on the first customer whose net
                    // equals the maximum. With ties, the one with the lower IdCliente wins because
                    // of the ORDER BY.
                    if (!detalleEscrito && neto == netos.Max(n => n.Puntos))
                    {
                        InsertarDetalle(cnn, tx, idMovimiento, idVenta, idCliente,
                            detalle.Where(l => l.Puntos != 0m)
                                   .Select(l => new PuntosLineaCalculo.LineaPuntos(l.Renglon, l.IdArticulo, l.Cantidad, 0m, 1m, 0m, l.Puntos)),
                            -1m);
                        detalleEscrito = true;
                    }
                }

                if (propia) tx.Commit();
            }
            catch
            {
                if (propia) { try { tx.Rollback(); } catch { } }
                throw;
            }
            finally
            {
                if (propia) { tx.Dispose(); cnn.Dispose(); }
            }
        }

        /// <summary>
        /// Regresa al cliente los puntos canjeados en una venta devuelta, en la proporción de lo
        /// devuelto sobre lo cobrado con puntos, descontando lo ya regresado antes.
        /// </summary>
        public static decimal RestituirCanjePorDevolucion(int idVenta, int idCliente, decimal pesosPorPuntosAcumulado, decimal pesosCobradosConPuntos, string? referencia, int? idUsuario, SqlTransaction trx)
        {
            // Proportional refund of redeemed points when a sale is returned. The first parameter
            // is the amount returned that had been paid with points, the second the total paid
            // with points. Any value of zero or less means nothing is refunded.
            if (idVenta <= 0 || idCliente <= 0 || pesosPorPuntosAcumulado <= 0m || pesosCobradosConPuntos <= 0m) return 0m;

            var cnn = trx.Connection;
            // Redemptions are stored as negative values, so the sign is flipped to get positive
            // points redeemed.
            decimal canjeados = -EscalarDecimal(cnn, trx, @"
SELECT ISNULL(SUM(Puntos),0) FROM dbo.PuntosClientes
WHERE IdVenta=@v AND ISNULL(Activo,1)=1 AND Concepto='Canje'", idVenta);
            if (canjeados <= 0m) return 0m;

            // Earlier refunds are found by the DEVCANJE- prefix that this same method writes
            // (PrefijoDevolucionCanje). That separates them from reversals of earned points, which
            // ReversarPorDevolucion excludes with NOT LIKE.
            decimal yaRestituidos = EscalarDecimal(cnn, trx, @"
SELECT ISNULL(SUM(Puntos),0) FROM dbo.PuntosClientes
WHERE IdVenta=@v AND ISNULL(Activo,1)=1 AND Concepto='Reversa' AND ISNULL(Referencia,'') LIKE 'DEVCANJE-%'", idVenta);

            // The proportion is capped at 1 so the refund is never more than what was redeemed.
            decimal proporcion = Math.Min(1m, pesosPorPuntosAcumulado / pesosCobradosConPuntos);
            // The cumulative target is rounded away from zero and the amount already refunded is
            // subtracted. Example: 250 redeemed, $300 returned of $900 paid with points gives
            // 83.33, which rounds to 83. If 50 were already refunded, 33 is written now.
            decimal restituir = Math.Min(canjeados, Math.Round(canjeados * proporcion, 0, MidpointRounding.AwayFromZero)) - yaRestituidos;
            if (restituir <= 0m) return 0m;

            // There is no validarNoNegativo, because this movement adds to the balance.
            RegistrarMovimiento(idCliente, "Reversa", restituir, idVenta, PrefijoDevolucionCanje + idVenta,
                $"Regreso de {restituir:N0} puntos canjeados por devolución{(string.IsNullOrWhiteSpace(referencia) ? "" : " " + referencia)}",
                idUsuario, trx);
            return restituir;
        }

        /// <summary>
        /// Revierte los puntos ganados por lo devuelto de una venta: por artículo cuando hay detalle
        /// y devoluciones por artículo, y si no, en proporción al importe devuelto.
        /// </summary>
        public static PuntosCalculo.PlanReversa ReversarPorDevolucion(int idVenta, int idCliente, decimal importeDevueltoAhora, string? referencia = null, int? idUsuario = null, SqlTransaction? trx = null)
        {
            var vacio = new PuntosCalculo.PlanReversa(0m, 0m, 0m, "Sin venta o sin cliente: no hay puntos que revertir.");
            if (idVenta <= 0 || idCliente <= 0) return vacio;

            bool propia = trx == null;
            var cnn = trx?.Connection ?? IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            var tx = trx ?? cnn.BeginTransaction();
            try
            {
                // Only Acumulacion is counted as granted. Redemptions on the same sale are handled
                // by RestituirCanjePorDevolucion.
                decimal otorgados = EscalarDecimal(cnn, tx, @"
SELECT ISNULL(SUM(Puntos),0) FROM dbo.PuntosClientes
WHERE IdVenta=@v AND ISNULL(Activo,1)=1 AND Concepto='Acumulacion'", idVenta);
                if (otorgados <= 0m)
                {
                    if (propia) tx.Commit();
                    return new PuntosCalculo.PlanReversa(0m, 0m, 0m, "La venta no otorgó puntos: no hay nada que revertir.");
                }

                // Reversals already made, other than redemption refunds, are stored as negative
                // values, so the sign is flipped to get a positive total. This covers both returns
                // and whole-sale reversals.
                decimal yaRevertidos = -EscalarDecimal(cnn, tx, @"
SELECT ISNULL(SUM(Puntos),0) FROM dbo.PuntosClientes
WHERE IdVenta=@v AND ISNULL(Activo,1)=1 AND Concepto='Reversa'
  AND ISNULL(Referencia,'') NOT LIKE 'DEVCANJE-%'", idVenta);
                decimal saldo = ObtenerSaldo(idCliente, tx);

                PuntosCalculo.PlanReversa plan = default;
                IReadOnlyList<PuntosLineaCalculo.LineaPuntos> porLinea = Array.Empty<PuntosLineaCalculo.LineaPuntos>();
                var renglones = LeerRenglonesParaReversa(cnn, tx, idVenta);
                var devuelto = DevueltoPorArticulo(cnn, tx, idVenta);
                bool porArticulo = false;
                // Per-item reversal needs both points detail and inventory returns per article. If
                // either is missing, or the calculation rejects the per-item approach, it falls
                // back to the proportional reversal by amount.
                if (renglones.Count > 0 && devuelto.Count > 0)
                {
                    var reversa = PuntosLineaCalculo.ReversaPorArticulos(renglones, devuelto, yaRevertidos, saldo);
                    if (reversa.PorArticulo)
                    {
                        plan = reversa.Plan;
                        porLinea = reversa.PorLinea;
                        porArticulo = true;
                    }
                }

                if (!porArticulo)
                {
                    decimal totalVenta = EscalarDecimal(cnn, tx, "SELECT ISNULL(Total,0) FROM dbo.Ventas WHERE IdVenta=@v", idVenta);
                    // The proportional reversal works from the cumulative amount returned, not
                    // just this return, and yaRevertidos is subtracted so repeated returns of the
                    // same sale do not reverse twice.
                    decimal devueltoAcumulado = DevueltoAcumulado(cnn, tx, idVenta, importeDevueltoAhora);
                    plan = PuntosCalculo.ReversaPorDevolucion(otorgados, totalVenta, devueltoAcumulado, yaRevertidos, saldo);
                }

                if (plan.Puntos > 0m)
                {
                    // There is no permitirNegativoInterno. If the plan were more than the balance,
                    // the balance would clamp to 0. The plan already receives the balance to limit
                    // itself.
                    RegistrarMovimientoConId(idCliente, "Reversa", -plan.Puntos, idVenta,
                        string.IsNullOrWhiteSpace(referencia) ? $"DEV-{idVenta}" : referencia,
                        plan.Motivo, idUsuario, tx, out int idMovimiento);
                    if (porLinea.Count > 0)
                        InsertarDetalle(cnn, tx, idMovimiento, idVenta, idCliente, porLinea, -1m);
                }

                if (propia) tx.Commit();
                return plan;
            }
            catch
            {
                if (propia) { try { tx.Rollback(); } catch { } }
                throw;
            }
            finally
            {
                if (propia) { tx.Dispose(); cnn.Dispose(); }
            }
        }

        /// <summary>
        /// Importe devuelto de una venta hasta ahora: el mayor entre lo de esta devolución, lo
        /// registrado en inventario y lo registrado en los movimientos del cliente.
        /// </summary>
        private static decimal DevueltoAcumulado(SqlConnection cnn, SqlTransaction? tx, int idVenta, decimal importeAhora)
        {
            // The largest of three independent sources is taken (this return, inventory, customer
            // movements), so none is counted twice. Each source is optional, and a failure is only
            // logged.
            decimal devuelto = Math.Max(0m, importeAhora);
            try
            {
                // Checked at run time because some installations lack these columns. Without them
                // the inventory source is ignored.
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.movimientos_inventario','precio_venta') IS NULL           OR COL_LENGTH('dbo.movimientos_inventario','id_documento') IS NULL          THEN 0 ELSE 1 END",
                    cnn, tx);
                if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1)
                    devuelto = Math.Max(devuelto, EscalarDecimal(cnn, tx, @"
SELECT ISNULL(SUM(ISNULL(cantidad,0) * ISNULL(precio_venta,0)),0)
FROM dbo.movimientos_inventario
WHERE id_documento=@v AND tipo_movimiento='D' AND origen_documento='Devolucion'", idVenta));
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[Puntos.DevueltoAcum.inv] " + ex.Message);
            }

            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.MovimientosClientes','IdVenta') IS NULL THEN 0 ELSE 1 END",
                    cnn, tx);
                if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1)
                    devuelto = Math.Max(devuelto, EscalarDecimal(cnn, tx, @"
SELECT ISNULL(SUM(Monto),0) FROM dbo.MovimientosClientes
WHERE IdVenta=@v AND ISNULL(Activo,1)=1 AND Concepto='Devolucion'", idVenta));
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[Puntos.DevueltoAcum.cli] " + ex.Message);
            }
            return devuelto;
        }

        private static List<PuntosLineaCalculo.LineaOtorgada> LeerDetalleOtorgado(SqlConnection cnn, SqlTransaction? tx, int idVenta)
        {
            var list = new List<PuntosLineaCalculo.LineaOtorgada>();
            if (!TablaExiste(cnn, tx, "PuntosVentaDetalle")) return list;
            const string sql = @"
SELECT d.Renglon, ISNULL(d.IdArticulo, 0) AS IdArticulo, MAX(d.Cantidad) AS Cantidad, SUM(d.Puntos) AS Puntos
FROM dbo.PuntosVentaDetalle d
INNER JOIN dbo.PuntosClientes p ON p.IdPuntoCliente = d.IdPuntoCliente
WHERE d.IdVenta = @v AND ISNULL(d.Activo, 1) = 1 AND ISNULL(p.Activo, 1) = 1
  AND p.Concepto = 'Acumulacion' AND d.Puntos > 0
GROUP BY d.Renglon, ISNULL(d.IdArticulo, 0)
ORDER BY d.Renglon";
            using var cmd = new SqlCommand(sql, cnn, tx);
            cmd.Parameters.AddWithValue("@v", idVenta);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new PuntosLineaCalculo.LineaOtorgada(
                    Convert.ToInt32(r["Renglon"]), Convert.ToInt32(r["IdArticulo"]),
                    Convert.ToDecimal(r["Cantidad"]), Convert.ToDecimal(r["Puntos"])));
            return list;
        }

        /// <summary>
        /// Renglones de la venta con los puntos que otorgó cada uno; los renglones del detalle de
        /// puntos que ya no están en la venta se agregan tal cual.
        /// </summary>
        private static List<PuntosLineaCalculo.LineaOtorgada> LeerRenglonesParaReversa(SqlConnection cnn, SqlTransaction? tx, int idVenta)
        {
            var otorgado = LeerDetalleOtorgado(cnn, tx, idVenta);
            if (otorgado.Count == 0) return otorgado;

            var lineas = LeerLineasDeVenta(cnn, tx, idVenta);
            var resultado = new List<PuntosLineaCalculo.LineaOtorgada>(lineas.Count);
            foreach (var l in lineas)
            {
                // Points are matched by row and article together, and sale rows that granted
                // nothing are added with 0.
                decimal puntos = otorgado.Where(o => o.Renglon == l.Renglon && o.IdArticulo == l.IdArticulo).Sum(o => o.Puntos);
                resultado.Add(new PuntosLineaCalculo.LineaOtorgada(l.Renglon, l.IdArticulo, l.Cantidad, puntos));
            }
            foreach (var o in otorgado)
            {
                // Granted detail rows that no longer appear in the sale are kept, so the reversal
                // can cover them too.
                if (!lineas.Any(l => l.Renglon == o.Renglon && l.IdArticulo == o.IdArticulo))
                    resultado.Add(o);
            }
            return resultado;
        }

        /// <summary>Cantidad devuelta por artículo de una venta, según los movimientos de inventario.</summary>
        private static Dictionary<int, decimal> DevueltoPorArticulo(SqlConnection cnn, SqlTransaction? tx, int idVenta)
        {
            var devuelto = new Dictionary<int, decimal>();
            try
            {
                if (!ColExiste(cnn, tx, "movimientos_inventario", "id_documento") ||
                    !ColExiste(cnn, tx, "movimientos_inventario", "origen_documento"))
                    return devuelto;

                using var cmd = new SqlCommand(@"
SELECT id_articulo, SUM(ISNULL(cantidad, 0)) AS Cantidad
FROM dbo.movimientos_inventario
WHERE id_documento = @v AND tipo_movimiento = 'D' AND origen_documento = 'Devolucion'
GROUP BY id_articulo", cnn, tx);
                cmd.Parameters.AddWithValue("@v", idVenta);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // Rows without an article are discarded. Only positive quantities count, and
                    // the last value per article wins.
                    if (r["id_articulo"] == DBNull.Value) continue;
                    decimal cantidad = Convert.ToDecimal(r["Cantidad"]);
                    if (cantidad > 0m) devuelto[Convert.ToInt32(r["id_articulo"])] = cantidad;
                }
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[Puntos.DevueltoPorArticulo] " + ex.Message);
            }
            return devuelto;
        }

        private static decimal EscalarDecimal(SqlConnection cnn, SqlTransaction? tx, string sql, int idVenta)
        {
            using var cmd = new SqlCommand(sql, cnn, tx);
            cmd.Parameters.AddWithValue("@v", idVenta);
            object? valor = cmd.ExecuteScalar();
            return valor == null || valor == DBNull.Value ? 0m : Convert.ToDecimal(valor);
        }

        /// <summary>Lotes de ganancia con saldo aún no canjeado, por cliente.</summary>
        private sealed class LotesCliente
        {
            internal readonly List<PuntosCaducidadCalculo.Acumulacion> Lotes = new();
            internal decimal Consumido;
        }

        /// <summary>
        /// Vigencia en días de cada tienda/caja, resuelta una sola vez por recorrida, y qué columnas
        /// de venta hay para saber dónde se ganó cada lote.
        /// </summary>
        private sealed class VigenciaPorCaja
        {
            internal bool? ConVenta;
            internal bool ConTienda, ConCaja;
            readonly Dictionary<(int Tienda, int Caja), int> _dias = new();
            /// <summary>
            /// Cache keyed by (store, register), with null turned into 0. Missing values are looked
            /// up once and kept for the life of the instance, even when the lookup returned 0 after
            /// a failure.
            /// </summary>
            internal int De(int? idTienda, int? idCaja)
            {
                var clave = (idTienda ?? 0, idCaja ?? 0);
                if (!_dias.TryGetValue(clave, out int d))
                    _dias[clave] = d = DiasVigenciaDe(idTienda, idCaja);
                return d;
            }
        }

        /// <summary>
        /// Reads the customer's active movements in date order and turns them into lots through
        /// PuntosCaducidadCalculo. A null idCliente reads every customer in one query. Schema
        /// checks run only the first time for each VigenciaPorCaja, using ConVenta as the marker.
        /// </summary>
        private static Dictionary<int, LotesCliente> LeerLotes(SqlConnection cnn, SqlTransaction? tx,
            int? idCliente, VigenciaPorCaja vigencias)
        {
            // La caja y la tienda se leen de la venta que originó cada movimiento.
            if (!vigencias.ConVenta.HasValue)
            {
                using var cols = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.PuntosClientes','IdVenta') IS NOT NULL AND OBJECT_ID('dbo.Ventas','U') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN COL_LENGTH('dbo.Ventas','IdTienda') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN COL_LENGTH('dbo.Ventas','IdCaja') IS NOT NULL THEN 1 ELSE 0 END", cnn, tx);
                using var rc = cols.ExecuteReader();
                rc.Read();
                bool conVenta = rc.GetInt32(0) == 1;
                // Store and register are used only if PuntosClientes has IdVenta and Ventas
                // exists. Otherwise every lot gets the global validity.
                vigencias.ConTienda = conVenta && rc.GetInt32(1) == 1;
                vigencias.ConCaja = conVenta && rc.GetInt32(2) == 1;
                vigencias.ConVenta = conVenta;
            }

            bool conJoin = vigencias.ConTienda || vigencias.ConCaja;
            string colTienda = vigencias.ConTienda ? "v.IdTienda" : "CAST(NULL AS INT)";
            string colCaja = vigencias.ConCaja ? "v.IdCaja" : "CAST(NULL AS INT)";

            string sql = $@"
SELECT p.IdCliente, p.Fecha, p.Puntos, {colTienda} AS IdTiendaVenta, {colCaja} AS IdCajaVenta,
       {(vigencias.ConVenta.GetValueOrDefault() ? "p.IdVenta" : "CAST(NULL AS INT)")} AS IdVentaLibro, p.Concepto
FROM dbo.PuntosClientes p{(conJoin ? " LEFT JOIN dbo.Ventas v ON v.IdVenta = p.IdVenta" : "")}
WHERE ISNULL(p.Activo,1) = 1 AND p.Puntos <> 0{(idCliente.HasValue ? " AND p.IdCliente = @id" : "")}
ORDER BY p.IdCliente, p.Fecha";

            var filas = new List<(int IdCliente, DateTime Fecha, decimal Puntos, int? IdTiendaVenta, int? IdCajaVenta, int? IdVentaLibro, string? Concepto)>();
            using (var cmd = new SqlCommand(sql, cnn, tx))
            {
                // The all-customer read can be large, so the default command timeout is raised.
                cmd.CommandTimeout = 120;
                if (idCliente.HasValue) cmd.Parameters.AddWithValue("@id", idCliente.Value);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    filas.Add((Convert.ToInt32(r["IdCliente"]), Convert.ToDateTime(r["Fecha"]),
                               Convert.ToDecimal(r["Puntos"]),
                               r["IdTiendaVenta"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["IdTiendaVenta"]),
                               r["IdCajaVenta"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["IdCajaVenta"]),
                               r["IdVentaLibro"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["IdVentaLibro"]),
                               r["Concepto"] == DBNull.Value ? null : Convert.ToString(r["Concepto"])));
            }

            var resultado = new Dictionary<int, LotesCliente>();
            foreach (var g in filas.GroupBy(r => r.IdCliente))
            {
                // Cada renglón lleva la vigencia de la tienda/caja donde se ganó.
                var (lotes, consumido) = PuntosCaducidadCalculo.ArmarLotes(g.Select(r =>
                        new PuntosCaducidadCalculo.RenglonLibro(r.IdVentaLibro, r.Concepto, r.Fecha, r.Puntos,
                            vigencias.De(r.IdTiendaVenta, r.IdCajaVenta))));
                var l = new LotesCliente();
                l.Lotes.AddRange(lotes);
                l.Consumido = consumido;
                resultado[g.Key] = l;
            }
            return resultado;
        }

        private static string DescribirVigencias(IEnumerable<PuntosCaducidadCalculo.Acumulacion> lotes, DateTime hoy)
        {
            // Only lots whose validity had already passed by today are described. Distinct days
            // are listed from lowest to highest for the expiration note.
            var dias = lotes.Select(l => (L: l, V: PuntosCaducidadCalculo.VigenciaDe(l, 0)))
                            .Where(x => x.V > 0 && x.L.Fecha < hoy.AddDays(-x.V))
                            .Select(x => x.V).Distinct().OrderBy(d => d).ToList();
            return dias.Count switch
            {
                0 => "vigencia de la caja donde se ganó",
                1 => $"vigencia {dias[0]} días",
                _ => "vigencia de la caja donde se ganó cada compra: " + string.Join(", ", dias) + " días",
            };
        }

        // ------------------------------------------------------------------ movimientos

        private static decimal RegistrarMovimiento(int idCliente, string concepto, decimal puntos, int? idVenta, string? referencia, string? observaciones, int? idUsuario, SqlTransaction? trx, bool validarNoNegativo = false, bool permitirNegativoInterno = false)
            => RegistrarMovimientoConId(idCliente, concepto, puntos, idVenta, referencia, observaciones,
                                         idUsuario, trx, out _, validarNoNegativo, permitirNegativoInterno);

        /// <summary>
        /// Core write path for every balance change. The balance row is read with UPDLOCK and
        /// HOLDLOCK, the new balance is computed, the movement is inserted, and then dbo.Clientes
        /// is updated, all inside one transaction. It uses the caller's transaction when one is
        /// given; otherwise it opens, commits and disposes its own. idMovimiento stays 0 if
        /// SCOPE_IDENTITY returns nothing.
        /// </summary>
        private static decimal RegistrarMovimientoConId(int idCliente, string concepto, decimal puntos, int? idVenta, string? referencia, string? observaciones, int? idUsuario, SqlTransaction? trx, out int idMovimiento, bool validarNoNegativo = false, bool permitirNegativoInterno = false)
        {
            idMovimiento = 0;
            bool propia = trx == null;
            var cnn = trx?.Connection ?? IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            var tx = trx ?? cnn.BeginTransaction();
            try
            {
                decimal anterior;
                // UPDLOCK + HOLDLOCK en la lectura del saldo: dos movimientos simultáneos sobre el
                // mismo cliente salen en orden y no se pisan los valores anterior/nuevo.
                using (var lee = new SqlCommand(
                    "SELECT ISNULL(PuntosAcumulados,0) FROM dbo.Clientes WITH (UPDLOCK, HOLDLOCK) WHERE IdCliente=@id",
                    cnn, tx))
                {
                    lee.Parameters.AddWithValue("@id", idCliente);
                    anterior = Convert.ToDecimal(lee.ExecuteScalar() ?? 0m);
                }
                decimal nuevo = anterior + puntos;
                // A result below zero has three outcomes. With validarNoNegativo it throws and
                // nothing is written. With permitirNegativoInterno the negative balance is stored
                // as is. With neither flag it is clamped to 0, and the movement still records the
                // full requested points, so PuntosNuevo can differ from PuntosAnterior plus
                // Puntos. Example: balance 30 and a -50 move gives 0 when clamped, and -20 when
                // permitirNegativoInterno is set.
                if (nuevo < 0m)
                {
                    if (validarNoNegativo)
                        throw new InvalidOperationException(
                            $"Saldo de puntos insuficiente. Disponible: {anterior:N0}, requerido: {Math.Abs(puntos):N0}.");
                    // Expiration and whole-sale reversal pass permitirNegativoInterno, so they can
                    // leave a negative balance instead of being absorbed by the clamp.
                    if (!permitirNegativoInterno) nuevo = 0m;
                }

                // The date comes from HorarioSistema.SqlAhora() on the SQL side, so movement dates
                // follow the system clock and not the client machine. LeerLotes orders lots by
                // this Fecha.
                string ins = @"
INSERT INTO dbo.PuntosClientes
    (IdCliente, Fecha, Concepto, Puntos, PuntosAnterior, PuntosNuevo, IdVenta, Referencia, Observaciones, IdUsuario, Activo)
VALUES
    (@IdCliente, " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + @", @Concepto, @Puntos, @Ant, @Nue, @IdVenta, @Ref, @Obs, @IdUsuario, 1);
SELECT CAST(SCOPE_IDENTITY() AS INT);";
                using (var cmd = new SqlCommand(ins, cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@IdCliente", idCliente);
                    cmd.Parameters.AddWithValue("@Concepto", concepto);
                    cmd.Parameters.AddWithValue("@Puntos", puntos);
                    cmd.Parameters.AddWithValue("@Ant", anterior);
                    cmd.Parameters.AddWithValue("@Nue", nuevo);
                    cmd.Parameters.AddWithValue("@IdVenta", (object?)idVenta ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@Ref", string.IsNullOrWhiteSpace(referencia) ? (object)DBNull.Value : referencia);
                    cmd.Parameters.AddWithValue("@Obs", string.IsNullOrWhiteSpace(observaciones) ? (object)DBNull.Value : observaciones);
                    cmd.Parameters.AddWithValue("@IdUsuario", (object?)idUsuario ?? DBNull.Value);
                    var ident = cmd.ExecuteScalar();
                    idMovimiento = (ident == null || ident == DBNull.Value) ? 0 : Convert.ToInt32(ident);
                }
                // This runs after the INSERT in the same transaction, so the movement log and
                // PuntosAcumulados either both change or neither does.
                using (var up = new SqlCommand("UPDATE dbo.Clientes SET PuntosAcumulados=@nue WHERE IdCliente=@id", cnn, tx))
                {
                    up.Parameters.AddWithValue("@nue", nuevo);
                    up.Parameters.AddWithValue("@id", idCliente);
                    up.ExecuteNonQuery();
                }
                if (propia) tx.Commit();
                return nuevo;
            }
            catch
            {
                if (propia) { try { tx.Rollback(); } catch { } }
                throw;
            }
            finally
            {
                if (propia) { tx.Dispose(); cnn.Dispose(); }
            }
        }

        private static bool YaAcumulada(int idVenta, SqlTransaction? trx)
        {
            try
            {
                bool propia = trx == null;
                var cnn = trx?.Connection ?? IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                try
                {
                    using var cmd = new SqlCommand(
                        "SELECT TOP 1 1 FROM dbo.PuntosClientes WHERE IdVenta=@v AND Concepto='Acumulacion' AND ISNULL(Activo,1)=1", cnn, trx);
                    cmd.Parameters.AddWithValue("@v", idVenta);
                    return cmd.ExecuteScalar() != null;
                }
                finally { if (propia) cnn.Dispose(); }
            }
            catch { return false; }
        }

        /// <summary>
        /// Puntos ganados y canjeados en una venta, con el saldo anterior y el saldo tras sus
        /// movimientos, leídos de la bitácora.
        /// </summary>
        public static ResumenVenta ResumenDeVenta(int idVenta)
        {
            // Returns default, with everything in zero, when the program is off, the sale is
            // invalid, or there is an error.
            if (idVenta <= 0 || !Habilitado()) return default;
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                const string sql = @"
;WITH propios AS (
    SELECT p.IdPuntoCliente, p.IdCliente, p.Concepto, p.Puntos, p.PuntosAnterior, p.PuntosNuevo
    FROM dbo.PuntosClientes p
    WHERE p.IdVenta=@v AND ISNULL(p.Activo,1)=1 AND p.Concepto IN ('Acumulacion','Canje'))
SELECT ISNULL((SELECT TOP 1 IdCliente  FROM propios ORDER BY IdPuntoCliente DESC), 0) AS IdCliente,
       ISNULL((SELECT SUM(Puntos)  FROM propios WHERE Concepto='Acumulacion'), 0) AS Ganados,
       ISNULL((SELECT SUM(-Puntos) FROM propios WHERE Concepto='Canje'), 0)       AS Canjeados,
       ISNULL((SELECT TOP 1 PuntosNuevo    FROM propios ORDER BY IdPuntoCliente DESC), 0) AS Saldo,
       ISNULL((SELECT TOP 1 PuntosAnterior FROM propios ORDER BY IdPuntoCliente), 0)      AS SaldoAnterior";
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@v", idVenta);
                using var r = cmd.ExecuteReader();
                if (!r.Read()) return default;
                return new ResumenVenta(Convert.ToInt32(r["IdCliente"]), Convert.ToDecimal(r["Ganados"]),
                    Convert.ToDecimal(r["Canjeados"]), Convert.ToDecimal(r["Saldo"]),
                    Convert.ToDecimal(r["SaldoAnterior"]));
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug($"[Puntos.ResumenDeVenta] venta {idVenta}: {ex.Message}");
                return default;
            }
        }

        /// <summary>
        /// Próximo vencimiento de puntos del cliente, o null si no hay vigencia activa o nada por
        /// vencer.
        /// </summary>
        public static IxriZo.Core.Clientes.PuntosCalculo.ProximoVence? ProximoVencimiento(int idCliente)
        {
            if (idCliente <= 0) return null;
            if (!AlgunaVigenciaActiva()) return null;
            try { using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(); return ProximoVencimiento(cnn, null, idCliente); }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[Puntos.ProximoVencimiento] cliente {idCliente}: {ex.Message}"); return null; }
        }

        /// <summary>Igual que <see cref="ProximoVencimiento(int)"/>, sobre una conexión dada y por lote.</summary>
        public static IxriZo.Core.Clientes.PuntosCalculo.ProximoVence? ProximoVencimiento(
            SqlConnection cnn, SqlTransaction? tx, int idCliente)
        {
            if (idCliente <= 0) return null;
            LotesCliente? delCliente = null;
            // A fresh VigenciaPorCaja is used on each call, so schema and validity are checked
            // again every time.
            LeerLotes(cnn, tx, idCliente, new VigenciaPorCaja()).TryGetValue(idCliente, out delCliente);
            return delCliente is null
                ? null
                : PuntosCalculo.ProximoVencimientoPorLote(
                    delCliente.Lotes, delCliente.Consumido, 0);
        }

        /// <summary>Próximo vencimiento de todos los clientes con puntos, en una sola lectura.</summary>
        /// <param name="cnn"></param>
        /// <param name="tx"></param>
        public static Dictionary<int, IxriZo.Core.Clientes.PuntosCalculo.ProximoVence> ProximosVencimientos(
            SqlConnection cnn, SqlTransaction? tx = null)
        {
            var r = new Dictionary<int, IxriZo.Core.Clientes.PuntosCalculo.ProximoVence>();
            foreach (var cliente in LeerLotes(cnn, tx, null, new VigenciaPorCaja()))
            {
                var p = PuntosCalculo.ProximoVencimientoPorLote(
                    cliente.Value.Lotes, cliente.Value.Consumido, 0);
                if (p is not null) r[cliente.Key] = p.Value;
            }
            return r;
        }

        // ------------------------------------------------------------------ consultas

        /// <summary>Puntos de una venta: cliente, ganados, canjeados, saldo y saldo anterior.</summary>
        public readonly struct ResumenVenta
        {
            public ResumenVenta(int idCliente, decimal ganados, decimal canjeados, decimal saldo, decimal saldoAnterior = 0m)
            {
                IdCliente = idCliente; Ganados = ganados; Canjeados = canjeados; Saldo = saldo; SaldoAnterior = saldoAnterior;
            }
            public int IdCliente { get; }
            public decimal Ganados { get; }
            public decimal Canjeados { get; }
            public decimal Saldo { get; }
            public decimal SaldoAnterior { get; }
            /// <summary>Hay algo que mostrar: puntos ganados, canjeados o saldo.</summary>
            public bool HayAlgoQueDecir => Ganados > 0m || Canjeados > 0m || Saldo > 0m;
        }

        /// <summary>Movimientos detallados de un cliente (para la vista Estado de Cuenta). Requiere la tabla PuntosClientes.</summary>
        public static System.Data.DataTable ObtenerMovimientos(int idCliente)
        {
            var dt = new System.Data.DataTable();
            if (idCliente <= 0) return dt;
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(@"
SELECT p.Fecha, p.Concepto, p.Puntos, p.PuntosAnterior, p.PuntosNuevo,
       ISNULL(p.Referencia,'') AS Referencia, ISNULL(p.Observaciones,'') AS Observaciones,
       p.IdVenta
FROM dbo.PuntosClientes p
WHERE p.IdCliente=@id AND ISNULL(p.Activo,1)=1
ORDER BY p.IdPuntoCliente DESC", cnn);
                cmd.Parameters.AddWithValue("@id", idCliente);
                new SqlDataAdapter(cmd).Fill(dt);
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[PuntosClientesService.Mov] " + ex.Message); }
            return dt;
        }

        // ------------------------------------------------------------------ helpers

        private static decimal LeerDecimal(string key, decimal def)
        {
            try
            {
                string v = new IxriZo.Configuracion.ConfigService().Get(key);
                // Invariant culture first, so "1.5" reads the same on any machine. Then the local
                // culture, and on failure the default.
                if (decimal.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
                if (decimal.TryParse(v, out d)) return d;
            }
            catch { }
            return def;
        }

        private static bool EsVerdadero(string? v)
            => !string.IsNullOrWhiteSpace(v) && (v.Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase) || v.Trim() == "1" || v.Trim().Equals("SI", StringComparison.OrdinalIgnoreCase) || v.Trim().Equals("S", StringComparison.OrdinalIgnoreCase));
    }
}
