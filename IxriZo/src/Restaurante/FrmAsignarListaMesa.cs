/*
 * Lets the user choose a table (optionally within a store) and set or clear the price list it
 * charges with. On load the form probes the database schema (store columns, Mesas.IdListaPrecio,
 * ListasPrecios.Activo, the audit table) and keeps the answers in fields that later decide which
 * SQL is built and which controls are enabled. It then fills the store selector, the price lists
 * and the tables. Choosing a store reloads the tables; choosing a table reads its current list and
 * its recent audit entries. Saving goes through GuardarListaDeMesa, and _cargando silences the
 * change handlers while code itself fills or resets the editors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    // Asignar lista de precios por mesa.
    //   - Mesa = Numero del catálogo; solo aparecen las activas.
    //   - Lista = ListasPrecios activas, o vacío = Ninguna («usa la de la caja»).
    //   - Cambiar la lista NO cambia la cuenta YA abierta: aplica a las cuentas
    //     que se abran después.
    //   - Guarda en UPDLOCK/HOLDLOCK y escribe la bitácora
    //     BitacoraListaPrecioMesa en la misma transacción.
    public sealed partial class FrmAsignarListaMesa : XtraForm
    {
        /// <summary>
        /// Store options shown in cboTienda, in the same order, with the «sin tienda» option left
        /// out.
        /// </summary>
        private readonly List<MesasTiendaService.OpcionTienda> _tiendas = new();
        /// <summary>
        /// Result of MesasTiendaService.ColumnasDisponibles at load; when false the store row is
        /// hidden and tables are read for Program.IdTienda instead.
        /// </summary>
        private bool _conTienda;
        /// <summary>
        /// Whether Mesas.IdListaPrecio exists; while false the list editor and Save stay disabled
        /// and Estado reports the missing column.
        /// </summary>
        private bool _conListaPorMesa;
        /// <summary>
        /// Set only after LlenarSelector fills the combo, so it stays false when the first load
        /// step throws, and Estado then explains why no table is listed.
        /// </summary>
        private bool _tiendasLeidas;
        /// <summary>
        /// True while code sets the combo index or lookup values, so cboTienda_SelectedIndexChanged
        /// and lkpMesa_EditValueChanged return early instead of reloading or querying.
        /// </summary>
        private bool _cargando;
        /// <summary>
        /// Status text from the last CargarMesas; CargarListaActual restores it before possibly
        /// replacing it with the deactivated-list warning.
        /// </summary>
        private string _estadoBase = "";
        /// <summary>
        /// Whether ListasPrecios has an Activo column; chooses the list filter in CargarListas and
        /// the Activa expression in CargarListaActual.
        /// </summary>
        private bool _listaConActivo;
        /// <summary>
        /// Whether the audit table exists; controls the history label and whether saving inserts an
        /// audit row.
        /// </summary>
        private bool _hayBitacora;
        private const string HistorialSinMesa = "Al elegir una mesa salen aquí sus últimos cambios de lista.";

        // Quién autorizó el cambio; va a la bitácora (null si nadie).
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public int? IdAutoriza { get; set; }

        public FrmAsignarListaMesa()
        {
            // Must run before ConfigurarUi, which styles the controls created here.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Diseno.Boton(btnGuardar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnCerrar, EstiloBoton.Neutro);
            Diseno.Rotulo(lblAyuda, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
            Diseno.Rotulo(lblEstado, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
            Diseno.Rotulo(lblHistorial, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
            lblHistorial.Text = HistorialSinMesa;
            // At this point _conListaPorMesa is still false, so the list editor and Save start
            // disabled until Load has probed the schema and a table is chosen.
            HabilitarCaptura();
        }

        private void FrmAsignarListaMesa_Load(object? sender, EventArgs e)
        {
            try
            {
                // The probes run in this order inside one try; if one throws, the later fields
                // keep their false defaults. _listaConActivo must be known before CargarListas
                // builds its query.
                _conTienda = MesasTiendaService.ColumnasDisponibles();
                _conListaPorMesa = ColumnaListaPorMesa();
                (_listaConActivo, _hayBitacora) = SondearListasYBitacora();
                LlenarSelector();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se pudieron leer las tiendas: " + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Separate try so a failure reading price lists still lets the tables load.
            try
            {
                CargarListas();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se pudieron leer las listas de precios: " + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Outside any try because CargarMesas catches its own read errors and reports them in
            // the status label.
            CargarMesas();
        }

        private void LlenarSelector()
        {
            lblTienda!.Visible = _conTienda;
            cboTienda!.Visible = _conTienda;
            if (!_conTienda) return;

            // sin la opción «sin tienda»: la mesa debe ser de UNA tienda.
            var opciones = MesasTiendaService.TiendasParaSelector(MesasTiendaService.Catalogo.Mesas);
            // Setting SelectedIndex below would otherwise fire cboTienda_SelectedIndexChanged and
            // load tables before Load calls CargarMesas itself.
            _cargando = true;
            try
            {
                _tiendas.Clear();
                foreach (var o in opciones)
                    if (!o.EsSinTienda) _tiendas.Add(o);
                cboTienda!.Properties.Items.Clear();
                foreach (var o in _tiendas) cboTienda.Properties.Items.Add(o);
                cboTienda.SelectedIndex = MesasTiendaService.IndiceInicial(_tiendas);
                _tiendasLeidas = true;
            }
            finally { _cargando = false; }
        }

        private MesasTiendaService.OpcionTienda? TiendaElegida()
        {
            // Null when nothing is selected or the combo is empty.
            return cboTienda!.SelectedItem as MesasTiendaService.OpcionTienda;
        }

        private void cboTienda_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (_cargando) return;
            CargarMesas();
        }

        private void CargarMesas()
        {
            var tienda = TiendaElegida();
            DataTable mesas;
            var motivo = "";
            try
            {
                // With store columns the tables come from the chosen store, or an empty table when
                // no store is selected or its IdTienda is null; without store columns they come
                // from Program.IdTienda.
                mesas = _conTienda
                    ? (tienda?.IdTienda is int idTienda
                        ? MesasTiendaService.MesasParaElegir(idTienda)
                        : new DataTable())
                    : MesasTiendaService.MesasParaElegir(Program.IdTienda);
            }
            catch (Exception ex)
            {
                // A read error yields an empty list plus a reason, which takes precedence over
                // Estado below.
                mesas = new DataTable();
                motivo = "No se pudieron leer las mesas: " + ex.Message;
            }

            _cargando = true;
            try
            {
                // Table and list selections are cleared under _cargando so
                // lkpMesa_EditValueChanged does not query for a table that no longer applies.
                lkpMesa!.Properties.DataSource = mesas;
                lkpMesa.EditValue = null;
                lkpLista!.EditValue = null;
                lblHistorial!.Text = HistorialSinMesa;
            }
            finally { _cargando = false; }

            _estadoBase = motivo.Length > 0 ? motivo : Estado(tienda, mesas.Rows.Count);
            lblEstado!.Text = _estadoBase;
            // The table selection was just cleared, so this disables the list editor and Save.
            HabilitarCaptura();
        }

        /// <summary>
        /// Checks run in order and the first match wins. Count text: 1 gives "1 mesa activa", 1234
        /// gives "1,234 mesas activas" with the invariant group separator. Without store columns
        /// tienda is null and only the count is shown. btnGuardar calls this with (null, 0) only
        /// when the column is missing, so it always gets the first message there.
        /// </summary>
        private string Estado(MesasTiendaService.OpcionTienda? tienda, int mesas)
        {
            if (!_conListaPorMesa)
                return "Esta base todavía no tiene precio por mesa (falta la columna Mesas.IdListaPrecio): " +
                       "no se puede guardar. Aplica «Verificar/Reparar tablas» en Administración.";
            if (_conTienda && !_tiendasLeidas)
                return "No se pudieron leer las tiendas, así que no se enseña ninguna mesa: " +
                       "cierre la ventana y vuelva a abrirla.";
            if (_conTienda && tienda == null)
                return "El candado de franquicia de su usuario no deja ver ninguna tienda.";
            var n = mesas == 1 ? "1 mesa activa" : mesas.ToString("N0",
                System.Globalization.CultureInfo.InvariantCulture) + " mesas activas";
            if (tienda == null)
                return mesas == 0 ? "No hay mesas activas." : n + ".";
            return mesas == 0
                ? $"«{tienda.Nombre}» no tiene mesas activas. Se dan de alta en el catálogo de mesas."
                : $"«{tienda.Nombre}»: {n}.";
        }

        private int? IdMesaElegida()
        {
            var v = lkpMesa!.EditValue;
            // Null and DBNull both mean no table; otherwise the IdMesa value member is converted
            // to int.
            return v == null || v == DBNull.Value ? null : Convert.ToInt32(v,
                System.Globalization.CultureInfo.InvariantCulture);
        }

        private void HabilitarCaptura()
        {
            // Editing requires both the Mesas.IdListaPrecio column and a chosen table.
            var activo = _conListaPorMesa && IdMesaElegida() != null;
            lkpLista!.Enabled = activo;
            btnGuardar!.Enabled = activo;
        }

        private void lkpMesa_EditValueChanged(object? sender, EventArgs e)
        {
            if (_cargando) return;
            // The current list is read before enabling, so the editor is enabled already holding
            // the table's stored value.
            CargarListaActual();
            HabilitarCaptura();
        }

        // ¿La base es de las que ya traen Mesas.IdListaPrecio?
        private static bool ColumnaListaPorMesa()
        {
            using var con = MesasTiendaService.Abrir();
            // COL_LENGTH is NULL when the table or column does not exist, so the query yields 0 or
            // 1; a null scalar also counts as 0.
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Mesas','IdListaPrecio') IS NULL THEN 0 ELSE 1 END", con);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0,
                System.Globalization.CultureInfo.InvariantCulture) == 1;
        }

        private void CargarListas()
        {
            // When the Activo column exists, lists whose Activo is NULL still count as active
            // through ISNULL(Activo, 1).
            var t = new DataTable();
            using (var con = MesasTiendaService.Abrir())
            using (var da = new SqlDataAdapter(
                "SELECT IdListaPrecio, Nombre FROM dbo.ListasPrecios" +
                (_listaConActivo ? " WHERE ISNULL(Activo, 1) = 1" : "") +
                " ORDER BY Nombre", con))
                da.Fill(t);
            // la fila «Ninguna» la pone la app, no la base
            var nula = t.NewRow();
            // Its DBNull key is the same value CargarListaActual leaves for "no list", and
            // btnGuardar treats DBNull like null, so choosing this row saves NULL.
            nula["IdListaPrecio"] = DBNull.Value;
            nula["Nombre"] = "(Ninguna — usa la de la caja)";
            // Inserted at position 0 so it is listed first, before the name-ordered lists.
            t.Rows.InsertAt(nula, 0);
            lkpLista!.Properties.DataSource = t;
        }

        // ¿ListasPrecios tiene la columna Activo? ¿Existe la bitácora?
        private static (bool ListaActiva, bool Bitacora) SondearListasYBitacora()
        {
            using var con = MesasTiendaService.Abrir();
            // Both probes in one round trip; a SELECT without FROM returns exactly one row with
            // two 0/1 values.
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.ListasPrecios','Activo') IS NULL THEN 0 ELSE 1 END," +
                "       CASE WHEN OBJECT_ID(N'dbo.BitacoraListaPrecioMesa', N'U') IS NULL THEN 0 ELSE 1 END", con);
            using var dr = cmd.ExecuteReader();
            dr.Read();
            return (dr.GetInt32(0) == 1, dr.GetInt32(1) == 1);
        }

        // Lista asignada a la mesa elegida.
        private void CargarListaActual()
        {
            // Labels are reset first so text from the previously chosen table never lingers.
            lblHistorial!.Text = HistorialSinMesa;
            lblEstado!.Text = _estadoBase;

            // Without the column or a table nothing is read, and the history is not loaded either.
            if (!_conListaPorMesa || IdMesaElegida() is not int idMesa) { lkpLista!.EditValue = null; return; }
            try
            {
                using var con = MesasTiendaService.Abrir();
                // LEFT JOIN keeps the row even when the assigned list no longer exists (name comes
                // back NULL); without an Activo column every existing list counts as active
                // through the literal 1.
                using var cmd = new SqlCommand(
                    "SELECT m.IdListaPrecio, lp.Nombre, " + (_listaConActivo ? "CAST(ISNULL(lp.Activo, 1) AS INT)" : "1") +
                    " AS Activa\r\n" +
                    "FROM dbo.Mesas m LEFT JOIN dbo.ListasPrecios lp ON lp.IdListaPrecio = m.IdListaPrecio\r\n" +
                    "WHERE m.IdMesa = @m", con);
                cmd.Parameters.Add("@m", SqlDbType.Int).Value = idMesa;
                // Stays DBNull when the table has no row or no list, which selects the «Ninguna»
                // row.
                object? valor = DBNull.Value;
                using (var dr = cmd.ExecuteReader())
                {
                    if (dr.Read() && !dr.IsDBNull(0))
                    {
                        // A list counts as active only when it still exists and Activa is 1.
                        // Example: IdListaPrecio 7 whose list was deleted gives a NULL name, so
                        // activa is false, nombre is "#7", the warning is shown and the editor
                        // stays on «Ninguna».
                        var activa = !dr.IsDBNull(1) && Convert.ToInt32(dr.GetValue(2),
                            System.Globalization.CultureInfo.InvariantCulture) == 1;
                        var nombre = dr.IsDBNull(1) ? "#" + dr.GetValue(0) : (dr.GetValue(1)?.ToString() ?? "").Trim();
                        if (activa) valor = dr.GetValue(0);
                        else
                            lblEstado!.Text = $"La mesa {lkpMesa!.Text} tiene asignada la lista «{nombre}», que está DESACTIVADA (o ya no " +
                                "existe): sus cuentas nuevas cobran con la lista de la caja. Elija otra lista o «Ninguna» y guarde.";
                    }
                }
                // Assigned after the reader is disposed; an inactive or missing list leaves the
                // editor on «Ninguna» so that saving replaces it.
                lkpLista!.EditValue = valor;
            }
            catch (Exception ex)
            {
                lkpLista!.EditValue = null;
                XtraMessageBox.Show(this, "No se pudo leer la lista de la mesa: " + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Runs after both a successful read and a handled read error.
            CargarHistorial(idMesa);
        }

        // Solo lectura: los últimos 5 cambios de lista de la mesa. La bitácora
        // se escribe en la transacción del guardado.
        private void CargarHistorial(int idMesa)
        {
            // The label is hidden entirely when the audit table does not exist.
            lblHistorial!.Visible = _hayBitacora;
            if (!_hayBitacora) return;
            try
            {
                using var con = MesasTiendaService.Abrir();
                // Each person shows Nombre when it is not empty, otherwise Usuario, and '' when
                // the user row is missing. IdBitacora DESC orders entries that share the same
                // Fecha.
                using var cmd = new SqlCommand(
                    "SELECT TOP 5 b.Fecha, b.ListaAnterior, b.ListaNueva,\r\n" +
                    "       ISNULL(NULLIF(u.Nombre, ''), ISNULL(u.Usuario, '')) AS Quien,\r\n" +
                    "       ISNULL(NULLIF(a.Nombre, ''), ISNULL(a.Usuario, '')) AS Autoriza\r\n" +
                    "FROM dbo.BitacoraListaPrecioMesa b\r\n" +
                    "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = b.IdUsuario\r\n" +
                    "LEFT JOIN dbo.Usuarios a ON a.IdUsuario = b.IdAutoriza\r\n" +
                    "WHERE b.IdMesa = @m\r\nORDER BY b.Fecha DESC, b.IdBitacora DESC", con);
                cmd.Parameters.Add("@m", SqlDbType.Int).Value = idMesa;
                var filas = new List<string>();
                using (var dr = cmd.ExecuteReader())
                    while (dr.Read())
                    {
                        var fecha = IxriZo.Core.Impresion.FormatoFechaDocumento.FechaHora(
                            Convert.ToDateTime(dr.GetValue(0),
                                System.Globalization.CultureInfo.InvariantCulture));
                        // Stored list names are snapshots taken at save time; NULL means the entry
                        // had no list and ListaTexto renders it as the register's list.
                        var ant = ListaTexto(dr.IsDBNull(1) ? null : dr.GetString(1));
                        var nva = ListaTexto(dr.IsDBNull(2) ? null : dr.GetString(2));
                        var quien = dr.IsDBNull(3) ? "" : dr.GetString(3).Trim();
                        var autoriza = dr.IsDBNull(4) ? "" : dr.GetString(4).Trim();
                        // Each entry reads "<fecha> · <usuario>: de la lista de la caja a
                        // «<lista>»", with " · autorizó <usuario>" appended only when an
                        // authorizer name was found.
                        filas.Add($"{fecha} · {(quien.Length > 0 ? quien : "(usuario no registrado)")}: de {ant} a {nva}" +
                                  (autoriza.Length > 0 ? " · autorizó " + autoriza : ""));
                    }
                lblHistorial.Text = filas.Count == 0
                    ? "Esta mesa no tiene cambios de lista registrados."
                    : "Últimos cambios de lista de esta mesa:\n" + string.Join("\n", filas);
            }
            catch (Exception ex)
            {
                lblHistorial.Text = "No se pudieron leer los cambios de lista de esta mesa: " + ex.Message;
            }
        }

        // «Ninguna» se guarda como NULL y se lee como «la lista de la caja».
        private static string ListaTexto(string? nombre)
        {
            // Blank or whitespace-only names read as the register's list; any other name is
            // trimmed and put in «».
            return string.IsNullOrWhiteSpace(nombre) ? "la lista de la caja" : "«" + nombre.Trim() + "»";
        }

        private void btnGuardar_Click(object? sender, EventArgs e)
        {
            // Checks run in order: column present, table chosen, then store chosen when store
            // columns exist.
            if (!_conListaPorMesa)
            {
                XtraMessageBox.Show(this, Estado(null, 0),
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (IdMesaElegida() is not int idMesa)
            {
                XtraMessageBox.Show(this, "Elija la mesa.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var tienda = TiendaElegida();
            int? idTienda = null;
            if (_conTienda)
            {
                // A selected store whose IdTienda is null is refused the same way as no selection.
                if (tienda?.IdTienda == null)
                {
                    XtraMessageBox.Show(this, "Elija la tienda de la mesa.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                idTienda = tienda.IdTienda;
            }
            // Ninguna se queda como NULL, NO como la lista de la caja guardada:
            // así, si cambia la lista de la caja, esta mesa sigue siguiéndola.
            var v = lkpLista!.EditValue;
            int? idLista = v == null || v == DBNull.Value ? null : Convert.ToInt32(v,
                System.Globalization.CultureInfo.InvariantCulture);
            // Read before saving so every message names the table that was shown when Save was
            // pressed.
            var nombreMesa = lkpMesa!.Text;
            try
            {
                // The store name is used only in the error text when the table changed store.
                var cambio = GuardarListaDeMesa(idMesa, idTienda, tienda?.Nombre ?? "",
                    idLista, IdAutoriza, _hayBitacora);
                XtraMessageBox.Show(this, !cambio
                        ? "La mesa " + nombreMesa + " ya tenía esa lista: no se cambió nada."
                        : idLista != null
                            ? $"La mesa {nombreMesa} cobrará con la lista «{lkpLista.Text}» en las cuentas que se abran desde ahora."
                            : "La mesa " + nombreMesa + " cobrará con la lista de la caja en las cuentas que se abran desde ahora.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloads the stored value and history, so a new audit entry appears at once.
                CargarListaActual();
            }
            catch (InvalidOperationException ex)
            {
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                CargarMesas();
            }
            catch (Exception ex)
            {
                // Other failures keep the current selection so the user can retry.
                XtraMessageBox.Show(this, "No se pudo guardar: " + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Relee la mesa con UPDLOCK/HOLDLOCK dentro de la transacción: si ya no
        // existe o cambió de tienda, no guarda nada. Actualiza la lista y, si hay
        // bitácora, escribe el cambio en la misma transacción.
        // Devuelve false si la mesa ya tenía ESA lista: ni se cambia la fila ni
        // se escribe la bitácora.
        private static bool GuardarListaDeMesa(int idMesa, int? idTienda, string nombreTienda,
            int? idLista, int? idAutoriza, bool conBitacora)
        {
            // Uses its own connection and transaction, so the read, the update and the audit
            // insert commit or roll back together.
            using var con = MesasTiendaService.Abrir();
            using var tr = con.BeginTransaction();
            try
            {
                // Store columns are probed again on this connection and transaction instead of
                // trusting the form's load-time _conTienda.
                var columnas = MesasTiendaService.ColumnasDisponibles(con, tr);
                string numero;
                int? esperado, tiendaActual;
                // UPDLOCK plus HOLDLOCK keeps the row locked until commit or rollback, so a
                // concurrent save of the same table waits and the comparison below sees the value
                // the update replaces.
                using (var read = new SqlCommand(
                    "SELECT Numero, IdListaPrecio" + (columnas ? ", IdTienda" : "") +
                    " FROM dbo.Mesas WITH (UPDLOCK, HOLDLOCK) WHERE IdMesa = @m", con, tr))
                {
                    read.Parameters.Add("@m", SqlDbType.Int).Value = idMesa;
                    using var dr = read.ExecuteReader();
                    if (!dr.Read())
                        throw new InvalidOperationException(
                            "La mesa ya no existe: alguien la borró mientras se elegía. No se guardó nada; elija otra.");
                    numero = dr["Numero"]?.ToString()?.Trim() ?? "";
                    esperado = dr["IdListaPrecio"] == DBNull.Value
                        ? null : Convert.ToInt32(dr["IdListaPrecio"],
                            System.Globalization.CultureInfo.InvariantCulture);
                    tiendaActual = !columnas || dr["IdTienda"] == DBNull.Value
                        ? null : Convert.ToInt32(dr["IdTienda"],
                            System.Globalization.CultureInfo.InvariantCulture);
                }
                // Checked only when store columns exist and a store was passed. Example: chosen
                // store 3, row now in store 5 or in none (null), so the save throws and nothing is
                // written.
                if (columnas && idTienda.HasValue && tiendaActual != idTienda)
                    throw new InvalidOperationException(
                        $"La mesa {numero} ya no es de {(nombreTienda.Trim().Length > 0 ? "«" + nombreTienda.Trim() + "»" : "la tienda elegida")}: " +
                        "alguien la cambió de tienda en el catálogo de mesas. No se guardó nada; vuelva a elegir la mesa.");
                // Nullable comparison: null equals null, so saving «Ninguna» on a table without a
                // list also returns false, as does 4 against 4.
                if (esperado == idLista)
                {
                    tr.Commit();            // liberar los locks del read
                    return false;           // no-op: no ensucia la bitácora
                }

                using (var upd = new SqlCommand(
                    @"UPDATE dbo.Mesas SET IdListaPrecio = @l WHERE IdMesa = @m", con, tr))
                {
                    // A null idLista is written as SQL NULL, the «Ninguna» state.
                    upd.Parameters.Add("@l", SqlDbType.Int).Value = (object?)idLista ?? DBNull.Value;
                    upd.Parameters.Add("@m", SqlDbType.Int).Value = idMesa;
                    upd.ExecuteNonQuery();
                }
                if (conBitacora)
                {
                    // The timestamp expression from HorarioSistema.SqlAhora is spliced into the
                    // SQL; list names are looked up by subquery at insert time, and the previous
                    // list ID comes from the locked read.
                    using var bit = new SqlCommand(
                        @"
INSERT INTO dbo.BitacoraListaPrecioMesa
    (Fecha, IdMesa, Mesa, IdTienda, IdListaAnterior, ListaAnterior, IdListaNueva, ListaNueva, IdUsuario, IdAutoriza, IdCaja, Equipo)
VALUES
    (" + IxriZo.Configuracion.HorarioSistema.SqlAhora() + @", @m, @mesa, @t, @la,
     (SELECT Nombre FROM dbo.ListasPrecios WHERE IdListaPrecio = @la), @ln,
     (SELECT Nombre FROM dbo.ListasPrecios WHERE IdListaPrecio = @ln), @u, @aut, @caja, @eq);", con, tr);
                    bit.Parameters.Add("@m", SqlDbType.Int).Value = idMesa;
                    // recortado al tamaño de la columna
                    bit.Parameters.Add("@mesa", SqlDbType.NVarChar, 50)
                       .Value = (object)(numero.Length > 50 ? numero.Substring(0, 50) : numero);
                    // Prefers the store read from the row, then the one chosen in the form, else
                    // NULL.
                    bit.Parameters.Add("@t", SqlDbType.Int).Value = (object?)tiendaActual ?? (object?)idTienda ?? DBNull.Value;
                    bit.Parameters.Add("@la", SqlDbType.Int).Value = (object?)esperado ?? DBNull.Value;
                    bit.Parameters.Add("@ln", SqlDbType.Int).Value = (object?)idLista ?? DBNull.Value;
                    bit.Parameters.Add("@u", SqlDbType.Int).Value =
                        (object?)Program.UsuarioActual?.IdUsuario ?? DBNull.Value;
                    bit.Parameters.Add("@aut", SqlDbType.Int).Value =
                        (object?)idAutoriza ?? DBNull.Value;
                    bit.Parameters.Add("@caja", SqlDbType.Int).Value =
                        (object?)Program.IdCaja ?? DBNull.Value;
                    // The machine name is truncated to the 120-character parameter size.
                    var equipo = Environment.MachineName ?? "";
                    bit.Parameters.Add("@eq", SqlDbType.NVarChar, 120)
                       .Value = (object)(equipo.Length > 120 ? equipo.Substring(0, 120) : equipo);
                    bit.ExecuteNonQuery();
                }
                // Commits the update and the audit row together.
                tr.Commit();
                return true;
            }
            catch
            {
                // Rollback errors are swallowed so that throw rethrows the original exception with
                // its stack.
                try { tr.Rollback(); } catch { }
                throw;
            }
        }
    }
}
