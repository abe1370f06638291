using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Farmacia;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo
{
    /// <summary>
    /// Captura en el punto de venta de la receta de una partida (COFEPRIS): médico, tipo de receta,
    /// folio, paciente y lo recetado. Ofrece las recetas ya capturadas en otras partidas del ticket.
    /// </summary>
    public sealed class FrmRecetaPos : XtraForm
    {
        private readonly int _idArticulo;
        private List<Medico> _medicos = new List<Medico>();
        private List<TipoReceta> _tipos = new List<TipoReceta>();
        private ArticuloControlado _control;

        private readonly ComboBoxEdit _cmbPrevia = new ComboBoxEdit();
        private readonly ComboBoxEdit _cmbMedico = new ComboBoxEdit();
        private readonly ComboBoxEdit _cmbTipo = new ComboBoxEdit();
        private readonly TextEdit _txtFolio = new TextEdit();
        private readonly DateEdit _dtEmision = new DateEdit();
        private readonly TextEdit _txtPaciente = new TextEdit();
        private readonly TextEdit _txtDomicilio = new TextEdit();
        private readonly SpinEdit _spnEdad = new SpinEdit();
        private readonly ComboBoxEdit _cmbSexo = new ComboBoxEdit();
        private readonly SpinEdit _spnCantidad = new SpinEdit();
        private readonly SpinEdit _spnDias = new SpinEdit();
        private readonly MemoEdit _txtIndicaciones = new MemoEdit();
        private readonly MemoEdit _txtObservaciones = new MemoEdit();

        /// <summary>Recetas de otras partidas del ticket, para tomar una de ellas sin volver a teclearla.</summary>
        public IReadOnlyList<RecetaEnTicket> RecetasDelTicket { get; set; } = Array.Empty<RecetaEnTicket>();

        public string FolioReceta { get; private set; } = string.Empty;
        public int IdMedico { get; private set; }
        public string NombreMedico { get; private set; } = string.Empty;
        public string CedulaMedico { get; private set; } = string.Empty;
        public string ClinicaMedico { get; private set; } = string.Empty;
        public int IdTipoReceta { get; private set; }
        public string NombrePaciente { get; private set; } = string.Empty;
        public string DomicilioPaciente { get; private set; } = string.Empty;
        /// <summary>Null si no se capturó (0).</summary>
        public int? EdadPaciente { get; private set; }
        public char SexoPaciente { get; private set; } = 'M';
        public string Indicaciones { get; private set; } = string.Empty;
        public string Observaciones { get; private set; } = string.Empty;
        public DateTime FechaEmision { get; private set; }
        /// <summary>Null si no se capturó (0).</summary>
        public decimal? CantidadRecetada { get; private set; }
        /// <summary>Null si no se capturó (0).</summary>
        public int? DiasTratamiento { get; private set; }

        public FrmRecetaPos(int idArticulo, decimal cantidad, string descripcion)
        {
            _idArticulo = idArticulo;
            Text = "Receta (COFEPRIS)";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(560, 560);

            _dtEmision.DateTime = HorarioSistema.Ahora().Date;
            // A negative or zero quantity starts at 0, which Aceptar reports as not captured.
            _spnCantidad.Value = cantidad > 0m ? cantidad : 0m;
            _cmbSexo.Properties.Items.AddRange(new object[] { "M", "F" });
            _cmbSexo.SelectedIndex = 0;
            _txtIndicaciones.Height = _txtObservaciones.Height = 50;

            var tabla = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10), AutoScroll = true };
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Each call adds a caption and its editor, which fill the two columns of one row in
            // that order.
            void Fila(string rotulo, Control editor)
            {
                editor.Dock = DockStyle.Fill;
                tabla.Controls.Add(new Label { Text = rotulo, AutoSize = true, Anchor = AnchorStyles.Left });
                tabla.Controls.Add(editor);
            }

            var btnNuevoMedico = new SimpleButton { Text = "+ Nuevo médico", Width = 130 };
            btnNuevoMedico.Click += (_, __) => AltaMedico();
            var medico = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            _cmbMedico.Width = 250;
            medico.Controls.Add(_cmbMedico);
            medico.Controls.Add(btnNuevoMedico);

            Fila("Receta del ticket", _cmbPrevia);
            Fila("Médico *", medico);
            Fila("Tipo de receta", _cmbTipo);
            Fila("Folio de la receta *", _txtFolio);
            Fila("Fecha de emisión", _dtEmision);
            Fila("Paciente *", _txtPaciente);
            Fila("Domicilio", _txtDomicilio);
            Fila("Edad", _spnEdad);
            Fila("Sexo", _cmbSexo);
            Fila("Cantidad recetada", _spnCantidad);
            Fila("Días de tratamiento", _spnDias);
            Fila("Indicaciones", _txtIndicaciones);
            Fila("Observaciones", _txtObservaciones);

            var btnAceptar = new SimpleButton { Text = "Aceptar", Width = 100 };
            // Cancelar closes through its DialogResult without validation. Aceptar has none, so a
            // failed check keeps the dialog open.
            var btnCancelar = new SimpleButton { Text = "Cancelar", Width = 100, DialogResult = DialogResult.Cancel };
            btnAceptar.Click += (_, __) => Aceptar();
            var botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            botones.Controls.Add(btnCancelar);
            // With right-to-left flow the first control added sits on the right, so Cancelar ends
            // up rightmost.
            botones.Controls.Add(btnAceptar);

            Controls.Add(tabla);
            // The bottom bar is added after the filled table. Docking starts from the last control
            // added, so the bar takes its strip first and the table gets the rest.
            Controls.Add(botones);
            CancelButton = btnCancelar;

            _cmbPrevia.SelectedIndexChanged += (_, __) => TomarRecetaPrevia();
            // Loading waits for Load, so a RecetasDelTicket that the caller sets after
            // construction is already in place.
            Load += (_, __) => Cargar();
        }

        /// <summary>Lee médicos y tipos de receta. Un artículo controlado solo admite médicos habilitados.</summary>
        private void Cargar()
        {
            var svc = new RecetasService();
            try
            {
                // If the first call throws, the types are not read either and the type list stays
                // empty. A null _control also means the doctor list is not filtered.
                _control = svc.ObtenerControlPorArticuloAsync(_idArticulo).GetAwaiter().GetResult();
                _tipos = svc.ObtenerTiposRecetaAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex) { AppLogger.Warn("[FrmRecetaPos] tipos de receta: " + ex.Message); }
            _cmbTipo.Properties.Items.AddRange(_tipos.Select(t => (object)t.Nombre).ToArray());
            // FindIndex gives -1 when the article is not controlled or its required type is
            // missing. Math.Max then falls back to the first type.
            _cmbTipo.SelectedIndex = Math.Max(0, _tipos.FindIndex(t => t.IdTipo == _control?.IdTipoRecetaRequerida));
            CargarMedicos(0);

            // Index 0 is always «(nueva)», so ticket prescription i sits at index i + 1.
            // TomarRecetaPrevia subtracts that 1 back.
            _cmbPrevia.Properties.Items.Add("(nueva)");
            foreach (var r in RecetasDelTicket) _cmbPrevia.Properties.Items.Add($"{r.Folio} · {r.Paciente}");
            // Selecting index 0 raises SelectedIndexChanged, which TomarRecetaPrevia ignores
            // because i is -1.
            _cmbPrevia.SelectedIndex = 0;
            _cmbPrevia.Enabled = RecetasDelTicket.Count > 0;
        }

        private void CargarMedicos(int idSeleccionar)
        {
            try
            {
                // For a controlled article only true is passed, so the list holds only enabled
                // doctors. Otherwise null applies no filter.
                _medicos = new RecetasService().BuscarMedicosAsync(null, _control != null ? true : (bool?)null).GetAwaiter().GetResult();
            }
            catch (Exception ex) { AppLogger.Warn("[FrmRecetaPos] médicos: " + ex.Message); }
            _cmbMedico.Properties.Items.Clear();
            _cmbMedico.Properties.Items.AddRange(_medicos.Select(m => (object)$"{m.NombreCompleto} ({m.Cedula})").ToArray());
            // With an id of 0, or one not in the list, FindIndex gives -1 and no doctor is
            // selected, so Aceptar asks for one. If the query failed, the previous list is shown
            // again.
            _cmbMedico.SelectedIndex = _medicos.FindIndex(m => m.IdMedico == idSeleccionar);
        }

        private void AltaMedico()
        {
            using var alta = new FrmMedicoQuickAdd();
            if (alta.ShowDialog(this) == DialogResult.OK && alta.IdMedicoCreado > 0) CargarMedicos(alta.IdMedicoCreado);
        }

        /// <summary>Llena los campos con la receta de otra partida del ticket.</summary>
        private void TomarRecetaPrevia()
        {
            int i = _cmbPrevia.SelectedIndex - 1;
            if (i < 0 || i >= RecetasDelTicket.Count) return;
            var r = RecetasDelTicket[i];
            // A doctor missing from the current list, for example one not enabled for a controlled
            // article, leaves the doctor empty.
            _cmbMedico.SelectedIndex = _medicos.FindIndex(m => m.IdMedico == r.IdMedico);
            int tipo = _tipos.FindIndex(t => t.IdTipo == r.IdTipoReceta);
            if (tipo >= 0) _cmbTipo.SelectedIndex = tipo;
            _txtFolio.Text = r.Folio;
            if (r.FechaEmision.HasValue) _dtEmision.DateTime = r.FechaEmision.Value;
            _txtPaciente.Text = r.Paciente;
            _txtDomicilio.Text = r.Domicilio ?? string.Empty;
            // A missing age or number of days becomes 0, which Aceptar turns back into null.
            // Quantity, indications and observations keep what was typed.
            _spnEdad.Value = r.Edad ?? 0;
            _cmbSexo.SelectedIndex = string.Equals(r.Sexo, "F", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            _spnDias.Value = r.DiasTratamiento ?? 0;
        }

        /// <summary>Exige médico, folio y paciente; deja los datos en las propiedades y cierra con OK.</summary>
        private void Aceptar()
        {
            int iMedico = _cmbMedico.SelectedIndex;
            string folio = (_txtFolio.Text ?? string.Empty).Trim();
            string paciente = (_txtPaciente.Text ?? string.Empty).Trim();
            if (iMedico < 0 || folio.Length == 0 || paciente.Length == 0)
            {
                XtraMessageBox.Show(this, "El médico, el folio de la receta y el paciente son obligatorios.", "Receta",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The combo is built from _medicos in the same order, so its index addresses this list
            // directly.
            var medico = _medicos[iMedico];
            int iTipo = _cmbTipo.SelectedIndex;
            FolioReceta = folio;
            IdMedico = medico.IdMedico;
            NombreMedico = medico.NombreCompleto;
            CedulaMedico = medico.Cedula;
            ClinicaMedico = medico.Clinica;
            IdTipoReceta = iTipo >= 0 && iTipo < _tipos.Count ? _tipos[iTipo].IdTipo : 0;
            NombrePaciente = paciente;
            DomicilioPaciente = (_txtDomicilio.Text ?? string.Empty).Trim();
            // The cast drops any fraction, so an age of 2.7 is stored as 2.
            EdadPaciente = _spnEdad.Value > 0m ? (int)_spnEdad.Value : (int?)null;
            SexoPaciente = _cmbSexo.SelectedIndex == 1 ? 'F' : 'M';
            Indicaciones = (_txtIndicaciones.Text ?? string.Empty).Trim();
            Observaciones = (_txtObservaciones.Text ?? string.Empty).Trim();
            // DateTime.MinValue is what an empty date editor gives, and in that case the date
            // falls back to today.
            FechaEmision = _dtEmision.DateTime == DateTime.MinValue ? HorarioSistema.Ahora().Date : _dtEmision.DateTime.Date;
            CantidadRecetada = _spnCantidad.Value > 0m ? _spnCantidad.Value : (decimal?)null;
            DiasTratamiento = _spnDias.Value > 0m ? (int)_spnDias.Value : (int?)null;
            // Setting DialogResult closes the modal dialog, and the properties above are filled
            // only on this path.
            DialogResult = DialogResult.OK;
        }
    }
}
