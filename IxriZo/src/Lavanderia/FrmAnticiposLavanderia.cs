/*
 * Shows every advance payment recorded for one order, cancelled ones included, and lets the user
 * cancel the focused one. On Load, Cargar binds the detail rows to the grid, sets captions, widths
 * and hidden fields, and fills the summary label from a second service call summed by
 * AnticipoLavanderiaPlan.Anticipado. View_RowStyle greys and strikes out each row whose Activo is
 * false. CancelarSeleccionado checks permission, the focused row, a written reason and a cash
 * context, in that order, before calling LavanderiaService.CancelarAnticipo, and it then calls
 * Cargar again.
 */
using System;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Core.Configuracion;
using IxriZo.Core.Lavanderia;
using IxriZo.Security;
using IxriZo.Ventas;
using ContextoCaja = IxriZo.Configuracion.ContextoCaja;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraEditors;

namespace IxriZo.Lavanderia
{
    /// <summary>
    /// "Las cancelaciones siguen vivas": un anticipo cancelado NO se borra.
    ///
    /// Es dinero que entró y salió el mismo día sin que haya venta de por medio: sin
    /// esta lista no se distingue un anticipo bien cancelado de un faltante. Por eso
    /// aquí se quedan a la vista, en gris, junto con quién capturó, cuándo y el motivo.
    /// </summary>
    public sealed partial class FrmAnticiposLavanderia : XtraForm
    {
        /// <summary>
        /// Order id set once in the constructor and used by every load and cancellation.
        /// </summary>
        private readonly int _idOrden;

        public FrmAnticiposLavanderia(int idOrden)
        {
            // Must run before ConfigurarUi, because it creates the labels that ConfigurarUi
            // styles.
            InitializeComponent();
            _idOrden = idOrden;
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Each appearance value takes effect only when its matching Use flag is also set.
            _lblAyuda.Appearance.ForeColor = TemaTouch.TextoTenue;
            _lblAyuda.Appearance.Options.UseForeColor = true;

            _lblResumen.Appearance.Font = TemaTouch.Fuente(10F, bold: true);
            _lblResumen.Appearance.ForeColor = TemaTouch.AzulFuerte;
            _lblResumen.Appearance.Options.UseFont = true;
            _lblResumen.Appearance.Options.UseForeColor = true;
        }

        private void FrmAnticiposLavanderia_Load(object? sender, EventArgs e)
        {
            // The grid is filled here and again after each successful cancellation.
            Cargar();
        }

        private void View_RowStyle(object? sender, RowStyleEventArgs e)
        {
            // Gris y tachado: el anticipo ya no cuenta, pero se queda a la vista.
            if (e.RowHandle < 0)
            {
                // Negative handles are grid rows with no data row behind them, such as group rows,
                // so there is no Activo to read.
                return;
            }

            try
            {
                var activo = _view.GetRowCellValue(e.RowHandle, "Activo");
                // Only an explicit false greys the row; null or DBNull leave it looking active.
                if (activo != null && activo != DBNull.Value && !Convert.ToBoolean(activo))
                {
                    e.Appearance.ForeColor = System.Drawing.Color.Gray;
                    // This font constructor replaces the style flags, so a bold base font becomes
                    // strikeout only.
                    e.Appearance.Font = new System.Drawing.Font(e.Appearance.Font, System.Drawing.FontStyle.Strikeout);
                }
            }
            catch
            {
                // fila sin Activo: se deja como viene
            }
        }

        private void BtnCancelarAnticipo_Click(object? sender, EventArgs e)
        {
            CancelarSeleccionado();
        }

        private void BtnCerrar_Click(object? sender, EventArgs e)
        {
            Close();
        }

        private void Cargar()
        {
            try
            {
                // The grid builds its columns from this data source, so the loop below finds them
                // by field name and skips any that are missing.
                _grid.DataSource = LavanderiaService.ObtenerAnticiposDetalle(_idOrden);

                // Each entry is field name, caption and width in pixels.
                var columnas = new[]
                {
                    ("Fecha", "Fecha", 130),
                    ("FormaPago", "Forma de pago", 150),
                    ("Monto", "Importe", 100),
                    ("Referencia", "Referencia", 130),
                    ("Usuario", "Capturó", 120),
                    ("MotivoCancelacion", "Motivo de cancelación", 180)
                };

                foreach (var (campo, titulo, ancho) in columnas)
                {
                    var col = _view.Columns[campo];
                    if (col == null)
                    {
                        continue;
                    }

                    col.Caption = titulo;
                    col.Width = ancho;
                    col.Visible = true;
                    if (campo == "Monto")
                    {
                        col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                        // "n2" shows two decimals, so 1234.5 displays as 1,234.50 in a culture
                        // that uses commas for thousands.
                        col.DisplayFormat.FormatString = "n2";
                    }
                }

                // These fields stay in the data even though they are hidden: RowStyle and
                // CancelarSeleccionado still read Activo, IdAnticipo and IdFormaPago.
                foreach (var oculta in new[] { "IdAnticipo", "Activo", "IdFormaPago" })
                {
                    var col = _view.Columns[oculta];
                    if (col != null)
                    {
                        col.Visible = false;
                    }
                }

                var vigentes = LavanderiaService.ObtenerAnticipos(_idOrden);
                var total = AnticipoLavanderiaPlan.Anticipado(vigentes);
                // The total comes from its own call rather than from the grid rows; C2 uses the
                // current culture's currency format.
                _lblResumen.Text = $"Anticipado vigente: {total:C2}";
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No se pudieron cargar los anticipos: " + ex.Message, "Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        private void CancelarSeleccionado()
        {
            // The permission check comes first, so a user without it gets no further prompts.
            if (!RoleGuard.RequirePermission(this, "FUNC_LAV_ENTREGA"))
            {
                return;
            }

            if (_view.FocusedRowHandle < 0)
            {
                return;
            }

            var fila = _view.GetDataRow(_view.FocusedRowHandle);
            if (fila == null)
            {
                return;
            }

            // DBNull counts as active here, matching how RowStyle draws the row.
            if (fila["Activo"] != DBNull.Value && !Convert.ToBoolean(fila["Activo"]))
            {
                XtraMessageBox.Show("Ese anticipo ya está cancelado.", "Anticipos",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            var idAnticipo = Convert.ToInt32(fila["IdAnticipo"]);
            // A missing amount becomes 0, so the prompt would read as a refund of 0.00.
            var monto = fila["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Monto"]);
            var formaPago = fila.Table.Columns.Contains("FormaPago") && fila["FormaPago"] != DBNull.Value
                ? (fila["FormaPago"].ToString() ?? "").Trim()
                : "";

            // With "Tarjeta" the text reads " por Tarjeta"; with no payment name it falls back to
            // the generic phrase.
            var textoForma = formaPago.Length > 0 ? " por " + formaPago : " por la misma forma con que se pagó";

            // False when the column or its value is missing; it only affects the closing message.
            var fueEfectivo = fila.Table.Columns.Contains("IdFormaPago")
                && fila["IdFormaPago"] != DBNull.Value
                && CajaService.EsFormaPagoEfectivo(Convert.ToInt32(fila["IdFormaPago"]));

            var motivo = XtraInputBox.Show(
                $"Se van a devolver {monto:C2}{textoForma} y saldrá un retiro de caja por ese importe.\n\n" +
                "¿Por qué se cancela?", "Cancelar anticipo", string.Empty);

            if (motivo == null)
            {
                // cancelar la ventana: no se cancela nada
                return;
            }

            // A reason of only spaces is rejected; the reason is trimmed before it is stored.
            if (motivo.Trim().Length == 0)
            {
                XtraMessageBox.Show(
                    "Hace falta el motivo.\n\n" +
                    "Un anticipo cancelado es dinero que entró y salió el mismo día sin venta de por medio; " +
                    "sin el motivo escrito no se distingue de un faltante.",
                    "Falta el motivo", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // A null result stops the cancellation; otherwise IdTienda and IdCaja are read with !
            // and taken as set.
            ResultadoContextoCaja? contexto = ContextoCaja.EfectivoOAvisar(this);
            if (contexto == null)
            {
                return;
            }

            // The user id falls back to 0 when no user is logged in.
            if (!LavanderiaService.CancelarAnticipo(idAnticipo, motivo.Trim(),
                    contexto.IdTienda!.Value, contexto.IdCaja!.Value,
                    Program.UsuarioActual?.IdUsuario ?? 0, out var error))
            {
                XtraMessageBox.Show("No se pudo cancelar.\n\n" + error, "Anticipos",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // The "not cash" warning is added only when the payment name is known and it is not
            // cash.
            XtraMessageBox.Show(
                $"Anticipo cancelado. Devuelva {monto:C2} al cliente{textoForma}." +
                (!fueEfectivo && formaPago.Length > 0 ? "\n\nNo es efectivo: no lo saque del cajón." : ""),
                "Anticipos",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);

            // Reloading turns the cancelled row grey and lowers the summary total.
            Cargar();
        }
    }
}
