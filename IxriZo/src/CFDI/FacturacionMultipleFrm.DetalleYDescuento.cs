/*
 * Writes the detail rows of FacturasDetalle for the multiple-invoicing form and handles the batch
 * discount agreed for the lot. Fiscal rows from CalcularRenglonesFiscalesDesdeVenta go through one
 * of several modes: per ticket, grouped nominative, global consolidated, or with the discount
 * spread across rows. Every mode ends in InsertarRenglonFacturaDetalle, which shapes the INSERT to
 * the columns the database actually has. RecalcularTotalesFacturaDesdeDetalle then rolls the
 * detail sums up into Facturas inside the same transaction. The discount is checked, and its
 * per-ticket breakdown computed, on separate connections whose transactions are always rolled
 * back, while form methods lock the buttons during an operation and switch the discount editor off
 * for a global invoice to the general public.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Dapper;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using Microsoft.Data.SqlClient;
using Logger = IxriZo.Helpers.AppLogger;
using SqlConnectionFactory = IxriZo.Helpers.SqlConnectionFactory;

namespace IxriZo.CFDI
{
    public partial class FacturacionMultipleFrm : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>Inserta un renglón en FacturasDetalle. <paramref name="snap"/> es el fiscal del artículo resuelto en lote; si <see langword="null"/> queda el comportamiento de antes.</summary>
        internal static void InsertarRenglonFacturaDetalle(
            SqlTransaction trx,
            int idFactura,
            int? idArticulo,
            string claveProdServ,
            string claveUnidad,
            string descripcion,
            decimal cantidad,
            decimal valorUnitario,
            decimal descuento,
            decimal importe,
            decimal iva,
            decimal total,
            string objetoImp,
            decimal tasaIva,
            IxriZo.Fiscal.DetalleFiscalSnapshot.Snapshot snap = null)
        {
            // The cols and vals lists are parallel: each column added must get its placeholder at
            // the same position, or the INSERT pairs values with the wrong columns.
            var cols = new List<string> { "IdFactura", "ClaveProdServ", "ClaveUnidad", "Descripcion", "Cantidad", "ValorUnitario", "Descuento", "Importe", "IVA", "Total" };
            var vals = new List<string> { "@IdFactura", "@ClaveProdServ", "@ClaveUnidad", "@Descripcion", "@Cantidad", "@ValorUnitario", "@Descuento", "@Importe", "@IVA", "@Total" };
            // Schema checks run through the transaction on every call, so each inserted row
            // repeats these lookups.
            bool tieneIdArticulo = ColumnaExiste("FacturasDetalle", "IdArticulo", trx);
            bool tieneObjetoImp = ColumnaExiste("FacturasDetalle", "ObjetoImp", trx);
            // Nombre real de la columna de tasa en esta base.
            string colTasa = ColumnaExiste("FacturasDetalle", "TasaTrasladoIva", trx) ? "TasaTrasladoIva"
                          : ColumnaExiste("FacturasDetalle", "TasaIVA", trx) ? "TasaIVA"
                          : ColumnaExiste("FacturasDetalle", "TasaIva", trx) ? "TasaIva"
                          : null;
            // The rate is written here only when the column is TasaIVA or TasaIva; a
            // TasaTrasladoIva column is not added by this method.
            bool tieneTasaIva = !string.IsNullOrWhiteSpace(colTasa) && !string.Equals(colTasa, "TasaTrasladoIva", StringComparison.OrdinalIgnoreCase);

            if (tieneIdArticulo) { cols.Add("IdArticulo"); vals.Add("@IdArticulo"); }
            if (tieneObjetoImp) { cols.Add("ObjetoImp"); vals.Add("@ObjetoImp"); }
            if (tieneTasaIva) { cols.Add("[" + colTasa + "]"); vals.Add("@TasaIva"); }

            // The snapshot helper appends its own columns, passing each name through the same
            // existence check, so only columns present in FacturasDetalle join the statement.
            IxriZo.Fiscal.DetalleFiscalSnapshot.AgregarColumnas(cols, vals, c => ColumnaExiste("FacturasDetalle", c, trx));

            // Column names come only from the fixed lists above and from names that passed
            // ColumnaExiste; all values travel as parameters.
            var sql = $"INSERT INTO FacturasDetalle ({string.Join(",", cols)}) VALUES ({string.Join(",", vals)})";
            using var cmd = new SqlCommand(sql, trx.Connection, trx);
            cmd.Parameters.AddWithValue("@IdFactura", idFactura);
            cmd.Parameters.AddWithValue("@ClaveProdServ", claveProdServ);
            cmd.Parameters.AddWithValue("@ClaveUnidad", claveUnidad);
            cmd.Parameters.AddWithValue("@Descripcion", descripcion);
            cmd.Parameters.AddWithValue("@Cantidad", cantidad);
            cmd.Parameters.AddWithValue("@ValorUnitario", valorUnitario);
            cmd.Parameters.AddWithValue("@Descuento", descuento);
            cmd.Parameters.AddWithValue("@Importe", importe);
            cmd.Parameters.AddWithValue("@IVA", iva);
            cmd.Parameters.AddWithValue("@Total", total);

            // A null, zero or negative article id is stored as NULL; for example the global
            // consolidated mode passes null, and the grouped mode can pass 0.
            if (tieneIdArticulo)
                cmd.Parameters.AddWithValue("@IdArticulo", idArticulo.HasValue && idArticulo.Value > 0 ? idArticulo.Value : DBNull.Value);

            // A blank tax object falls back to "01".
            if (tieneObjetoImp)
                cmd.Parameters.AddWithValue("@ObjetoImp", string.IsNullOrWhiteSpace(objetoImp) ? "01" : objetoImp);

            if (tieneTasaIva)
                cmd.Parameters.AddWithValue("@TasaIva", tasaIva);

            // snap may be null when the article has no resolved snapshot; it is handed to the
            // helper as is, with the same column check as above.
            IxriZo.Fiscal.DetalleFiscalSnapshot.AgregarParametros(cmd, snap, c => ColumnaExiste("FacturasDetalle", c, trx));

            cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Merges the fiscal rows of all given sales into one list, lets
        /// PartidasFacturaConsolidada.Agrupar combine matching concepts, and inserts one detail row
        /// per resulting concept.
        /// </summary>
        private static void InsertarDetalleNominativoAgrupado(SqlTransaction trx, int idFactura, IEnumerable<int> ventaIds)
        {
            var renglones = new List<RenglonFacturaFiscal>();
            foreach (var idVenta in ventaIds)
                renglones.AddRange(CalcularRenglonesFiscalesDesdeVenta(trx, idVenta));

            var agrupacion = IxriZo.Core.Fiscal.PartidasFacturaConsolidada.Agrupar(
                renglones.Select(r => new IxriZo.Core.Fiscal.ConceptoCfdi(r.IdArticulo, r.ClaveProdServ, r.ClaveUnidad, r.Descripcion,
                    r.Cantidad, r.PrecioUnitario, r.Descuento, r.Base, r.Iva, r.ObjetoImp, r.TasaIva)), agrupar: true);

            // Snapshots are resolved in one batch for all concepts; a concept without an article
            // becomes id 0 here.
            var snaps = IxriZo.Fiscal.DetalleFiscalSnapshot.Resolver(trx.Connection, trx, agrupacion.Conceptos.Select(c => c.IdArticulo.GetValueOrDefault()));
            foreach (var c in agrupacion.Conceptos)
            {
                int idArt = c.IdArticulo.GetValueOrDefault();
                // When no snapshot exists for the id, snap stays null and the insert runs without
                // it.
                snaps.TryGetValue(idArt, out var snap);
                // Total is Importe plus Impuesto, so the stored total of a concept always equals
                // its base plus its tax.
                InsertarRenglonFacturaDetalle(trx, idFactura, idArt,
                    c.ClaveProdServ, c.ClaveUnidad, c.Descripcion, c.Cantidad, c.ValorUnitario, c.Descuento,
                    c.Importe, c.Impuesto, c.Importe + c.Impuesto, c.ObjetoImp, c.Tasa, snap);
            }
        }

        /// <summary>
        /// Inserts the fiscal rows of a single sale one for one, storing Base as Importe and Base +
        /// Iva as Total; the article snapshots are fetched once for the whole sale before the loop.
        /// </summary>
        internal static void InsertarDetalleFacturaDesdeVenta(SqlTransaction trx, int idFactura, int idVenta)
        {
            var renglones = CalcularRenglonesFiscalesDesdeVenta(trx, idVenta);
            var snaps = IxriZo.Fiscal.DetalleFiscalSnapshot.Resolver(trx.Connection, trx, renglones.Select(x => x.IdArticulo));
            foreach (var r in renglones)
            {
                snaps.TryGetValue(r.IdArticulo, out var snap);
                InsertarRenglonFacturaDetalle(trx, idFactura, r.IdArticulo,
                    r.ClaveProdServ, r.ClaveUnidad, r.Descripcion, r.Cantidad, r.PrecioUnitario, r.Descuento,
                    r.Base, r.Iva, r.Base + r.Iva, r.ObjetoImp, r.TasaIva, snap);
            }
        }

        /// <summary>
        /// Modo automático "Facturar en Global": el concepto va a la clave genérica 01010101 / ACT, agrupado por objeto/tasa para no mezclar exento con gravado.
        ///
        /// Se agrupa por ObjetoImp+TasaIva a mano.
        /// </summary>
        private static void InsertarDetalleGlobalConsolidado(SqlTransaction trx, int idFactura, int idVenta)
        {
            // An empty folio is passed on when the Ventas table has no Folio column or the sale
            // has none.
            string folioVenta = ObtenerFolioVenta(trx, idVenta);
            var renglones = CalcularRenglonesFiscalesDesdeVenta(trx, idVenta);

            // Con el impuesto adentro, los renglones se recalculan a partir del importe del ticket.
            if (TicketSinImpuestosConfig.EnLaGlobal == IxriZo.Core.Fiscal.TicketSinImpuestos.EnLaGlobal.Incluir)
                renglones = ConImpuestoAdentro(trx, idVenta, renglones);

            // Se agrupa por impuesto; el descuento se resta de la base y el concepto va sin descuento.
            foreach (var g in renglones.GroupBy(r => ((r.ObjetoImp ?? "").Trim(), Math.Round(r.TasaIva, 6))))
            {
                // Each row's discount is taken off its base and floored at zero before summing:
                // rows of 100 minus 10 and 50 minus 0 give 140, and a row of 5 minus 8 adds 0.
                decimal baseNeta = g.Sum(r => Math.Max(0m, r.Base - r.Descuento));
                // The tax is summed as the rows carry it; it is not recomputed from the net base.
                decimal ivaGrupo = g.Sum(r => r.Iva);
                string descripcion = IxriZo.Core.Fiscal.TicketEnGlobal.DescripcionConcepto(folioVenta);
                // One concept per group: quantity 1, unit value and amount equal to the net base,
                // zero discount, and no article id or snapshot.
                InsertarRenglonFacturaDetalle(trx, idFactura, null,
                    "01010101", "ACT",
                    descripcion, 1m, baseNeta, 0m,
                    baseNeta, ivaGrupo, baseNeta + ivaGrupo,
                    g.Key.Item1, g.Key.Item2, null);
            }
        }

        /// <summary>
        /// Reads the sale folio as text; it returns an empty string when the column does not exist,
        /// the sale is not found, or the value is NULL.
        /// </summary>
        private static string ObtenerFolioVenta(SqlTransaction trx, int idVenta)
        {
            if (!ColumnaExiste("Ventas", "Folio", trx))
                return string.Empty;
            using var cmd = new SqlCommand("SELECT Folio FROM Ventas WHERE IdVenta = @id", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@id", idVenta);
            return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Must run after the detail rows are inserted and within the same transaction, so that it
        /// sees them.
        /// </summary>
        internal static void RecalcularTotalesFacturaDesdeDetalle(SqlTransaction trx, int idFactura)
        {
            // With no detail rows SUM returns NULL, and the outer ISNULL turns Subtotal, IVA and
            // Total into 0 instead of NULL.
            using var cmd = new SqlCommand(@"
UPDATE f
SET f.Subtotal = x.Subtotal,
    f.IVA = x.Iva,
    f.Total = x.Total
FROM Facturas f
CROSS APPLY (
    SELECT
        ISNULL(SUM(ISNULL(fd.Importe, 0)), 0) AS Subtotal,
        ISNULL(SUM(ISNULL(fd.IVA, 0)), 0) AS Iva,
        ISNULL(SUM(ISNULL(fd.Total, 0)), 0) AS Total
    FROM FacturasDetalle fd
    WHERE fd.IdFactura = @IdFactura
) x
WHERE f.IdFactura = @IdFactura", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@IdFactura", idFactura);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// IVA del concepto. Snapshot manda; la tasa de la nota queda como respaldo.
        /// </summary>
        private static decimal ObtenerTasaIvaArticulo(int idArticulo, decimal? tasaNotaVenta, SqlTransaction trx)
        {
            // Rows without an article use the sale note rate without normalizing it, or 0 when
            // there is none.
            if (idArticulo <= 0)
                return tasaNotaVenta ?? 0m;

            string objetoImp = ObtenerObjetoImpuestoArticulo(idArticulo, trx);
            // Any tax object other than "02" (for example "01" or "03") yields rate 0; a blank
            // object does not stop the lookup and falls through to the snapshot.
            if (!string.IsNullOrWhiteSpace(objetoImp) &&
                !string.Equals(objetoImp, "02", StringComparison.OrdinalIgnoreCase))
                return 0m;

            // Snapshot order: an exempt article gives 0, then its own rate, normalized; only
            // without a snapshot rate is the note rate used, and with neither the result is 0.
            if (IxriZo.Fiscal.DetalleFiscalSnapshot.Resolver(trx.Connection, trx, new[] { idArticulo })
                         .TryGetValue(idArticulo, out var snap))
            {
                if (snap.Exento) return 0m;
                if (snap.TasaIva.HasValue) return NormalizarTasaIva(snap.TasaIva.Value);
            }

            return tasaNotaVenta.HasValue ? NormalizarTasaIva(tasaNotaVenta.Value) : 0m;
        }

        private static decimal NormalizarTasaIva(decimal tasa)
        {
            // Percentages are turned into fractions: 16 becomes 0.16, while 0.16 and exactly 1 are
            // left as they are.
            if (tasa > 1m)
                tasa = tasa / 100m;

            // Negative rates are clamped to 0.
            return tasa < 0 ? 0 : tasa;
        }

        /// <summary>
        /// Returns the trimmed tax object of the article, or an empty string when no candidate
        /// column holds a value.
        /// </summary>
        private static string ObtenerObjetoImpuestoArticulo(int idArticulo, SqlTransaction trx)
        {
            // Prioridad modo fiscal:
            // - Artículos con esquema  → primero EsquemasImpuesto, luego las columnas de Articulos.
            // - Artículos sin esquema  → comportamiento heredado: columna de Articulos, luego esquema.
            bool artTieneIdEsquema = ColumnaExiste("Articulos", "IdEsquemaImpuesto", trx);
            // The joined query is used only when Articulos can point to a scheme and the scheme
            // table has both the id and ObjetoImp columns.
            bool esqTieneSat = ColumnaExiste("EsquemasImpuesto", "IdEsquemaImpuesto", trx)
                               && ColumnaExiste("EsquemasImpuesto", "ObjetoImp", trx);

            if (artTieneIdEsquema && esqTieneSat)
            {
                // The COALESCE is built from whichever article columns exist, missing ones
                // becoming NULL; blanks are turned into NULL so the next source is tried, and
                // COLLATE DATABASE_DEFAULT gives every branch the same collation. An article with
                // a scheme whose ObjetoImp is blank therefore falls back to its own columns.
                string sqlModern = @"
SELECT TOP 1
    CASE
        WHEN a.IdEsquemaImpuesto IS NOT NULL THEN
            COALESCE(
                NULLIF(LTRIM(RTRIM(ei.ObjetoImp)) COLLATE DATABASE_DEFAULT, ''),
                " + (ColumnaExiste("Articulos", "ObjetoImpCFDI", trx) ? "NULLIF(LTRIM(RTRIM(a.ObjetoImpCFDI)) COLLATE DATABASE_DEFAULT, '')" : "NULL") + @",
                " + (ColumnaExiste("Articulos", "ObjetoImp", trx) ? "NULLIF(LTRIM(RTRIM(a.ObjetoImp)) COLLATE DATABASE_DEFAULT, '')" : "NULL") + @",
                " + (ColumnaExiste("Articulos", "ObjetoImpuesto", trx) ? "NULLIF(LTRIM(RTRIM(a.ObjetoImpuesto)) COLLATE DATABASE_DEFAULT, '')" : "NULL") + @",
                " + (ColumnaExiste("Articulos", "ClaveObjetoImpuesto", trx) ? "NULLIF(LTRIM(RTRIM(a.ClaveObjetoImpuesto)) COLLATE DATABASE_DEFAULT, '')" : "NULL") + @"
            )
        ELSE
            COALESCE(
                " + (ColumnaExiste("Articulos", "ObjetoImpCFDI", trx) ? "NULLIF(LTRIM(RTRIM(a.ObjetoImpCFDI)) COLLATE DATABASE_DEFAULT, '')" : "NULL") + @",
                " + (ColumnaExiste("Articulos", "ObjetoImp", trx) ? "NULLIF(LTRIM(RTRIM(a.ObjetoImp)) COLLATE DATABASE_DEFAULT, '')" : "NULL") + @",
                " + (ColumnaExiste("Articulos", "ObjetoImpuesto", trx) ? "NULLIF(LTRIM(RTRIM(a.ObjetoImpuesto)) COLLATE DATABASE_DEFAULT, '')" : "NULL") + @",
                " + (ColumnaExiste("Articulos", "ClaveObjetoImpuesto", trx) ? "NULLIF(LTRIM(RTRIM(a.ClaveObjetoImpuesto)) COLLATE DATABASE_DEFAULT, '')" : "NULL") + @",
                NULLIF(LTRIM(RTRIM(ei.ObjetoImp)) COLLATE DATABASE_DEFAULT, '')
            )
    END
FROM Articulos a
LEFT JOIN EsquemasImpuesto ei ON ei.IdEsquemaImpuesto = a.IdEsquemaImpuesto
WHERE a.IdArticulo = @id";
                using var cmdModern = new SqlCommand(sqlModern, trx.Connection, trx);
                cmdModern.Parameters.AddWithValue("@id", idArticulo);
                string valorModern = cmdModern.ExecuteScalar()?.ToString()?.Trim() ?? string.Empty;
                // An empty result from the joined query drops through to the per-column lookup
                // below.
                if (!string.IsNullOrWhiteSpace(valorModern)) return valorModern;
            }

            string[] candidatos = new[]
            {
                "ObjetoImpCFDI",
                "ObjetoImp",
                "ObjetoImpuesto",
                "ClaveObjetoImpuesto"
            };

            // Columns are tried in the listed order and the first non-blank value wins, so
            // ObjetoImpCFDI takes precedence over ObjetoImp.
            foreach (string columna in candidatos)
            {
                if (!ColumnaExiste("Articulos", columna, trx))
                    continue;

                // The column name comes only from the fixed candidate list and has been confirmed
                // to exist.
                string sql = "SELECT TOP 1 [" + columna + "] FROM Articulos WHERE IdArticulo = @id";
                using var cmd = new SqlCommand(sql, trx.Connection, trx);
                cmd.Parameters.AddWithValue("@id", idArticulo);
                string valor = cmd.ExecuteScalar()?.ToString()?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(valor))
                    return valor;
            }

            return string.Empty;
        }

        /// <summary>
        /// While enCurso is true the flag is set, the wait cursor shows, and generating, both
        /// searches and closing are disabled; passing false restores them.
        /// </summary>
        private void CambiarEstadoOperacion(bool enCurso, string mensaje = null)
        {
            _operacionFacturaEnCurso = enCurso;
            UseWaitCursor = enCurso;
            btnGenerarFactura.Enabled = !enCurso;
            btnBuscarTickets.Enabled = !enCurso;
            btnBuscarCliente.Enabled = !enCurso;
            btnCerrar.Enabled = !enCurso;

            // A blank message keeps the current label text.
            if (!string.IsNullOrWhiteSpace(mensaje))
                lblMensaje.Text = mensaje;
        }

        private void btnCerrar_Click(object sender, EventArgs e) => Close();

        /// <summary>
        /// Returns 0 for null, DBNull or text that does not parse; dollar signs and commas are
        /// removed first, so "$1,234.50" gives 1234.50.
        /// </summary>
        private static decimal ToDecimal(object v)
        {
            if (v == null || v == DBNull.Value) return 0m;
            return decimal.TryParse(
                       v.ToString()?.Replace("$", "").Replace(",", "").Trim() ?? "0",
                       out decimal d) ? d : 0m;
        }

        /// <summary>
        /// Descuento pactado para el lote, redondeado a dos decimales. En factura global al público en general vale 0.
        /// </summary>
        private decimal DescuentoPactado()
        {
            // With no editor or a global invoice to the general public the discount is 0
            // regardless of what was typed.
            if (_txtDescuentoLote == null || EsFacturaGlobalPublicoGeneral()) return 0m;
            try
            {
                var v = Convert.ToDecimal(_txtDescuentoLote.EditValue ?? 0m);
                // Zero and negative values count as no discount; positive ones round half away
                // from zero, so 12.345 becomes 12.35.
                return v > 0 ? Math.Round(v, 2, MidpointRounding.AwayFromZero) : 0m;
            }
            catch { return 0m; }
        }

        /// <summary>
        /// Wires the field references to the designer controls once and applies the current
        /// availability; later calls return at the guard.
        /// </summary>
        private void InicializarDescuentoLote()
        {
            try
            {
                if (_txtDescuentoLote != null) return;
                // Las variables de campo apuntan a los controles del diseñador.
                _lblDescuentoLote = lblDescuentoLote;
                _txtDescuentoLote = txtDescuentoLote;
                ActualizarDisponibilidadDescuentoLote();
            }
            catch (Exception ex) { Logger.Debug("[FacturacionMultiple.Descuento] " + ex.Message); }
        }

        /// <summary>
        /// Does nothing until InicializarDescuentoLote has set both fields.
        /// </summary>
        private void ActualizarDisponibilidadDescuentoLote()
        {
            if (_txtDescuentoLote == null || _lblDescuentoLote == null) return;
            bool off = EsFacturaGlobalPublicoGeneral();
            _txtDescuentoLote.Enabled = !off;
            _lblDescuentoLote.Enabled = !off;
            // Se resetea a 0 por EditValue.
            if (off) _txtDescuentoLote.EditValue = 0m;
        }

        /// <summary>
        /// Revisa el descuento pactado contra los tickets en una transacción que se revierte; si no cabe, avisa y devuelve false.
        /// </summary>
        private bool RevisarDescuentoPactado(List<int> ventaIds)
        {
            // With no agreed discount nothing needs checking and the lot may go ahead.
            decimal pactado = DescuentoPactado();
            if (pactado <= 0) return true;
            try
            {
                using var cn = SqlConnectionFactory.OpenNew(nameof(RevisarDescuentoPactado), @"C:\ixrizo-inst\IxriZo\CFDI\FacturacionMultipleFrm.Descuento.cs");
                // The transaction only serves the reads that build the plan; the finally block
                // always rolls it back and ignores errors from the rollback.
                using var trx = cn.BeginTransaction();
                try
                {
                    // The plan is built from the same numbered rows that
                    // InsertarDetalleConDescuento later uses, so a lot that passes here is planned
                    // the same way at insert time from the same data.
                    var plan = IxriZo.Core.Fiscal.DescuentoFacturaConsolidada.Planear(RenglonesDelLote(trx, ventaIds), pactado);
                    if (plan.SePuede) return true;
                    XtraMessageBox.Show(plan.Motivo, "Descuento del lote",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                finally { try { trx.Rollback(); } catch { } }
            }
            catch (Exception ex)
            {
                Logger.Debug("[FacturacionMultiple.RevisarDescuento] " + ex.Message);
                XtraMessageBox.Show(
                    "No se pudo revisar el descuento pactado contra los tickets seleccionados." + Environment.NewLine + Environment.NewLine + ex.Message,
                    "Descuento del lote", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Numbers every fiscal row of the lot from 0 in sale order and then row order; this
        /// numbering has to match the one in InsertarDetalleConDescuento.
        /// </summary>
        private static List<IxriZo.Core.Fiscal.DescuentoFacturaConsolidada.RenglonLote> RenglonesDelLote(
            SqlTransaction trx, List<int> ventaIds)
        {
            var renglones = new List<IxriZo.Core.Fiscal.DescuentoFacturaConsolidada.RenglonLote>();
            int i = 0;
            foreach (int idVenta in ventaIds)
            {
                foreach (var r in CalcularRenglonesFiscalesDesdeVenta(trx, idVenta))
                {
                    renglones.Add(new IxriZo.Core.Fiscal.DescuentoFacturaConsolidada.RenglonLote(
                        i, r.Base, r.Descuento, r.Iva, r.TasaIva));
                    i++;
                }
            }
            return renglones;
        }

        /// <summary>
        /// Inserta los conceptos de los tickets con el descuento repartido. Si el plan no cabe, lanza InvalidOperationException.
        /// </summary>
        private static IReadOnlyList<IxriZo.Core.Fiscal.DescuentoFacturaConsolidada.DescuentoDeTicket> InsertarDetalleConDescuento(
            SqlTransaction trx, int idFactura, List<int> ventaIds, decimal pactado)
        {
            // The first pass keeps each sale's rows in order, numbers them across the whole lot,
            // and records which sale owns each number.
            var ventas = new List<(int idVenta, List<RenglonFacturaFiscal> renglones)>();
            var planRenglones = new List<IxriZo.Core.Fiscal.DescuentoFacturaConsolidada.RenglonLote>();
            var renglonAVenta = new Dictionary<int, int>();
            int indice = 0;
            foreach (int idVenta in ventaIds)
            {
                var renglones = CalcularRenglonesFiscalesDesdeVenta(trx, idVenta);
                ventas.Add((idVenta, renglones));
                foreach (var r in renglones)
                {
                    planRenglones.Add(new IxriZo.Core.Fiscal.DescuentoFacturaConsolidada.RenglonLote(
                        indice, r.Base, r.Descuento, r.Iva, r.TasaIva));
                    renglonAVenta[indice] = idVenta;
                    indice++;
                }
            }

            // The whole plan is checked before any row is inserted; when it does not fit, the
            // exception is raised with nothing written yet by this method.
            var plan = IxriZo.Core.Fiscal.DescuentoFacturaConsolidada.Planear(planRenglones, pactado);
            if (!plan.SePuede)
                throw new InvalidOperationException(plan.Motivo);

            // Only rows returned in the plan get new values; any other row keeps its own discount,
            // base and tax.
            var rebajadosPorIndice = plan.Renglones.ToDictionary(x => x.Indice);

            // The second pass walks the sales and rows in the same order as the first, so
            // renglonIdx reaches the same number each row got in planRenglones.
            int renglonIdx = 0;
            foreach (var (_, renglones) in ventas)
            {
                // Snapshots are resolved once per sale rather than once per row.
                var snaps = IxriZo.Fiscal.DetalleFiscalSnapshot.Resolver(trx.Connection, trx, renglones.Select(x => x.IdArticulo));
                foreach (var r in renglones)
                {
                    decimal descuento = r.Descuento;
                    decimal baseNueva = r.Base;
                    decimal ivaNuevo = r.Iva;
                    if (rebajadosPorIndice.TryGetValue(renglonIdx, out var rebajado))
                    {
                        // For a rebated row the stored discount is the plan's total discount and
                        // the amount and tax are the recomputed ones; Total becomes the new base
                        // plus the new tax.
                        descuento = rebajado.DescuentoTotal;
                        baseNueva = rebajado.BaseNueva;
                        ivaNuevo = rebajado.ImpuestoNuevo;
                    }
                    renglonIdx++;

                    snaps.TryGetValue(r.IdArticulo, out var snap);
                    InsertarRenglonFacturaDetalle(trx, idFactura, r.IdArticulo,
                        r.ClaveProdServ, r.ClaveUnidad, r.Descripcion, r.Cantidad, r.PrecioUnitario, descuento,
                        baseNueva, ivaNuevo, baseNueva + ivaNuevo, r.ObjetoImp, r.TasaIva, snap);
                }
            }

            // The per-ticket breakdown is built from the same plan and row-to-sale map used for
            // the inserts.
            return IxriZo.Core.Fiscal.DescuentoFacturaConsolidada.PorTicket(planRenglones, plan, renglonAVenta);
        }

        /// <summary>Reparto del descuento que quedó aplicado, para el mensaje de éxito.</summary>
        private IReadOnlyList<IxriZo.Core.Fiscal.DescuentoFacturaConsolidada.DescuentoDeTicket> RepartoDelDescuento(List<int> ventaIds)
        {
            decimal pactado = DescuentoPactado();
            // Returns null when there is no discount or the invoice is global to the general
            // public, so the success message can leave the breakdown out.
            if (pactado <= 0 || EsFacturaGlobalPublicoGeneral()) return null;
            try
            {
                using var cn = SqlConnectionFactory.OpenNew(nameof(RepartoDelDescuento), @"C:\ixrizo-inst\IxriZo\CFDI\FacturacionMultipleFrm.Descuento.cs");
                using var trx = cn.BeginTransaction();
                // Recomputes the plan from the current sale data in a rolled-back transaction,
                // numbering rows the same way as the insert.
                try
                {
                    var renglones = new List<IxriZo.Core.Fiscal.DescuentoFacturaConsolidada.RenglonLote>();
                    var renglonAVenta = new Dictionary<int, int>();
                    int i = 0;
                    foreach (int idVenta in ventaIds)
                        foreach (var r in CalcularRenglonesFiscalesDesdeVenta(trx, idVenta))
                        {
                            renglones.Add(new IxriZo.Core.Fiscal.DescuentoFacturaConsolidada.RenglonLote(i, r.Base, r.Descuento, r.Iva, r.TasaIva));
                            renglonAVenta[i++] = idVenta;
                        }
                    var plan = IxriZo.Core.Fiscal.DescuentoFacturaConsolidada.Planear(renglones, pactado);
                    // A plan that does not fit yields null instead of a breakdown.
                    return plan.SePuede ? IxriZo.Core.Fiscal.DescuentoFacturaConsolidada.PorTicket(renglones, plan, renglonAVenta) : null;
                }
                finally { try { trx.Rollback(); } catch { } }
            }
            catch (Exception ex) { Logger.Debug("[FacturacionMultiple.RepartoDelDescuento] " + ex.Message); return null; }
        }

        /// <summary>
        /// Releases the designer components container when disposing, then lets the base form
        /// release the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }
    }
}
