/*
 * Lets the user edit the weekly overtime rows of one payroll receipt, then has the service
 * calculate them and apply the result to that receipt. On Load, Cargar reads the receipt's weeks
 * through NominaHorasExtraService into a DataTable bound to the grid and accepts its changes, so
 * only later edits show up as Added or Modified. The _semanasLeidas flag, set by Cargar, enables
 * all four action buttons and gates the add, save and calculate methods. Saving writes every row
 * that is not deleted and reloads to pick up new IDs. Calculating refuses while unsaved rows
 * remain, and a close started by the user asks before unsaved rows are discarded.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Nomina;
using IxriZo.Diagnostico;
using IxriZo.Ventas;

namespace IxriZo.Nomina
{
    /// <summary>
    /// Captura las horas extra del recibo de nómina y las aplica al detalle.
    ///
    /// Las semanas se capturan y guardan primero; el resultado se calcula por separado y solo
    /// toma en cuenta lo que ya está guardado.
    /// </summary>
    public class FrmNominaHorasExtra : XtraForm
    {
        /// <summary>
        /// Used as the window caption and as the caption of every message box in the form.
        /// </summary>
        private const string Titulo = "Horas extra del recibo";

        /// <summary>
        /// Passed to every service call and included in the context text of every error report.
        /// </summary>
        private readonly int _idRecibo;

        // Solo se trabaja con semanas que realmente vinieron de la BD; si la lectura falló no hay
        // nada que editar ni que calcular.
        private bool _semanasLeidas;

        private System.ComponentModel.IContainer components;
        private LabelControl _lblEmpleado;
        private LabelControl _lblSemanas;
        private DataGridView _grid;
        private FlowLayoutPanel _flpSemanas;
        private SimpleButton _btnAgregar;
        private SimpleButton _btnEliminar;
        private SimpleButton _btnGuardar;
        private FlowLayoutPanel _flpCalcular;
        private SimpleButton _btnCalcular;
        private LabelControl _lblResultado;
        private MemoEdit _txtResultado;
        private FlowLayoutPanel _flpBotones;
        private SimpleButton _btnCerrar;

        /// <summary>
        /// InitializeComponent has to run before ConfigurarUi, because ConfigurarUi writes to the
        /// controls it creates; the weeks are not read until the Load event.
        /// </summary>
        public FrmNominaHorasExtra(int idRecibo, string nombreEmpleado)
        {
            InitializeComponent();
            _idRecibo = idRecibo;
            ConfigurarUi(nombreEmpleado);
        }

        /// <summary>
        /// Also the label's design-time text, and Cargar restores it after a successful read so
        /// that it replaces any earlier error message.
        /// </summary>
        private const string TextoSemanas = "Semanas con horas extra (un recibo quincenal puede tener dos semanas):";

        /// <summary>
        /// Stays until a calculation finishes or fails, since only CalcularYAplicar replaces it.
        /// </summary>
        private const string TextoResultadoInicial =
            "Guarde las semanas y presione «Calcular y aplicar al recibo»: aquí se verá el resultado.";

        private static readonly System.Drawing.Font FuenteResultado =
            new System.Drawing.Font("Consolas", 9F);

        private void ConfigurarUi(string nombreEmpleado)
        {
            // A null or blank name shows a dash; any other name is trimmed first.
            _lblEmpleado.Text = "Empleado: " + (string.IsNullOrWhiteSpace(nombreEmpleado) ? "—" : nombreEmpleado.Trim());

            // Monoespaciada: el resumen tiene que leerse como columnas.
            _txtResultado.Properties.Appearance.Font = FuenteResultado;
            _txtResultado.Text = TextoResultadoInicial;

            TemaTouch.AccionPrincipal(_btnCalcular);
            TemaTouch.AccionPeligrosa(_btnEliminar); // quita un renglón para siempre

            // _semanasLeidas is still false here, so the four buttons stay disabled until Load
            // reads the weeks.
            HabilitarAcciones();
        }

        private void FrmNominaHorasExtra_Load(object sender, EventArgs e) => Cargar();

        private void BtnAgregar_Click(object sender, EventArgs e) => AgregarSemana();

        private void BtnEliminar_Click(object sender, EventArgs e) => EliminarSeleccionada();

        private void BtnGuardar_Click(object sender, EventArgs e) => GuardarSemanas();

        private void BtnCalcular_Click(object sender, EventArgs e) => CalcularYAplicar();

        private void BtnCerrar_Click(object sender, EventArgs e) => Close();

        /// <summary>
        /// Tres caminos de cierre y los tres pasan por aquí: la X, el botón Cerrar y Esc.
        /// Si hay semanas sin guardar se pide confirmación; si no hay nada que perder, la ventana
        /// se cierra de inmediato.
        /// </summary>
        private void FrmNominaHorasExtra_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only closes started by the user are checked; closes caused by Windows shutdown, the
            // owner form or Application.Exit skip the prompt.
            if (e.CloseReason != CloseReason.UserClosing) return;

            // Lo que sigue editándose en la celda también cuenta como cambio.
            try { ConfirmarEdicion(); } catch { /* el cierre no depende de la grilla */ }

            // When the load failed the grid has no DataTable, so this reports nothing pending and
            // the form closes without asking.
            if (!HaySemanasSinGuardar()) return;

            // The default button is the second one (No), so pressing Enter does not throw away
            // unsaved weeks.
            if (XtraMessageBox.Show(this,
                    "Hay semanas capturadas o corregidas que no se han guardado. ¿Cerrar sin guardarlas?",
                    Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                e.Cancel = true;
        }

        /// <summary>
        /// The Cerrar button is never touched here, so the user can always leave, even after a
        /// failed read.
        /// </summary>
        private void HabilitarAcciones()
        {
            _btnAgregar.Enabled = _semanasLeidas;
            _btnEliminar.Enabled = _semanasLeidas;
            _btnGuardar.Enabled = _semanasLeidas;
            _btnCalcular.Enabled = _semanasLeidas;
        }

        private void Cargar()
        {
            try
            {
                // These column names are the keys that GuardarSemanas, EliminarSeleccionada and
                // AgregarSemana use; renaming one here breaks those lookups.
                var tabla = new System.Data.DataTable();
                tabla.Columns.Add("IdHoraExtra", typeof(int));
                tabla.Columns.Add("Semana", typeof(DateTime));
                tabla.Columns.Add("Horas", typeof(decimal));

                foreach (var he in NominaHorasExtraService.Listar(_idRecibo))
                    tabla.Rows.Add(he.IdHoraExtra, he.FechaSemana, he.HorasExtraSemana);
                // After this every row is Unchanged. Rows from AgregarSemana become Added and cell
                // edits become Modified, which is what HaySemanasSinGuardar looks for.
                tabla.AcceptChanges(); // lo leído viene del motor: no cuenta como cambio sin guardar

                _grid.DataSource = tabla;

                // The grid generates its columns from the DataTable; the null checks keep the form
                // working if a column is missing.
                var colId = _grid.Columns["IdHoraExtra"];
                if (colId != null) colId.Visible = false;

                var colSemana = _grid.Columns["Semana"];
                if (colSemana != null)
                {
                    colSemana.HeaderText = "Semana (fecha)";
                    // "d" is the short-date pattern of the current culture.
                    colSemana.DefaultCellStyle.Format = "d";
                }

                var colHoras = _grid.Columns["Horas"];
                if (colHoras != null)
                {
                    colHoras.HeaderText = "Horas extra";
                    colHoras.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }

                // Set only after the grid is bound; anything that throws above this line lands in
                // the catch, which clears the flag.
                _semanasLeidas = true;
                _lblSemanas.Text = TextoSemanas;
            }
            catch (Exception ex)
            {
                // Sin semanas leídas no se habilita nada: se aplicarían importes sobre semanas
                // que podrían no ser las del recibo.
                _semanasLeidas = false;
                // With no DataSource, AgregarSemana, GuardarSemanas and HaySemanasSinGuardar all
                // find no table and do nothing.
                _grid.DataSource = null;
                string folio = ErroresUi.Mostrar(this, "FrmNominaHorasExtra.Cargar",
                    "No se pudieron leer las horas extra del recibo.", ex, $"recibo {_idRecibo}");
                _lblSemanas.Text = $"No se pudieron leer las semanas de este recibo (folio {folio}). " +
                                   "Cierre y vuelva a abrir la ventana.";
            }
            finally
            {
                // Runs on both paths, so the buttons always match the flag's final value.
                HabilitarAcciones();
            }
        }

        /// <summary>
        /// La celda en edición vive aparte del DataTable hasta que se confirma; lo que quede sin
        /// confirmar no entra. Si ni siquiera se puede confirmar, no se toca nada.
        /// </summary>
        private bool ConfirmarEdicion()
        {
            // EndEdit returns false when the value in the cell cannot be committed; every caller
            // then stops without saving or calculating.
            if (!_grid.EndEdit()) return false;
            if (_grid.DataSource != null && _grid.BindingContext != null)
                _grid.BindingContext[_grid.DataSource].EndCurrentEdit();
            return true;
        }

        /// <summary>Hay semanas nuevas o alteradas: toda fila que no vino de la BD tal cual.</summary>
        private bool HaySemanasSinGuardar()
        {
            var tabla = _grid.DataSource as System.Data.DataTable;
            // GetChanges returns null when no row matches. Deleted rows are not counted, because a
            // saved week is already removed from the database when it is deleted.
            return tabla != null &&
                   tabla.GetChanges(System.Data.DataRowState.Added | System.Data.DataRowState.Modified) != null;
        }

        private void AgregarSemana()
        {
            // An ID of 0 marks a week that is not in the database yet; EliminarSeleccionada and
            // GuardarSemanas use id > 0 and id <= 0 to tell the two kinds apart.
            if (!_semanasLeidas || _grid.DataSource is not System.Data.DataTable tabla) return;

            // La semana parte de la fecha del sistema y no de la PC del cajero.
            // Horas en 0: el cajero las llena.
            tabla.Rows.Add(0, Configuracion.HorarioSistema.Ahora().Date, 0m);
        }

        private void EliminarSeleccionada()
        {
            if (_grid.CurrentRow?.DataBoundItem is not System.Data.DataRowView vista)
            {
                XtraMessageBox.Show(this, "Elija en la lista la semana que desea eliminar.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var fila = vista.Row;
            int id = Convert.ToInt32(fila["IdHoraExtra"]);

            // Only a week with a database ID goes through confirmation and the service; an unsaved
            // row (ID 0) is simply dropped from the table.
            if (id > 0)
            {
                if (XtraMessageBox.Show(this,
                        "¿Eliminar esta semana de horas extra? El recibo deja de considerarla al recalcularlo, y el borrado queda en la bitácora con quién lo hizo y lo que decía.",
                        Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                try { NominaHorasExtraService.Eliminar(id); }
                catch (Exception ex)
                {
                    ErroresUi.Mostrar(this, "FrmNominaHorasExtra.Eliminar",
                        "No se eliminó la semana.", ex, $"recibo {_idRecibo}, hora extra {id}");
                    // Returning before fila.Delete keeps the row on screen, so the grid still
                    // matches what the database holds.
                    return;
                }
            }

            // An Added row disappears outright. Any other row becomes Deleted, which the save
            // loops skip.
            fila.Delete();
        }

        private void GuardarSemanas()
        {
            if (!(_semanasLeidas && ConfirmarEdicion())) return;
            if (_grid.DataSource is not System.Data.DataTable tabla) return;

            // Every row is validated before anything is written, so one incomplete row stops the
            // whole save.
            foreach (System.Data.DataRow fila in tabla.Rows)
            {
                if (fila.RowState == System.Data.DataRowState.Deleted) continue;
                if (fila["Semana"] == DBNull.Value || fila["Horas"] == DBNull.Value)
                {
                    XtraMessageBox.Show(this,
                        "Hay una semana sin fecha o sin horas: complétela o elimínela antes de guardar.",
                        Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            // Counts only new rows written before a failure; updated existing rows are not
            // counted.
            int nuevas = 0;
            try
            {
                // Every row that is not deleted is sent, including unchanged ones, with its
                // current ID.
                foreach (System.Data.DataRow fila in tabla.Rows)
                {
                    if (fila.RowState == System.Data.DataRowState.Deleted) continue;

                    int id = Convert.ToInt32(fila["IdHoraExtra"]);
                    NominaHorasExtraService.Guardar(new NominaHorasExtraService.HoraExtra
                    {
                        IdHoraExtra = id,
                        IdRecibo = _idRecibo,
                        FechaSemana = Convert.ToDateTime(fila["Semana"]),
                        HorasExtraSemana = Convert.ToDecimal(fila["Horas"]),
                    });
                    // Example: rows with IDs 0, 12 and 0, where the third Guardar throws. The
                    // first row raises nuevas to 1 and the third never reaches the increment, so
                    // nuevas ends at 1 and the partial-save message and reload follow.
                    if (id <= 0) nuevas++;
                }
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaHorasExtra.GuardarSemanas",
                    nuevas > 0
                        ? "No se guardaron todas las semanas. Lo que sí se guardó se vuelve a leer: revise la lista y capture de nuevo lo que falte."
                        : "No se guardaron las semanas.",
                    ex, $"recibo {_idRecibo}, semanas nuevas ya escritas antes de la falla: {nuevas}");
                // Reloading gives the rows that were written their IDs, so a second save does not
                // send them again with ID 0.
                if (nuevas > 0) Cargar(); // que no queden renglones en blanco sobre lo ya guardado
                return;
            }

            // Releer: los renglones nuevos toman su ID.
            Cargar();
            // If the reload failed, Cargar has already shown the error and disabled the buttons,
            // so no success message is shown.
            if (!_semanasLeidas) return;
            XtraMessageBox.Show(this, "Semanas guardadas.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void CalcularYAplicar()
        {
            // A cell that cannot be committed stops the calculation before it starts.
            if (!(_semanasLeidas && ConfirmarEdicion())) return;

            // El cálculo se hace con lo guardado: las semanas editadas o nuevas todavía no
            // existen en la BD, así que calcular ahora mismo no estaría reflejándolas.
            if (HaySemanasSinGuardar())
            {
                XtraMessageBox.Show(this,
                    "Hay semanas capturadas o corregidas que no se han guardado, y el cálculo solo toma en cuenta las guardadas. " +
                    "Presione «Guardar semanas» y vuelva a calcular.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // The service calculates from the weeks stored for this receipt and applies the
                // result itself; this form only displays the returned amounts.
                HorasExtraCalculo.Resultado res = NominaHorasExtraService.AplicarAlRecibo(_idRecibo);

                var resultado = new System.Text.StringBuilder();
                resultado.AppendLine(Renglon("Al 100 % (doble, hasta 9 h por semana):", res.MontoDoble));
                resultado.AppendLine(Renglon("Al 200 % (triple, lo que pasa de 9 h):", res.MontoTriple));
                resultado.AppendLine(Renglon("Total:", res.MontoTotal));
                resultado.AppendLine(Renglon("Exento de ISR:", res.ImporteExento));
                resultado.AppendLine(Renglon("Gravado:", res.ImporteGravado));
                resultado.AppendLine();
                resultado.Append("Se aplicó al detalle del recibo como la percepción «Horas extra» (clave SAT 019).");

                // Replaces the whole text, so only the latest calculation is shown.
                _txtResultado.Text = resultado.ToString();
            }
            catch (Exception ex)
            {
                string folio = ErroresUi.Mostrar(this, "FrmNominaHorasExtra.CalcularYAplicar",
                    "No se pudieron calcular ni aplicar las horas extra al recibo.",
                    ex, $"recibo {_idRecibo}");
                // A failure can leave the receipt's detail in an unknown state, and the text tells
                // the user to check it.
                _txtResultado.Text = $"No se pudo terminar el cálculo (folio {folio}). " +
                                     "Revise el detalle del recibo antes de calcularlo: la percepción " +
                                     "«Horas extra» pudo quedar sin aplicar.";
            }
        }

        /// <summary>
        /// Example: "Total:" padded to 42 characters, followed by 1234.5 formatted as "$1,234.50"
        /// and padded on the left to 14, gives a 56-character line with the amount right-aligned.
        /// The $ in the format is a literal, while the group and decimal separators follow the
        /// current culture.
        /// </summary>
        private static string Renglon(string concepto, decimal importe)
        {
            // 42 de columna: el concepto más ancho que puede salir entra sin partirse.
            return concepto.PadRight(42) + importe.ToString("$#,##0.00").PadLeft(14);
        }

        /// <summary>
        /// Disposes the designer container when one exists, then lets the base class release the
        /// form and its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Docking goes in reverse order of Controls.Add. _lblEmpleado and then _lblSemanas take
        /// the top, _flpBotones takes the very bottom with the result box, its label and the two
        /// button rows stacked above it, and the grid, added first, fills what remains.
        /// CancelButton maps Esc to Cerrar, so Esc also goes through FormClosing.
        /// </summary>
        private void InitializeComponent()
        {
            _lblEmpleado = new LabelControl();
            _lblSemanas = new LabelControl();
            _grid = new DataGridView();
            _flpSemanas = new FlowLayoutPanel();
            _btnAgregar = new SimpleButton();
            _btnEliminar = new SimpleButton();
            _btnGuardar = new SimpleButton();
            _flpCalcular = new FlowLayoutPanel();
            _btnCalcular = new SimpleButton();
            _lblResultado = new LabelControl();
            _txtResultado = new MemoEdit();
            _flpBotones = new FlowLayoutPanel();
            _btnCerrar = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            _flpSemanas.SuspendLayout();
            _flpCalcular.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtResultado.Properties).BeginInit();
            _flpBotones.SuspendLayout();
            SuspendLayout();
            //
            // _lblEmpleado
            //
            _lblEmpleado.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            _lblEmpleado.Appearance.Options.UseFont = true;
            _lblEmpleado.Appearance.Options.UseTextOptions = true;
            _lblEmpleado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblEmpleado.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblEmpleado.Dock = DockStyle.Top;
            _lblEmpleado.Name = "_lblEmpleado";
            _lblEmpleado.Padding = new Padding(2, 2, 2, 6);
            _lblEmpleado.TabIndex = 0;
            _lblEmpleado.Text = "Empleado: —";
            //
            // _lblSemanas
            //
            _lblSemanas.Appearance.Options.UseTextOptions = true;
            _lblSemanas.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblSemanas.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblSemanas.Dock = DockStyle.Top;
            _lblSemanas.Name = "_lblSemanas";
            _lblSemanas.Padding = new Padding(2, 0, 2, 4);
            _lblSemanas.TabIndex = 1;
            _lblSemanas.Text = TextoSemanas;
            //
            // _grid
            //
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.Dock = DockStyle.Fill;
            _grid.MultiSelect = false;
            _grid.Name = "_grid";
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.Size = new System.Drawing.Size(544, 120);
            _grid.TabIndex = 2;
            //
            // _flpSemanas
            //
            _flpSemanas.AutoSize = true;
            _flpSemanas.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _flpSemanas.Controls.Add(_btnAgregar);
            _flpSemanas.Controls.Add(_btnEliminar);
            _flpSemanas.Controls.Add(_btnGuardar);
            _flpSemanas.Dock = DockStyle.Bottom;
            _flpSemanas.Name = "_flpSemanas";
            _flpSemanas.Padding = new Padding(0, 4, 0, 2);
            _flpSemanas.TabIndex = 3;
            //
            // _btnAgregar
            //
            _btnAgregar.Enabled = false;
            _btnAgregar.Name = "_btnAgregar";
            _btnAgregar.Size = new System.Drawing.Size(140, 28);
            _btnAgregar.TabIndex = 0;
            _btnAgregar.Text = "Agregar semana";
            _btnAgregar.Click += BtnAgregar_Click;
            //
            // _btnEliminar
            //
            _btnEliminar.Enabled = false;
            _btnEliminar.Name = "_btnEliminar";
            _btnEliminar.Size = new System.Drawing.Size(160, 28);
            _btnEliminar.TabIndex = 1;
            _btnEliminar.Text = "Eliminar la seleccionada";
            _btnEliminar.Click += BtnEliminar_Click;
            //
            // _btnGuardar
            //
            _btnGuardar.Enabled = false;
            _btnGuardar.Margin = new Padding(18, 3, 3, 3);
            _btnGuardar.Name = "_btnGuardar";
            _btnGuardar.Size = new System.Drawing.Size(150, 28);
            _btnGuardar.TabIndex = 2;
            _btnGuardar.Text = "Guardar semanas";
            _btnGuardar.Click += BtnGuardar_Click;
            //
            // _flpCalcular
            //
            _flpCalcular.AutoSize = true;
            _flpCalcular.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _flpCalcular.Controls.Add(_btnCalcular);
            _flpCalcular.Dock = DockStyle.Bottom;
            _flpCalcular.Name = "_flpCalcular";
            _flpCalcular.Padding = new Padding(0, 4, 0, 2);
            _flpCalcular.TabIndex = 4;
            //
            // _btnCalcular
            //
            _btnCalcular.Enabled = false;
            _btnCalcular.Name = "_btnCalcular";
            _btnCalcular.Size = new System.Drawing.Size(220, 30);
            _btnCalcular.TabIndex = 0;
            _btnCalcular.Text = "Calcular y aplicar al recibo";
            _btnCalcular.Click += BtnCalcular_Click;
            //
            // _lblResultado
            //
            _lblResultado.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblResultado.Dock = DockStyle.Bottom;
            _lblResultado.Name = "_lblResultado";
            _lblResultado.Padding = new Padding(2, 6, 2, 2);
            _lblResultado.TabIndex = 5;
            _lblResultado.Text = "Resultado:";
            //
            // _txtResultado
            //
            _txtResultado.Dock = DockStyle.Bottom;
            _txtResultado.Name = "_txtResultado";
            _txtResultado.Properties.ReadOnly = true;
            _txtResultado.Size = new System.Drawing.Size(544, 110);
            _txtResultado.TabIndex = 6;
            //
            // _flpBotones
            //
            _flpBotones.AutoSize = true;
            _flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _flpBotones.Controls.Add(_btnCerrar);
            _flpBotones.Dock = DockStyle.Bottom;
            _flpBotones.FlowDirection = FlowDirection.RightToLeft;
            _flpBotones.Name = "_flpBotones";
            _flpBotones.Padding = new Padding(0, 6, 0, 0);
            _flpBotones.TabIndex = 7;
            //
            // _btnCerrar
            //
            _btnCerrar.Name = "_btnCerrar";
            _btnCerrar.Size = new System.Drawing.Size(90, 30);
            _btnCerrar.TabIndex = 0;
            _btnCerrar.Text = "Cerrar";
            _btnCerrar.Click += BtnCerrar_Click;
            //
            // FrmNominaHorasExtra
            //
            CancelButton = _btnCerrar;
            ClientSize = new System.Drawing.Size(560, 480);
            Controls.Add(_grid);
            Controls.Add(_flpSemanas);
            Controls.Add(_flpCalcular);
            Controls.Add(_lblResultado);
            Controls.Add(_txtResultado);
            Controls.Add(_flpBotones);
            Controls.Add(_lblSemanas);
            Controls.Add(_lblEmpleado);
            Name = "FrmNominaHorasExtra";
            Padding = new Padding(8);
            StartPosition = FormStartPosition.CenterParent;
            Text = Titulo;
            FormClosing += FrmNominaHorasExtra_FormClosing;
            Load += FrmNominaHorasExtra_Load;
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            _flpSemanas.ResumeLayout(false);
            _flpSemanas.PerformLayout();
            _flpCalcular.ResumeLayout(false);
            _flpCalcular.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_txtResultado.Properties).EndInit();
            _flpBotones.ResumeLayout(false);
            _flpBotones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
