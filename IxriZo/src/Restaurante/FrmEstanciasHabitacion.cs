/*
 * Lists the open room stays in a grid and lets the user open a stay (check-in) or close one
 * (check-out). Cargar rebuilds the grid's DataTable from
 * HabitacionesService.ObtenerEstanciasAbiertas and is called again after every change: closing the
 * catalog dialog, a successful check-in, a check-out, or finding a stay already closed. CheckOut
 * reads the focused row through the column names Cargar creates, so those names and CheckOut must
 * stay in step. CheckOut also reads the stay again before acting instead of trusting the grid.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using IxriZo.Clientes;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Habitaciones: estancias abiertas (check-in/check-out) y acceso al catálogo de habitaciones. El consumo
    /// se cobra en la comanda con la forma de pago "Cargo a habitación"; el saldo que quede pendiente
    /// permanece como CxC del huésped.
    /// </summary>
    public sealed partial class FrmEstanciasHabitacion : XtraForm
    {
        public FrmEstanciasHabitacion()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it styles controls that only exist once the
            // designer code has created them.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Diseno.Boton(btnCheckIn, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnCheckOut, EstiloBoton.Destructivo);
            Diseno.Boton(btnCatalogo, EstiloBoton.Tinte, Diseno.Paleta.Azul);
            Diseno.Boton(btnCerrar, EstiloBoton.Neutro);
            Diseno.Rotulo(lblInfo, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
            flpBarra.BackColor = Diseno.Paleta.Fondo;
        }

        private void FrmEstanciasHabitacion_Load(object sender, System.EventArgs e) => Cargar();

        private void btnCheckIn_Click(object sender, System.EventArgs e) => CheckIn();
        private void btnCheckOut_Click(object sender, System.EventArgs e) => CheckOut();
        private void btnCerrar_Click(object sender, System.EventArgs e) => Close();

        private void btnCatalogo_Click(object sender, System.EventArgs e)
        {
            using (var catalogo = new FrmHabitaciones())
                catalogo.ShowDialog(this);
            // Reloads after the catalog dialog closes so the grid shows whatever that dialog
            // changed.
            Cargar();
        }

        /// <summary>
        /// Builds a new table on every call and replaces the grid's DataSource. The column names
        /// "IdEstancia" and "Habitación" are read back by CheckOut, so renaming them here breaks
        /// check-out.
        /// </summary>
        private void Cargar()
        {
            var dt = new DataTable();
            dt.Columns.Add("IdEstancia", typeof(int));
            dt.Columns.Add("Habitación", typeof(string));
            dt.Columns.Add("Huésped", typeof(string));
            dt.Columns.Add("Entrada", typeof(System.DateTime));
            dt.Columns.Add("Saldo", typeof(decimal));
            foreach (EstanciaAbierta e in HabitacionesService.ObtenerEstanciasAbiertas())
                dt.Rows.Add(e.IdEstancia, e.Numero, e.NombreHuesped, e.FechaEntrada, e.SaldoActual);

            _grid.DataSource = dt;
            // The grid view creates its columns from the DataTable, so each column is looked up by
            // name and only formatted when it exists. IdEstancia is hidden but its value can still
            // be read through GetRowCellValue.
            if (_view.Columns["IdEstancia"] != null) _view.Columns["IdEstancia"].Visible = false;
            if (_view.Columns["Saldo"] != null) _view.Columns["Saldo"].DisplayFormat.FormatString = "C2";
            if (_view.Columns["Entrada"] != null) _view.Columns["Entrada"].DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
        }

        private void CheckIn()
        {
            // The lookup below binds to this table's "IdHabitacion" and "Numero" columns, so the
            // table must contain both.
            DataTable libres = HabitacionesService.ObtenerLibres();
            if (libres.Rows.Count == 0)
            {
                XtraMessageBox.Show("No hay habitaciones libres (todas activas ya tienen estancia abierta, o no hay habitaciones dadas de alta).",
                    "Check-in", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Builds the dialog in code. The using block disposes it along with the controls added
            // to it.
            using (var f = new XtraForm())
            {
                f.Text = "Check-in";
                f.ClientSize = new Size(340, 150);
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = f.MinimizeBox = false;

                var lblH = new LabelControl { Text = "Habitación:", Location = new Point(14, 14) };
                var lkHab = new LookUpEdit { Location = new Point(100, 11), Size = new Size(226, 22) };
                lkHab.Properties.DataSource = libres;
                lkHab.Properties.ValueMember = "IdHabitacion";
                lkHab.Properties.DisplayMember = "Numero";
                lkHab.Properties.Columns.Clear();
                lkHab.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Numero", "Habitación"));
                f.Controls.Add(lblH);
                f.Controls.Add(lkHab);

                var lblSal = new LabelControl { Text = "Salida estimada (opcional):", Location = new Point(14, 46) };
                var dtSal = new DateEdit { Location = new Point(180, 43), Size = new Size(146, 22), EditValue = null };
                f.Controls.Add(lblSal);
                f.Controls.Add(dtSal);

                var btn = new SimpleButton { Text = "Buscar/crear huésped…", Location = new Point(14, 82), Size = new Size(312, 32) };
                // Clicking the button closes the dialog with OK, and AcceptButton makes Enter do
                // the same. Closing the window any other way returns a different result and ends
                // the check-in.
                btn.DialogResult = DialogResult.OK;
                f.Controls.Add(btn);
                f.AcceptButton = btn;

                if (f.ShowDialog(this) != DialogResult.OK) return;
                // The button closes the dialog even when no room was picked, so an empty lookup is
                // caught here.
                if (lkHab.EditValue == null || lkHab.EditValue == System.DBNull.Value)
                {
                    XtraMessageBox.Show("Seleccione una habitación.", "Check-in", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                int idHab = Convert.ToInt32(lkHab.EditValue);
                // Keeps only the date part of the chosen value and drops the time. An empty editor
                // gives null, meaning no estimated departure.
                DateTime? salida = dtSal.EditValue is DateTime dt ? (DateTime?)dt.Date : null;

                // El huésped de la estancia se busca o se da de alta como cliente.
                using (var alta = new AltaRapidaClienteFrm(incluirCodigoPunto: false))
                {
                    // Stops if the client dialog is cancelled or does not return a positive client
                    // id.
                    if (alta.ShowDialog(this) != DialogResult.OK || alta.ClienteId <= 0) return;
                    string nombre = HabitacionesService.ObtenerNombreCliente(alta.ClienteId);
                    try
                    {
                        // A blank client name is stored as "(sin nombre)", and the user id falls
                        // back to 1 when no user is logged in. On an exception the message is
                        // shown and the grid is not reloaded.
                        HabitacionesService.AbrirEstancia(idHab, alta.ClienteId, string.IsNullOrWhiteSpace(nombre) ? "(sin nombre)" : nombre, salida, Program.UsuarioActual?.IdUsuario ?? 1);
                        Cargar();
                    }
                    catch (System.Exception ex)
                    {
                        XtraMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        private void CheckOut()
        {
            int row = _view.FocusedRowHandle;
            // A negative handle means no data row is focused, for example when the grid is empty,
            // so there is nothing to close.
            if (row < 0) return;
            int id = System.Convert.ToInt32(_view.GetRowCellValue(row, "IdEstancia"));
            string hab = (_view.GetRowCellValue(row, "Habitación") as string) ?? "";

            // Reads the stay again because the grid may be stale. A null result is handled as a
            // stay that is no longer open, and the grid is refreshed.
            var estancia = HabitacionesService.ObtenerEstancia(id);
            if (estancia == null)
            {
                XtraMessageBox.Show("Esta estancia ya no está abierta.", "Check-out", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Cargar();
                return;
            }

            // Only a positive balance triggers a prompt. A zero or negative balance goes straight
            // to closing.
            if (estancia.Value.Saldo > 0m)
            {
                DialogResult r = XtraMessageBox.Show(
                    $"{estancia.Value.Huesped} (Habitación {hab}) tiene un saldo pendiente de {estancia.Value.Saldo:C2}.\n\n" +
                    "¿Cobrarlo ahora antes de cerrar la estancia?",
                    "Check-out", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // Cancel aborts. No closes the stay and leaves the balance unpaid. Yes first opens
                // the collection form for the stay's client.
                if (r == DialogResult.Cancel) return;
                if (r == DialogResult.Yes)
                {
                    using (var cobranza = new FrmCobranzaCliente(estancia.Value.IdCliente))
                        cobranza.ShowDialog(this);
                    // Reads the balance again after the collection form, since a payment may have
                    // been made there. If the read returns null or a balance of zero or less, the
                    // code goes straight to closing. A balance that is still positive needs a
                    // second confirmation.
                    var deNuevo = HabitacionesService.ObtenerEstancia(id);
                    if (deNuevo != null && deNuevo.Value.Saldo > 0m)
                    {
                        if (XtraMessageBox.Show(
                                $"Sigue quedando un saldo de {deNuevo.Value.Saldo:C2}. La cuenta queda como CxC del cliente aunque " +
                                "se cierre la estancia.\n¿Cerrar la estancia de todas formas?",
                                "Check-out", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                            return;
                    }
                }
            }

            try
            {
                // The grid is reloaded only when closing succeeds. A failure shows the exception
                // message instead.
                HabitacionesService.CerrarEstancia(id);
                Cargar();
            }
            catch (System.Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
