using System;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Alta y edición de UNA zona del plano (<i>nombre, a qué tienda pertenece y orden</i>).
    ///
    /// <para>Una zona es de <b>UNA sola tienda</b> y sus mesas se ligan a ella. Por eso, cuando
    /// hay catálogo de tiendas, la zona SIEMPRE lleva tienda elegida.</para>
    /// </summary>
    internal sealed partial class FrmEditarZona : XtraForm
    {
        private readonly int? _id;
        private readonly int? _idTiendaNueva;
        private readonly bool _tiendaDeLaCaja;
        private MesasTiendaService.FichaZona? _ficha;
        private bool _conTienda;

        /// <summary><b>Alta.</b> Una zona nueva nace con la tienda de la caja.</summary>
        public FrmEditarZona(int? id) : this(id, idTiendaNueva: null, tiendaDeLaCaja: true) { }

        /// <summary>
        /// <b>Alta con tienda propuesta</b>: quien abre el formulario ya conoce la tienda y la
        /// pasa ACÁ, para que el combo nazca con lo que el usuario ve.
        /// </summary>
        public FrmEditarZona(int? id, int? idTiendaNueva) : this(id, idTiendaNueva, tiendaDeLaCaja: false) { }

        /// <param name="tiendaDeLaCaja">
        /// <c>true</c> ⇒ es un alta y la propuesta ES la tienda de la caja.
        /// <c>false</c> ⇒ propuesta explícita, nullable.
        /// </param>
        private FrmEditarZona(int? id, int? idTiendaNueva, bool tiendaDeLaCaja)
        {
            _id = id; _idTiendaNueva = idTiendaNueva; _tiendaDeLaCaja = tiendaDeLaCaja;
            InitializeComponent();
            ConfigurarUi();
        }

        public int? IdZonaGuardada { get; private set; }
        public int? IdTiendaGuardada { get; private set; }

        private void ConfigurarUi()
        {
            Text = _id.HasValue ? "Editar Zona" : "Nueva Zona";
            Diseno.Boton(btnGuardar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnCancelar, EstiloBoton.Neutro);
            Diseno.Rotulo(lblAyuda, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
            // New zones start active; editing overwrites this with the stored value on load.
            chkActiva.Checked = true;
        }

        private void FrmEditarZona_Load(object sender, EventArgs e)
        {
            try
            {
                // Whether the database has store columns decides everything after this: combo
                // visibility, the help text and whether a store is required on save.
                _conTienda = MesasTiendaService.ColumnasDisponibles();
                if (_id.HasValue)
                {
                    _ficha = MesasTiendaService.LeerZona(_id.Value);
                    // A null record means the zone was deleted since the list was shown, so the
                    // form closes as cancelled instead of editing nothing.
                    if (_ficha == null)
                    {
                        XtraMessageBox.Show(this, "Esa zona ya no existe: alguien la borró mientras se editaba.", Text,
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        DialogResult = DialogResult.Cancel;
                        Close();
                        return;
                    }
                    txtNombre.Text = _ficha.Nombre;
                    // Un Orden viejo por encima del MaxValue del spin se volvería a guardar como
                    // el máximo si no se abre el rango PRIMERO.
                    if (_ficha.Orden > (int)spnOrden.Properties.MaxValue)
                        spnOrden.Properties.MaxValue = _ficha.Orden;
                    // The spin range is raised first so a stored Orden above 999 keeps its value
                    // instead of being cut to the maximum; a negative stored Orden is shown and
                    // saved back as 0.
                    spnOrden.EditValue = (decimal)Math.Max(0, _ficha.Orden);
                    chkActiva.Checked = _ficha.Activa;
                }
                LlenarTiendas();
                lblAyuda.Text = Ayuda();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se pudo abrir la zona: " + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }

        /// <summary>
        /// Arma el combo de tiendas. En el editar se muestra en solo lectura.
        /// </summary>
        private void LlenarTiendas()
        {
            lblTienda.Visible = _conTienda;
            lueTienda.Visible = _conTienda;
            if (!_conTienda) return; // BD sin catálogo de tiendas: la zona va sin tienda.

            // Editing proposes the zone's own store; a new zone takes the register's store when
            // called with one argument (0 or less counts as none), otherwise the store passed by
            // the caller, which may be null.
            int? pedida = _ficha != null ? _ficha.IdTienda
                        : (_tiendaDeLaCaja ? (int?)(Program.IdTienda > 0 ? Program.IdTienda : (int?)null)
                                           : _idTiendaNueva);
            // The service returns the list and, through seleccion, which store to preselect; the
            // true flag marks an edit, where the combo is read-only.
            lueTienda.Properties.DataSource = MesasTiendaService.TiendasParaFicha(
                MesasTiendaService.Catalogo.Zonas, pedida, _ficha != null,
                out int? seleccion);
            lueTienda.EditValue = seleccion;
        }

        private int? TiendaCapturada()
        {
            if (!_conTienda) return null;
            object v = lueTienda.EditValue;
            // LookUpEdit can hold null or DBNull when nothing is chosen; both mean no store.
            return (v == null || v == DBNull.Value) ? (int?)null
                 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }

        private string Ayuda() => _conTienda
            ? "El nombre va una sola vez en cada tienda. «Orden» es el lugar en que sale la zona en el plano. " +
              "Una zona con mesas no se pasa a otra tienda, y mientras tenga mesas activas no se desactiva."
            : "El nombre de la zona no se repite. «Orden» es el lugar en que sale la zona en el plano.";

        private void btnGuardar_Click(object sender, EventArgs e)
        {
            // Blank or whitespace-only names are rejected; the trimmed name is what gets saved.
            string nombre = (txtNombre.Text ?? "").Trim();
            if (nombre.Length == 0)
            {
                XtraMessageBox.Show(this, "El nombre de la zona es obligatorio.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtNombre.Focus();
                return;
            }
            // Solo se exige si hay con qué elegirla. Sin catálogo se manda null.
            int? idTienda = null;
            if (_conTienda)
            {
                idTienda = TiendaCapturada();
                // A store id of 0 or less is treated the same as no choice, so a zone is never
                // saved without a store when the catalog exists.
                if (!idTienda.HasValue || idTienda.Value <= 0)
                {
                    XtraMessageBox.Show(this,
                        "Elija la tienda de la zona: cada zona es de una tienda y sus mesas se ligan a ella.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    lueTienda.Focus();
                    return;
                }
            }
            try
            {
                IdZonaGuardada = MesasTiendaService.GuardarZona(new MesasTiendaService.FichaZona
                {
                    IdZona = _id,
                    IdTienda = idTienda,
                    Nombre = nombre,
                    Orden  = Convert.ToInt32(spnOrden.Value),
                    Activa = chkActiva.Checked,
                });
                // The store is exposed only after a successful save, so the caller can refresh the
                // plan for that store; stays null when there is no catalog.
                IdTiendaGuardada = idTienda;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (InvalidOperationException ex) // rechazo con texto de negocio
            {
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se guardó la zona: " + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
