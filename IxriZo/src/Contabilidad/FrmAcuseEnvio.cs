/*
 * Dialog that records the Buzón Tributario receipt for a generated accounting file: whether the
 * SAT accepted or rejected it, the operation number, the send date and a rejection reason. The
 * constructor fills the result choices and sets the date to today, and Cargar can then preload an
 * earlier capture. Choosing a result enables the reason box only for a rejection. On save, the
 * values are read back through the properties and checked by ValidarAcuse; the dialog shows any
 * problem and stays open, or closes with OK.
 */
using System;
using System.Globalization;

namespace IxriZo.Contabilidad
{
    /// <summary>Captura del acuse del Buzón Tributario al enviar un archivo de contabilidad.</summary>
    public partial class FrmAcuseEnvio : DevExpress.XtraEditors.XtraForm
    {
        private readonly DateTime _generado;

        public FrmAcuseEnvio(string nombreArchivo, DateTime fechaGeneracion)
        {
            InitializeComponent();
            IxriZo.Helpers.TablaAcomodo.AjustarRenglonesAlEditor(this);
            // Must be set before ConfigurarUi, which formats it into the header text.
            _generado = fechaGeneracion;
            ConfigurarUi(nombreArchivo);
        }

        private void ConfigurarUi(string nombreArchivo)
        {
            _lblArchivo.Text = "Archivo: " + nombreArchivo + "\r\n"
                + "Generado el " + _generado.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)
                + ". Los datos están en el acuse que " + "entrega el Buzón Tributario al enviarlo.";
            // The item values are EstadoAcuse members, so EditValue holds the enum itself and the
            // Estado type test can read it back.
            _resultado.Properties.Items.Add(new DevExpress.XtraEditors.Controls.RadioGroupItem(
                IxriZo.Core.Contabilidad.EstadoAcuse.Aceptado, "Aceptó"));
            _resultado.Properties.Items.Add(new DevExpress.XtraEditors.Controls.RadioGroupItem(
                IxriZo.Core.Contabilidad.EstadoAcuse.Rechazado, "Rechazó"));
            _fecha.DateTime = IxriZo.Configuracion.HorarioSistema.Ahora().Date;
            // No item is chosen yet, so Estado is Pendiente and the reason box starts disabled.
            ActualizarMotivo();
        }

        /// <summary>Precarga los datos existentes, para corregir un acuse ya capturado.</summary>
        public void Cargar(IxriZo.Core.Contabilidad.EstadoAcuse estado, string numeroOperacion,
            DateTime? fechaEnvio, string motivo)
        {
            // Pendiente has no radio item, so the group is left with no selection instead.
            if (estado != IxriZo.Core.Contabilidad.EstadoAcuse.Pendiente)
            {
                _resultado.EditValue = estado;
            }
            _numero.Text = numeroOperacion ?? "";
            if (fechaEnvio.HasValue)
            {
                // Only the date part is kept, matching what FechaEnvio returns.
                _fecha.DateTime = fechaEnvio.GetValueOrDefault().Date;
            }
            _motivo.Text = motivo ?? "";
            ActualizarMotivo();
        }

        /// <summary>Estado capturado: aceptado o rechazado.</summary>
        public IxriZo.Core.Contabilidad.EstadoAcuse Estado
        {
            // With nothing chosen, or a value of any other type, this reports Pendiente.
            get { return _resultado.EditValue is IxriZo.Core.Contabilidad.EstadoAcuse e
                    ? e
                    : IxriZo.Core.Contabilidad.EstadoAcuse.Pendiente; }
        }

        /// <summary>Número de operación que emite el Buzón Tributario.</summary>
        public string NumeroOperacion => _numero.Text.Trim();

        /// <summary>Fecha de envío entregada en la captura.</summary>
        public DateTime? FechaEnvio => _fecha.EditValue is null ? null : _fecha.DateTime.Date;

        /// <summary>Motivo del rechazo; en aceptado es nulo.</summary>
        public string Motivo => Estado == IxriZo.Core.Contabilidad.EstadoAcuse.Rechazado
            ? _motivo.Text.Trim() : null;

        private void Resultado_EditValueChanged(object sender, EventArgs e)
        {
            ActualizarMotivo();
        }

        /// <summary>El motivo solo se captura si el SAT rechazó.</summary>
        private void ActualizarMotivo()
        {
            _motivo.Enabled = Estado == IxriZo.Core.Contabilidad.EstadoAcuse.Rechazado;
        }

        private void BtnGuardar_Click(object sender, EventArgs e)
        {
            string problema = IxriZo.Core.Contabilidad.EnviosContabilidad.ValidarAcuse(
                NumeroOperacion, FechaEnvio, Estado, Motivo, _generado, IxriZo.Configuracion.HorarioSistema.Ahora());
            // An empty string means the capture is valid; otherwise the message is shown and the
            // form stays open for correction.
            if (problema.Length > 0)
            {
                _lblError.Text = problema;
                return;
            }

            // Setting the result before closing lets a ShowDialog caller see OK and then read the
            // properties.
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }
    }
}
