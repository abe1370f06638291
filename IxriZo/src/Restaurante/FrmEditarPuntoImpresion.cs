using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;

namespace IxriZo.Restaurante
{
    // Punto de impresión de cocina. Si trae Id, edita; si no, crea.
    internal sealed partial class FrmEditarPuntoImpresion : XtraForm
    {
        private readonly int? _id;

        public FrmEditarPuntoImpresion(int? id)
        {
            InitializeComponent();
            _id = id;
            Text = id.HasValue ? "Editar Punto de Impresión" : "Nuevo Punto de Impresión";
            Diseno.Boton(btnGuardar, EstiloBoton.Relleno, color: Diseno.Paleta.Verde);
            Diseno.Boton(btnCancelar, EstiloBoton.Neutro);
            Diseno.Rotulo(lblAvisoRenglones, Diseno.Tipo.Nota, ColorSemantico.Alerta);
        }

        // Solo se lee y se escribe la columna de renglones si la base la tiene.
        private bool ConRenglones => _estadoRenglones == EstadoEsquema.Disponible;

        // Esquema todavía no sondeado: se pregunta en FrmEditarPuntoImpresion_Load.
        private EstadoEsquema _estadoRenglones = EstadoEsquema.SinRespuesta;

        private void FrmEditarPuntoImpresion_Load(object sender, EventArgs e)
        {
            // Installed printers fill the list, but the editor still accepts typed names that are
            // not in it.
            foreach (string p in PrinterSettings.InstalledPrinters)
                _cmbImpresora.Properties.Items.Add(p);

            // Antes de leer el punto: la consulta y el guardado dependen de que exista la columna.
            ResultadoSonda sondaRenglones = SondaEsquema.Preguntar(
                "Puntos de impresión",
                "SELECT CASE WHEN COL_LENGTH('dbo.PuntosImpresion','RenglonesEnBlanco') IS NULL THEN 0 ELSE 1 END",
                FrmEditarPuntoImpresion.AbrirConexion);
            MostrarEstadoRenglones(sondaRenglones.Estado);

            // If the probe got no answer, it is unknown which SQL shape is valid. Loading is
            // skipped and saving is blocked.
            if (sondaRenglones.Estado == EstadoEsquema.SinRespuesta)
            {
                btnGuardar.Enabled = false;
                SondaEsquema.Avisar(this, sondaRenglones, "Puntos de impresión", AvisoSinRenglones,
                    "Punto de impresión", icono: MessageBoxIcon.Information);
                return;   // sin esquema confirmado no se carga ni se permite guardar
            }

            // A new point keeps the designer defaults: width 40, 1 copy, 0 lines, both checks on.
            if (_id == null)
                return;
            try
            {
                using (SqlConnection cnn = AbrirConexion())
                    Cargar(cnn, _id.Value);
            }
            catch (Exception ex)
            {
                // After a failed read, saving is blocked so designer defaults cannot overwrite the
                // existing row.
                btnGuardar.Enabled = false;
                Diagnostico.ErroresUi.Mostrar(this, "Puntos de impresión",
                    "No se pudo leer el punto de impresión.", ex);
            }
        }

        private void btnGuardar_Click(object sender, EventArgs e) => Guardar();

        private void Cargar(SqlConnection cnn, int id)
        {
            // Sin la columna se lee un 0 fijo con el mismo nombre.
            using (SqlCommand cmd = new SqlCommand(
                "SELECT Nombre, Impresora, Ancho, Copias, ImprimirAlEnviar, Activo, " +
                (ConRenglones ? "RenglonesEnBlanco" : "CAST(0 AS INT) AS RenglonesEnBlanco") +
                " FROM dbo.PuntosImpresion WHERE IdPuntoImpresion=@id", cnn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    // If no row has this id, the fields keep their designer defaults.
                    if (!r.Read()) return;
                    _txtNombre.Text = r["Nombre"]?.ToString();
                    _cmbImpresora.Text = r["Impresora"]?.ToString();
                    _spnAncho.EditValue = Convert.ToInt32(r["Ancho"]);
                    _spnCopias.EditValue = Convert.ToInt32(r["Copias"]);
                    // The loaded value goes through the same PapelCocina.RenglonesEnBlanco call
                    // used when saving.
                    _spnRenglones.EditValue = PapelCocina.RenglonesEnBlanco(Convert.ToInt32(r["RenglonesEnBlanco"]));
                    _chkEnviar.Checked = Convert.ToBoolean(r["ImprimirAlEnviar"]);
                    _chkActivo.Checked = Convert.ToBoolean(r["Activo"]);
                }
            }
        }

        private void Guardar()
        {
            // Text may be null, so it is treated as empty. The name is trimmed before the required
            // check.
            string nombre = (_txtNombre.Text ?? "").Trim();
            // Se normaliza el nombre de la impresora igual que el resolutor de impresoras.
            string impresora = PrinterResolver.NormalizarNombreBase((_cmbImpresora.Text ?? "").Trim());
            if (nombre.Length == 0 || impresora.Length == 0)
            {
                XtraMessageBox.Show("Nombre e impresora son obligatorios.");
                return;
            }
            try
            {
                using (SqlConnection cnn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    cnn.Open();
                    // Sin la columna, los renglones no se escriben y el guardado no falla
                    // contra una base sin migrar.
                    string setRenglon = ConRenglones ? ", RenglonesEnBlanco=@r" : string.Empty;
                    string colRenglon = ConRenglones ? ", RenglonesEnBlanco" : string.Empty;
                    string valRenglon = ConRenglones ? ", @r" : string.Empty;
                    using (SqlCommand cmd = _id == null
                        ? new SqlCommand(
                            "\r\n                        INSERT INTO dbo.PuntosImpresion\r\n                            (Nombre, Impresora, Ancho, Copias, ImprimirAlEnviar, Activo" + colRenglon + ")\r\n                        VALUES (@n, @i, @an, @c, @e, @a" + valRenglon + ")", cnn)
                        : new SqlCommand(
                            "\r\n                        UPDATE dbo.PuntosImpresion\r\n                        SET Nombre=@n, Impresora=@i, Ancho=@an, Copias=@c,\r\n                            ImprimirAlEnviar=@e, Activo=@a" + setRenglon + "\r\n                        WHERE IdPuntoImpresion=@id", cnn))
                    {
                        // @r is added only when the SQL text includes it. Both depend on the same
                        // ConRenglones check.
                        if (ConRenglones)
                            cmd.Parameters.AddWithValue("@r", PapelCocina.RenglonesEnBlanco(Convert.ToInt32(_spnRenglones.EditValue)));
                        cmd.Parameters.AddWithValue("@n", nombre);
                        cmd.Parameters.AddWithValue("@i", impresora);
                        cmd.Parameters.AddWithValue("@an", Convert.ToInt32(_spnAncho.EditValue));
                        cmd.Parameters.AddWithValue("@c", Convert.ToInt32(_spnCopias.EditValue));
                        cmd.Parameters.AddWithValue("@e", _chkEnviar.Checked);
                        cmd.Parameters.AddWithValue("@a", _chkActivo.Checked);
                        // @id is used only by the UPDATE. The INSERT has no WHERE clause.
                        if (_id != null) cmd.Parameters.AddWithValue("@id", _id.Value);
                        cmd.ExecuteNonQuery();
                        // The dialog returns OK only after the statement runs without throwing. On
                        // an error it stays open.
                        DialogResult = DialogResult.OK;
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "Puntos de impresión",
                    "No se pudo guardar el punto de impresión.", ex);
            }
        }
        // Aviso cuando la base todavía no tiene la columna de renglones.
        internal const string AvisoSinRenglones =
            "Esta base todavía no tiene los renglones en blanco arriba (actualización V731), " +
            "así que el papel de esta estación sale sin espacio arriba. Se agregan solos al entrar a " +
            "IxriZo con esta versión, o con «Verificar/Reparar tablas» (Administración POS → cintilla " +
            "Configuración).";

        // Alto que el aviso sumó a la ventana la última vez.
        private int _altoAviso;

        // Habilita el campo de renglones solo si la columna existe; si no, lo apaga y muestra el aviso.
        internal void MostrarEstadoRenglones(EstadoEsquema estado)
        {
            // Set before anything else: Cargar and Guardar choose their SQL through ConRenglones.
            _estadoRenglones = estado;
            bool conCampo = estado == EstadoEsquema.Disponible;
            _spnRenglones.Enabled = conCampo;
            if (!conCampo)
                _spnRenglones.EditValue = 0;

            // Falta means the column is confirmed missing. Any other state without the field is an
            // unanswered probe, so a connection message is shown instead.
            lblAvisoRenglones.Text = conCampo ? string.Empty
                : estado == EstadoEsquema.Falta ? AvisoSinRenglones
                : "No se pudo consultar la base de datos. Revise la red de la tienda o que el servidor esté encendido, y vuelva a intentarlo.";
            lblAvisoRenglones.Visible = !conCampo;

            int altoAviso = 0;
            if (!conCampo)
            {
                // Width left for wrapping the warning inside the two spanned columns. For example,
                // with a 480 px client width, the 8 px padding on each side leaves 464 px, minus
                // the label's own margins and padding.
                int ancho = tlpCampos.ClientSize.Width
                    - tlpCampos.Padding.Horizontal
                    - lblAvisoRenglones.Margin.Horizontal
                    - lblAvisoRenglones.Padding.Horizontal;
                // Math.Max keeps the measuring width at least 1 px, even if the panel has not been
                // laid out yet. The extra 4 px leaves room for the last wrapped line.
                altoAviso = TextRenderer.MeasureText(lblAvisoRenglones.Text, lblAvisoRenglones.Font,
                                new Size(Math.Max(1, ancho), 0),
                                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height
                    + lblAvisoRenglones.Margin.Vertical
                    + lblAvisoRenglones.Padding.Vertical
                    + 4;
            }

            // El aviso vive en su propia fila; su alto se ajusta al texto.
            tlpCampos.RowStyles[5].Height = altoAviso;

            // La ventana crece o encoge lo mismo que el aviso para no recortar el pie con los botones.
            ClientSize = new Size(ClientSize.Width, ClientSize.Height - _altoAviso + altoAviso);
            // Remember the height just added. The next call first subtracts it, so calling this
            // again (for example going from Falta to Disponible) does not stack heights.
            _altoAviso = altoAviso;
        }

        /// <summary>
        /// Returns an open connection, and the caller must dispose it.
        /// </summary>
        internal static SqlConnection AbrirConexion()
        {
            SqlConnection cnn = new SqlConnection(ConexionRouter.CadenaActiva());
            cnn.Open();
            return cnn;
        }
    }
}
