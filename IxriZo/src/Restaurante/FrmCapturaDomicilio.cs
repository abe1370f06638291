/*
 * Collects the delivery details for a home-delivery order in a modal dialog and exposes them as
 * read-only properties after OK. On load it fills two DataTables with delivery zones and couriers
 * and binds them to the lookup editors; if loading throws, a warning is shown and the editors bind
 * to empty tables. Each zone change recomputes the shipping-charge label from that zone's row.
 * Accepting checks the required text, turns lookup selections into nullable ids and reads Cargo
 * from the zone table before returning OK.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Helpers;
using IxriZo.Restaurante;
using Paleta = IxriZo.Helpers.Diseno.Paleta;

namespace IxriZo.Restaurante;

/// <summary>
/// Captura la ficha de entrega de una comanda a domicilio: a quién se le lleva,
/// a dónde, y si se conoce, la zona y el repartidor.
///
/// El cargo lo decide la zona de reparto elegida, así que al elegir la zona se
/// recalcula solo y se le muestra al mesero.
/// </summary>
public sealed partial class FrmCapturaDomicilio : XtraForm
{
    public string NombreCliente { get; private set; } = "";
    public string Telefono { get; private set; } = "";
    public string Direccion { get; private set; } = "";
    public int? IdZona { get; private set; }
    public int? IdRepartidor { get; private set; }
    public decimal Cargo { get; private set; }

    /// <summary>
    /// Both tables start empty, so the Select calls below always have a table to search, even when
    /// loading fails.
    /// </summary>
    private DataTable _dtZonas = new();
    private DataTable _dtRepart = new();
    public FrmCapturaDomicilio()
    {
        InitializeComponent();
        ConfigurarUi();

    }
    private void ConfigurarUi()
    {
        _lkpZona.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Zona", 180));
        _lkpZona.Properties.Columns.Add(new LookUpColumnInfo("Cargo", "Cargo", 80) { FormatString = "C2" });
        _lkpRepart.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Repartidor"));

        Diseno.Rotulo(_lblCargo, Diseno.Tipo.Cifra, Paleta.Rojo);
        Diseno.Boton(btnOk, EstiloBoton.Relleno, color: Paleta.Verde);
        Diseno.Boton(btnCancel, EstiloBoton.Neutro);
    }
    private void FrmCapturaDomicilio_Load(object sender, EventArgs e)
    {
        try
        {
            var svc = new ComandaService();
            _dtZonas = svc.ObtenerZonasReparto(true);
            _dtRepart = svc.ObtenerRepartidores(true);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this,
                "No se pudieron leer las zonas y los repartidores:\n" + ex.Message,
                "Domicilio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // Binding happens after the try so the editors always get a source, possibly an empty one.
        _lkpZona.Properties.DataSource = _dtZonas;
        _lkpRepart.Properties.DataSource = _dtRepart;
        // Run once here so the label matches the initial zone, which is none until the user picks
        // one.
        ActualizarCargo();
    }
    private void _lkpZona_EditValueChanged(object? sender, EventArgs e) => ActualizarCargo();

    private void btnOk_Click(object? sender, EventArgs e) => Aceptar();

    private void ActualizarCargo()
    {
        decimal cargo = 0;
        // A cleared lookup can report either null or DBNull; both mean no zone and a charge of 0.
        if (_lkpZona.EditValue != null && _lkpZona.EditValue != DBNull.Value)
        {
            // The filter is built from the integer id, e.g. zone 3 gives "IdZonaReparto = 3"; an
            // id missing from the table leaves the charge at 0.
            var filas = _dtZonas.Select($"IdZonaReparto = {Convert.ToInt32(_lkpZona.EditValue)}");
            if (filas.Length > 0)
                cargo = Convert.ToDecimal(filas[0]["Cargo"]);
        }
        _lblCargo.Text = cargo > 0 ? $"Cargo de envío: {cargo:C2}" : "Sin cargo de envío";
    }

    private void Aceptar()
    {
        // The name is checked before the address; phone, zone and courier are optional.
        if (string.IsNullOrWhiteSpace(_txtCliente.Text))
        {
            XtraMessageBox.Show("Capture el nombre del cliente.", "Domicilio",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (string.IsNullOrWhiteSpace(_memoDir.Text))
        {
            XtraMessageBox.Show("Capture la dirección de entrega.", "Domicilio",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        NombreCliente = _txtCliente.Text.Trim();
        Telefono = _txtTelefono.Text.Trim();
        Direccion = _memoDir.Text.Trim();
        IdZona = _lkpZona.EditValue != null && _lkpZona.EditValue != DBNull.Value
                 ? Convert.ToInt32(_lkpZona.EditValue) : null;
        IdRepartidor = _lkpRepart.EditValue != null && _lkpRepart.EditValue != DBNull.Value
                 ? Convert.ToInt32(_lkpRepart.EditValue) : null;

        // El cargo que se persiste sale de la zona, que es la fuente de verdad.
        if (IdZona is not null)
        {
            // If there is no zone or no matching row, Cargo keeps its previous value, which is 0
            // unless an earlier accept set it.
            var filas = _dtZonas.Select($"IdZonaReparto = {IdZona.Value}");
            if (filas.Length > 0)
                Cargo = Convert.ToDecimal(filas[0]["Cargo"]);
        }

        // Setting DialogResult closes a form opened with ShowDialog; callers read the properties
        // once it returns OK.
        DialogResult = DialogResult.OK;
    }
}
