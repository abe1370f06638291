/*
 * Creates or edits one restaurant reservation in a modal dialog. Load first checks for the store
 * columns, then picks the store: the caller's list value, else the register's, and in edit mode
 * the store of the reservation's current table. It then loads the reservation and fills the table
 * lookup, appending the current table if it is not offered. Saving validates the fields, then
 * opens a transaction in which RevisarMesa locks and checks the chosen table before the UPDATE or
 * INSERT is committed. A rejection, a missing row or an exception rolls the transaction back and
 * leaves the dialog open. On success IdReservacionGuardada holds the id and DialogResult is OK.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Editor de una reservación. Cuando la base trae las columnas de tienda en
    /// las mesas, solo ofrece las mesas activas de la tienda a la que pertenece
    /// la reservación (la tienda se deriva de su mesa) y revisa la mesa dentro
    /// de la misma transacción del guardado.
    /// </summary>
    internal sealed class FrmEditarReservacion : XtraForm
    {
        /// <summary>
        /// Null means a new reservation. It drives the title, the load path in Load, UPDATE versus
        /// INSERT, and the locking read of the reservation in RevisarMesa.
        /// </summary>
        private readonly int? _id;

        /// <summary>
        /// Store chosen by the calling list. Load uses it only when it is greater than zero;
        /// otherwise Program.IdTienda is used.
        /// </summary>
        private readonly int? _idTiendaLista;

        /// <summary>
        /// Indica si la base trae las columnas de tienda en las mesas.
        /// </summary>
        private bool _conTienda;

        /// <summary>
        /// Tienda contra la que se acotan las mesas que se pueden elegir.
        /// </summary>
        private int? _idTienda;

        private IContainer components = null;
        private TableLayoutPanel tlpCampos;
        private LabelControl lblTienda;
        private LabelControl lblTiendaValor;
        private LabelControl lblMesa;
        private LookUpEdit lueMesa;
        private LabelControl lblNombre;
        private TextEdit txtNombre;
        private LabelControl lblTelefono;
        private TextEdit txtTelefono;
        private LabelControl lblPersonas;
        private SpinEdit spnPersonas;
        private LabelControl lblFecha;
        private DateEdit dteFecha;
        private LabelControl lblHora;
        private TimeEdit tmeHora;
        private LabelControl lblObservaciones;
        private MemoEdit memoObservaciones;
        private LabelControl lblAyuda;
        private FlowLayoutPanel pnlBotones;
        private SimpleButton btnCancelar;
        private SimpleButton btnGuardar;

        /// <summary>
        /// Id de la reservación guardada; se asigna al aceptar el diálogo.
        /// </summary>
        public int? IdReservacionGuardada { get; private set; }

        /// <summary>
        /// Passes a null store, so Load falls back to Program.IdTienda.
        /// </summary>
        public FrmEditarReservacion(int? id)
            : this(id, null)
        {
        }

        public FrmEditarReservacion(int? id, int? idTienda)
        {
            // Creates the controls that the calls below and every later method read.
            InitializeComponent();

            TablaAcomodo.AjustarRenglonesAlEditor(this);

            _id = id;
            _idTiendaLista = idTienda;

            // Runs after _id is assigned because the title depends on it.
            ConfigurarUi();
        }
        private void ConfigurarUi()
        {
            Text = _id.HasValue ? "Editar Reservación" : "Nueva Reservación";

            Diseno.Boton(btnGuardar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnCancelar, EstiloBoton.Neutro);
            Diseno.Rotulo(lblAyuda, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);

            // Hora por defecto: la cena.
            tmeHora.EditValue = new DateTime(2000, 1, 1, 20, 0, 0);
        }

        /// <summary>
        /// Order matters: _conTienda and _idTienda must be set before LlenarMesas, TextoTienda and
        /// Ayuda read them. The edit-mode store override must come after the list/register choice
        /// so that it wins.
        /// </summary>
        private void FrmEditarReservacion_Load(object sender, EventArgs e)
        {
            try
            {
                // CargarReservacion repeats this check on its own connection to build its SQL.
                _conTienda = MesasTiendaService.ColumnasDisponibles();

                // Manda la tienda de la lista; si no viene, la de la caja.
                if (_idTiendaLista is > 0)
                    _idTienda = _idTiendaLista;
                else if (Program.IdTienda > 0)
                    _idTienda = Program.IdTienda;

                // Stays null for a new reservation, so LlenarMesas appends nothing and the lookup
                // starts empty, showing its NullText.
                MesaActual actual = null;
                if (_id is int idEdicion)
                {
                    actual = CargarReservacion(idEdicion);
                    if (actual == null)
                    {
                        XtraMessageBox.Show(this, "Esa reservación ya no existe.", Text,
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // Abort, rather than the Cancel set by btnCancelar, lets the caller tell a
                        // failed open from a user cancel.
                        DialogResult = DialogResult.Abort;
                        Close();
                        return;
                    }
                    // En edición la selección se acota a la tienda DE LA MESA,
                    // no a la caja que edita.
                    if (_conTienda && actual.IdTienda is int tm && tm > 0)
                        _idTienda = tm;
                }
                else
                {
                    // Only new reservations get today's date here; in edit mode CargarReservacion
                    // fills the field from the row.
                    dteFecha.EditValue = HorarioSistema.Ahora().Date;
                }

                LlenarMesas(actual);
                lblAyuda.Text = Ayuda();
            }
            catch (Exception ex)
            {
                // Any failure while opening (connection, query, conversion) closes the dialog with
                // Abort.
                XtraMessageBox.Show(this, "No se pudo abrir la reservación: " + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                DialogResult = DialogResult.Abort;
                Close();
            }
        }

        /// <summary>
        /// Carga la reservación en los controles y devuelve la mesa que tiene;
        /// null si la reservación ya no existe.
        /// </summary>
        private MesaActual CargarReservacion(int id)
        {
            // This read takes no lock; the chosen table is checked again under lock inside the
            // save transaction.
            using var cnn = new SqlConnection(Sincronizacion.ConexionRouter.CadenaActiva());
            cnn.Open();

            // The SELECT text depends on this: the Zonas and Tiendas joins and the
            // TiendaMesa/NombreTienda columns are added only when the store columns exist.
            var conTienda = MesasTiendaService.ColumnasDisponibles(cnn, null);
            // With store columns, the zone name comes from Zonas and falls back to the Mesas.Zona
            // text when no zone matches.
            var expresionZona = conTienda ? "ISNULL(z.Nombre, m.Zona)" : "m.Zona";

            // The LEFT JOIN keeps the reservation readable even if its table row is gone. In that
            // case Numero and Zona come back empty and MesaActiva is 0, so the table counts as
            // inactive.
            using var cmd = new SqlCommand(@"
SELECT r.IdMesa, r.NombreCliente, r.Telefono, r.FechaHora, r.Personas, r.Observaciones,
       m.Numero, " + expresionZona + @" AS ZonaMesa, ISNULL(m.Activa, 0) AS MesaActiva" +
                (conTienda ? ", m.IdTienda AS TiendaMesa, ISNULL(t.Nombre, N'') AS NombreTienda" : "") + @"
FROM   dbo.Reservaciones r
LEFT JOIN dbo.Mesas m ON m.IdMesa = r.IdMesa" +
                (conTienda
                    ? @"
LEFT JOIN dbo.Zonas z ON z.IdZona = m.IdZona
LEFT JOIN dbo.Tiendas t ON t.IdTienda = m.IdTienda"
                    : "") + @"
WHERE  r.IdReservacion = @id", cnn);
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;

            using var rd = cmd.ExecuteReader();
            // Null tells Load the reservation was deleted.
            if (!rd.Read()) return null;

            txtNombre.Text = rd["NombreCliente"]?.ToString();
            txtTelefono.Text = rd["Telefono"]?.ToString();

            var fechaHora = Convert.ToDateTime(rd["FechaHora"], CultureInfo.InvariantCulture);
            dteFecha.EditValue = fechaHora.Date;
            // Only hour and minute are kept; a stored 19:45:30 shows as 19:45, and a later save
            // writes 19:45:00.
            tmeHora.EditValue = new DateTime(2000, 1, 1, fechaHora.Hour, fechaHora.Minute, 0);

            // Keeps the value inside the spin's 1..50 range. A stored 0 shows as 1 and 60 shows as
            // 50, and saving writes the clamped value.
            spnPersonas.EditValue = (decimal)Math.Clamp(
                Convert.ToInt32(rd["Personas"], CultureInfo.InvariantCulture), 1, 50);
            memoObservaciones.Text = rd["Observaciones"]?.ToString();

            // Builds Texto like "5 · Terraza", or just "5" when the zone is empty.
            var numero = rd["Numero"]?.ToString()?.Trim() ?? "";
            var zona = rd["ZonaMesa"]?.ToString()?.Trim() ?? "";
            // IdTienda is null when the columns are absent or the table has no store. Tienda is
            // empty in those cases too.
            return new MesaActual
            {
                IdMesa = Convert.ToInt32(rd["IdMesa"], CultureInfo.InvariantCulture),
                Texto = zona.Length == 0 ? numero : numero + " · " + zona,
                Activa = Convert.ToInt32(rd["MesaActiva"], CultureInfo.InvariantCulture) == 1,
                IdTienda = conTienda ? rd["TiendaMesa"] == DBNull.Value
                    ? null : Convert.ToInt32(rd["TiendaMesa"], CultureInfo.InvariantCulture) : (int?)null,
                Tienda = conTienda ? rd["NombreTienda"]?.ToString()?.Trim() ?? "" : ""
            };
        }

        /// <summary>
        /// Chooses the lookup's data source from _conTienda and _idTienda. The current table is
        /// appended if the chosen source does not contain it, so an edit can keep a table that is
        /// no longer offered.
        /// </summary>
        private void LlenarMesas(MesaActual actual)
        {
            // Sin columnas de tienda se ofrecen todas las mesas; con columnas,
            // las de la tienda, y sin tienda ninguna.
            DataTable mesas;
            if (!_conTienda)
                mesas = MesasTiendaService.MesasParaElegir(0);
            else if (_idTienda is int t)
                mesas = MesasTiendaService.MesasParaElegir(t);
            else
            {
                // Empty table with the same columns the lookup binds to (ValueMember IdMesa,
                // DisplayMember Texto), so the current table can still be appended.
                mesas = new DataTable();
                mesas.Columns.Add("IdMesa", typeof(int));
                mesas.Columns.Add("Numero", typeof(string));
                mesas.Columns.Add("Texto", typeof(string));
            }

            // La mesa actual se agrega al final marcada, para poder conservarla
            // aunque no figure entre las que se ofrecen.
            if (actual != null)
            {
                // Linear scan by IdMesa; rows with a null IdMesa are skipped.
                var presente = false;
                foreach (DataRow r in mesas.Rows)
                    if (r["IdMesa"] != DBNull.Value
                        && Convert.ToInt32(r["IdMesa"], CultureInfo.InvariantCulture) == actual.IdMesa)
                    { presente = true; break; }

                if (!presente)
                {
                    string razon;
                    // Inactive takes precedence over missing store, e.g. "5 · Terraza (la que
                    // tiene · desactivada)". An active table with a store gets the mark with no
                    // reason.
                    if (!actual.Activa)
                        razon = " · desactivada";
                    else if (_conTienda && actual.IdTienda is null)
                        razon = " · sin tienda asignada";
                    else
                        razon = "";

                    string marca = " (la que tiene" + razon + ")";

                    // Only IdMesa and Texto are filled; Numero stays null on the appended row.
                    var fila = mesas.NewRow();
                    fila["IdMesa"] = actual.IdMesa;
                    fila["Texto"] = actual.Texto + marca;
                    mesas.Rows.Add(fila);
                }
            }

            lueMesa.Properties.DataSource = mesas;
            // Null for a new reservation, which leaves the lookup showing "(elija la mesa)".
            lueMesa.EditValue = actual?.IdMesa;

            lblTiendaValor.Text = TextoTienda(actual);
            lblTienda.Visible = _conTienda;
            lblTiendaValor.Visible = _conTienda;
        }

        /// <summary>
        /// Label text for the store row. It is empty without columns and a warning when no store is
        /// known. It uses the loaded name when it belongs to the same store; otherwise it queries
        /// NombreTienda, or falls back to "Tienda 7" for id 7 if that name is empty.
        /// </summary>
        private string TextoTienda(MesaActual actual)
        {
            if (!_conTienda) return "";
            if (_idTienda is not int t)
                return "(esta caja no tiene tienda: no se pueden reservar mesas)";

            // Reuses the name already read with the reservation, avoiding a second query.
            if (actual != null && actual.IdTienda == t && actual.Tienda.Length > 0)
                return actual.Tienda;

            var nombre = MesasTiendaService.NombreTienda(t);
            return nombre.Length > 0 ? nombre : "Tienda " + t.ToString(CultureInfo.InvariantCulture);
        }

        private string Ayuda()
        {
            if (!_conTienda)
                return "La mesa se elige de las activas.";

            return "Solo se reservan mesas activas de esta tienda. Una reservación que ya "
                 + "existe se queda en la tienda de su mesa: se puede cambiar a otra mesa de "
                 + "la misma tienda, nunca a una de otra.";
        }

        /// <summary>
        /// Validates table, then name, then date. Each failure shows a warning, focuses the field
        /// and returns before the database is touched.
        /// </summary>
        private void btnGuardar_Click(object sender, EventArgs e)
        {
            if (lueMesa.EditValue == null || lueMesa.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show(this, "Seleccione una mesa.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                lueMesa.Focus();
                return;
            }

            int idMesa = Convert.ToInt32(lueMesa.EditValue, CultureInfo.InvariantCulture);

            var nombre = (txtNombre.Text ?? "").Trim();
            if (nombre.Length == 0)
            {
                XtraMessageBox.Show(this, "Nombre del cliente obligatorio.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtNombre.Focus();
                return;
            }

            if (dteFecha.EditValue is not DateTime fecha)
            {
                XtraMessageBox.Show(this, "Capture la fecha de la reservación.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                dteFecha.Focus();
                return;
            }
            // An empty time falls back to 20:00, the same default ConfigurarUi sets.
            var hora = tmeHora.EditValue is DateTime h ? h : new DateTime(2000, 1, 1, 20, 0, 0);
            // Combines the date with the chosen time, e.g. a date plus 20:30 gives that day at
            // 20:30:00. Seconds are always zero.
            var fechaHora = fecha.Date.AddHours(hora.Hour).AddMinutes(hora.Minute);

            try
            {
                using var cnn = new SqlConnection(Sincronizacion.ConexionRouter.CadenaActiva());
                cnn.Open();

                // The check and the write share this transaction, so the UPDLOCK/HOLDLOCK locks
                // taken by RevisarMesa last until Commit or Rollback.
                using var tx = cnn.BeginTransaction();
                try
                {
                    // La mesa se revisa dentro de la misma transacción del
                    // guardado, con bloqueo de actualización.
                    var rechazo = RevisarMesa(cnn, tx, idMesa);
                    // Rolls back before the message so the locks are released while the user reads
                    // it. Returning keeps the dialog open for another choice.
                    if (rechazo != null)
                    {
                        tx.Rollback();
                        XtraMessageBox.Show(this, "No se guardó la reservación: " + rechazo, Text,
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // Both statements share the parameters below. @id is added only for the UPDATE
                    // and @u only for the INSERT, whose OUTPUT clause returns the new id to
                    // ExecuteScalar.
                    using var cmd = _id.HasValue
                        ? new SqlCommand(@"
                        UPDATE dbo.Reservaciones
                        SET IdMesa=@m, NombreCliente=@n, Telefono=@t,
                            FechaHora=@fh, Personas=@p, Observaciones=@o
                        WHERE IdReservacion=@id", cnn, tx)
                        : new SqlCommand(@"
                        INSERT INTO dbo.Reservaciones
                            (IdMesa, NombreCliente, Telefono, FechaHora, Personas, Observaciones, Status, IdUsuario)
                        OUTPUT INSERTED.IdReservacion
                        VALUES (@m, @n, @t, @fh, @p, @o, 1, @u)", cnn, tx);

                    cmd.Parameters.Add("@m", SqlDbType.Int).Value = idMesa;
                    cmd.Parameters.AddWithValue("@n", nombre);
                    cmd.Parameters.AddWithValue("@t", (txtTelefono.Text ?? "").Trim());
                    cmd.Parameters.Add("@fh", SqlDbType.DateTime).Value = fechaHora;
                    // The spin accepts whole numbers only (IsFloatValue false), so the decimal
                    // value converts without losing a fraction.
                    cmd.Parameters.Add("@p", SqlDbType.Int).Value = Convert.ToInt32(spnPersonas.Value);
                    cmd.Parameters.AddWithValue("@o", (memoObservaciones.Text ?? "").Trim());

                    if (_id.HasValue)
                    {
                        cmd.Parameters.Add("@id", SqlDbType.Int).Value = _id.Value;
                        // Zero rows means the reservation was deleted after the dialog opened;
                        // nothing is written.
                        if (cmd.ExecuteNonQuery() == 0)
                        {
                            tx.Rollback();
                            XtraMessageBox.Show(this, "Esa reservación ya no existe: alguien la borró mientras se editaba.", Text,
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        IdReservacionGuardada = _id.Value;
                    }
                    else
                    {
                        // A missing current user is recorded as 1.
                        cmd.Parameters.Add("@u", SqlDbType.Int).Value =
                            Program.UsuarioActual?.IdUsuario ?? 1;
                        IdReservacionGuardada = Convert.ToInt32(cmd.ExecuteScalar(),
                            CultureInfo.InvariantCulture);
                    }

                    tx.Commit();
                }
                catch
                {
                    // Rollback can throw if the transaction already ended, so its own error is
                    // swallowed. The original exception is rethrown to the outer catch, which
                    // shows it.
                    try { tx.Rollback(); } catch { /* ya revertida */ }
                    throw;
                }

                // Reached only after Commit, so OK always means the reservation was stored.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // The dialog stays open, so the user can retry with the same data.
                XtraMessageBox.Show(this, "No se guardó la reservación: " + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Revisión de la mesa dentro del guardado, con bloqueo de actualización
        /// sobre las filas que se van a escribir. En edición manda la tienda de
        /// la mesa que la reservación ya tiene: cambiarla a una mesa de otra
        /// tienda queda rechazado.
        ///
        /// Sin columnas de tienda solo comprueba que la mesa exista. Devuelve
        /// null si se permite, o el motivo del rechazo.
        /// </summary>
        private string RevisarMesa(SqlConnection cnn, SqlTransaction tx, int idMesa)
        {
            // Checked on the save's connection and transaction, independently of the value Load
            // stored in _conTienda.
            if (!MesasTiendaService.ColumnasDisponibles(cnn, tx))
            {
                using var cmd = new SqlCommand(
                    "SELECT COUNT(*) FROM dbo.Mesas WHERE IdMesa = @m", cnn, tx);
                cmd.Parameters.Add("@m", SqlDbType.Int).Value = idMesa;
                // A null scalar counts as 0, which means the table does not exist.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture) > 0
                    ? null
                    : "la mesa ya no existe.";
            }

            // En edición la tienda es la de la mesa actual de la reservación.
            int? tiendaCongelada = _idTienda;
            // In edit mode the store is re-read from the reservation's current table in the
            // database, not taken from _idTienda. The reservation row stays locked until the
            // transaction ends. If the read returns nothing or a null store, _idTienda is kept.
            if (_id is int r)
            {
                using var fc = new SqlCommand(@"
SELECT m.IdTienda
FROM   dbo.Reservaciones r WITH (UPDLOCK, HOLDLOCK)
INNER JOIN dbo.Mesas m ON m.IdMesa = r.IdMesa
WHERE  r.IdReservacion = @r", cnn, tx);
                fc.Parameters.Add("@r", SqlDbType.Int).Value = r;
                var t = fc.ExecuteScalar();
                if (t != null && t != DBNull.Value)
                    tiendaCongelada = Convert.ToInt32(t, CultureInfo.InvariantCulture);
            }

            // UPDLOCK with HOLDLOCK keeps the chosen table's row locked until the transaction
            // ends, so another save that locks the same row must wait.
            using var cmdTx = new SqlCommand(@"
SELECT m.Numero, m.IdTienda, ISNULL(t.Nombre, N'') AS Tienda
FROM   dbo.Mesas m WITH (UPDLOCK, HOLDLOCK)
LEFT JOIN dbo.Tiendas t ON t.IdTienda = m.IdTienda
WHERE  m.IdMesa = @m", cnn, tx);
            cmdTx.Parameters.Add("@m", SqlDbType.Int).Value = idMesa;
            using var rd = cmdTx.ExecuteReader();
            if (!rd.Read()) return "la mesa ya no existe: alguien la borró mientras se editaba.";
            var numero = rd["Numero"]?.ToString()?.Trim() ?? "";
            int? idTienda = rd["IdTienda"] == DBNull.Value
                ? (int?)null : Convert.ToInt32(rd["IdTienda"], CultureInfo.InvariantCulture);
            var tienda = rd["Tienda"]?.ToString() ?? "";

            // Without a known store every table is rejected, even one that exists.
            if (tiendaCongelada is not int tc)
                return "esta caja no tiene tienda configurada, así que no se sabe de qué tienda son las mesas que puede reservar.";

            // MesasPorTienda.MesaParaCuenta makes the final decision. Its Explicacion becomes the
            // rejection text shown after "No se guardó la reservación: ".
            var v = MesasPorTienda.MesaParaCuenta(numero, idTienda, tc, tienda, true);
            return v.Permitido ? null : v.Explicacion;
        }

        /// <summary>
        /// Disposes the components container when disposing is true and it is not null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Two-column layout: labels on the left, editors on the right. The observations row takes
        /// the spare height and the help label spans both columns. The button panel flows right to
        /// left, so Cancelar sits at the far right. Enter triggers Guardar and Esc triggers
        /// Cancelar. Load and the Click handler are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            tlpCampos = new TableLayoutPanel();
            lblTienda = new LabelControl();
            lblTiendaValor = new LabelControl();
            lblMesa = new LabelControl();
            lueMesa = new LookUpEdit();
            lblNombre = new LabelControl();
            txtNombre = new TextEdit();
            lblTelefono = new LabelControl();
            txtTelefono = new TextEdit();
            lblPersonas = new LabelControl();
            spnPersonas = new SpinEdit();
            lblFecha = new LabelControl();
            dteFecha = new DateEdit();
            lblHora = new LabelControl();
            tmeHora = new TimeEdit();
            lblObservaciones = new LabelControl();
            memoObservaciones = new MemoEdit();
            lblAyuda = new LabelControl();
            pnlBotones = new FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            btnGuardar = new SimpleButton();
            ((ISupportInitialize)lueMesa.Properties).BeginInit();
            ((ISupportInitialize)txtNombre.Properties).BeginInit();
            ((ISupportInitialize)txtTelefono.Properties).BeginInit();
            ((ISupportInitialize)spnPersonas.Properties).BeginInit();
            ((ISupportInitialize)dteFecha.Properties).BeginInit();
            ((ISupportInitialize)dteFecha.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)tmeHora.Properties).BeginInit();
            ((ISupportInitialize)memoObservaciones.Properties).BeginInit();
            tlpCampos.SuspendLayout();
            pnlBotones.SuspendLayout();
            SuspendLayout();
            //
            // tlpCampos
            //
            tlpCampos.ColumnCount = 2;
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpCampos.Controls.Add(lblTienda, 0, 0);
            tlpCampos.Controls.Add(lblTiendaValor, 1, 0);
            tlpCampos.Controls.Add(lblMesa, 0, 1);
            tlpCampos.Controls.Add(lueMesa, 1, 1);
            tlpCampos.Controls.Add(lblNombre, 0, 2);
            tlpCampos.Controls.Add(txtNombre, 1, 2);
            tlpCampos.Controls.Add(lblTelefono, 0, 3);
            tlpCampos.Controls.Add(txtTelefono, 1, 3);
            tlpCampos.Controls.Add(lblPersonas, 0, 4);
            tlpCampos.Controls.Add(spnPersonas, 1, 4);
            tlpCampos.Controls.Add(lblFecha, 0, 5);
            tlpCampos.Controls.Add(dteFecha, 1, 5);
            tlpCampos.Controls.Add(lblHora, 0, 6);
            tlpCampos.Controls.Add(tmeHora, 1, 6);
            tlpCampos.Controls.Add(lblObservaciones, 0, 7);
            tlpCampos.Controls.Add(memoObservaciones, 1, 7);
            tlpCampos.Controls.Add(lblAyuda, 0, 8);
            tlpCampos.SetColumnSpan(lblAyuda, 2);
            tlpCampos.Dock = DockStyle.Fill;
            tlpCampos.Location = new Point(0, 0);
            tlpCampos.Name = "tlpCampos";
            tlpCampos.Padding = new Padding(12, 12, 12, 4);
            tlpCampos.RowCount = 9;
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCampos.Size = new Size(460, 410);
            tlpCampos.TabIndex = 0;
            //
            // lblTienda
            //
            lblTienda.Anchor = AnchorStyles.Left;
            lblTienda.Location = new Point(15, 18);
            lblTienda.Margin = new Padding(3, 6, 8, 6);
            lblTienda.Name = "lblTienda";
            lblTienda.Text = "Tienda:";
            //
            // lblTiendaValor
            //
            lblTiendaValor.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblTiendaValor.AutoSizeMode = LabelAutoSizeMode.None;
            lblTiendaValor.Location = new Point(126, 15);
            lblTiendaValor.Margin = new Padding(3, 6, 3, 6);
            lblTiendaValor.Name = "lblTiendaValor";
            lblTiendaValor.Size = new Size(319, 20);
            lblTiendaValor.TabIndex = 0;
            //
            // lblMesa
            //
            lblMesa.Anchor = AnchorStyles.Left;
            lblMesa.Location = new Point(15, 48);
            lblMesa.Margin = new Padding(3, 6, 8, 6);
            lblMesa.Name = "lblMesa";
            lblMesa.Text = "Mesa:";
            //
            // lueMesa
            //
            lueMesa.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lueMesa.Location = new Point(126, 45);
            lueMesa.Name = "lueMesa";
            lueMesa.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            lueMesa.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[]
            {
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Texto", "Mesa")
            });
            lueMesa.Properties.DisplayMember = "Texto";
            lueMesa.Properties.NullText = "(elija la mesa)";
            lueMesa.Properties.ShowFooter = false;
            lueMesa.Properties.ShowHeader = false;
            lueMesa.Properties.ValueMember = "IdMesa";
            lueMesa.Size = new Size(319, 20);
            lueMesa.TabIndex = 1;
            //
            // lblNombre
            //
            lblNombre.Anchor = AnchorStyles.Left;
            lblNombre.Location = new Point(15, 74);
            lblNombre.Margin = new Padding(3, 6, 8, 6);
            lblNombre.Name = "lblNombre";
            lblNombre.Text = "Nombre del cliente:";
            //
            // txtNombre
            //
            txtNombre.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtNombre.Location = new Point(126, 71);
            txtNombre.Name = "txtNombre";
            txtNombre.Properties.MaxLength = 150;
            txtNombre.Size = new Size(319, 20);
            txtNombre.TabIndex = 2;
            //
            // lblTelefono
            //
            lblTelefono.Anchor = AnchorStyles.Left;
            lblTelefono.Location = new Point(15, 100);
            lblTelefono.Margin = new Padding(3, 6, 8, 6);
            lblTelefono.Name = "lblTelefono";
            lblTelefono.Text = "Teléfono:";
            //
            // txtTelefono
            //
            txtTelefono.Anchor = AnchorStyles.Left;
            txtTelefono.Location = new Point(126, 97);
            txtTelefono.Name = "txtTelefono";
            txtTelefono.Size = new Size(220, 20);
            txtTelefono.TabIndex = 3;
            //
            // lblPersonas
            //
            lblPersonas.Anchor = AnchorStyles.Left;
            lblPersonas.Location = new Point(15, 126);
            lblPersonas.Margin = new Padding(3, 6, 8, 6);
            lblPersonas.Name = "lblPersonas";
            lblPersonas.Text = "Personas:";
            //
            // spnPersonas
            //
            spnPersonas.Anchor = AnchorStyles.Left;
            spnPersonas.EditValue = 2m;
            spnPersonas.Location = new Point(126, 123);
            spnPersonas.Name = "spnPersonas";
            spnPersonas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            spnPersonas.Properties.IsFloatValue = false;
            spnPersonas.Properties.MaxValue = 50m;
            spnPersonas.Properties.MinValue = 1m;
            spnPersonas.Size = new Size(100, 20);
            spnPersonas.TabIndex = 4;
            //
            // lblFecha
            //
            lblFecha.Anchor = AnchorStyles.Left;
            lblFecha.Location = new Point(15, 152);
            lblFecha.Margin = new Padding(3, 6, 8, 6);
            lblFecha.Name = "lblFecha";
            lblFecha.Text = "Fecha:";
            //
            // dteFecha
            //
            dteFecha.Anchor = AnchorStyles.Left;
            dteFecha.EditValue = null;
            dteFecha.Location = new Point(126, 149);
            dteFecha.Name = "dteFecha";
            dteFecha.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            dteFecha.Properties.CalendarTimeEditing = DevExpress.Utils.DefaultBoolean.False;
            dteFecha.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            dteFecha.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dteFecha.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dteFecha.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dteFecha.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dteFecha.Size = new Size(160, 20);
            dteFecha.TabIndex = 5;
            //
            // lblHora
            //
            lblHora.Anchor = AnchorStyles.Left;
            lblHora.Location = new Point(15, 178);
            lblHora.Margin = new Padding(3, 6, 8, 6);
            lblHora.Name = "lblHora";
            lblHora.Text = "Hora:";
            //
            // tmeHora
            //
            tmeHora.Anchor = AnchorStyles.Left;
            tmeHora.EditValue = null;
            tmeHora.Location = new Point(126, 175);
            tmeHora.Name = "tmeHora";
            tmeHora.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            tmeHora.Size = new Size(120, 20);
            tmeHora.TabIndex = 6;
            //
            // lblObservaciones
            //
            lblObservaciones.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblObservaciones.Location = new Point(15, 207);
            lblObservaciones.Margin = new Padding(3, 8, 8, 6);
            lblObservaciones.Name = "lblObservaciones";
            lblObservaciones.Text = "Observaciones:";
            //
            // memoObservaciones
            //
            memoObservaciones.Dock = DockStyle.Fill;
            memoObservaciones.Location = new Point(126, 204);
            memoObservaciones.MinimumSize = new Size(0, 60);
            memoObservaciones.Name = "memoObservaciones";
            memoObservaciones.Size = new Size(319, 150);
            memoObservaciones.TabIndex = 7;
            //
            // lblAyuda
            //
            lblAyuda.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblAyuda.Appearance.Options.UseTextOptions = true;
            lblAyuda.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAyuda.Location = new Point(15, 367);
            lblAyuda.Margin = new Padding(3, 10, 3, 3);
            lblAyuda.Name = "lblAyuda";
            lblAyuda.Size = new Size(430, 26);
            lblAyuda.TabIndex = 8;
            lblAyuda.Text = "Solo se reservan mesas activas de esta tienda.";
            //
            // pnlBotones
            //
            pnlBotones.Controls.Add(btnCancelar);
            pnlBotones.Controls.Add(btnGuardar);
            pnlBotones.Dock = DockStyle.Bottom;
            pnlBotones.FlowDirection = FlowDirection.RightToLeft;
            pnlBotones.Location = new Point(0, 410);
            pnlBotones.Name = "pnlBotones";
            pnlBotones.Padding = new Padding(8, 6, 8, 8);
            pnlBotones.Size = new Size(460, 50);
            pnlBotones.TabIndex = 1;
            //
            // btnCancelar
            //
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Location = new Point(358, 9);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(90, 32);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            //
            // btnGuardar
            //
            btnGuardar.Location = new Point(262, 9);
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(90, 32);
            btnGuardar.TabIndex = 0;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += btnGuardar_Click;
            //
            // FrmEditarReservacion
            //
            AcceptButton = btnGuardar;
            CancelButton = btnCancelar;
            ClientSize = new Size(460, 460);
            Controls.Add(tlpCampos);
            Controls.Add(pnlBotones);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmEditarReservacion";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Reservación";
            Load += FrmEditarReservacion_Load;
            ((ISupportInitialize)lueMesa.Properties).EndInit();
            ((ISupportInitialize)txtNombre.Properties).EndInit();
            ((ISupportInitialize)txtTelefono.Properties).EndInit();
            ((ISupportInitialize)spnPersonas.Properties).EndInit();
            ((ISupportInitialize)dteFecha.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)dteFecha.Properties).EndInit();
            ((ISupportInitialize)tmeHora.Properties).EndInit();
            ((ISupportInitialize)memoObservaciones.Properties).EndInit();
            tlpCampos.ResumeLayout(false);
            tlpCampos.PerformLayout();
            pnlBotones.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// Mesa que la reservación tiene al abrir el diálogo. <c>Activa</c> y
        /// <c>IdTienda</c> dicen por qué una mesa que no figura en la lista
        /// acotada sigue siendo la que tiene.
        /// </summary>
        private sealed class MesaActual
        {
            /// <summary>
            /// Table id already stored on the reservation; LlenarMesas selects it in the lookup.
            /// </summary>
            public int IdMesa { get; set; }

            /// <summary>
            /// Display text "Numero · Zona", or just Numero when the zone is empty.
            /// </summary>
            public string Texto { get; set; } = "";

            /// <summary>
            /// False also when the table row no longer exists, because MesaActiva defaults to 0.
            /// </summary>
            public bool Activa { get; set; }

            /// <summary>
            /// Null when the store columns are absent or the table has no store.
            /// </summary>
            public int? IdTienda { get; set; }

            /// <summary>
            /// Store name, or empty when unknown or when the columns are absent.
            /// </summary>
            public string Tienda { get; set; } = "";
        }
    }
}
