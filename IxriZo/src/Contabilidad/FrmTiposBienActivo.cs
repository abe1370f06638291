/*
 * Maintains the catalog of fixed-asset types. A grid lists the rows returned by
 * ActivosFijosService.TiposParaCaptura, and the edit panel below it holds the focused row.
 * Focusing a row copies its cells into the editors and records its id in _idEnEdicion. Nuevo
 * clears both the editors and that id, so the next save creates a type instead of updating one.
 * Saving and deleting run a permission check, then call ActivosFijosService, reload the grid and
 * report the outcome in the status label. On load the schema is probed first; if it is missing,
 * the button band is disabled and nothing is read.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Security;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Catálogo de clases de activo fijo. Aquí se decide, POR CLASE, la tasa fiscal y la
    /// depreciación contable, y —lo que de veras importa— qué cuenta contable lleva.
    /// La tasa y la vida útil responden a distintos marcos, así que con
    /// frecuencia no coinciden. Las cuentas las captura el contador: no se adivinan.
    /// </summary>
    public partial class FrmTiposBienActivo : XtraForm
    {
        /// <summary>
        /// Id of the type being edited, or null when the editors hold a new, unsaved type. It is
        /// passed to GuardarTipo and BorrarTipo, so it decides between update and insert. Row focus
        /// and a successful save set it; Limpiar clears it.
        /// </summary>
        private int? _idEnEdicion;

        public FrmTiposBienActivo()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it configures _vista, which exists only once
            // the designer code has created it.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Reportes.GridViewHelper.AplicarTodasMejoras(_vista);
        }

        private void FrmTiposBienActivo_Load(object sender, EventArgs e)
        {
            // If the access check closes the form, return here so no schema probe or data load
            // runs on a closing form.
            if (ContabilidadAcceso.CerrarSiFranquicia(this)) return;

            var sonda = ActivosFijosService.SondearEsquema();
            if (!sonda.Disponible)
            {
                _lblEstado.Text = Helpers.SondaEsquema.Texto(sonda,
                    "Esta base todavía no tiene el esquema de activos fijos. Se crea con Administración → Verificar/Reparar tablas (migración V637).");
                // Disabling the band also disables the four buttons inside it, so no save or
                // delete can reach the missing schema.
                _banda.Enabled = false;
                return;
            }

            // Limpiar runs after Recargar, so the form opens in new-type mode whatever row the
            // grid focused. It also replaces the status text that Recargar wrote.
            Recargar();
            Limpiar();
        }

        private void BtnActualizar_Click(object sender, EventArgs e) => Recargar();

        private void Recargar()
        {
            try
            {
                var dt = ActivosFijosService.TiposParaCaptura();
                _grid.DataSource = dt;

                // Tipos que se deprecian pero no tienen las tres cuentas: se les avisa.
                int incompletos = 0;
                foreach (DataRow r in dt.Rows)
                {
                    // A null Deprecia counts as not depreciating, so that row is never counted as
                    // incomplete. Example: Deprecia true with CuentaGasto "  " adds 1, because
                    // Vacia treats whitespace as empty.
                    bool deprecia = r["Deprecia"] != DBNull.Value && Convert.ToBoolean(r["Deprecia"]);
                    if (deprecia && (Vacia(r["CuentaActivo"]) || Vacia(r["CuentaDepreciacionAcumulada"]) || Vacia(r["CuentaGasto"])))
                        incompletos++;
                }

                if (dt.Rows.Count == 0)
                    _lblEstado.Text = "El catálogo está vacío. Dé de alta un tipo de bien por cada clase de activo que tenga la empresa "
                                    + "(mobiliario, equipo de cómputo, vehículos…), con su tasa fiscal y sus tres cuentas contables.";
                else if (incompletos > 0)
                    _lblEstado.Text = $"{dt.Rows.Count} tipo(s) de bien. {incompletos} NO tiene(n) sus tres cuentas "
                                  + "contables capturadas: sus bienes no van a poder asentar la depreciación hasta que se las capture. "
                                  + "Son cuentas de SU catálogo contable, así que el sistema no las puede adivinar — una cuenta "
                                  + "equivocada deja la balanza cuadrada y el estado de resultados mal.";
                else
                    _lblEstado.Text = $"{dt.Rows.Count} tipo(s) de bien, todos con sus cuentas. Seleccione uno para "
                                    + "editarlo o presione «Nuevo».";
            }
            catch (Exception ex)
            {
                // The error is logged and shown in the label instead of rethrown, so a failed read
                // leaves the form open.
                Helpers.AppLogger.Error("[FrmTiposBienActivo] recargar: " + ex.Message, ex);
                _lblEstado.Text = "No se pudo leer el catálogo de tipos de bien.\r\n" + ex.Message;
            }
        }

        /// <summary>
        /// Shared by the grid count and AvisarSiFaltanCuentas, so both apply the same rule: null,
        /// DBNull and whitespace-only text are all a missing account.
        /// </summary>
        private static bool Vacia(object v) => v == null || v == DBNull.Value || string.IsNullOrWhiteSpace(v.ToString());

        private void Vista_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            int h = e.FocusedRowHandle;
            // Negative handles are not data rows, so the editors and _idEnEdicion keep their
            // current values.
            if (h < 0) return;

            // The helpers below map null or DBNull cells to a null id, 0 for numbers and false for
            // flags.
            _idEnEdicion = Entero(Celda(h, "IdTipo"));
            _txtNombre.Text     = Celda(h, "Nombre")?.ToString() ?? "";
            _spnTasa.Value      = Dec(Celda(h, "TasaFiscalAnual"));
            _spnVida.Value      = Dec(Celda(h, "MesesVidaUtil"));
            _spnOrden.Value     = Dec(Celda(h, "Orden"));
            _txtCtaActivo.Text  = Celda(h, "CuentaActivo")?.ToString() ?? "";
            _txtCtaDep.Text     = Celda(h, "CuentaDepreciacionAcumulada")?.ToString() ?? "";
            _txtCtaGasto.Text   = Celda(h, "CuentaGasto")?.ToString() ?? "";
            _chkDeprecia.Checked = Bool(Celda(h, "Deprecia"));
            _chkActivo.Checked   = Bool(Celda(h, "Activo"));

            // Bienes goes through Dec and is truncated to int, so a null count reads as 0 and the
            // message says the type can be deleted.
            int bienes = (int)Dec(Celda(h, "Bienes"));
            _lblEstado.Text = bienes == 0
                ? "Este tipo no lo usa ningún bien todavía, así que se puede BORRAR sin dejar hueco."
                : $"Este tipo lo usan {bienes} bien(es). Ya NO se puede borrar —dejaría huérfanos "
                + "sus bienes y el anexo de ejercicios anteriores cambiaría solo—: lo que procede es DESACTIVARLO, "
                + "y entonces deja de ofrecerse al capturar sin tocar lo que ya existe.";
        }

        private object Celda(int fila, string col) => _vista.GetRowCellValue(fila, col);

        private static int?   Entero(object v) => v != null && v != DBNull.Value ? Convert.ToInt32(v) : (int?)null;
        private static decimal Dec(object v)   => v != null && v != DBNull.Value ? Convert.ToDecimal(v) : 0m;
        private static bool    Bool(object v)  => v != null && v != DBNull.Value && Convert.ToBoolean(v);

        private void BtnNuevo_Click(object sender, EventArgs e) => Limpiar();

        private void Limpiar()
        {
            _idEnEdicion = null;
            _txtNombre.Text = "";
            _spnTasa.Value = 0; _spnVida.Value = 0; _spnOrden.Value = 0;
            _txtCtaActivo.Text = ""; _txtCtaDep.Text = ""; _txtCtaGasto.Text = "";
            // Both boxes start checked, so a new type is assumed to depreciate and to be offered
            // at capture unless the user unchecks them.
            _chkDeprecia.Checked = true; _chkActivo.Checked = true;
            _lblEstado.Text = "Tipo de bien NUEVO. La TASA FISCAL es el por ciento máximo que la Ley del ISR permite deducir al año "
                            + "(arts. 33 a 35) y solo sirve para la deducción del ejercicio; la VIDA ÚTIL en meses es la que la "
                            + "empresa le reconoce al bien y es la que reparte el gasto contable mes a mes. No tienen por qué coincidir.";
        }

        private void BtnGuardar_Click(object sender, EventArgs e)
        {
            // Capturar el catálogo toca datos contables pre-existentes: candado explícito.
            if (!RoleGuard.RequirePermission(this, "FUNC_CONT_ACTIVOS_FIJOS", "capturar el catálogo de tipos de bien de activo fijo"))
                return;

            // GuardarTipo returns null on failure and explains why in mensaje. On success it
            // returns the id, which is stored so later saves update the same row. The casts to int
            // truncate the spin values.
            var nuevo = ActivosFijosService.GuardarTipo(
                _idEnEdicion, _txtNombre.Text, _spnTasa.Value, (int)_spnVida.Value,
                _txtCtaActivo.Text, _txtCtaDep.Text, _txtCtaGasto.Text,
                _chkDeprecia.Checked, (int)_spnOrden.Value, _chkActivo.Checked,
                out string mensaje);

            if (nuevo == null)
            {
                XtraMessageBox.Show(mensaje, "No se guardó", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _lblEstado.Text = mensaje;
                return;
            }
            _idEnEdicion = nuevo;
            // Recargar overwrites the status label, so mensaje is written after it.
            // AvisarSiFaltanCuentas then appends to that text instead of replacing it.
            Recargar();
            _lblEstado.Text = mensaje;

            AvisarSiFaltanCuentas();
        }

        /// <summary>
        /// Guardar un tipo que se deprecia SIN sus tres cuentas es válido —la cuenta la
        /// decide el contador— pero NO se puede dejar pasar en silencio: después el bien
        /// se da de alta y la depreciación mensual se niega, sin que nadie entienda por qué.
        /// </summary>
        private void AvisarSiFaltanCuentas()
        {
            // Reads the editors, not the saved row, so the warning reflects exactly what was just
            // sent to GuardarTipo.
            if (!_chkDeprecia.Checked) return;
            if (!(Vacia(_txtCtaActivo.Text) || Vacia(_txtCtaDep.Text) || Vacia(_txtCtaGasto.Text))) return;

            _lblEstado.Text += "\r\nFALTAN cuentas contables. Se guardó igual —la cuenta la decide el contador—, "
                             + "pero los bienes de este tipo NO van a poder asentar su depreciación hasta que estén las tres.";
        }

        private void BtnBorrar_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_CONT_ACTIVOS_FIJOS", "borrar un tipo de bien de activo fijo"))
                return;

            // Only a type loaded from the grid or just saved has an id, so a new unsaved type
            // cannot be deleted.
            if (_idEnEdicion == null)
            {
                _lblEstado.Text = "Seleccione el tipo de bien que quiere borrar.";
                return;
            }

            string nombre = _txtNombre.Text.Trim();
            if (XtraMessageBox.Show($"¿Borrar el tipo de bien «{nombre}»?\n\n"
                                  + "Solo se borra si no lo usa ningún bien. Si ya lo usa alguno, el sistema se niega y lo que procede es "
                                  + "desactivarlo.",
                "Borrar tipo de bien", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // On success the grid is reloaded and the editors cleared. The message is shown last
            // because both of those calls overwrite the label. On false, mensaje holds the reason
            // for the refusal.
            if (ActivosFijosService.BorrarTipo(_idEnEdicion.Value, out string mensaje))
            {
                Recargar();
                Limpiar();
                _lblEstado.Text = mensaje;
                return;
            }

            if (XtraMessageBox.Show(mensaje + "\n\n¿Desactivarlo ahora?",
                "No se puede borrar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                // Deactivation reuses the save path. It saves every current editor value,
                // including unsaved edits, and checks the permission again.
                _chkActivo.Checked = false;
                BtnGuardar_Click(sender, e);
            }
            else
                _lblEstado.Text = mensaje;
        }
    }
}
