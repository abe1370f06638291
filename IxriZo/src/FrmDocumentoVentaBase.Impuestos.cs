/*
 * Works out each detail line's sales taxes (IVA and IEPS), reads the register's tax, credit,
 * rounding and grid settings, checks a customer's overdue balance, validates lines and builds the
 * footer and detail grid styling. The IVA rate comes from the article catalog or the row, gated by
 * ImpuestosPrendidos and _usarIvaGlobal, and the IEPS comes from the article or a positive per-row
 * rate; CalcularImpuestoTotalLinea turns a line base into tax, IEPS and total. If
 * LeerConfigRedondeo has set _redondeoActivo, that total is then snapped to _redondeoPaso using
 * _redondeoModo. Most flag readers accept TRUE or 1 (some also SI or YES) and fall back to a fixed
 * default when reading throws. AplicarFuenteGridDetalle chains into column styling, alternating
 * rows and number formats, and ConfigurarLogoFooter adds the touch controls only when
 * POS_BUSQUEDA_TOUCH is on.
 */
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using IxriZo.Helpers;
using IxriZo.Cobranza;
using IxriZo.Configuracion;
using IxriZo.Core.Ventas;
using IxriZo.Recargas;
using IxriZo.Actualizacion;
using IxriZo.Articulos;
using IxriZo.Ventas;

using ModoRedondeo = IxriZo.Core.Ventas.ModoRedondeo;
namespace IxriZo
{
    /// <summary>
    /// Base del POS/Cotización/Pedido.
    /// </summary>
    public partial class FrmDocumentoVentaBase : XtraForm, IAvisoRecargas, IDocumentoEnCurso
    {
        /// <summary>
        /// true si dbo.&lt;tabla&gt;.IEPS existe. El resultado se cachea estático por tabla;
        /// si la consulta falla se toma como inexistente.
        /// </summary>
        private static bool ColumnaIepsExisteCache(Microsoft.Data.SqlClient.SqlTransaction trx, string tabla)
        {
            // _cacheColIeps is static and keyed by table name, so all form instances share one
            // lookup and each table is queried at most once per process.
            if (_cacheColIeps.TryGetValue(tabla, out var enCache))
                return enCache;
            var existe = false;
            try
            {
                // COL_LENGTH returns NULL when the column does not exist. The command uses the
                // caller's connection and transaction because SqlClient rejects a command on a
                // connection that has a pending local transaction unless it is enlisted in it.
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t,'IEPS') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
                // COL_LENGTH needs the schema-qualified name, so a table X is looked up as dbo.X.
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                existe = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex) { AppLogger.Debug($"[VentasFrm] COL_LENGTH IEPS {tabla}: {ex.Message}"); }
            // A false result is cached too, including one caused by a failed query, so the column
            // is not checked again until the process restarts.
            _cacheColIeps[tabla] = existe;
            return existe;
        }

        /// <summary>
        /// Returns the IVA rate as a fraction. A positive ArticuloId takes precedence and uses the
        /// catalog rate; only lines without an article (free lines) fall back to the TasaIvaLinea
        /// column, and anything else gives 0.
        /// </summary>
        private decimal ObtenerTasaIvaLinea(DataRow row)
        {
            if (!ImpuestosPrendidos() || !_usarIvaGlobal)
                return 0m;

            // When an article id is present, TasaIvaLinea on the row is ignored even if it holds a
            // value.
            if (row.Table.Columns.Contains("ArticuloId") && row["ArticuloId"] != DBNull.Value
                && int.TryParse(row["ArticuloId"]?.ToString(), out int idArt) && idArt > 0)
                return ObtenerTasaIvaArticulo(idArt);

            if (row.Table.Columns.Contains("TasaIvaLinea") && row["TasaIvaLinea"] != DBNull.Value
                && decimal.TryParse(row["TasaIvaLinea"].ToString(), out var tasa))
            {
                // Percent values are turned into fractions: 16 becomes 0.16, 0.16 stays as it is,
                // and exactly 1 is read as a fraction (100%). Negative rates end up as 0.
                if (tasa > 1m) tasa /= 100m;
                return tasa < 0m ? 0m : tasa;
            }

            return 0m;
        }

        /// <summary>
        /// ¿El precio de este artículo ya trae el impuesto adentro?
        /// false si no hay artículo (línea libre, id 0).
        /// </summary>
        private bool ArticuloPrecioIncluyeImpuesto(int idArticulo)
            => idArticulo > 0 && IxriZo.Articulos.ArticuloCache.Obtener(idArticulo).PrecioIncluyeImpuesto;

        /// <summary>
        /// ¿El precio CAPTURADO de este artículo viene con impuesto adentro? Por defecto es
        /// el del catálogo; las subclases pueden sobrescribirlo.
        /// </summary>
        protected virtual bool PrecioCapturadoIncluyeImpuesto(int idArticulo)
            => ArticuloPrecioIncluyeImpuesto(idArticulo);

        private bool PrecioCapturadoIncluyeImpuestoRow(DataRow row)
            => PrecioCapturadoIncluyeImpuesto(IdArticuloDeLinea(row));

        /// <summary>
        /// Gives 0 when the column is missing or null, which the callers treat as a free line.
        /// Non-numeric content would make Convert.ToInt32 throw.
        /// </summary>
        private static int IdArticuloDeLinea(DataRow row)
            => row.Table.Columns.Contains("ArticuloId") && row["ArticuloId"] != DBNull.Value
                ? Convert.ToInt32(row["ArticuloId"]) : 0;

        /// <summary>
        /// Precio unitario NETO de impuestos (IVA e IEPS) de la línea, según si el precio
        /// capturado los incluye (<see cref="PrecioCapturadoIncluyeImpuesto"/>).
        /// </summary>
        protected decimal PrecioUnitarioNetoLinea(DataRow row, decimal precioUnitario)
        {
            // The IVA comes from the row through ObtenerTasaIvaLinea, while the IEPS is the
            // article's own (not the per-row override). The conversion itself, including whether
            // IEPS counts as cost (IepsCostoConfig.EsCosto), is done by CostoCompraNeto.Neto.
            var idArt = IdArticuloDeLinea(row);
            var (tipo, tasa) = ObtenerIepsLinea(idArt);
            return IxriZo.Core.Compras.CostoCompraNeto.Neto(
                precioUnitario, PrecioCapturadoIncluyeImpuesto(idArt),
                ObtenerTasaIvaLinea(row), tipo, tasa,
                IxriZo.Compras.IepsCostoConfig.EsCosto);
        }

        /// <summary>
        /// Expresa un costo NETO en los términos de la captura: si el precio capturado
        /// incluye impuesto, le agrega IVA e IEPS (redondeado a 6 decimales).
        /// </summary>
        protected decimal PrecioUnitarioEnUnidadesDeCaptura(int idArticulo, decimal precioNeto)
        {
            // Zero or negative amounts, and articles whose captured price is already net, are
            // returned unchanged.
            if (precioNeto <= 0m || !PrecioCapturadoIncluyeImpuesto(idArticulo))
                return precioNeto;
            var (tipo, tasa) = ObtenerIepsLinea(idArticulo);
            // Reverses PrecioUnitarioNetoLinea using the article's catalog IVA rate, rounded to 6
            // decimals so unit prices keep precision before any cent rounding.
            return Math.Round(IxriZo.Core.Compras.CostoCompraNeto.Bruto(
                precioNeto, ObtenerTasaIvaArticulo(idArticulo), tipo, tasa,
                IxriZo.Compras.IepsCostoConfig.EsCosto), 6);
        }

        /// <summary>
        /// Impuesto total (IVA+IEPS) e IEPS contenidos en un BRUTO total de línea.
        /// </summary>
        private (decimal ImpuestoTotal, decimal Ieps) ExtraerImpuestosDeBruto(
            int idArticulo, decimal cantidad, decimal bruto, decimal tasaIva)
        {
            var (iepsTipo, iepsTasa) = ObtenerIepsLinea(idArticulo);
            // VentaCalculo.ExtraerDeBruto splits the gross into net, IVA and IEPS; the net part is
            // discarded and IVA plus IEPS are added together.
            var (_, iva, ieps) = VentaCalculo.ExtraerDeBruto(
                bruto, cantidad, tasaIva, iepsTipo, iepsTasa);
            return (iva + ieps, ieps);
        }

        /// <summary>
        /// Impuesto (IVA+IEPS), IEPS y total de una línea. Con el redondeo de precio activo,
        /// el total se alinea al múltiplo configurado por unidad y el desglose se recalcula.
        /// </summary>
        private (decimal Impuesto, decimal Ieps, decimal Total) CalcularImpuestoTotalLinea(
            int idArticulo, decimal cantidad, decimal baseGravable, decimal tasaIva)
            => CalcularImpuestoTotalLinea(idArticulo, cantidad, baseGravable, tasaIva, null);

        /// <summary>
        /// Igual que la sobrecarga anterior, pero con IEPS por fila opcional:
        /// <paramref name="iepsOverride"/> (Tipo, Tasa) sustituye al IEPS del artículo.
        /// </summary>
        private (decimal Impuesto, decimal Ieps, decimal Total) CalcularImpuestoTotalLinea(
            int idArticulo, decimal cantidad, decimal baseGravable, decimal tasaIva,
            (string Tipo, decimal Tasa)? iepsOverride)
        {
            // A per-row override replaces the article's IEPS entirely; with null the article's
            // IEPS is used.
            var (iepsTipo, iepsTasa) = iepsOverride ?? ObtenerIepsLinea(idArticulo);
            var tieneIeps = iepsTasa > 0m;
            // With type Cuota the IEPS rate is a fixed amount per unit (cantidad × tasa); any
            // other type is a percentage of the net price.
            var iepsCuota = string.Equals(iepsTipo, "Cuota", StringComparison.OrdinalIgnoreCase);
            decimal impuesto, ieps, total;

            // The inclusive branch applies only to real articles that carry some tax and whose
            // captured price includes it. Free lines (id 0) and untaxed lines always go through
            // the net branch.
            if (idArticulo > 0 && (tasaIva > 0m || tieneIeps)
                && PrecioCapturadoIncluyeImpuesto(idArticulo))
            {
                // El precio capturado ya trae el impuesto: se extrae el neto y el bruto queda como total.
                decimal precioNetoB;
                // Worked examples with IVA 0.16: gross 116 and no IEPS gives 116 / 1.16 = 100;
                // gross 116 with 2 units and a 1.50 cuota gives 100 − 3 = 97; gross 125.28 with 8%
                // IEPS gives 125.28 / (1.08 × 1.16) = 100.
                if (iepsCuota) precioNetoB = baseGravable / (1m + tasaIva) - cantidad * iepsTasa;
                else            precioNetoB = baseGravable / ((1m + iepsTasa) * (1m + tasaIva));
                // Clamps to 0 when a cuota is larger than the price, then rounds to cents.
                precioNetoB = Math.Round(Math.Max(0m, precioNetoB), 2);

                // The tax is taken as the remainder, so net plus tax always equals the captured
                // gross exactly. For example, 125.28 − 100 = 25.28.
                var impuestoB = Math.Round(baseGravable - precioNetoB, 2);
                var iepsB = !tieneIeps ? 0m
                          : iepsCuota ? Math.Round(cantidad * iepsTasa, 2)
                          : Math.Round(precioNetoB * iepsTasa, 2);
                // Caps IEPS at the total tax so the IVA share (impuesto − ieps) cannot go
                // negative, for example when the net was clamped to 0.
                if (iepsB > impuestoB) iepsB = impuestoB;

                // In this branch the captured amount itself is the line total.
                total = baseGravable;
                ieps = iepsB;
                impuesto = impuestoB;
            }
            else
            {
                // Precio neto: IEPS sobre la base e IVA sobre base + IEPS.
                var iepsMonto = !tieneIeps ? 0m
                    : iepsCuota ? Math.Round(cantidad * iepsTasa, 6)
                    : Math.Round(baseGravable * iepsTasa, 6);
                // IVA applies to base plus IEPS, and intermediates keep 6 decimals. For example,
                // base 100 with 8% IEPS gives IEPS 8, IVA 108 × 0.16 = 17.28 and total 125.28.
                var ivaMonto = Math.Round((baseGravable + iepsMonto) * tasaIva, 6);
                // AwayFromZero makes a half cent round up (x.xx5 → next cent) instead of to the
                // even cent.
                total = Math.Round(baseGravable + iepsMonto + ivaMonto, 2, MidpointRounding.AwayFromZero);
                ieps = Math.Round(iepsMonto, 2, MidpointRounding.AwayFromZero);
                // Tax is derived from the rounded total rather than from the summed parts, so base
                // + impuesto always equals total to the cent.
                impuesto = Math.Round(total - baseGravable, 2, MidpointRounding.AwayFromZero);
            }

            // Redondeo de precio: el precio unitario (total ÷ cantidad) se alinea al múltiplo
            // configurado y el desglose se extrae de nuevo del total alineado.
            if (_redondeoActivo && cantidad > 0m && total > 0m)
            {
                // Skipped when quantity or total is zero, which also avoids dividing by zero. The
                // unit price total ÷ cantidad is snapped by RedondearAMultiplo to _redondeoPaso in
                // _redondeoModo, then multiplied back. For example, if 62.64 per unit snaps to
                // 62.50 with 2 units, the line total becomes 125.00.
                var aligned = Math.Round(VentaCalculo.RedondearAMultiplo(total / cantidad, _redondeoPaso, _redondeoModo) * cantidad, 2);
                // The breakdown is always re-extracted as if the aligned total were gross, using
                // the same formulas as the inclusive branch. With no IVA and no IEPS the net
                // equals the aligned total and the tax is 0.
                var precioNetoDesde = iepsCuota
                    ? aligned / (1m + tasaIva) - cantidad * iepsTasa
                    : aligned / ((1m + iepsTasa) * (1m + tasaIva));
                precioNetoDesde = Math.Round(Math.Max(0m, precioNetoDesde), 2);
                var impuestoDesde = Math.Round(aligned - precioNetoDesde, 2);
                var iepsDesde = !tieneIeps ? 0m
                    : iepsCuota ? Math.Round(cantidad * iepsTasa, 2)
                    : Math.Round(precioNetoDesde * iepsTasa, 2);
                // Same cap as the inclusive branch, so IVA stays non-negative after alignment.
                if (iepsDesde > impuestoDesde) iepsDesde = impuestoDesde;

                // The aligned values replace whatever either branch produced.
                total    = aligned;
                ieps     = iepsDesde;
                impuesto = impuestoDesde;
            }

            return (impuesto, ieps, total);
        }

        private (decimal Impuesto, decimal Ieps, decimal Total) CalcularImpuestoTotalLinea(
            DataRow row, decimal baseGravable, decimal tasaIva)
        {
            // El IEPS de la línea lee SU tasa desde la fila.
            var idArticulo = row.Table.Columns.Contains("ArticuloId") && row["ArticuloId"] != DBNull.Value
                ? Convert.ToInt32(row["ArticuloId"])
                : 0;
            // A missing or null Cantidad gives 0, which turns off price rounding for the line and
            // makes a cuota IEPS 0.
            var cantidad = row.Table.Columns.Contains("Cantidad") && row["Cantidad"] != DBNull.Value
                ? Convert.ToDecimal(row["Cantidad"])
                : 0m;
            // Unlike the id-based overload, this one passes the row's effective IEPS as an
            // override.
            return CalcularImpuestoTotalLinea(idArticulo, cantidad, baseGravable, tasaIva,
                ObtenerIepsEfectivoLinea(row));
        }

        /// <summary>
        /// IEPS efectivo de la fila: la tasa POR LÍNEA (columna IepsTasaLinea) pisa al
        /// IEPS del artículo cuando es positiva; si no, queda el del artículo.
        /// </summary>
        private (string Tipo, decimal Tasa) ObtenerIepsEfectivoLinea(DataRow row)
        {
            var idArticulo = row.Table.Columns.Contains("ArticuloId") && row["ArticuloId"] != DBNull.Value
                ? Convert.ToInt32(row["ArticuloId"])
                : 0;
            // Starts from the article's IEPS, which stays in place unless a qualifying row rate is
            // found.
            var (tipo, tasa) = ObtenerIepsLinea(idArticulo);
            // El IEPS por fila SOLO aplica con el IEPS global y los impuestos prendidos.
            if (_usarIepsGlobal && ImpuestosPrendidos()
                && row.Table.Columns.Contains("IepsTasaLinea") && row["IepsTasaLinea"] != DBNull.Value)
            {
                var tasaFila = Convert.ToDecimal(row["IepsTasaLinea"]);
                // Only a positive row rate counts, and it always becomes a percentage (Tasa), even
                // if the article's IEPS was a Cuota. Zero or negative keeps the article's values.
                if (tasaFila > 0m) { tipo = "Tasa"; tasa = tasaFila; }
            }
            return (tipo, tasa);
        }

        /// <summary>
        /// Tasa de IVA de la línea a partir del artículo (maestro). 0 con impuestos o IVA
        /// apagados, o si el objeto de impuesto del artículo no es 02.
        /// </summary>
        private decimal ObtenerTasaIvaArticulo(int idArticulo)
        {
            // With taxes switched off on the form or IVA disabled for the register, every article
            // gives 0.
            if (!ImpuestosPrendidos() || !_usarIvaGlobal)
                return 0m;
            var snap = IxriZo.Articulos.ArticuloCache.Obtener(idArticulo);
            // A blank ObjetoImp is treated as taxable; any other code than 02 makes the article
            // exempt.
            if (!string.IsNullOrWhiteSpace(snap.ObjetoImp)
                && !string.Equals(snap.ObjetoImp, "02", StringComparison.OrdinalIgnoreCase))
                return 0m; // exento / no objeto
            // An article with no scheme rate gives 0.
            return snap.TasaIvaEsquema ?? 0m;
        }

        /// <summary>
        /// Credit is allowed when the setting is blank, TRUE, 1 or SI, and also when reading
        /// throws. Any other value denies it.
        /// </summary>
        private bool PermitirCreditoClientesCfg()
        {
            try
            {
                var v = (_configService.Get("CLI_PERMITIR_CREDITO") ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(v))
                    return true;
                return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || v == "1"
                    || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; }
        }

        /// <summary>
        /// Unlike the credit flag, blank or unreadable means delinquent customers are not blocked.
        /// </summary>
        private bool BloquearMorososCfg()
        {
            try
            {
                var v = (_configService.Get("CLI_BLOQUEAR_MOROSOS") ?? string.Empty).Trim();
                return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || v == "1"
                    || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private int DiasCreditoCfg()
            => DiasCreditoRepo.GlobalDeLaCaja(_configService);

        /// <summary>Suma del saldo pendiente de las ventas vencidas del cliente (0 para el
        /// cliente de mostrador, sin columna SaldoPendiente o si la consulta falla).</summary>
        private decimal ObtenerSaldoVencidoCliente(int idCliente, int diasCredito)
        {
            // Per-customer credit days are resolved first and replace the days passed in. That
            // value is what goes into @dias.
            diasCredito = DiasCreditoRepo.Resolver(idCliente, diasCredito, null).Dias;
            try
            {
                // The anonymous counter customer never has an overdue balance.
                if (IxriZo.Clientes.ClienteMostrador.EsAnonimo(idCliente, null))
                    return 0m;

                using var cn = SqlConnectionFactory.OpenNew();
                // Schemas without SaldoPendiente have no balance tracking, so the result is 0.
                if (!ColumnaExiste("Ventas", "SaldoPendiente", null))
                    return 0m;
                // When FechaVencimiento exists, ExpresionVenceSql builds the due-date expression
                // from it; otherwise it works from Fecha plus @dias.
                var colVencimiento = ColumnaExiste("Ventas", "FechaVencimiento", null) ? "FechaVencimiento" : null;
                var venceSql = IxriZo.Core.Cobranza.DiasCreditoCliente.ExpresionVenceSql("Fecha", colVencimiento, "@dias");
                // Only positive balances count, and only once the server's current date is
                // strictly later than the due date, so a sale is not overdue on its due day. Only
                // fixed column names are concatenated into the SQL; the customer and days are
                // parameters.
                using var cmd = new SqlCommand(@"
SELECT ISNULL(SUM(ISNULL(SaldoPendiente,0)), 0)
FROM dbo.Ventas
WHERE IdCliente = @id
  AND ISNULL(SaldoPendiente,0) > 0
  AND CAST(" + HorarioSistema.SqlAhora() + " AS DATE) > " + venceSql, cn);
                cmd.Parameters.AddWithValue("@id", idCliente);
                cmd.Parameters.AddWithValue("@dias", diasCredito);
                var r = cmd.ExecuteScalar();
                // ISNULL around SUM already gives 0 when no rows match; the null check covers a
                // missing result.
                return r == null || r == DBNull.Value ? 0m : Convert.ToDecimal(r);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[VentasFrm] saldo vencido cliente: {ex.Message}");
                return 0m;
            }
        }

        private bool UsarIvaGlobalHabilitado()
            => ImpuestosCajaConfig.UsaIva(_configService);

        /// <summary>Lee POS_REDONDEO_PRECIO, POS_REDONDEO_PASO y POS_REDONDEO_MODO.</summary>
        private void LeerConfigRedondeo()
        {
            try
            {
                // Trimmed, case-insensitive TRUE, 1 or SI turns price rounding on; any other value
                // turns it off.
                var activo = (_configService.Get("POS_REDONDEO_PRECIO") ?? string.Empty).Trim();
                _redondeoActivo = string.Equals(activo, "TRUE", StringComparison.OrdinalIgnoreCase) || activo == "1"
                    || string.Equals(activo, "SI", StringComparison.OrdinalIgnoreCase);
                // The step is parsed with invariant culture, so the decimal separator must be a
                // dot. An invalid or non-positive step keeps the current _redondeoPaso.
                if (decimal.TryParse(_configService.Get("POS_REDONDEO_PASO") ?? string.Empty, NumberStyles.Any,
                        CultureInfo.InvariantCulture, out var paso) && paso > 0m)
                    _redondeoPaso = paso;
                // Matches by prefix: values starting with ABAJO or ARRIBA pick those modes, and
                // anything else, including blank, means nearest.
                var modo = (_configService.Get("POS_REDONDEO_MODO") ?? string.Empty).Trim().ToUpperInvariant();
                _redondeoModo = modo.StartsWith("ABAJO") ? ModoRedondeo.Abajo
                    : modo.StartsWith("ARRIBA") ? ModoRedondeo.Arriba
                    : ModoRedondeo.Cercano;
            }
            catch { _redondeoActivo = false; }
        }

        private bool UsarIepsHabilitado()
            => ImpuestosCajaConfig.UsaIeps(_configService);

        private bool ImpuestosDefaultHabilitado()
            => ImpuestosCajaConfig.PrendidosPorOmision(_configService);

        private bool ImpuestosEditableHabilitado()
        {
            try
            {
                // This value is not trimmed, so a padded TRUE counts as false. Blank means
                // editable, and YES is also accepted.
                var v = _configService.Get("POS_IMPUESTOS_EDITABLE");
                if (string.IsNullOrWhiteSpace(v))
                    return true;
                return string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase) || v == "1"
                    || string.Equals(v, "SI", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(v, "YES", StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; }
        }

        /// <summary>Prende/apaga la tasa según la configuración y habilita o bloquea su edición.</summary>
        private void AplicarInterruptorImpuestos()
        {
            try
            {
                if (cmbTasa == null)
                    return;
                // With taxes on by default, the rate is changed only if it is currently off, so a
                // positive rate the user already chose is kept. With taxes off by default, the
                // rate is always forced off.
                if (ImpuestosDefaultHabilitado())
                {
                    if (!ImpuestosPrendidos())
                        SeleccionarTasaInterruptor(true);
                }
                else
                {
                    SeleccionarTasaInterruptor(false);
                }
                // Enabled and ReadOnly are both set so the combo cannot be changed when edition is
                // disabled.
                var editable = ImpuestosEditableHabilitado();
                cmbTasa.Enabled = editable;
                cmbTasa.Properties.ReadOnly = !editable;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[VentasFrm] AplicarInterruptorImpuestos: {ex.Message}");
            }
        }

        /// <summary>Selecciona la primera tasa positiva (encender) o la primera no positiva (apagar).</summary>
        private void SeleccionarTasaInterruptor(bool encender)
        {
            if (cmbTasa == null)
                return;
            // Scans items in list order and picks the first match. Items that do not parse as
            // numbers count as untaxed, so turning taxes off can pick one of them. If nothing
            // matches, the selection is left unchanged.
            for (int i = 0; i < cmbTasa.Properties.Items.Count; i++)
            {
                var gravada = decimal.TryParse(cmbTasa.Properties.Items[i]?.ToString(), NumberStyles.Any,
                    CultureInfo.InvariantCulture, out var tasa) && tasa > 0m;
                if (encender ? gravada : !gravada)
                {
                    FijarTasaPorCodigo(i);
                    return;
                }
            }
        }

        /// <summary>Objeto de impuesto (SAT) del artículo, según el catálogo.</summary>
        private static string ObtenerObjetoImpuestoArticulo(int idArticulo)
            => IxriZo.Articulos.ArticuloCache.Obtener(idArticulo).ObjetoImp;

        /// <summary>
        /// Stops at the first bad row; the quantity check runs before the price check. An empty
        /// detail passes. Purchases get a message about cost instead of price.
        /// </summary>
        protected bool ValidarPartidas(out string mensaje)
        {
            foreach (DataRow row in dtDetalle.Rows)
            {
                var cantidad = row["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Cantidad"]);
                var precio = row["PrecioUnitario"] == DBNull.Value ? 0m : Convert.ToDecimal(row["PrecioUnitario"]);
                if (cantidad <= 0m)
                {
                    mensaje = "Existen partidas con cantidad inválida (<= 0).";
                    return false;
                }
                if (precio <= 0m)
                {
                    mensaje = EsCompra
                        ? "Existen partidas sin COSTO unitario (<= 0). Capture el costo de cada artículo."
                        : "Existen partidas con precio inválido (<= 0).";
                    return false;
                }
            }
            mensaje = string.Empty;
            return true;
        }

        /// <summary>Escape: con partidas, confirma y autoriza cancelar el documento; sin partidas, confirma salir.</summary>
        private void ManejarEscapeBase()
        {
            var nombre = NombreDocumentoActual;
            // Names other than cotización, pedido and compra are treated as the point of sale.
            var destino = nombre switch
            {
                "cotización" => "la cotización",
                "pedido" => "el pedido",
                "compra" => "el registro de compras",
                _ => "el punto de venta"
            };

            // With lines captured, the user must answer Yes (No is the default button) and then
            // pass the discard authorization. The discard is recorded with the authorizer id
            // before the form is cleared.
            if (dtDetalle.Rows.Count > 0)
            {
                if (XtraMessageBox.Show(
                        "¿Cancelar " + NombreDocumentoConArticulo + " en curso?\nSe eliminarán todos los artículos capturados.",
                        "Cancelar " + nombre, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) == DialogResult.Yes
                    && AutorizarDescartarTicket("Cancelar la venta en curso", out int? idAutoriza))
                {
                    AnotarTicketDescartado(idAutoriza);
                    LimpiarFormularioVenta();
                }
            }
            else if (XtraMessageBox.Show("¿Desea salir de " + destino + "?", "Salir",
                         MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                         MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                Close();
            }
        }

        private void ConfigurarLogoFooter()
        {
            // Fixed coordinates place the logo at the top centre of the footer, with the brand
            // label below it at 148.
            pb_Logo_PDV_01.SizeMode = PictureBoxSizeMode.Zoom;
            pb_Logo_PDV_01.BackColor = Color.Transparent;          // el gradiente del footer no se tapa con un rectángulo blanco
            pb_Logo_PDV_01.Location = new Point(155, 2);           // top-center del footer
            pb_Logo_PDV_01.Size     = new Size(150, 144);

            // Firma y contacto debajo del logo.
            var lblMarca = new LabelControl
            {
                Text = "IxriZo by Zenlabex.example WhatsApp: 55 0100 0000",
                AutoSizeMode = LabelAutoSizeMode.None,
                Location = new Point(0, 148),
                Size = new Size(460, 26)
            };
            lblMarca.Appearance.Font = TemaTouch.Fuente(12F, bold: true);
            lblMarca.Appearance.ForeColor = Color.RoyalBlue;
            lblMarca.Appearance.Options.UseFont = true;
            lblMarca.Appearance.Options.UseForeColor = true;
            lblMarca.Appearance.Options.UseTextOptions = true;
            lblMarca.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblMarca.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            panelFooter.Controls.Add(lblMarca);
            lblMarca.BringToFront();

            // Keeps a reference to the label in _lblMarcaFooter.
            _lblMarcaFooter = lblMarca;

            bool btDesde;
            try
            {
                // Uses a new ConfigService rather than _configService. Only TRUE or 1 enables
                // touch mode, and a failed read leaves it off.
                var cfg = new IxriZo.Configuracion.ConfigService();
                var v = cfg.Get("POS_BUSQUEDA_TOUCH");
                btDesde = string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase) || v == "1";
            }
            catch { btDesde = false; }

            // Preparar runs on the totals labels whether or not touch mode is on; footer placement
            // only happens in touch mode.
            Preparar(lblAPagar);
            Preparar(lblAPagarValor);
            Preparar(lblPagado);
            Preparar(lblPagadoValor);
            Preparar(lblCambio);
            Preparar(lblCambioValor);

            if (btDesde)
            {
                // Lupa 96×96 en el footer.
                var btnLupa = new SimpleButton { Text = "🔍", Location = new Point(315, 18), Size = new Size(96, 96) };
                TemaTouch.Estilo(btnLupa, TemaTouch.Acento, Color.White, 30F, bold: true);
                btnLupa.ToolTip = "Buscar artículo (Ctrl+B)";
                btnLupa.Click += (_, _) => AbrirBusquedaArticulos();
                panelFooter.Controls.Add(btnLupa);
                btnLupa.BringToFront();
                _btnLupaFooter = btnLupa;

                // Totales en azul fuerte sobre el footer.
                var azulClaro = TemaTouch.AzulFuerte;
                PrepararEnFooter(lblAPagar, azulClaro);
                PrepararEnFooter(lblAPagarValor, azulClaro);
                PrepararEnFooter(lblPagado, azulClaro);
                PrepararEnFooter(lblPagadoValor, azulClaro);
                PrepararEnFooter(lblCambio, azulClaro);
                PrepararEnFooter(lblCambioValor, azulClaro);

                // Anclado arriba, abajo y a la derecha del footer.
                var btnCobrar = new SimpleButton { Text = "COBRAR", Size = new Size(240, 150), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right };
                // X is at least 430 so the button stays right of the search button, which ends at
                // 411. The right anchor keeps it against the edge when the footer resizes.
                btnCobrar.Location = new Point(Math.Max(430, panelFooter.Width - 256), 15);
                TemaTouch.Estilo(btnCobrar, TemaTouch.Exito, Color.White, 22F, bold: true);
                btnCobrar.ToolTip = "Cobrar (Insert / Alt+C)";
                // Runs the existing charge action through bbInsertCobrar, so both paths share one
                // handler; nothing happens if it is null.
                btnCobrar.Click += (_, _) => bbInsertCobrar?.PerformClick();
                panelFooter.Controls.Add(btnCobrar);
                btnCobrar.BringToFront();
                _btnCobrarFooter = btnCobrar;

                AplicarRenglonesIntercaladosVenta();

                // Al agregar un renglón nuevo, se enfoca el último y se hace visible.
                dtDetalle.RowChanged += (s, ev) =>
                {
                    // Only row additions move the focus; edits and deletions are ignored.
                    if (ev.Action != DataRowAction.Add) return;
                    try
                    {
                        // Focuses the last visible row, falling back to the raw last index. An
                        // empty grid gives −1 and is skipped; errors from the grid are swallowed.
                        int ultimo = gridViewDetalle.GetVisibleRowHandle(gridViewDetalle.RowCount - 1);
                        if (ultimo < 0) ultimo = gridViewDetalle.RowCount - 1;
                        if (ultimo >= 0) { gridViewDetalle.FocusedRowHandle = ultimo; gridViewDetalle.MakeRowVisible(ultimo); }
                    }
                    catch { }
                };
            }
        }

        private void AplicarFuenteGridDetalle()
        {
            // The font size drives the row height and the Total column styling.
            float size = ObtenerTamanoLetraGrid();
            var fuente = TemaTouch.Fuente(size, true);
            gridViewDetalle.Appearance.Row.Font = fuente;
            gridViewDetalle.Appearance.Row.Options.UseFont = true;
            gridViewDetalle.Appearance.FocusedRow.Font = fuente;
            gridViewDetalle.Appearance.FocusedRow.Options.UseFont = true;
            gridViewDetalle.Appearance.SelectedRow.Font = fuente;
            gridViewDetalle.Appearance.SelectedRow.Options.UseFont = true;
            gridViewDetalle.Appearance.EvenRow.Font = fuente;
            gridViewDetalle.Appearance.EvenRow.Options.UseFont = true;
            // Row height is 2.4 × font size with a minimum of 22: size 12 gives 28, size 8 gives
            // 19, which is raised to 22.
            gridViewDetalle.RowHeight = Math.Max(22, (int)(size * 2.4f));
            EstilizarColumnaTotalYFilasVenta(size);
            AplicarDecimalesGridVenta();
        }

        /// <summary>Decimales de ART_DECIMALES (0 a 8); 2 si no hay valor válido.</summary>
        private int ObtenerDecimalesConfig()
        {
            try
            {
                // Only values from 0 to 8 are used; blank, non-numeric or out-of-range values, or
                // a failed read, give 2.
                if (int.TryParse((new IxriZo.Configuracion.ConfigService().Get("ART_DECIMALES") ?? string.Empty).Trim(), out var dec)
                    && dec >= 0 && dec <= 8)
                    return dec;
            }
            catch { }
            return 2;
        }

        private void AplicarDecimalesGridVenta()
        {
            if (gridViewDetalle == null) return;
            int ant = ObtenerDecimalesConfig();
            // Money columns use the standard n format. For example, 2 decimals gives n2.
            string mf = "n" + ant;                                // P.Unitario/Total/Desc/IVA/IEPS
            // Cantidad: al menos 3 decimales fijos y hasta 6 más si los trae.
            int fijos = Math.Max(3, ant);
            // The quantity format shows at least 3 decimals and up to 6 more when present. For
            // example, 2 configured decimals gives 0.000######, and 5 gives 0.00000######.
            string qf = "0." + new string('0', fijos) + "######";
            void Fmt(string field, string fmt)
            {
                var col = gridViewDetalle.Columns[field];
                // Columns that are not in the view are skipped.
                if (col == null) return;
                col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = fmt;
            }
            Fmt("Cantidad", qf);
            Fmt("CantidadAuxiliar", qf);
            Fmt("PrecioUnitario", mf);
            Fmt("Descuento", mf);
            Fmt("Impuesto", mf);
            Fmt("IEPS", mf);
            Fmt("Total", mf);
        }

        private void EstilizarColumnaTotalYFilasVenta(float sz)
        {
            if (gridViewDetalle == null) return;

            // The Total column gets a bold font 2 points larger than the rows, with blue text in
            // both cell and header.
            var colTotal = gridViewDetalle.Columns["Total"];
            if (colTotal != null)
            {
                // Total = el dato que importa, siempre negrita.
                colTotal.AppearanceCell.Font = TemaTouch.Fuente(sz + 2, true);
                colTotal.AppearanceCell.ForeColor = TemaTouch.AzulFuerte;
                colTotal.AppearanceCell.Options.UseFont = true;
                colTotal.AppearanceCell.Options.UseForeColor = true;

                colTotal.AppearanceHeader.Font = TemaTouch.Fuente(sz, true);
                colTotal.AppearanceHeader.ForeColor = TemaTouch.AzulFuerte;
                colTotal.AppearanceHeader.Options.UseFont = true;
                colTotal.AppearanceHeader.Options.UseForeColor = true;
            }

            // Alternating rows and selection colors are reapplied after the column styling.
            AplicarRenglonesIntercaladosVenta();
        }

        /// <summary>POS_GRID_RENGLONES_INTERCALADOS = TRUE/1: renglones intercalados en el
        /// detalle; si no, fondo blanco. Falso si la lectura falla.</summary>
        private bool RenglonesIntercaladosHabilitado()
        {
            try
            {
                var v = _configService.Get("POS_GRID_RENGLONES_INTERCALADOS");
                // Not trimmed, and SI is not accepted here; a failed read means plain white rows.
                return string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase) || v == "1";
            }
            catch { return false; }
        }

        private void AplicarRenglonesIntercaladosVenta()
        {
            if (gridViewDetalle == null) return;

            if (RenglonesIntercaladosHabilitado())
            {
                gridViewDetalle.OptionsView.EnableAppearanceEvenRow = true;
                gridViewDetalle.OptionsView.EnableAppearanceOddRow = true;
                gridViewDetalle.Appearance.EvenRow.BackColor = TemaTouch.Panel2;
                gridViewDetalle.Appearance.EvenRow.Options.UseBackColor = true;
                gridViewDetalle.Appearance.OddRow.BackColor = Color.White;
                gridViewDetalle.Appearance.OddRow.Options.UseBackColor = true;
                // Row-level back color is turned off so the even and odd colors take effect.
                gridViewDetalle.Appearance.Row.Options.UseBackColor = false;
            }
            else
            {
                gridViewDetalle.OptionsView.EnableAppearanceEvenRow = false;
                gridViewDetalle.OptionsView.EnableAppearanceOddRow = false;
                gridViewDetalle.Appearance.EvenRow.Options.UseBackColor = false;
                gridViewDetalle.Appearance.OddRow.Options.UseBackColor = false;
                gridViewDetalle.Appearance.Row.BackColor = Color.White;
                gridViewDetalle.Appearance.Row.Options.UseBackColor = true;
            }

            // Focus and selection colors apply in both modes. UseForeColor is off so the text
            // keeps the row or column color, such as Total's blue.
            var azulSel = TemaTouch.FilaSeleccionada;
            gridViewDetalle.Appearance.FocusedRow.BackColor = azulSel;
            gridViewDetalle.Appearance.FocusedRow.Options.UseBackColor = true;
            gridViewDetalle.Appearance.FocusedRow.Options.UseForeColor = false;
            gridViewDetalle.Appearance.SelectedRow.BackColor = azulSel;
            gridViewDetalle.Appearance.SelectedRow.Options.UseBackColor = true;
            gridViewDetalle.Appearance.SelectedRow.Options.UseForeColor = false;
            gridViewDetalle.OptionsSelection.EnableAppearanceFocusedRow = true;
            // With hide-selection appearance disabled, the selected row keeps its highlight when
            // the grid loses focus.
            gridViewDetalle.OptionsSelection.EnableAppearanceHideSelection = false;
        }

        /// <summary>Tamaño de letra del grid, por el helper FuenteGridPos.</summary>
        private float ObtenerTamanoLetraGrid()
        {
            return FuenteGridPos.Tamano();
        }

        /// <summary>Lee ART_MINIATURA_HABILITADA; false si no es TRUE o si la lectura falla.</summary>
        private bool MiniaturaPosHabilitada()
        {
            try
            {
                // Only TRUE (any case) enables thumbnails; 1 or SI do not, and a failed read gives
                // false.
                return string.Equals(_configService.Get("ART_MINIATURA_HABILITADA"), "TRUE", StringComparison.OrdinalIgnoreCase);
            }
            catch { }
            return false;
        }
    }
}
