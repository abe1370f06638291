/*
 * Loads candidate laundry orders and claim types into two lookups, then records a claim against
 * the chosen order through LavanderiaReclamoService.Levantar. Form load, Enter in the search box
 * and the search button all run Cargar, which refills both lookups from the search text. Each
 * change of order runs MostrarOrden, which shows that order's total and whether it has been
 * charged. Aceptar checks the order and the description, asks ContextoCaja for a cash context, and
 * closes with OK only when the service returns a positive claim id.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Core.Configuracion;
using IxriZo.Configuracion;

namespace IxriZo.Lavanderia
{
    /// <summary>
    /// Levantamiento de un reclamo de lavandería: panel «CLIENTE». Solo CAPTURAR —
    /// levantarlo NO mueve dinero, y resolverlo es un panel aparte que sí cobra o bonifica.
    /// </summary>
    public sealed partial class FrmLevantarReclamoLavanderia : XtraForm
    {
        /// <summary>
        /// The designer uses this as the label's initial text, and Cargar and MostrarOrden reset
        /// the label to it, so all three show the same prompt.
        /// </summary>
        private const string TextoOrdenSinElegir = "Elija la orden para ver su total.";

        public FrmLevantarReclamoLavanderia()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it changes controls that InitializeComponent
            // creates.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Sets only the display format. The 999999 ceiling comes from the designer.
            _spnValor.Properties.DisplayFormat.FormatString = "$#,##0.00";

            Pintar(_lblOrden, global::IxriZo.Ventas.TemaTouch.TextoTenue);
            Pintar(_lblAyudaValor, global::IxriZo.Ventas.TemaTouch.TextoTenue);
            Pintar(_lblNota, global::IxriZo.Ventas.TemaTouch.AzulFuerte);
            global::IxriZo.Ventas.TemaTouch.AccionPrincipal(_btnLevantar);
        }

        private static void Pintar(LabelControl l, System.Drawing.Color color)
        {
            l.Appearance.ForeColor = color;
            // DevExpress applies Appearance.ForeColor only while UseForeColor is true.
            l.Appearance.Options.UseForeColor = true;
        }

        // --------------------------------------------------------------------- eventos

        private void FrmLevantarReclamoLavanderia_Load(object sender, EventArgs e) { Cargar(); }
        private void TxtBuscar_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter starts a search. Other keys reach the text box unchanged.
            if (e.KeyCode != Keys.Enter) return;
            Cargar();
            e.Handled = true;
        }
        private void BtnBuscar_Click(object sender, EventArgs e) { Cargar(); }
        private void LkpOrden_EditValueChanged(object sender, EventArgs e) { MostrarOrden(); }
        private void BtnLevantar_Click(object sender, EventArgs e) { Aceptar(); }

        private void Cargar()
        {
            try
            {
                DataTable dt = LavanderiaService.ObtenerPendientes(Program.IdTienda, _txtBuscar.Text);
                // A table without its key column is reported in the label further down, not thrown
                // as an error.
                bool tieneIdOrden = dt.Columns.Contains("IdOrden");
                // Builds the lookup's DisplayMember from the folio and the customer name, joined
                // by a spaced middle dot.
                if (!dt.Columns.Contains("Etiqueta")) dt.Columns.Add("Etiqueta", typeof(string));
                foreach (DataRow row in dt.Rows)
                    row["Etiqueta"] = $"{row["Folio"]}  ·  {row["NombreCliente"]}";
                _lkpOrden.Properties.DataSource = dt;

                DataTable tipos = LavanderiaReclamoService.ObtenerTiposReclamo(true);
                bool tieneIdTipo = tipos.Columns.Contains("IdTipoReclamo");
                _lkpTipo.Properties.DataSource = tipos;
                // Picks the first type only when none is selected yet, so a new search keeps the
                // user's chosen type.
                if (tipos.Rows.Count > 0 && _lkpTipo.EditValue == null)
                    _lkpTipo.EditValue = tipos.Rows[0]["IdTipoReclamo"];

                if (!tieneIdOrden || !tieneIdTipo)
                {
                    // The message names only the lookups whose key column is missing.
                    string faltantes = !tieneIdOrden && !tieneIdTipo ? "las órdenes ni los tipos de reclamo"
                                     : !tieneIdOrden                 ? "las órdenes"
                                                                     : "los tipos de reclamo";
                    _lblOrden.Text = "No se pudieron consultar " + faltantes + ". Revise la conexión y presione «Buscar».";
                    Pintar(_lblOrden, ColorSemantico.Neutro);
                }
                else if (_lkpOrden.EditValue == null || _lkpOrden.EditValue == DBNull.Value)
                {
                    // "No match" appears only for a non-blank search with zero rows. A blank
                    // search with zero rows shows the normal prompt.
                    _lblOrden.Text = dt.Rows.Count == 0 && !string.IsNullOrWhiteSpace(_txtBuscar.Text)
                        ? "Ninguna orden coincide con la búsqueda."
                        : TextoOrdenSinElegir;
                    Pintar(_lblOrden, global::IxriZo.Ventas.TemaTouch.TextoTenue);
                }
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmLevantarReclamoLavanderia.Cargar",
                    "No se pudieron consultar las órdenes y los tipos de reclamo.", ex);
            }
        }

        private void MostrarOrden()
        {
            // Resets the label first so a cleared order, or an order with no rows, never keeps the
            // previous order's total.
            _lblOrden.Text = TextoOrdenSinElegir;
            Pintar(_lblOrden, global::IxriZo.Ventas.TemaTouch.TextoTenue);

            if (_lkpOrden.EditValue == null || _lkpOrden.EditValue == DBNull.Value) return;
            int idOrden = Convert.ToInt32(_lkpOrden.EditValue);
            try
            {
                DataTable t = LavanderiaService.ObtenerParaRecibo(idOrden);
                if (!t.Columns.Contains("Total"))
                {
                    _lblOrden.Text = "No se pudo consultar el total de la orden.";
                    Pintar(_lblOrden, ColorSemantico.Neutro);
                    return;
                }
                // No rows leaves the prompt just set above.
                if (t.Rows.Count == 0) return;
                DataRow r = t.Rows[0];
                // A null Total shows as $0.00. Any non-null IdVenta marks the order as already
                // charged.
                decimal total = r["Total"] == DBNull.Value ? 0 : Convert.ToDecimal(r["Total"]);
                bool cobrada = r["IdVenta"] != DBNull.Value;
                _lblOrden.Text = "Total " + total.ToString("$#,##0.00") + "   ·   " + (cobrada ? "YA COBRADA" : "sin cobrar");
            }
            catch (Exception ex)
            {
                // The error is logged and its code shown in the label, so a failing lookup opens
                // no dialog on each selection change.
                string codigo = ErroresUi.Registrar("FrmLevantarReclamoLavanderia.MostrarOrden", ex,
                    "IdOrden=" + idOrden);
                _lblOrden.Text = "No se pudo consultar el total de la orden (folio " + codigo + ").";
                Pintar(_lblOrden, ColorSemantico.Neutro);
            }
        }

        private void Aceptar()
        {
            if (_lkpOrden.EditValue == null || _lkpOrden.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show(this, "Elija la orden del cliente.", "Reclamo",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                _lkpOrden.Focus();
                return;
            }
            // Requires at least 5 characters after trimming. For example, "  roto " trims to
            // "roto" (4 characters) and is rejected.
            if ((_txtDescripcion.Text ?? "").Trim().Length < 5)
            {
                XtraMessageBox.Show(this,
                    "Escriba QUÉ está reclamando el cliente.\n\n" +
                    "Un reclamo sin descripción no se puede atender después ni explicar a quien " +
                    "tenga que autorizarlo — y es justo lo que se necesita cuando el cliente vuelve " +
                    "a preguntar la semana siguiente.",
                    "Falta la descripción", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtDescripcion.Focus();
                return;
            }

            // A null context stops here, and nothing is recorded.
            ResultadoContextoCaja cx = ContextoCaja.EfectivoOAvisar(this);
            if (cx == null) return;

            string msg;
            // A missing type is sent as 0, an empty spin editor as 0, and an absent current user
            // as 0. The service returns the new claim id and fills msg, which is shown when the id
            // is not positive.
            int nuevo = LavanderiaReclamoService.Levantar(
                Convert.ToInt32(_lkpOrden.EditValue),
                _lkpTipo.EditValue == null || _lkpTipo.EditValue == DBNull.Value
                    ? 0 : Convert.ToInt32(_lkpTipo.EditValue),
                _txtDescripcion.Text ?? "",
                Convert.ToDecimal(_spnValor.EditValue ?? 0),
                cx.IdTienda.Value, cx.IdCaja.Value,
                Program.UsuarioActual?.IdUsuario ?? 0,
                out msg);

            if (nuevo <= 0)
            {
                XtraMessageBox.Show(this, "No se pudo registrar el reclamo.\n\n" + msg, "Reclamo",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            XtraMessageBox.Show(this,
                $"Reclamo REC-{nuevo} registrado.\n\nQueda PENDIENTE hasta que se decida qué se hace.",
                "Reclamo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // OK tells the caller that a claim was created. The Cancel button, set in the
            // designer, returns Cancel instead.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
