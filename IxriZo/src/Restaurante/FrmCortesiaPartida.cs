using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Cortesía o descuento de UNA SOLA partida (platillo) de la comanda.
    ///
    /// La partida NO se cancela: se preparó y sigue descargando inventario.
    /// Lo único que cambia es LO QUE SE LE COBRA AL CLIENTE.
    /// </summary>
    public sealed partial class FrmCortesiaPartida : XtraForm
    {
        private readonly DataTable _motivos;

        /// <summary>
        /// With no reason selected the id reads as 0, which matches no catalogue row.
        /// </summary>
        public int     IdMotivo     { get { return Convert.ToInt32(lueMotivo.EditValue ?? 0); } }
        public decimal Porcentaje   { get { return Convert.ToDecimal(spnPct.EditValue ?? 0m); } }
        public string  Nota         { get { return (txtNota.Text ?? "").Trim(); } }

        /// <summary>Datos del motivo elegido.</summary>
        public string  NombreMotivo { get { return FilaActual()?["Nombre"]?.ToString() ?? ""; } }
        /// <summary>
        /// This is false when there is no selected row or the column is DBNull.
        /// </summary>
        public bool    RequiereAutorizacion
        {
            get { DataRow r = FilaActual(); return r != null && r["RequiereAutorizacion"] != DBNull.Value && Convert.ToBoolean(r["RequiereAutorizacion"]); }
        }

        /// <summary>
        /// This is a linear scan by id and returns null when the id is not in the catalogue.
        /// </summary>
        private DataRow FilaActual()
        {
            foreach (DataRow r in _motivos.Rows)
                if (Convert.ToInt32(r["IdMotivoAjuste"]) == IdMotivo) return r;
            return null;
        }

        public FrmCortesiaPartida(DataTable motivos)
        {
            InitializeComponent();
            ConfigurarUi();

            // This must be assigned before EditValue is set, because that fires EditValueChanged,
            // which reads _motivos through FilaActual.
            _motivos = motivos;

            lueMotivo.Properties.DataSource = motivos;
            // The catalogue must have at least one row, because Rows[0] throws on an empty table.
            lueMotivo.EditValue = motivos.Rows[0]["IdMotivoAjuste"];
            // A suggested value of 0 or less falls back to 100, meaning nothing is charged.
            spnPct.EditValue    = Convert.ToDecimal(motivos.Rows[0]["PorcentajeSugerido"]) > 0m
                                    ? Convert.ToDecimal(motivos.Rows[0]["PorcentajeSugerido"])
                                    : 100m;
        }

        private void ConfigurarUi()
        {
            Diseno.Boton(btnAplicar,  EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnCancelar, EstiloBoton.Neutro);
            Diseno.Rotulo(lblAviso, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
        }

        /// <summary>
        /// Al cambiar el motivo el porcentaje se sugiere,
        /// pero el mesero puede corregirlo: el catálogo es una guía, no una traba.
        /// </summary>
        private void lueMotivo_EditValueChanged(object sender, EventArgs e)
        {
            DataRow r = FilaActual();
            // When the suggested value is 0 or less, the percentage already entered is kept.
            if (r != null && Convert.ToDecimal(r["PorcentajeSugerido"]) > 0m)
                spnPct.EditValue = Convert.ToDecimal(r["PorcentajeSugerido"]);
        }
    }
}
