/*
 * Lets an operator mark which active users are waiters, for which store, and which operating
 * position each one has for tip sharing. Recargar reads the users and checks whether the database
 * supports store and any-store columns, rebuilds the store selector, and then MostrarLista fills a
 * DataTable bound to the grid with the users that fit the chosen option. Toggling a row, the bulk
 * buttons and the position button all map grid rows back to the in-memory user list, save through
 * MeserosService and call Recargar again, refocusing the touched user when one is known. The
 * _cargando flag stops the selector's change event from redrawing the list while the selector is
 * being filled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;

namespace IxriZo.Restaurante;

/// <summary>Gestión de meseros desde la pantalla de Usuarios: quiénes son meseros, para qué tienda y qué puesto tienen para las propinas.</summary>
public sealed class FrmMeserosUsuarios : XtraForm
{
    /// <summary>
    /// Backing table of the grid; its columns are created once in ConfigurarUi and its rows are
    /// rebuilt on every MostrarLista call.
    /// </summary>
    private readonly DataTable _dt = new();
    /// <summary>
    /// Holds the same entries, in the same order, as the selector's items, so a selector index also
    /// indexes this list; Aplicar also hands it to the store dialog.
    /// </summary>
    private readonly List<MesasTiendaService.OpcionTienda> _tiendas = new();
    /// <summary>Mientras se llena el selector no se reparte nada.</summary>
    private bool _cargando;
    /// <summary>
    /// True only when the database has waiter stores and also the any-store column; it controls
    /// whether the EnTodas grid column is visible and is passed to the store dialog.
    /// </summary>
    private bool _conTodas;
    /// <summary>
    /// Whether waiters can have a store at all; when false the selector is hidden and every user is
    /// listed.
    /// </summary>
    private bool _conTienda;
    /// <summary>El selector se leyó bien: hay contra qué marcar. Si no, la lista va vacía.</summary>
    private bool _selectorLeido;
    /// <summary>
    /// Every user from the last successful read; toggling and bulk actions look users up here by id
    /// instead of using the grid cells.
    /// </summary>
    private List<UsuarioMesero> _todos = new();

    private System.ComponentModel.IContainer? components = null;
    private FlowLayoutPanel pnlTienda;
    private LabelControl lblTienda;
    private ComboBoxEdit cboTienda;
    private FlowLayoutPanel pnlBarra;
    private SimpleButton btnTodos;
    private SimpleButton btnMarcar;
    private SimpleButton btnQuitar;
    private SimpleButton btnPuesto;
    private SimpleButton btnCerrar;
    private LabelControl lblInfo;
    private GridControl gridUsuarios;
    private GridView viewUsuarios;
    private LabelControl lblPie;

    public FrmMeserosUsuarios()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>
    /// The DataTable columns must stay in this order because MostrarLista adds rows by position.
    /// PopulateColumns builds the grid columns from the table, so captions and hidden id columns
    /// can only be set after it; Recargar decides later whether EnTodas is visible.
    /// </summary>
    private void ConfigurarUi()
    {
        _dt.Columns.Add("IdUsuario", typeof(int));
        _dt.Columns.Add("Usuario", typeof(string));
        _dt.Columns.Add("Nombre", typeof(string));
        _dt.Columns.Add("EsMesero", typeof(bool));
        _dt.Columns.Add("EnTodas", typeof(bool));
        _dt.Columns.Add("Puesto", typeof(string));
        _dt.Columns.Add("IdPuestoOperativo", typeof(int));

        gridUsuarios.DataSource = _dt;
        viewUsuarios.PopulateColumns();

        if (viewUsuarios.Columns["IdUsuario"] is { } id) id.Visible = false;
        if (viewUsuarios.Columns["IdPuestoOperativo"] is { } idPuesto) idPuesto.Visible = false;
        if (viewUsuarios.Columns["EsMesero"] is { } esMesero) esMesero.Caption = "Es mesero";
        if (viewUsuarios.Columns["EnTodas"] is { } enTodas) enTodas.Caption = "Cualquier tienda";
        if (viewUsuarios.Columns["Puesto"] is { } puesto) puesto.Caption = "Puesto (propinas)";

        Diseno.Boton(btnMarcar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
        Diseno.Boton(btnQuitar, EstiloBoton.Tinte, Diseno.Paleta.Rojo);
        Diseno.Boton(btnTodos, EstiloBoton.Neutro);
        Diseno.Boton(btnPuesto, EstiloBoton.Tinte, Diseno.Paleta.Morado);
        Diseno.Boton(btnCerrar, EstiloBoton.Neutro);

        Diseno.Rotulo(lblInfo, Diseno.Tipo.Cuerpo, Diseno.Paleta.TextoSecundario);
        Diseno.Rotulo(lblPie, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
    }

    /// <summary>
    /// First load, with no user to focus.
    /// </summary>
    private void FrmMeserosUsuarios_Load(object? sender, EventArgs e)
    {
        Recargar(null);
    }

    /// <summary>Lee usuarios y selector de tienda. Si la base no tiene la casilla <c>EnTodas</c>, la columna se oculta.</summary>
    private void Recargar(int? enfocar)
    {
        // El estado del selector se lee antes de releerlo, para conservar la tienda elegida.
        var anterior = TiendaElegida();
        // Both values are taken before the selector is refilled, which clears its items; the
        // earlier choice is restored only if the selector had already been read successfully.
        var elSelectorYaHabiaSidoLeido = _selectorLeido;

        try
        {
            _todos = MeserosService.ListarUsuariosParaGestion();
            _conTienda = MeserosService.TiendaDeMeseroDisponible();
            // The any-store column counts only when the store column also exists.
            _conTodas = _conTienda && MeserosService.ColumnaTodasTiendasDisponible();

            if (viewUsuarios.Columns["EnTodas"] is { } esTodas) esTodas.Visible = _conTodas;
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this, "No se pudieron leer los usuarios: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            // An empty list means the grid shows nothing rather than stale users; any flag not yet
            // read in this attempt keeps its previous value.
            _todos = new List<UsuarioMesero>();
        }

        try
        {
            LlenarSelector(elSelectorYaHabiaSidoLeido && anterior is not null, anterior?.IdTienda, anterior?.EsTodas == true);
        }
        catch (Exception ex)
        {
            // Marking the selector as unread makes MostrarLista show an empty list, and Pie
            // explain why, whenever stores are in use.
            _selectorLeido = false;
            XtraMessageBox.Show(this, "No se pudieron leer las tiendas: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // Runs after either failure too, so the buttons and footer match whatever was read.
        MostrarLista(enfocar);
    }

    /// <summary>Llena el selector con las tiendas del catálogo de meseros y, si hay usuarios en todas las tiendas o sin tienda, añade esas opciones.</summary>
    private void LlenarSelector(bool conservar, int? idTienda, bool eraTodas)
    {
        // Without store support the selector row is hidden and the method returns at once, leaving
        // _tiendas and the items as they were.
        pnlTienda.Visible = _conTienda;

        if (!_conTienda)
            return;

        var tiendas = MesasTiendaService.TiendasParaSelector(MesasTiendaService.Catalogo.Meseros);

        // Las opciones especiales se recalculan con los usuarios leídos.
        tiendas.RemoveAll(t => t.EsSinTienda || t.EsTodas);

        // conTienda ends up counting users that are not EnTodas and have no store id above zero,
        // while soloLlave counts EnTodas users; for example, users with (EnTodas true, no id),
        // (false, no id), (false, 0) and (false, 5) give soloLlave 1 and conTienda 2.
        var conTienda = 0;
        var soloLlave = 0;
        foreach (var usuario in _todos)
            if (usuario.EnTodas)
                soloLlave++;
            else if (!usuario.IdTienda.HasValue || usuario.IdTienda.Value <= 0)
                conTienda++;

        // El franquiciado en alcance propio no ve «cualquier tienda» ni «sin tienda».
        var restringido = Franquicias.FranquiciaReportGuard.AlcanceTiendas().Restringido;
        // Each special entry is added only when at least one user falls into it and the franchise
        // scope is not restricted; the label shows the count with group separators, so 1234
        // appears as "1,234".
        if (soloLlave > 0 && !restringido)
            tiendas.Add(new MesasTiendaService.OpcionTienda(null, "(Todas las tiendas · " + soloLlave.ToString("N0", CultureInfo.InvariantCulture) + ")", true, true));
        if (conTienda > 0 && !restringido)
            tiendas.Add(new MesasTiendaService.OpcionTienda(null, "(Sin tienda asignada · " + conTienda.ToString("N0", CultureInfo.InvariantCulture) + ")", true, false));

        // Set while items are cleared and re-added, so cboTienda_SelectedIndexChanged ignores the
        // intermediate index changes; the finally block resets it even if filling throws.
        _cargando = true;
        try
        {
            _tiendas.Clear();
            _tiendas.AddRange(tiendas);
            cboTienda.Properties.Items.Clear();
            foreach (var tienda in _tiendas)
                cboTienda.Properties.Items.Add(tienda);

            // Both special entries built here have a null store id, so EsTodas is compared as well
            // to tell them apart. If the earlier option is gone, for example "(Todas las tiendas)"
            // after the last any-store user was changed, FindIndex returns -1 and the service's
            // initial index is used.
            var indice = conservar
                ? _tiendas.FindIndex(t => t.IdTienda == idTienda && t.EsTodas == eraTodas)
                : -1;
            cboTienda.SelectedIndex = indice >= 0 ? indice : MesasTiendaService.IndiceInicial(_tiendas);

            // Reached only after the items and the index are set; if anything above throws,
            // Recargar's catch clears the flag.
            _selectorLeido = true;
        }
        finally
        {
            _cargando = false;
        }
    }

    /// <summary>
    /// Returns null when nothing is selected, which includes a selector with no items.
    /// </summary>
    private MesasTiendaService.OpcionTienda? TiendaElegida()
    {
        return cboTienda.SelectedItem as MesasTiendaService.OpcionTienda;
    }

    /// <summary>
    /// Redraws the list for the store the operator picked, with no row to refocus.
    /// </summary>
    private void cboTienda_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_cargando)
            return; // se estaba llenando el selector: nada elegido todavía que mostrar
        MostrarLista(null);
    }

    /// <summary>Pone la lista de la tienda elegida, habilita los botones según haya renglones y escribe el pie.</summary>
    private void MostrarLista(int? enfocar)
    {
        var tienda = TiendaElegida();

        List<UsuarioMesero> mostrar;
        // With stores in use, an unread selector or an empty selection produces an empty list
        // instead of every user. The store filtering is left to MeserosPorTienda.DelCatalogo,
        // which receives accessors for the store id and EnTodas plus the chosen option's id and
        // EsTodas.
        if (_conTienda)
        {
            if (!_selectorLeido || tienda is null)
                mostrar = new List<UsuarioMesero>();
            else
                mostrar = MeserosPorTienda.DelCatalogo(
                    _todos,
                    u => u.IdTienda,
                    _ => false,
                    u => u.EnTodas,
                    tienda.IdTienda,
                    tienda.EsTodas,
                    true);
        }
        else
        {
            // Sin tienda de mesero en la base: se enseña todo.
            mostrar = _todos;
        }

        // Counts waiters among the shown rows only, for the footer text.
        var marcados = 0;
        _dt.Rows.Clear();
        foreach (var usuario in mostrar)
        {
            if (usuario.EsMesero)
                marcados++;
            // Values go in ConfigurarUi's column order. A missing position id becomes DBNull
            // because the int column cannot hold a C# null, and a null or empty position name
            // shows as "(sin puesto)".
            _dt.Rows.Add(
                usuario.IdUsuario,
                usuario.Usuario,
                usuario.Nombre,
                usuario.EsMesero,
                usuario.EnTodas,
                string.IsNullOrEmpty(usuario.PuestoNombre) ? "(sin puesto)" : usuario.PuestoNombre,
                (object?)usuario.IdPuestoOperativo ?? DBNull.Value);
        }
        // The rows have been replaced, so no checkbox selection from the previous list is kept.
        viewUsuarios.ClearSelection();

        if (enfocar is { } idUsuario)
            Enfocar(idUsuario);

        // All four action buttons are enabled only when the list has rows; Cerrar is never
        // disabled here.
        var puedeMarcar = _dt.Rows.Count > 0;
        btnTodos.Enabled = btnPuesto.Enabled = btnQuitar.Enabled = btnMarcar.Enabled = puedeMarcar;
        lblPie.Text = Pie(tienda, _dt.Rows.Count, marcados);
    }

    /// <summary>
    /// Walks the visible rows by handle and focuses the first one whose IdUsuario matches; if none
    /// matches, focus stays where it was.
    /// </summary>
    private void Enfocar(int idUsuario)
    {
        for (var i = 0; i < viewUsuarios.RowCount; i++)
        {
            var valor = viewUsuarios.GetRowCellValue(i, "IdUsuario");
            if (valor is not null && valor != DBNull.Value && Convert.ToInt32(valor, CultureInfo.InvariantCulture) == idUsuario)
            {
                viewUsuarios.FocusedRowHandle = i;
                return;
            }
        }
    }

    /// <summary>Texto del pie según la tienda elegida y lo que se ve en la lista.</summary>
    private string Pie(MesasTiendaService.OpcionTienda? tienda, int filas, int marcados)
    {
        // The checks run in this order: no store support, unread selector, no selection (reported
        // as the franchise lock hiding every store), the two special options, then a plain store.
        // Each case has its own wording for an empty list.
        if (!_conTienda)
        {
            if (filas == 0) return $"No hay usuarios activos que marcar (o esta base todavía no tiene el modelo de meseros como usuarios).";
            return $"{Usuarios(filas)}, {Meseros(marcados)}.";
        }

        if (!_selectorLeido)
            return "No se pudieron leer las tiendas, así que no se enseña ningún usuario: cierre la ventana y vuelva a abrirla.";

        if (tienda is null)
            return "El candado de franquicia de su usuario no deja ver ninguna tienda.";

        if (tienda.EsTodas)
        {
            if (filas == 0) return "Ya no quedan usuarios disponibles en cualquier tienda.";
            return $"{Usuarios(filas)} disponibles en cualquier tienda, {Meseros(marcados)}: los meseros salen en la lista de todas las cajas. La casilla se cambia en la ficha del mesero (Mesas → Meseros → Editar).";
        }

        if (tienda.EsSinTienda)
        {
            if (filas == 0) return "Ya no quedan usuarios sin tienda asignada.";
            return $"{Usuarios(filas)} sin tienda asignada: al marcarlos como meseros se pregunta a qué tienda van. La tienda de un mesero también se elige en su ficha (Mesas → Meseros → Editar).";
        }

        if (filas == 0) return $"«{tienda.Nombre}» no tiene usuarios activos.";
        return $"«{tienda.Nombre}»: {Usuarios(filas)}, {Meseros(marcados)}.";
    }

    /// <summary>
    /// A count of 1 gets the singular; any other count, zero included, gets the plural with group
    /// separators, so 0 gives "0 usuarios".
    /// </summary>
    private static string Usuarios(int n) => n == 1 ? "1 usuario" : n.ToString("N0", CultureInfo.InvariantCulture) + " usuarios";

    private static string Meseros(int n) => n == 1 ? "1 marcado como mesero" : n.ToString("N0", CultureInfo.InvariantCulture) + " marcados como meseros";

    /// <summary>Id, nombre, si es mesero y puesto del renglón enfocado.</summary>
    private (int IdUsuario, string Nombre, bool EsMesero, int? IdPuesto)? Sel()
    {
        // A negative handle means no data row is focused, so there is nothing to act on.
        var fila = viewUsuarios.FocusedRowHandle;
        if (fila < 0)
            return null;
        var puesto = viewUsuarios.GetRowCellValue(fila, "IdPuestoOperativo");
        // A position id of DBNull becomes a null IdPuesto.
        return (
            Convert.ToInt32(viewUsuarios.GetRowCellValue(fila, "IdUsuario")),
            viewUsuarios.GetRowCellValue(fila, "Nombre")?.ToString() ?? "",
            Convert.ToBoolean(viewUsuarios.GetRowCellValue(fila, "EsMesero")),
            puesto is null || puesto == DBNull.Value ? null : Convert.ToInt32(puesto)
        );
    }

    /// <summary>
    /// A double click toggles only the focused row and ignores the checkbox selection.
    /// </summary>
    private void viewUsuarios_DoubleClick(object? sender, EventArgs e)
    {
        ToggleMesero();
    }

    private void btnTodos_Click(object? sender, EventArgs e)
    {
        // Ticks every row's selection box; AplicarMasivo then reads those boxes.
        viewUsuarios.SelectAll();
    }

    private void btnMarcar_Click(object? sender, EventArgs e)
    {
        AplicarMasivo(true);
    }

    private void btnQuitar_Click(object? sender, EventArgs e)
    {
        AplicarMasivo(false);
    }

    private void btnPuesto_Click(object? sender, EventArgs e)
    {
        AsignarPuesto();
    }

    private void btnCerrar_Click(object? sender, EventArgs e)
    {
        Close();
    }

    private void ToggleMesero()
    {
        var sel = Sel();
        if (sel is null)
            return;

        // Si el usuario del renglón ya no está en _todos, no se hace nada.
        var usuario = _todos.Find(u => u.IdUsuario == sel.Value.IdUsuario);
        if (usuario is null)
            return;

        // The new state is the opposite of the state from the last read, not of the grid cell. The
        // user's id is passed so the row is refocused after the reload.
        var nuevo = !usuario.EsMesero;
        Aplicar(new[] { Elegido(usuario) }, nuevo, usuario.IdUsuario);
    }

    private void AplicarMasivo(bool marcar)
    {
        var elegidos = new List<MeserosPorTienda.UsuarioElegido>();
        // Rows come from the checkbox selection; negative handles and ids not found in _todos are
        // skipped without notice, so only users from the last read are sent.
        foreach (var fila in viewUsuarios.GetSelectedRows())
        {
            if (fila < 0)
                continue;
            var valor = viewUsuarios.GetRowCellValue(fila, "IdUsuario");
            if (valor is null || valor == DBNull.Value)
                continue;
            var id = Convert.ToInt32(valor, CultureInfo.InvariantCulture);
            var usuario = _todos.Find(u => u.IdUsuario == id);
            if (usuario is not null)
                elegidos.Add(Elegido(usuario));
        }

        // Nothing usable is selected, so the operator is told how to select rows and nothing is
        // planned.
        if (elegidos.Count == 0)
        {
            XtraMessageBox.Show(this, "Marque con la casilla de la izquierda a los usuarios (o use «Seleccionar todos»).", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // A bulk change has no single user to refocus afterwards.
        Aplicar(elegidos, marcar, null);
    }

    private static MeserosPorTienda.UsuarioElegido Elegido(UsuarioMesero u)
    {
        // A blank Nombre falls back to the login name, so messages still name the user.
        var nombre = string.IsNullOrWhiteSpace(u.Nombre) ? u.Usuario : u.Nombre;
        return new MeserosPorTienda.UsuarioElegido(u.IdUsuario, nombre, u.EsMesero, u.IdTienda, u.EnTodas);
    }

    /// <summary>Marca/quita y confirma en un solo mensaje. Si el plan lo pide, antes se pregunta a qué tienda van.</summary>
    private void Aplicar(IReadOnlyList<MeserosPorTienda.UsuarioElegido> elegidos, bool marcar, int? enfocar)
    {
        // Only the users in plan.Cambian are saved; when that list is empty, the plan's summary is
        // shown and nothing else happens.
        var plan = MeserosPorTienda.PlanearMasivo(elegidos, marcar, _conTienda);

        if (plan.Cambian.Count == 0)
        {
            XtraMessageBox.Show(this, plan.Resumen(null), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        int? idTienda = null;
        var cualesquiera = false;
        var destino = string.Empty;

        // The dialog's default store is the selector's store id, or Program.IdTienda when that is
        // above zero; the special options have a null id, so they fall back too. Cancelling the
        // dialog stops the whole action.
        if (plan.HayQuePreguntarTienda)
        {
            using var frm = new FrmTiendaParaMeseros();
            var porDefecto = TiendaElegida()?.IdTienda ?? (Program.IdTienda > 0 ? Program.IdTienda : null);
            frm.Preparar(_tiendas, porDefecto, _conTodas, plan.SinTienda.Count);
            if (frm.ShowDialog(this) != DialogResult.OK)
                return;

            idTienda = frm.IdTiendaElegida;
            cualesquiera = frm.CualquierTienda;
            destino = frm.Destino;
        }

        var confirmacion = plan.Resumen(destino);
        // The confirmation's default button is No (Button2), so pressing Enter does not apply the
        // change.
        if (XtraMessageBox.Show(
                this,
                confirmacion + Environment.NewLine + Environment.NewLine + "¿Aplicar?",
                Text,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        var ids = new List<int>();
        foreach (var cambio in plan.Cambian)
            ids.Add(cambio.IdUsuario);

        // A successful save reloads everything and refocuses the toggled user, if there is one; on
        // an exception only the error message is shown and the list is not reloaded.
        try
        {
            MeserosService.GuardarUsuariosMeseros(ids, marcar, idTienda, cualesquiera);
            Recargar(enfocar);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this, "No se aplicó ningún cambio: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void AsignarPuesto()
    {
        var sel = Sel();
        if (sel is null) return;

        // Positions are read fresh each time; with no rows the dialog is never shown.
        var puestos = MeserosService.ObtenerPuestosOperativos();
        if (puestos.Rows.Count == 0)
        {
            XtraMessageBox.Show("No hay puestos operativos activos (migración pendiente o catálogo vacío).", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The dialog is built in code and disposed by the using statement along with its child
        // controls; AcceptButton and CancelButton map Enter and Esc to Guardar and Cancelar.
        using var frm = new XtraForm
        {
            Text = "Puesto operativo — " + sel.Value.Nombre,
            ClientSize = new Size(320, 130),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var lbl = new LabelControl { Text = "Puesto (para el reparto de propinas):", Location = new Point(14, 14) };
        var lue = new LookUpEdit { Location = new Point(14, 36), Size = new Size(292, 22) };
        // Bound to the position table's IdPuesto and Nombre columns; a DBNull value shows
        // NullText, so a user without a position opens with "(sin puesto)".
        lue.Properties.DataSource = puestos;
        lue.Properties.ValueMember = "IdPuesto";
        lue.Properties.DisplayMember = "Nombre";
        lue.Properties.NullText = "(sin puesto)";
        lue.Properties.Columns.Clear();
        lue.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Puesto"));
        lue.EditValue = (object?)sel.Value.IdPuesto ?? DBNull.Value;
        var btnOk = new SimpleButton { Text = "Guardar", DialogResult = DialogResult.OK, Location = new Point(126, 82), Size = new Size(90, 30) };
        var btnCerrar = new SimpleButton { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(222, 82), Size = new Size(90, 30) };
        frm.Controls.Add(lbl);
        frm.Controls.Add(lue);
        frm.Controls.Add(btnOk);
        frm.Controls.Add(btnCerrar);
        frm.AcceptButton = btnOk;
        frm.CancelButton = btnCerrar;

        if (frm.ShowDialog(this) != DialogResult.OK)
            return;

        // No choice, or a cleared one, saves a null position.
        int? idPuesto = lue.EditValue is DBNull or null ? null : Convert.ToInt32(lue.EditValue);
        try
        {
            MeserosService.GuardarPuestoOperativo(sel.Value.IdUsuario, idPuesto);
            // Reloads and refocuses the same user, so the new position appears on that row.
            Recargar(sel.Value.IdUsuario);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Disposes the designer container when one exists, then the base form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Docked controls are laid out in reverse order of addition, so pnlTienda takes the top edge,
    /// pnlBarra and lblInfo sit below it, lblPie takes the bottom, and the grid fills what remains.
    /// The grid is read-only so that a double click reaches the toggle instead of opening an
    /// editor, and CheckBoxRowSelect provides the left-hand boxes that the bulk buttons read. Esc
    /// closes the form through CancelButton.
    /// </summary>
    private void InitializeComponent()
    {
        pnlTienda = new FlowLayoutPanel();
        lblTienda = new LabelControl();
        cboTienda = new ComboBoxEdit();
        pnlBarra = new FlowLayoutPanel();
        btnMarcar = new SimpleButton();
        btnQuitar = new SimpleButton();
        btnTodos = new SimpleButton();
        btnPuesto = new SimpleButton();
        btnCerrar = new SimpleButton();
        lblInfo = new LabelControl();
        gridUsuarios = new GridControl();
        viewUsuarios = new GridView();
        lblPie = new LabelControl();
        ((System.ComponentModel.ISupportInitialize)cboTienda.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridUsuarios).BeginInit();
        ((System.ComponentModel.ISupportInitialize)viewUsuarios).BeginInit();
        pnlTienda.SuspendLayout();
        pnlBarra.SuspendLayout();
        SuspendLayout();
        //
        // pnlTienda
        //
        pnlTienda.AutoSize = true;
        pnlTienda.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        pnlTienda.Controls.Add(lblTienda);
        pnlTienda.Controls.Add(cboTienda);
        pnlTienda.Dock = DockStyle.Top;
        pnlTienda.Location = new Point(0, 0);
        pnlTienda.Name = "pnlTienda";
        pnlTienda.Padding = new Padding(6, 6, 6, 0);
        pnlTienda.Size = new Size(720, 35);
        pnlTienda.TabIndex = 0;
        pnlTienda.WrapContents = false;
        //
        // lblTienda
        //
        lblTienda.Location = new Point(9, 14);
        lblTienda.Margin = new Padding(3, 8, 3, 3);
        lblTienda.Name = "lblTienda";
        lblTienda.Size = new Size(38, 13);
        lblTienda.TabIndex = 0;
        lblTienda.Text = "Tienda:";
        //
        // cboTienda
        //
        cboTienda.Location = new Point(53, 11);
        cboTienda.Margin = new Padding(3, 5, 3, 4);
        cboTienda.Name = "cboTienda";
        cboTienda.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        cboTienda.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        cboTienda.Size = new Size(280, 20);
        cboTienda.TabIndex = 1;
        cboTienda.SelectedIndexChanged += cboTienda_SelectedIndexChanged;
        //
        // pnlBarra
        //
        pnlBarra.AutoSize = true;
        pnlBarra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        pnlBarra.Controls.Add(btnTodos);
        pnlBarra.Controls.Add(btnMarcar);
        pnlBarra.Controls.Add(btnQuitar);
        pnlBarra.Controls.Add(btnPuesto);
        pnlBarra.Controls.Add(btnCerrar);
        pnlBarra.Dock = DockStyle.Top;
        pnlBarra.Location = new Point(0, 35);
        pnlBarra.Name = "pnlBarra";
        pnlBarra.Padding = new Padding(6, 2, 6, 2);
        pnlBarra.Size = new Size(720, 44);
        pnlBarra.TabIndex = 1;
        //
        // btnTodos
        //
        btnTodos.Location = new Point(9, 5);
        btnTodos.Name = "btnTodos";
        btnTodos.Size = new Size(140, 34);
        btnTodos.TabIndex = 0;
        btnTodos.Text = "Seleccionar todos";
        btnTodos.Click += btnTodos_Click;
        //
        // btnMarcar
        //
        btnMarcar.Location = new Point(155, 5);
        btnMarcar.Name = "btnMarcar";
        btnMarcar.Size = new Size(170, 34);
        btnMarcar.TabIndex = 1;
        btnMarcar.Text = "Marcar como meseros";
        btnMarcar.Click += btnMarcar_Click;
        //
        // btnQuitar
        //
        btnQuitar.Location = new Point(331, 5);
        btnQuitar.Name = "btnQuitar";
        btnQuitar.Size = new Size(150, 34);
        btnQuitar.TabIndex = 2;
        btnQuitar.Text = "Quitar de meseros";
        btnQuitar.Click += btnQuitar_Click;
        //
        // btnPuesto
        //
        btnPuesto.Location = new Point(487, 5);
        btnPuesto.Name = "btnPuesto";
        btnPuesto.Size = new Size(140, 34);
        btnPuesto.TabIndex = 3;
        btnPuesto.Text = "Asignar puesto";
        btnPuesto.Click += btnPuesto_Click;
        //
        // btnCerrar
        //
        btnCerrar.DialogResult = DialogResult.Cancel;
        btnCerrar.Location = new Point(633, 5);
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new Size(100, 34);
        btnCerrar.TabIndex = 4;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += btnCerrar_Click;
        //
        // lblInfo
        //
        lblInfo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblInfo.Appearance.Options.UseTextOptions = true;
        lblInfo.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblInfo.Dock = DockStyle.Top;
        lblInfo.Location = new Point(0, 79);
        lblInfo.Name = "lblInfo";
        lblInfo.Padding = new Padding(12, 4, 12, 6);
        lblInfo.Size = new Size(720, 36);
        lblInfo.TabIndex = 2;
        lblInfo.Text = "Un mesero es un Usuario con EsMesero. Entra al piso con su usuario y contraseña (o su huella): el mismo login del sistema. Marque con la casilla a los usuarios y use «Marcar como meseros» o «Quitar de meseros»; doble clic cambia solo el renglón.";
        //
        // gridUsuarios
        //
        gridUsuarios.Dock = DockStyle.Fill;
        gridUsuarios.Location = new Point(0, 115);
        gridUsuarios.MainView = viewUsuarios;
        gridUsuarios.Name = "gridUsuarios";
        gridUsuarios.Size = new Size(720, 303);
        gridUsuarios.TabIndex = 3;
        gridUsuarios.ViewCollection.AddRange(new BaseView[] { viewUsuarios });
        //
        // viewUsuarios
        //
        viewUsuarios.GridControl = gridUsuarios;
        viewUsuarios.Name = "viewUsuarios";
        viewUsuarios.OptionsBehavior.Editable = false;
        viewUsuarios.OptionsSelection.MultiSelect = true;
        viewUsuarios.OptionsSelection.MultiSelectMode = GridMultiSelectMode.CheckBoxRowSelect;
        viewUsuarios.OptionsView.ShowGroupPanel = false;
        viewUsuarios.DoubleClick += viewUsuarios_DoubleClick;
        //
        // lblPie
        //
        lblPie.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblPie.Appearance.Options.UseTextOptions = true;
        lblPie.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblPie.Dock = DockStyle.Bottom;
        lblPie.Location = new Point(0, 418);
        lblPie.Name = "lblPie";
        lblPie.Padding = new Padding(12, 6, 12, 8);
        lblPie.Size = new Size(720, 42);
        lblPie.TabIndex = 4;
        lblPie.Text = "Los usuarios de la tienda elegida.";
        //
        // FrmMeserosUsuarios
        //
        CancelButton = btnCerrar;
        ClientSize = new Size(800, 480);
        Controls.Add(gridUsuarios);
        Controls.Add(lblPie);
        Controls.Add(lblInfo);
        Controls.Add(pnlBarra);
        Controls.Add(pnlTienda);
        MinimumSize = new Size(520, 360);
        Name = "FrmMeserosUsuarios";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Meseros — desde Usuarios";
        Load += FrmMeserosUsuarios_Load;
        ((System.ComponentModel.ISupportInitialize)cboTienda.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridUsuarios).EndInit();
        ((System.ComponentModel.ISupportInitialize)viewUsuarios).EndInit();
        pnlTienda.ResumeLayout(false);
        pnlTienda.PerformLayout();
        pnlBarra.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
