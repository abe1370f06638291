/*
 * Maintains the accounting catalog of razones sociales (RFCs), plus the date from which each
 * document is booked to the razón social whose RFC its caja stamps with. On Load the form checks
 * the schema and closes if the catalog table is missing. Otherwise it reads the separation date,
 * fills the grid with Cargar and opens the first row in the ficha through IrA. CatalogoCrudBar
 * drives navigation, saving and deletion through callbacks into this form, and HuellaPantalla
 * snapshots the ficha so the bar can tell when there are unsaved edits. Every save, deactivation
 * or deletion goes through RazonesSocialesService and then reloads the table with Cargar, which
 * also retakes that snapshot.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Diagnostico;
using IxriZo.Edicion;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Razones sociales (RFCs) que lleva la contabilidad y a cuál va cada documento.
    /// </summary>
    public sealed class FrmRazonesSociales : XtraForm
    {
        #region Estado

        /// <summary>
        /// The shared CRUD bar. Its callbacks, set up in ConfigurarUi, route Guardar, Ir, Anterior,
        /// Siguiente, Eliminar and PuedeEliminar back into this form.
        /// </summary>
        private CatalogoCrudBar _barra;
        /// <summary>
        /// Snapshot of the ficha's values. The bar, the grid and the separation panel are left out
        /// of it, so only edits to the record's fields count as pending changes.
        /// </summary>
        private HuellaPantalla _huella;
        /// <summary>
        /// The last table read by Cargar, including its added display columns. Claves, Vecino and
        /// Renglon all work over its row order. It is null until the first load.
        /// </summary>
        private DataTable _razones;
        /// <summary>
        /// Key of the row shown in the ficha. Null means the ficha holds a new record that has not
        /// been saved yet.
        /// </summary>
        private int? _idActual;
        /// <summary>
        /// Confirmation text built by GuardarFicha after a successful save; the bar reads it
        /// through the DescripcionGuardado callback.
        /// </summary>
        private string _descripcionGuardado;
        /// <summary>
        /// True while the code itself rebinds the grid or moves its focus. ElegirRenglonDeLaTabla
        /// checks it so those FocusedRowChanged events do not start a navigation.
        /// </summary>
        private bool _moviendoFoco;

        /// <summary>
        /// La fecha de separación tal como está en la base.
        /// </summary>
        private DateTime? _separacionGuardada;

        /// <summary>
        /// Qué cajas timbran con el RFC de cada razón social.
        /// </summary>
        private IReadOnlyDictionary<int, IReadOnlyList<string>> _cajasPorRazon =
            new Dictionary<int, IReadOnlyList<string>>();

        #endregion

        #region Controles

        private System.ComponentModel.IContainer components;
        private LabelControl lblIntro;
        private FlowLayoutPanel flpSeparacion;
        /// <summary>
        /// The checkbox and the date editor together describe the separation: unchecked means no
        /// date (null), checked means the date in _deSeparacion.
        /// </summary>
        private CheckEdit _chkSeparar;
        private DateEdit _deSeparacion;
        private SimpleButton _btnGuardarFecha;
        private LabelControl lblSeparacion;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;
        private TableLayoutPanel tlpFicha;
        private LabelControl lblR;
        private TextEdit _txtRfc;
        private LabelControl lblN;
        private TextEdit _txtNombre;
        private LabelControl lblO;
        private SpinEdit _spOrden;
        private CheckEdit _chkPrincipal;
        private CheckEdit _chkActiva;
        private LabelControl lblNota;

        #endregion

        /// <summary>
        /// InitializeComponent must run first, because ConfigurarUi uses _view, _grid, lblNota and
        /// flpSeparacion.
        /// </summary>
        public FrmRazonesSociales()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        #region Construcción de la pantalla

        private void ConfigurarUi()
        {
            // Anterior and Siguiente step through table row order via Vecino, and Total counts
            // table rows. HayCambios reports false until _huella exists, because the bar is built
            // before it.
            _barra = CatalogoCrudBar.Montar(this, new CatalogoCrudOpciones
            {
                Tabla = "RazonesSociales",
                IdActual = () => _idActual,
                Guardar = GuardarFicha,
                Ir = IrA,
                Anterior = id => Vecino(id, -1),
                Siguiente = id => Vecino(id, 1),
                Total = () => Claves().Count,
                Eliminar = Eliminar,
                PuedeEliminar = PuedeEliminar,
                HayCambios = () => _huella?.HayCambios() ?? false,
                DescripcionGuardado = () => _descripcionGuardado
            });

            // The grid and the separation panel are excluded so that picking a row or editing the
            // separation date does not mark the ficha dirty. The date has its own save button.
            _huella = new HuellaPantalla(this, c => _barra.Contiene(c) || c == _grid || c == flpSeparacion);

            // Passes ElegirRenglonDeLaTabla to the helper as the selection callback, the same
            // method the FocusedRowChanged handler calls.
            GridViewHelper.ReforzarSeleccion(_view, ElegirRenglonDeLaTabla);

            // La nota larga va en color neutro.
            lblNota.Appearance.ForeColor = ColorSemantico.Neutro;

            UiReflujo.ScrollCuandoNoCabe(this, 120);

            // Al abrirse, la huella queda sobre la tabla leída ya de la base: «sin cambios».
            Shown += (_, __) => { _huella.Tomar(); _barra.Refrescar(); };
        }

        private void FrmRazonesSociales_Load(object sender, EventArgs e)
        {
            // If CerrarSiFranquicia returns true, nothing is loaded.
            if (ContabilidadAcceso.CerrarSiFranquicia(this)) return;
            try
            {
                // The schema is checked before any read, so a base without the catalog gets a
                // notice instead of a query error.
                var sonda = RazonesSocialesService.SondearEsquema();
                if (!sonda.Disponible)
                {
                    SondaEsquema.Avisar(this, sonda, "FrmRazonesSociales.Esquema",
                        "Esta base todavía no tiene el catálogo de razones sociales (V658). " +
                        "Se crea en Administración → Verificar/Reparar tablas; mientras tanto toda la " +
                        "contabilidad es de una sola razón social.", Text);
                    // BeginInvoke defers Close until the Load handler has returned.
                    BeginInvoke(new Action(Close));
                    return;
                }

                // CargarSeparacion must come before Cargar, because EstadoSeparacion inside Cargar
                // reads _separacionGuardada.
                CargarSeparacion();
                Cargar(null);
                // Cargar(null) leaves a blank ficha; this then opens the first row. On an empty
                // table PrimeraClave is null, so the ficha stays ready for a new record.
                IrA(PrimeraClave());
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmRazonesSociales.Load",
                    "No se pudo leer el catálogo de razones sociales.", ex);
            }
        }

        #endregion

        #region Tabla y ficha

        private void _view_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
        {
            ElegirRenglonDeLaTabla();
        }

        /// <summary>
        /// Pasa al renglón que el usuario señaló con el mouse o con las flechas; si la ficha lo rechaza
        /// (su validación), la tabla regresa al que sigue abierto.
        /// </summary>
        private void ElegirRenglonDeLaTabla()
        {
            if (_moviendoFoco || _razones == null) return;

            int fila = _view.FocusedRowHandle;
            // Negative handles are not data rows, so they are ignored.
            if (fila < 0) return;
            DataRow r = _view.GetDataRow(fila);
            if (r == null) return;

            int clave = Convert.ToInt32(r["IdRazonSocial"], System.Globalization.CultureInfo.InvariantCulture);
            // Re-selecting the open row does nothing, so the ficha is not reloaded over pending
            // edits.
            if (clave == _idActual) return;

            // When the bar refuses the move, focus returns to the row still open, so the grid and
            // the ficha keep showing the same record.
            if (!_barra.IrA(clave)) EnfocarRenglon(_idActual);
        }

        /// <summary>
        /// Lee la fecha de separación y prende o apaga la casilla que la avisa.
        /// </summary>
        private void CargarSeparacion()
        {
            _separacionGuardada = RazonesSocialesService.LeerSeparacion();

            // Changing Checked can raise ChkSeparar_CheckedChanged, which may suggest the first of
            // the month. The next line runs afterwards, so the stored date wins over that
            // suggestion.
            _chkSeparar.Checked = _separacionGuardada.HasValue;
            _deSeparacion.EditValue = _separacionGuardada.HasValue ? (object)_separacionGuardada.Value : null;
            _deSeparacion.Enabled = _separacionGuardada.HasValue;
        }

        /// <summary>
        /// Al prender la casilla, sugiere el primer día del mes en curso.
        /// </summary>
        private void ChkSeparar_CheckedChanged(object sender, EventArgs e)
        {
            _deSeparacion.Enabled = _chkSeparar.Checked;
            // A date is suggested only when the editor is empty, so a date already there is kept.
            // For example, today's date becomes day 1 of the same month and year. Unchecking
            // leaves the value in place but disabled; BtnGuardarFecha ignores it while the box is
            // unchecked.
            if (_chkSeparar.Checked && _deSeparacion.EditValue == null)
            {
                DateTime ahora = Configuracion.HorarioSistema.Ahora();
                _deSeparacion.EditValue = new DateTime(ahora.Year, ahora.Month, 1);
            }
        }

        /// <summary>
        /// Guarda la fecha de separación con permiso y confirmación, avisando cuántas pólizas de la
        /// principal quedan desde esa fecha.
        /// </summary>
        private void BtnGuardarFecha_Click(object sender, EventArgs e)
        {
            // Permission is checked before anything is read or shown.
            if (!Security.RoleGuard.RequirePermission(this, "FUNC_CONT_CONFIG_CUENTAS",
                    "cambiar la fecha desde la que se separa la contabilidad por razón social"))
                return;

            // An unchecked box yields null, meaning remove the separation. A checked box yields
            // only the date part of the chosen value.
            DateTime? nueva = _chkSeparar.Checked && _deSeparacion.EditValue is DateTime ft
                ? (DateTime?)ft.Date
                : null;

            if (_chkSeparar.Checked && !nueva.HasValue)
            {
                XtraMessageBox.Show(this, "Falta la fecha desde la que cada razón social lleva su libro.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Nullable.Equals treats two nulls as equal, so clearing an already empty date also
            // skips the service.
            if (Nullable.Equals(nueva, _separacionGuardada))
            {
                lblSeparacion.Text = "La fecha no cambió.";
                return;
            }

            try
            {
                // The count is read only when a date is being set; removing the separation passes
                // 0.
                int polizasEnLaPrincipal =
                    nueva.HasValue ? RazonesSocialesService.PolizasDeLaPrincipalDesde(nueva.Value) : 0;

                int razones = _razones?.Rows.Count ?? 0;

                string aviso = Core.Contabilidad.RazonSocialContable.AvisoCambioSeparacion(
                    _separacionGuardada, nueva, polizasEnLaPrincipal, razones);

                // No (Button2) is the default answer. The icon becomes a warning when the
                // principal's pólizas from that date exist.
                if (XtraMessageBox.Show(this, aviso + "\n\n¿Guardar la fecha?", Text,
                        MessageBoxButtons.YesNo, polizasEnLaPrincipal > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
                        System.Windows.Forms.MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes)
                    return;

                // Both the new value and the stored one are sent to the service.
                RazonesSocialesService.GuardarSeparacion(nueva, _separacionGuardada);
                // Re-reads the date as stored, then reloads the grid on the same row; Cargar also
                // rewrites lblSeparacion.
                CargarSeparacion();
                Cargar(_idActual);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmRazonesSociales.GuardarFecha",
                    "No se pudo guardar la fecha de separación.", ex);
            }
        }

        /// <summary>
        /// Recarga la tabla desde la base, selecciona el renglón pedido y casa la ficha con él (o la deja
        /// en blanco si no quedó ninguno). Prende la huella del último guardado y refresca la barra.
        /// </summary>
        private void Cargar(int? seleccionar)
        {
            DataTable tabla = RazonesSocialesService.Listar();
            Core.Contabilidad.ResolutorRazonSocial resolutor;
            try
            {
                // If reading the caja mapping fails, the failure is logged and an empty resolver
                // takes its place. The grid still loads, with a blank Cajas column.
                resolutor = RazonesSocialesService.Resolutor(true);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[FrmRazonesSociales] cajas: " + ex.Message, null);
                resolutor = Core.Contabilidad.ResolutorRazonSocial.SinCatalogo();
            }
            _cajasPorRazon = resolutor.CajasPorRazonSocial();

            // Text columns for display: Principal shows "Sí" or blank, and Activa shows "Sí" or
            // "No". Cajas joins the list, e.g. cajas A and B become "A, B".
            tabla.Columns.Add("Principal", typeof(string));
            tabla.Columns.Add("Cajas", typeof(string));
            tabla.Columns.Add("Activa", typeof(string));
            foreach (DataRow fila in tabla.Rows)
            {
                int id = Convert.ToInt32(fila["IdRazonSocial"], System.Globalization.CultureInfo.InvariantCulture);

                fila["Principal"] = Convert.ToBoolean(fila["EsPrincipal"],
                    System.Globalization.CultureInfo.InvariantCulture) ? "Sí" : "";
                fila["Activa"] = Convert.ToBoolean(fila["Activo"],
                    System.Globalization.CultureInfo.InvariantCulture) ? "Sí" : "No";
                fila["Cajas"] = _cajasPorRazon.TryGetValue(id, out IReadOnlyList<string> cs)
                    ? string.Join(", ", cs)
                    : "";
            }
            _razones = tabla;

            // The flag stays on while the data source and columns change, so any focus events
            // fired by rebinding do not navigate.
            _moviendoFoco = true;
            try
            {
                _grid.DataSource = tabla;
                // All columns are hidden first and Columna then shows exactly six in fixed order.
                // Columns such as IdRazonSocial, EsPrincipal, Activo and Orden stay hidden.
                foreach (DevExpress.XtraGrid.Columns.GridColumn c in _view.Columns) c.VisibleIndex = -1;
                Columna("Rfc", "RFC", 0, 120);
                Columna("Nombre", "Razón social", 1, 240);
                Columna("Principal", "Principal", 2, 70);
                Columna("Cajas", "Cajas que timbran con ella", 3, 220);
                Columna("Polizas", "Pólizas", 4, 70);
                Columna("Activa", "Activa", 5, 60);
            }
            finally { _moviendoFoco = false; }

            // El estado de la separación y, si hay cajas cuyo RFC ninguna razón reconoce, el aviso de
            // qué no se va a poder contabilizar.
            var sinRazon = resolutor.CajasSinRazonSocial(true);
            // Uses the stored date already read by CargarSeparacion. The label turns to the alert
            // colour only when some caja's RFC matches no razón social.
            lblSeparacion.Text = EstadoSeparacion(tabla.Rows.Count, sinRazon);
            lblSeparacion.Appearance.ForeColor = sinRazon.Count > 0
                ? ColorSemantico.Alerta
                : ColorSemantico.Neutro;

            // If the requested key is no longer in the table, IrA leaves a blank ficha.
            IrA(seleccionar);
            _barra.Refrescar();
        }

        private string EstadoSeparacion(int razones, IReadOnlyList<string> sinRazon)
        {
            string aviso = _separacionGuardada.HasValue
                ? _separacionGuardada.Value.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)
                : "";

            string estado;
            // Zero or one row takes this first case whether or not a date is stored. The date text
            // is only used in the last case, formatted day/month/year.
            if (razones <= 1)
                estado = "Hay una sola razón social: toda la contabilidad es suya.";
            else if (!_separacionGuardada.HasValue)
                estado = $"Hay {razones} razones sociales pero NO hay fecha de separación: todo se sigue " +
                         "contabilizando en la principal.";
            else
                estado = $"Desde el {aviso}, cada documento se contabiliza en la razón social del RFC con " +
                         "que timbra su caja; lo anterior, en la principal.";

            // The warning is appended whichever of the three states applies.
            if (sinRazon.Count > 0)
                estado += " ATENCIÓN: " + string.Join("; ", sinRazon) + ", que no está dado de alta aquí. Esos " +
                          "días no se van a poder contabilizar hasta dar de alta su razón social o corregir " +
                          "el RFC de la caja.";

            return estado;
        }

        private void Columna(string campo, string titulo, int orden, int ancho)
        {
            DevExpress.XtraGrid.Columns.GridColumn c = _view.Columns[campo];
            // A field missing from the data source is skipped rather than failing.
            if (c == null) return;
            c.Caption = titulo;
            c.VisibleIndex = orden;
            // MinWidth is capped at 50; every width passed in Cargar is at least 60, so each of
            // the six columns gets 50.
            c.MinWidth = Math.Min(ancho, 50);
            c.Width = ancho;
        }

        /// <summary>Los renglones dados de baja se ven tenues.</summary>
        private void _view_RowCellStyle(object sender, DevExpress.XtraGrid.Views.Grid.RowCellStyleEventArgs e)
        {
            object v = _view.GetRowCellValue(e.RowHandle, "Activo");
            // Only a real false in Activo dims the row; DBNull or any non-bool leaves the default
            // colour.
            if (v is bool activo && !activo)
                e.Appearance.ForeColor = ColorSemantico.Neutro;
        }

        /// <summary>
        /// Keys come in data-table row order, not the grid's display order, so the bar's previous
        /// and next follow the table. An unloaded table gives an empty list.
        /// </summary>
        private List<int> Claves()
        {
            var list = new List<int>();
            if (_razones == null) return list;
            foreach (DataRow r in _razones.Rows)
                list.Add(Convert.ToInt32(r["IdRazonSocial"], System.Globalization.CultureInfo.InvariantCulture));
            return list;
        }

        private int? PrimeraClave()
        {
            List<int> claves = Claves();
            return claves.Count > 0 ? claves[0] : (int?)null;
        }

        private int? Vecino(int? id, int direccion)
        {
            List<int> claves = Claves();
            if (claves.Count == 0) return null;

            int pos = id.HasValue ? claves.IndexOf(id.Value) : -1;
            // An unknown or null id jumps to an end. For example, with keys [4, 7, 9]:
            // Vecino(null, -1) is 9, Vecino(7, 1) is 9, and Vecino(9, 1) is null.
            if (pos < 0) return direccion > 0 ? claves[0] : claves[claves.Count - 1];

            int destino = pos + direccion;
            if (destino < 0 || destino >= claves.Count) return null;
            return claves[destino];
        }

        private DataRow Renglon(int? clave)
        {
            // Linear scan by key; returns null for no key, no table or no match.
            if (!clave.HasValue || _razones == null) return null;
            foreach (DataRow r in _razones.Rows)
            {
                if (Convert.ToInt32(r["IdRazonSocial"], System.Globalization.CultureInfo.InvariantCulture) == clave.Value)
                    return r;
            }
            return null;
        }

        private void EnfocarRenglon(int? clave)
        {
            if (_razones == null) return;

            _moviendoFoco = true;
            try
            {
                // int.MinValue is the "no row" value; it is assigned when the key is null or not
                // found, and the selection is then cleared.
                int fila = int.MinValue;
                if (clave.HasValue)
                {
                    for (int i = 0; i < _razones.Rows.Count; i++)
                    {
                        if (Convert.ToInt32(_razones.Rows[i]["IdRazonSocial"],
                                System.Globalization.CultureInfo.InvariantCulture) == clave.Value)
                        {
                            // GetRowHandle turns the table index into the grid's row handle.
                            fila = _view.GetRowHandle(i);
                            break;
                        }
                    }
                }

                _view.FocusedRowHandle = fila;
                if (fila == int.MinValue) _view.ClearSelection();
            }
            finally { _moviendoFoco = false; }
        }

        /// <summary>
        /// Carga el renglón indicado en la ficha (o deja los campos en blanco para un alta) y toma la
        /// huella de lo que contiene sin tocarlo. Un renglón que ya no existe deja la ficha en blanco.
        /// </summary>
        private void IrA(int? clave)
        {
            DataRow r = Renglon(clave);
            // A key that vanished is treated as a new record, so _idActual never points at a
            // missing row.
            if (clave.HasValue && r == null) clave = null;
            _idActual = clave;

            if (r == null)
            {
                _txtRfc.Text = string.Empty;
                _txtNombre.Text = string.Empty;
                _spOrden.Value = SiguienteOrden();
                // La primera razón social arranca como principal.
                _chkPrincipal.Checked = (_razones?.Rows.Count ?? 0) == 0;
                _chkActiva.Checked = true;
            }
            else
            {
                // A DBNull RFC shows as empty text.
                _txtRfc.Text = r["Rfc"].Equals(DBNull.Value) ? string.Empty : r["Rfc"].ToString();
                _txtNombre.Text = r["Nombre"]?.ToString() ?? string.Empty;
                _spOrden.Value = Convert.ToDecimal(r["Orden"], System.Globalization.CultureInfo.InvariantCulture);
                _chkPrincipal.Checked = Convert.ToBoolean(r["EsPrincipal"], System.Globalization.CultureInfo.InvariantCulture);
                _chkActiva.Checked = Convert.ToBoolean(r["Activo"], System.Globalization.CultureInfo.InvariantCulture);
            }

            lblNota.Text = Nota(r);

            // Focus is moved with the flag set, so it does not re-enter ElegirRenglonDeLaTabla.
            EnfocarRenglon(clave);
            // The snapshot is taken after the fields are filled, so the loaded values become the
            // baseline and HayCambios starts false.
            _huella.Tomar();
            if (r == null) _txtRfc.Focus();
        }

        /// <summary>El orden del siguiente alta: diez por encima del mayor.</summary>
        private decimal SiguienteOrden()
        {
            // Example: orders 10, 20 and 35 give 45; an empty or unloaded table gives 10. The cap
            // of 99999 matches _spOrden's MaxValue.
            int mayor = 0;
            if (_razones != null)
            {
                foreach (DataRow r in _razones.Rows)
                    mayor = Math.Max(mayor,
                        Convert.ToInt32(r["Orden"], System.Globalization.CultureInfo.InvariantCulture));
            }
            return Math.Min(99999, mayor + 10);
        }

        /// <summary>
        /// La nota larga debajo de la ficha.
        /// </summary>
        private string Nota(DataRow r)
        {
            if (r == null)
                return "Razón social nueva: su RFC tiene que ser el MISMO con que timbran sus cajas en la " +
                       "factura electrónica; es lo único con que el sistema reconoce de quién es cada venta.";

            int id = Convert.ToInt32(r["IdRazonSocial"], System.Globalization.CultureInfo.InvariantCulture);
            // A DBNull count reads as zero pólizas.
            int polizas = r["Polizas"].Equals(DBNull.Value)
                ? 0
                : Convert.ToInt32(r["Polizas"], System.Globalization.CultureInfo.InvariantCulture);

            string cajas = _cajasPorRazon.TryGetValue(id, out IReadOnlyList<string> cs) && cs.Count > 0
                ? "Timbran con su RFC: " + string.Join(", ", cs) + "."
                : "Ninguna caja activa timbra con su RFC.";

            // The two outcomes match PuedeEliminar: an empty libro can be deleted, otherwise only
            // deactivation is offered.
            string libro = polizas == 0
                ? "Su libro está vacío, así que se puede borrar."
                : $"Su libro tiene {polizas} póliza(s): ya no se borra, se desactiva.";

            return $"{cajas} {libro} Cambiar el RFC o el nombre no mueve un solo asiento: el libro se liga " +
                   "por su clave.";
        }

        #endregion

        #region Guardar, desactivar y eliminar

        private bool GuardarFicha()
        {
            // Returning false tells the bar the save did not happen.
            if (!Security.RoleGuard.RequirePermission(this, "FUNC_CONT_CONFIG_CUENTAS",
                    "capturar el catálogo de razones sociales de la contabilidad"))
                return false;

            string nombre = _txtNombre.Text.Trim();

            try
            {
                int id = RazonesSocialesService.Guardar(_idActual, _txtRfc.Text, nombre,
                    _chkPrincipal.Checked, (int)_spOrden.Value, _chkActiva.Checked);

                // The RFC is normalized here only for the message. For example, an empty RFC gives
                // "sin RFC".
                string rfc = Core.Contabilidad.RazonSocialContable.NormalizarRfc(_txtRfc.Text);
                _descripcionGuardado = $"«{nombre}» se guardó" +
                                       (rfc.Length > 0 ? " con el RFC " + rfc : " sin RFC") +
                                       (_chkPrincipal.Checked ? " como la principal" : "") + ".";

                // Reloading on the returned id makes a newly created record current; IrA inside
                // Cargar retakes the snapshot, which clears the pending-change state.
                Cargar(id);
                return true;
            }
            catch (InvalidOperationException ex)
            {
                // Validación del servicio.
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmRazonesSociales.Guardar",
                    "No se pudo guardar la razón social.", ex);
                return false;
            }
        }

        private bool PuedeEliminar()
        {
            if (!Security.RoleGuard.RequirePermission(this, "FUNC_CONT_CONFIG_CUENTAS",
                    "borrar una razón social de la contabilidad"))
                return false;

            // A new record has nothing to delete.
            if (_idActual is not int clave) return false;

            DataRow r = Renglon(clave);
            if (r == null) return false;

            string mensaje;
            // The previous cursor is restored in the finally block whether or not the check
            // throws.
            System.Windows.Forms.Cursor cursorAnterior = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            // A null message means deletion is allowed; anything else is the reason it is not.
            try { mensaje = RazonesSocialesService.VerificarBorrado(clave); }
            catch (Exception ex)
            {
                // If the check itself fails, deletion is refused.
                ErroresUi.Mostrar(this, "FrmRazonesSociales.VerificarBorrado",
                    "No se pudo comprobar si la razón social se usa; no se borra sin saberlo.", ex);
                return false;
            }
            finally { Cursor.Current = cursorAnterior; }

            if (mensaje == null) return true;

            bool principal = Convert.ToBoolean(r["EsPrincipal"], System.Globalization.CultureInfo.InvariantCulture);
            bool activa = Convert.ToBoolean(r["Activo"], System.Globalization.CultureInfo.InvariantCulture);
            // A principal or an already inactive row cannot be offered deactivation, only the
            // message. The inactive, non-principal case gets a note that it is already
            // deactivated.
            if (principal || !activa)
            {
                XtraMessageBox.Show(this,
                    !activa && !principal ? mensaje + "\n\nYa está desactivada." : mensaje,
                    "No se puede eliminar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // No is the default answer.
            if (XtraMessageBox.Show(this, mensaje + "\n\n¿Desactivarla ahora?", "No se puede eliminar",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    System.Windows.Forms.MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes)
                return false;

            try
            {
                // Deactivation saves the same row with Principal and Activo both false. A DBNull
                // RFC is sent as null.
                RazonesSocialesService.Guardar(clave, r["Rfc"].Equals(DBNull.Value) ? null : r["Rfc"].ToString(),
                    r["Nombre"]?.ToString() ?? "", false,
                    Convert.ToInt32(r["Orden"], System.Globalization.CultureInfo.InvariantCulture), false);
                Cargar(clave);
            }
            catch (InvalidOperationException ex)
            {
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmRazonesSociales.Desactivar",
                    "No se pudo desactivar la razón social.", ex);
            }
            // Returns false on every path past the check, including after deactivating, so the bar
            // never goes on to Eliminar here.
            return false;
        }

        private bool Eliminar(int id)
        {
            // Non-positive ids are rejected.
            if (id <= 0) return false;
            try
            {
                // The next selection is picked before deleting, because afterwards the id is gone.
                // It prefers the following row, then the previous one: with keys [4, 7, 9],
                // deleting 9 selects 7, and deleting the only row leaves a blank ficha.
                int? siguiente = Vecino(id, 1) ?? Vecino(id, -1);
                RazonesSocialesService.Eliminar(id);
                Cargar(siguiente);
                return true;
            }
            catch (InvalidOperationException ex)
            {
                XtraMessageBox.Show(this, ex.Message, "No se puede eliminar",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // When the service refuses, the same row is reloaded and kept open.
                Cargar(id);
                return false;
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmRazonesSociales.Eliminar",
                    "No se pudo eliminar la razón social.", ex);
                return false;
            }
        }

        #endregion

        #region Diseño

        protected override void Dispose(bool disposing)
        {
            // Only components is disposed here; the controls belong to the form's Controls
            // collection.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout and wires Load, CheckedChanged, Click, FocusedRowChanged and
        /// RowCellStyle. The RFC box forces upper case with at most 13 characters, and Orden is an
        /// integer from 0 to 99999. In WinForms docking, the control added last is laid out first:
        /// tlpFicha takes the bottom, lblIntro, flpSeparacion and lblSeparacion stack at the top,
        /// and the grid fills what remains.
        /// </summary>
        private void InitializeComponent()
        {
            lblIntro = new LabelControl();
            flpSeparacion = new FlowLayoutPanel();
            _chkSeparar = new CheckEdit();
            _deSeparacion = new DateEdit();
            _btnGuardarFecha = new SimpleButton();
            lblSeparacion = new LabelControl();
            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new DevExpress.XtraGrid.Views.Grid.GridView();
            tlpFicha = new TableLayoutPanel();
            lblR = new LabelControl();
            _txtRfc = new TextEdit();
            lblN = new LabelControl();
            _txtNombre = new TextEdit();
            lblO = new LabelControl();
            _spOrden = new SpinEdit();
            _chkPrincipal = new CheckEdit();
            _chkActiva = new CheckEdit();
            lblNota = new LabelControl();
            flpSeparacion.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_chkSeparar.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_deSeparacion.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_deSeparacion.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
            tlpFicha.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtRfc.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spOrden.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkPrincipal.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkActiva.Properties).BeginInit();
            SuspendLayout();
            // 
            // lblIntro
            // 
            lblIntro.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblIntro.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblIntro.Dock = DockStyle.Top;
            lblIntro.Location = new System.Drawing.Point(8, 8);
            lblIntro.Name = "lblIntro";
            lblIntro.Padding = new Padding(0, 0, 0, 6);
            lblIntro.Size = new System.Drawing.Size(684, 34);
            lblIntro.TabIndex = 0;
            lblIntro.Text = "Las razones sociales (RFC) que llevan su propio libro en esta base. Cada documento se contabiliza en la del RFC con que timbra su caja; el catálogo de cuentas es el mismo para todas. Con una sola razón social no hace falta capturar nada.";
            // 
            // flpSeparacion
            // 
            flpSeparacion.AutoSize = true;
            flpSeparacion.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpSeparacion.Controls.Add(_chkSeparar);
            flpSeparacion.Controls.Add(_deSeparacion);
            flpSeparacion.Controls.Add(_btnGuardarFecha);
            flpSeparacion.Dock = DockStyle.Top;
            flpSeparacion.Location = new System.Drawing.Point(8, 42);
            flpSeparacion.Name = "flpSeparacion";
            flpSeparacion.Size = new System.Drawing.Size(684, 32);
            flpSeparacion.TabIndex = 1;
            // 
            // _chkSeparar
            // 
            _chkSeparar.Margin = new Padding(3, 5, 6, 3);
            _chkSeparar.Name = "_chkSeparar";
            _chkSeparar.Properties.AutoWidth = true;
            _chkSeparar.Properties.Caption = "Separar la contabilidad por razón social desde:";
            _chkSeparar.Size = new System.Drawing.Size(270, 20);
            _chkSeparar.TabIndex = 0;
            _chkSeparar.CheckedChanged += new EventHandler(ChkSeparar_CheckedChanged);
            // 
            // _deSeparacion
            // 
            _deSeparacion.EditValue = null;
            _deSeparacion.Margin = new Padding(3, 3, 6, 3);
            _deSeparacion.Name = "_deSeparacion";
            _deSeparacion.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            _deSeparacion.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            _deSeparacion.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            _deSeparacion.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            _deSeparacion.Size = new System.Drawing.Size(120, 22);
            _deSeparacion.TabIndex = 1;
            // 
            // _btnGuardarFecha
            // 
            _btnGuardarFecha.AutoWidthInLayoutControl = true;
            _btnGuardarFecha.Margin = new Padding(3, 2, 3, 3);
            _btnGuardarFecha.Name = "_btnGuardarFecha";
            _btnGuardarFecha.Size = new System.Drawing.Size(110, 24);
            _btnGuardarFecha.TabIndex = 2;
            _btnGuardarFecha.Text = "Guardar fecha";
            _btnGuardarFecha.Click += new EventHandler(BtnGuardarFecha_Click);
            // 
            // lblSeparacion
            // 
            lblSeparacion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblSeparacion.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblSeparacion.Dock = DockStyle.Top;
            lblSeparacion.Location = new System.Drawing.Point(8, 74);
            lblSeparacion.Name = "lblSeparacion";
            lblSeparacion.Padding = new Padding(0, 2, 0, 6);
            lblSeparacion.Size = new System.Drawing.Size(684, 21);
            lblSeparacion.TabIndex = 2;
            // 
            // _grid
            // 
            _grid.Dock = DockStyle.Fill;
            _grid.Location = new System.Drawing.Point(8, 95);
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.Size = new System.Drawing.Size(684, 197);
            _grid.TabIndex = 3;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
            // 
            // _view
            // 
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.OptionsView.ShowIndicator = false;
            _view.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(_view_FocusedRowChanged);
            _view.RowCellStyle += new DevExpress.XtraGrid.Views.Grid.RowCellStyleEventHandler(_view_RowCellStyle);
            // 
            // tlpFicha
            // 
            tlpFicha.AutoSize = true;
            tlpFicha.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpFicha.ColumnCount = 2;
            tlpFicha.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpFicha.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpFicha.Controls.Add(lblR, 0, 0);
            tlpFicha.Controls.Add(_txtRfc, 1, 0);
            tlpFicha.Controls.Add(lblN, 0, 1);
            tlpFicha.Controls.Add(_txtNombre, 1, 1);
            tlpFicha.Controls.Add(lblO, 0, 2);
            tlpFicha.Controls.Add(_spOrden, 1, 2);
            tlpFicha.Controls.Add(_chkPrincipal, 1, 3);
            tlpFicha.Controls.Add(_chkActiva, 1, 4);
            tlpFicha.Controls.Add(lblNota, 1, 5);
            tlpFicha.Dock = DockStyle.Bottom;
            tlpFicha.Location = new System.Drawing.Point(8, 292);
            tlpFicha.Name = "tlpFicha";
            tlpFicha.Padding = new Padding(0, 8, 0, 0);
            tlpFicha.RowCount = 6;
            tlpFicha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpFicha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpFicha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpFicha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpFicha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpFicha.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpFicha.Size = new System.Drawing.Size(684, 180);
            tlpFicha.TabIndex = 4;
            // 
            // lblR
            // 
            lblR.Anchor = AnchorStyles.Left;
            lblR.Margin = new Padding(3, 5, 10, 5);
            lblR.Name = "lblR";
            lblR.TabIndex = 0;
            lblR.Text = "RFC:";
            // 
            // _txtRfc
            // 
            _txtRfc.Anchor = AnchorStyles.Left;
            _txtRfc.Margin = new Padding(3, 5, 3, 5);
            _txtRfc.Name = "_txtRfc";
            _txtRfc.Properties.CharacterCasing = CharacterCasing.Upper;
            _txtRfc.Properties.MaxLength = 13;
            _txtRfc.Properties.NullValuePrompt = "12 caracteres una moral, 13 una física";
            _txtRfc.Size = new System.Drawing.Size(200, 22);
            _txtRfc.TabIndex = 1;
            // 
            // lblN
            // 
            lblN.Anchor = AnchorStyles.Left;
            lblN.Margin = new Padding(3, 5, 10, 5);
            lblN.Name = "lblN";
            lblN.TabIndex = 2;
            lblN.Text = "Razón social:";
            // 
            // _txtNombre
            // 
            _txtNombre.Dock = DockStyle.Fill;
            _txtNombre.Margin = new Padding(3, 5, 3, 5);
            _txtNombre.Name = "_txtNombre";
            _txtNombre.Properties.MaxLength = 250;
            _txtNombre.Properties.NullValuePrompt = "Como aparece en la constancia de situación fiscal";
            _txtNombre.Size = new System.Drawing.Size(560, 22);
            _txtNombre.TabIndex = 3;
            // 
            // lblO
            // 
            lblO.Anchor = AnchorStyles.Left;
            lblO.Margin = new Padding(3, 5, 10, 5);
            lblO.Name = "lblO";
            lblO.TabIndex = 4;
            lblO.Text = "Orden:";
            // 
            // _spOrden
            // 
            _spOrden.Anchor = AnchorStyles.Left;
            _spOrden.Margin = new Padding(3, 5, 3, 5);
            _spOrden.Name = "_spOrden";
            _spOrden.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            _spOrden.Properties.IsFloatValue = false;
            _spOrden.Properties.MaxValue = new decimal(new int[] { 99999, 0, 0, 0 });
            _spOrden.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spOrden.Size = new System.Drawing.Size(120, 22);
            _spOrden.TabIndex = 5;
            // 
            // _chkPrincipal
            // 
            _chkPrincipal.Anchor = AnchorStyles.Left;
            _chkPrincipal.Margin = new Padding(3, 5, 3, 5);
            _chkPrincipal.Name = "_chkPrincipal";
            _chkPrincipal.Properties.Caption = "Principal: recibe lo anterior a la separación y lo que no se puede distinguir";
            _chkPrincipal.Size = new System.Drawing.Size(520, 22);
            _chkPrincipal.TabIndex = 6;
            // 
            // _chkActiva
            // 
            _chkActiva.Anchor = AnchorStyles.Left;
            _chkActiva.Margin = new Padding(3, 5, 3, 5);
            _chkActiva.Name = "_chkActiva";
            _chkActiva.Properties.Caption = "Activa: se ofrece al capturar y en los reportes";
            _chkActiva.Size = new System.Drawing.Size(520, 22);
            _chkActiva.TabIndex = 7;
            // 
            // lblNota
            // 
            lblNota.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblNota.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblNota.Dock = DockStyle.Fill;
            lblNota.Margin = new Padding(3, 2, 3, 4);
            lblNota.Name = "lblNota";
            lblNota.Size = new System.Drawing.Size(560, 13);
            lblNota.TabIndex = 8;
            // 
            // FrmRazonesSociales
            // 
            ClientSize = new System.Drawing.Size(700, 480);
            Controls.Add(_grid);
            Controls.Add(lblSeparacion);
            Controls.Add(flpSeparacion);
            Controls.Add(lblIntro);
            Controls.Add(tlpFicha);
            MinimumSize = new System.Drawing.Size(520, 420);
            Name = "FrmRazonesSociales";
            Padding = new Padding(8);
            StartPosition = FormStartPosition.CenterParent;
            Text = "Razones sociales (RFC)";
            Load += new EventHandler(FrmRazonesSociales_Load);
            flpSeparacion.ResumeLayout(false);
            flpSeparacion.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_chkSeparar.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_deSeparacion.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_deSeparacion.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)_view).EndInit();
            tlpFicha.ResumeLayout(false);
            tlpFicha.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_txtRfc.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spOrden.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkPrincipal.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkActiva.Properties).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
