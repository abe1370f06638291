/*
 * Collects the bank, deposit type, bank reference and, for some types, the source account for one
 * balance purchase, then sends that notice through DepositoEmidaService. The constructor stores
 * the purchase data and sets the lookups' display and value members. Load reads the options, the
 * invoice type and the credentials, then fetches the catalog that feeds the bank lookup. Choosing
 * a bank refills the type lookup and clears the type, and every type change refreshes the help
 * text, the account fields, the example thumbnail and the send button. A notice that is not
 * accepted leaves the form open for another try.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Core.Recargas;
using IxriZo.Diagnostico;
using IxriZo.Recargas.Models;
using IxriZo.Security;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxriZo.Helpers;

namespace IxriZo.Recargas
{
    /// <summary>
    /// Le avisa al proveedor de recargas el depósito con el que se pagó una compra de saldo. El
    /// proveedor aplica el saldo después de recibir el aviso.
    /// </summary>
    public partial class FrmAvisoDepositoEmida : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// These values are fixed at construction. An id of zero or less makes Load return before
        /// reading options or calling the service, so the parameterless constructor's sample
        /// purchase opens without contacting the provider.
        /// </summary>
        private readonly int _idCompraSaldo;
        private readonly string _folio;
        private readonly decimal _importe;
        private readonly DateTime _fecha;

        /// <summary>
        /// Catalog and service stay null until Load gets that far. TipoElegido and the bank handler
        /// use null-conditional access, so they yield no type and an empty type list before then.
        /// </summary>
        private CatalogoDepositos? _catalogo;
        private DepositoEmidaService? _servicio;
        private ImagenApoyoService? _imagenes;
        /// <summary>
        /// Raw bytes of the thumbnail currently shown, handed to the large viewer; null while no
        /// image is shown.
        /// </summary>
        private byte[]? _bytesEjemplo;
        private string _tipoFactura = string.Empty;
        /// <summary>
        /// The URL last requested. It lets repeated refreshes for the same type skip reloading, and
        /// it lets a late download for an older type be dropped.
        /// </summary>
        private string _urlEjemplo = string.Empty;

        /// <summary>Para el diseñador: abre el formulario con una compra de ejemplo.</summary>
        public FrmAvisoDepositoEmida() : this(0, "C0100000001", 1000m, new DateTime(2026, 11, 4))
        {
        }

        public FrmAvisoDepositoEmida(int idCompraSaldo, string folio, decimal importe, DateTime fecha)
        {
            // InitializeComponent has to run first, and the fields have to be set before
            // ConfigurarUi, because ConfigurarUi writes to the designer's controls and reads
            // _folio, _importe and _fecha.
            InitializeComponent();
            _idCompraSaldo = idCompraSaldo;
            _folio = folio;
            _importe = importe;
            _fecha = fecha;
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // The amount always uses the es-MX N2 format whatever the current culture is, so 1000
            // shows as "1,000.00". The date uses the dd/MM/yyyy pattern.
            lblCompra.Text = $"Compra de saldo {_folio}: $ {_importe.ToString("N2", CultureInfo.GetCultureInfo("es-MX"))} depositados el {_fecha:dd/MM/yyyy}. El proveedor la aplica a su saldo en 15 minutos a una hora después del aviso.";
            lkpBanco.Properties.DisplayMember = nameof(BancoDeposito.Descripcion);
            lkpBanco.Properties.ValueMember = nameof(BancoDeposito.Id);
            lkpBanco.Properties.ShowHeader = false;
            lkpTipo.Properties.DisplayMember = nameof(TipoDeposito.Descripcion);
            // TipoElegido reads both EditValues with `as string`, which gives null for any
            // non-string value. In that case no type would ever match.
            lkpTipo.Properties.ValueMember = nameof(TipoDeposito.Code);
            lkpTipo.Properties.ShowHeader = false;
            AjustarRenglonesAlEditor();
            // The account fields start hidden. Only a chosen type with TransferAccount shows them.
            MostrarCuenta(visible: false);
        }

        /// <summary>
        /// Ajusta los renglones de la tabla a sus editores.
        /// </summary>
        private void AjustarRenglonesAlEditor()
        {
            TablaAcomodo.AjustarRenglonesAlEditor(this);
        }

        private async void FrmAvisoDepositoEmida_Load(object sender, EventArgs e)
        {
            // With no real purchase, the invoice label and the catalog stay at their defaults, and
            // the send button stays disabled.
            if (_idCompraSaldo <= 0)
            {
                return;
            }
            var options = RecargaService.BuildDefaultOptionsFromConfig();
            // The value is trimmed and upper-cased, so " inv " matches "INV". A null value becomes
            // empty and falls to the missing-type message.
            _tipoFactura = (options.TipoFacturaDepositos ?? string.Empty).Trim().ToUpperInvariant();
            lblFactura.Text = _tipoFactura switch
            {
                "INV" => "Tipo de factura: INV (el proveedor factura el depósito). Lo decide el contador en la configuración de recargas.",
                "NINV" => "Tipo de factura: NINV (sin factura del proveedor). Lo decide el contador en la configuración de recargas.",
                _ => "Falta el tipo de factura de los depósitos (INV o NINV): lo captura el contador en Configuración → Recargas. Sin él no se puede avisar.",
            };
            // Without credentials, no service is created and the bank lookup gets no data. No type
            // can be chosen, and the send button never enables.
            if (!options.CredencialesCompletas)
            {
                lblAyudaReferencia.Text = options.FaltanCredenciales();
                return;
            }
            _servicio = DepositoEmidaService.ConBitacora(options);
            lblAyudaReferencia.Text = "Consultando los bancos del proveedor…";
            UseWaitCursor = true;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the control updates below
                // require.
                var catalogo = await _servicio.CatalogoAsync().ConfigureAwait(true);
                _catalogo = catalogo;
                // The form may have closed during the wait. The catalog is stored, but no control
                // is touched after disposal.
                if (IsDisposed)
                {
                    return;
                }
                lkpBanco.Properties.DataSource = _catalogo.Bancos.ToList();
                lblAyudaReferencia.Text = _catalogo.Bancos.Count == 0
                    ? "El proveedor no devolvió bancos para esta terminal; avise el depósito por los medios del proveedor."
                    : "Elija el banco y el tipo de depósito.";
                // A non-empty reason is both logged and shown to the user.
                string motivo = DepositoEmida.MotivoSinBancos(_catalogo);
                if (motivo.Length > 0)
                {
                    AppLogger.Warn($"[Depósitos] {motivo}");
                    XtraMessageBox.Show(this, motivo + "\n\nLa respuesta completa del proveedor quedó en la bitácora de recargas.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // On failure _catalogo stays null, so the bank lookup stays empty and sending
                // stays disabled.
                if (!IsDisposed)
                {
                    ErroresUi.Mostrar(this, nameof(FrmAvisoDepositoEmida) + ".Load", "No se pudieron consultar los bancos del proveedor de recargas.", ex);
                    lblAyudaReferencia.Text = "No se pudieron consultar los bancos del proveedor. Cierre y vuelva a intentarlo.";
                }
            }
            finally
            {
                // The wait cursor is reset on every path unless the form is already disposed.
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                }
            }
        }

        /// <summary>
        /// Gets the selected bank's types and matches the selected Code. It returns null when there
        /// is no catalog, no bank or no matching type.
        /// </summary>
        private TipoDeposito? TipoElegido()
            => _catalogo?.TiposDeBanco(lkpBanco.EditValue as string)
                .FirstOrDefault(t => t.Code == lkpTipo.EditValue as string);

        private void lkpBanco_EditValueChanged(object sender, EventArgs e)
        {
            // Replacing the list and clearing the type stops a type from the previous bank from
            // staying selected.
            lkpTipo.Properties.DataSource = _catalogo?.TiposDeBanco(lkpBanco.EditValue as string).ToList()
                ?? new List<TipoDeposito>();
            // If a type was set, clearing it raises lkpTipo_EditValueChanged as well, so
            // ActualizarAyuda can run twice. It recomputes everything from the current values, and
            // the image step returns early when the URL is unchanged.
            lkpTipo.EditValue = null;
            ActualizarAyuda();
        }

        private void lkpTipo_EditValueChanged(object sender, EventArgs e)
            => ActualizarAyuda();

        private void ActualizarAyuda()
        {
            var tipo = TipoElegido();
            ActualizarImagenEjemplo(tipo);
            if (tipo == null)
            {
                lblAyudaReferencia.Text = "Elija el banco y el tipo de depósito.";
                MostrarCuenta(visible: false);
                btnAvisar.Enabled = false;
                return;
            }
            string tipoCampo = tipo.FieldType;
            // FieldType "N" or "NM" is described as digits only; any other code as letters and
            // numbers. For example, length 10 with prefix "AB" gives "Hasta 10 dígitos; el sistema
            // le agrega el prefijo «AB»."
            string soloDigitos = tipoCampo == "N" || tipoCampo == "NM" ? "dígitos" : "letras y números";
            lblAyudaReferencia.Text = $"Hasta {tipo.FieldLength} {soloDigitos}" +
                (tipo.FieldPrefix.Length > 0 ? $"; el sistema le agrega el prefijo «{tipo.FieldPrefix}»." : ".");
            MostrarCuenta(tipo.TransferAccount);
            string factura = _tipoFactura;
            // Sending needs a chosen type and an invoice type of INV or NINV. The reference text
            // is not checked here.
            btnAvisar.Enabled = factura == "INV" || factura == "NINV";
        }

        /// <summary>Junto a la ayuda del campo se muestra el ejemplo del banco; la miniatura va chica y su clic la abre grande.</summary>
        private void ActualizarImagenEjemplo(TipoDeposito? tipo)
        {
            // No type and no URL both map to empty. That clears the thumbnail without starting a
            // load.
            string url = tipo?.UrlImagen ?? string.Empty;
            // With the same URL as before, the current image and any download in flight are kept.
            if (string.Equals(url, _urlEjemplo, StringComparison.Ordinal))
            {
                return;
            }
            _urlEjemplo = url;
            QuitarImagenEjemplo();
            if (url.Length > 0)
            {
                // The task is not awaited. Its exceptions are caught inside
                // CargarImagenEjemploAsync, which compares against _urlEjemplo to detect that it
                // is stale.
                _ = CargarImagenEjemploAsync(url);
            }
        }

        private void QuitarImagenEjemplo()
        {
            picEjemplo.Visible = false;
            var anterior = picEjemplo.Image;
            picEjemplo.Image = null;
            // The old image is detached from the control before it is disposed, so the control
            // never holds a disposed image.
            anterior?.Dispose();
            _bytesEjemplo = null;
        }

        private async Task CargarImagenEjemploAsync(string url)
        {
            try
            {
                byte[]? buffer = await (_imagenes ??= ImagenApoyoService.Compartido).ObtenerAsync(url).ConfigureAwait(true);
                // Si mientras tanto se cambió de tipo (o se cerró el formulario), no se pinta.
                if (buffer == null || IsDisposed || picEjemplo.IsDisposed || !string.Equals(url, _urlEjemplo, StringComparison.Ordinal))
                {
                    return;
                }
                // The decoded image is copied into a new Bitmap, so the stream and the decoded
                // image can be disposed at once. An image read from a stream otherwise needs that
                // stream kept open.
                using var stream = new MemoryStream(buffer);
                using var img = Image.FromStream(stream);
                var copia = new Bitmap(img);
                var anterior = picEjemplo.Image;
                picEjemplo.Image = copia;
                anterior?.Dispose();
                // The bytes are kept only after a successful decode, so the large viewer shows the
                // same picture as the thumbnail.
                _bytesEjemplo = buffer;
                picEjemplo.Visible = true;
            }
            catch (Exception ex)
            {
                // Image failures are only logged. The thumbnail stays hidden and the notice can
                // still be sent.
                AppLogger.Warn($"[Recargas] La imagen de ejemplo del tipo de depósito no se pudo enseñar: {ex.Message}");
            }
        }

        /// <summary>Muestra en grande la imagen de ejemplo del tipo de depósito.</summary>
        private void picEjemplo_Click(object sender, EventArgs e)
        {
            // There is nothing to enlarge until a thumbnail has loaded.
            if (_bytesEjemplo == null)
            {
                return;
            }
            try
            {
                // The viewer is titled with the chosen type's description, or empty when no type
                // is chosen.
                using var visor = new FrmImagenApoyo { Datos = _bytesEjemplo, Producto = TipoElegido()?.Descripcion ?? string.Empty };
                visor.ShowDialog(this);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, nameof(FrmAvisoDepositoEmida) + ".ImagenEjemplo", "No se pudo abrir la imagen de ejemplo.", ex);
            }
        }

        // La imagen de ejemplo se libera al cerrar el formulario.
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Clearing the URL makes a download still in flight see a mismatch and skip painting.
            _urlEjemplo = string.Empty;
            var anterior = picEjemplo.Image;
            picEjemplo.Image = null;
            anterior?.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>Solo algunos tipos de depósito piden la cuenta de origen.</summary>
        private void MostrarCuenta(bool visible)
        {
            lblCuenta.Visible = visible;
            txtCuenta.Visible = visible;
            chkClabe.Visible = visible;
        }

        /// <summary>
        /// As an async void handler, it must catch its own exceptions because no caller observes
        /// them.
        /// </summary>
        private async void btnAvisar_Click(object sender, EventArgs e)
        {
            var tipo = TipoElegido();
            if (tipo == null || _servicio == null)
            {
                return;
            }
            // Disabled during the call so a second click cannot send another notice for the same
            // purchase.
            btnAvisar.Enabled = false;
            UseWaitCursor = true;
            try
            {
                // The account is passed only for types that ask for it; otherwise it is null,
                // while the checkbox state is always passed.
                var captura = new DepositoEmidaService.Captura(tipo, txtReferencia.Text,
                    _tipoFactura, tipo.TransferAccount ? txtCuenta.Text : null, chkClabe.Checked);
                DepositoEmidaService.Resultado resultado = await _servicio.AvisarAsync(_idCompraSaldo, captura,
                    RoleGuard.UsuarioEvaluado?.IdUsuario).ConfigureAwait(true);
                if (IsDisposed)
                {
                    return;
                }
                XtraMessageBox.Show(this, resultado.Mensaje, Text, MessageBoxButtons.OK,
                    resultado.Aceptado ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                // Only an accepted notice closes the form with OK. Otherwise the entries stay for
                // correction.
                if (resultado.Aceptado)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, nameof(FrmAvisoDepositoEmida) + ".Avisar", "No se pudo avisar el depósito al proveedor.", ex);
            }
            finally
            {
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    // Uses the same rule as ActualizarAyuda, applied again after the call with the
                    // current selection.
                    btnAvisar.Enabled = TipoElegido() != null && (_tipoFactura == "INV" || _tipoFactura == "NINV");
                }
            }
        }
    }
}
