using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using SortOrder = System.Windows.Forms.SortOrder;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.BandedGrid;
using DevExpress.XtraGrid.Views.BandedGrid.ViewInfo;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using IxriZo.Consultas;
using IxriZo.Core.Vistas;
using IxriZo.Security;
using IxriZo.Sincronizacion;

namespace IxriZo.Helpers;

/// <summary>
/// Las columnas de las rejillas: el doble clic sobre un encabezado abre el
/// diálogo para ocultar, mover y renombrar columnas. Los encabezados
/// renombrados se publican para todos los usuarios y cada rejilla enganchada
/// aplica los publicados al cargar sus datos.
/// </summary>
public static class ColumnasRejilla
{
    internal const string PieConBarra = "Lo que se cambie aquí se conserva al presionar Guardar Vista.";
    internal const string PieSinBarra = "Lo que se oculte o se mueva aquí dura mientras la ventana esté abierta.";
    internal const string PieArbol = "En esta lista los encabezados no se renombran.";

    /// <summary>
    /// Rejillas que no se enganchan, por tipo de ventana y nombre de vista, con el motivo.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> Excepciones =
        new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["IxriZo.Consultas.FrmDocumentoVista.gvEncabezado"] =
            "tabla clave-valor del encabezado del documento: sus columnas no tienen título que enseñar",
    };

    /// <summary>Muestra el diálogo de columnas (reemplazable en pruebas).</summary>
    internal static Func<FrmColumnasVista, IWin32Window?, DialogResult> Mostrar =
        (frm, owner) => frm.ShowDialog(owner);

    private static readonly ConditionalWeakTable<object, Enganche> _enganchadas = new();
    private static readonly ConditionalWeakTable<Control, UltimoPrimerClic> _primerClic = new();
    private static readonly ConditionalWeakTable<object, Dictionary<string, string?>> _pendientes = new();

    /// <summary>Lee el paquete de vistas publicadas de una clave (reemplazable en pruebas).</summary>
    internal static Func<Form, string, PaqueteVista> LectorPaquete =
        (form, clave) => new VistasPublicadasService().Leer(clave, Program.UsuarioActual?.IdUsuario ?? 0);

    private static readonly ConcurrentDictionary<string, PaqueteVista> _leidos = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, byte> _leyendo = new(StringComparer.Ordinal);

    internal static Func<bool> TienePermisoVistas = () => RoleGuard.HasPermission("FUNC_CFG_VISTAS");

    internal static Func<bool> EnModoLocal = () => ConexionRouter.EnModoLocal;

    // ------------------------------------------------------------------
    // Diálogo de columnas
    // ------------------------------------------------------------------

    /// <summary>
    /// Diálogo de columnas de la rejilla señalada. Aplica lo elegido y, si se
    /// renombraron encabezados, los deja pendientes y los publica cuando la
    /// rejilla no administra su propio layout.
    /// </summary>
    /// <param name="rejilla">La rejilla (GridView o TreeList).</param>
    /// <param name="owner">Ventana que queda al frente del diálogo.</param>
    public static void Abrir(object? rejilla, IWin32Window? owner)
    {
        if (rejilla is null) return;
        var columnas = ColumnasRejillaAdaptador.Leer(rejilla);
        if (columnas.Count == 0) return;

        var permiso = TienePermisoVistas();
        var lineaBase = !EnModoLocal();
        // En un árbol los encabezados no se renombran.
        bool soloEstaVentana = rejilla is TreeList;
        // Renaming is enabled only with permission, a connection to the central server and a grid
        // that is not a tree.
        var estado = new ColumnasEdicion(columnas, permiso && lineaBase && !soloEstaVentana);

        var ventana = ControlDe(rejilla)?.FindForm();
        bool adminVistas = ConsultaVistasLayoutHelper.Administra(rejilla);
        string pie = soloEstaVentana ? PieArbol
            : !permiso ? "Renombrar encabezados requiere el permiso de vistas (FUNC_CFG_VISTAS)."
            : !lineaBase ? "Sin conexión con la central no se publica para todos."
            : adminVistas ? PieConBarra : PieSinBarra;

        // Los encabezados con que llega la ventana. Contra estos se mira al cerrar:
        // solo se publica lo que de verdad cambió.
        var encabezadosAlIr = new Dictionary<string, string>(StringComparer.Ordinal);
        // TryAdd keeps the first header when two columns share a field, so duplicates do not
        // throw.
        foreach (var c in columnas) encabezadosAlIr.TryAdd(c.Campo, c.Encabezado);

        using (FrmColumnasVista frm = new())
        {
            frm.Cargar(
                estado,
                ventana?.Text,
                pie);

            if (Mostrar(frm, owner ?? ventana) != DialogResult.OK) return;

            ColumnasRejillaAdaptador.Aplicar(rejilla, estado.Columnas);

            var publicar = new Dictionary<string, string?>(StringComparer.Ordinal);
            foreach (var c in estado.Columnas)
            {
                // Columns not present when the dialog opened are never published.
                if (!encabezadosAlIr.TryGetValue(c.Campo, out var antes)) continue;
                if (string.Equals(antes, c.Encabezado, StringComparison.Ordinal)) continue;
                // Volver al nombre original quita el encabezado publicado.
                bool deFabrica = string.Equals(c.Encabezado, c.NombreOriginal, StringComparison.Ordinal);
                // A null value means delete: returning to the factory name removes the published
                // header instead of publishing the original text.
                publicar[c.Campo] = deFabrica ? null : c.Encabezado;
            }
            if (publicar.Count == 0) return;

            var pendientes = _pendientes.GetOrCreateValue(rejilla);
            // Renames pile up per grid; a later rename of the same field replaces the earlier one
            // until they are published or cleared.
            foreach (var (campo, encabezado) in publicar) pendientes[campo] = encabezado;

            // Una rejilla que administra su propio layout los guarda con Guardar Vista.
            if (!adminVistas && ventana is not null) PublicarAhora(ventana, rejilla);
        }
    }

    /// <summary>
    /// Los cambios de encabezado de esta rejilla que todavía no se guardaron;
    /// vacío cuando no hay ninguno.
    /// </summary>
    internal static IReadOnlyDictionary<string, string?> Pendientes(object? rejilla) =>
        _pendientes.TryGetValue(rejilla, out var p) ? p : new Dictionary<string, string?>();

    /// <summary>Olvida los nombres pendientes de una rejilla.</summary>
    internal static void LimpiarPendientes(object? rejilla)
    {
        if (_pendientes.TryGetValue(rejilla, out var p)) p.Clear();
    }

    /// <summary>
    /// Los encabezados publicados con los pendientes de esta rejilla encima:
    /// un pendiente nulo quita el publicado de ese campo.
    /// </summary>
    internal static IReadOnlyDictionary<string, string?>? ConPendientes(
        object? rejilla, IReadOnlyDictionary<string, string?>? publicados)
    {
        var pendientes = Pendientes(rejilla);
        if (pendientes.Count == 0) return publicados;

        var resultado = publicados is null
            ? new Dictionary<string, string?>(StringComparer.Ordinal)
            : publicados.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        foreach (var (campo, encabezado) in pendientes)
        {
            if (encabezado is null) resultado.Remove(campo);
            else resultado[campo] = encabezado;
        }
        return resultado;
    }

    /// <summary>
    /// Registra las columnas de la rejilla en el censo y le aplica los
    /// encabezados publicados; la primera lectura de cada clave va en segundo
    /// plano y se aplica en el hilo de la rejilla.
    /// </summary>
    private static void AplicarPublicados(GridView gv)
    {
        try
        {
            // Grids whose layout is managed by ConsultaVistasLayoutHelper apply headers through
            // their own views and are skipped here.
            if (Program.UsuarioActual is null || gv.Columns.Count == 0
                || ConsultaVistasLayoutHelper.Administra(gv)) return;

            var form = gv.GridControl?.FindForm();
            if (form is null) return;

            string clave = ClaveVista.DeRejilla(form.GetType().Name, NombreDeRejilla(form, gv));
            // Only columns shown in the customization form are counted, with their original header
            // rather than the current one.
            var censo = gv.Columns.Cast<GridColumn>()
                .Where(c => c.OptionsColumn.ShowInCustomizationForm)
                .Select(c => (ColumnasRejillaAdaptador.CampoDe(c),
                              ColumnasRejillaAdaptador.EncabezadoOriginal(c),
                              c.ColumnType?.Name ?? ""))
                .ToList();
            CensoVistas.Encolar(clave, form.Text, censo);

            if (_leidos.TryGetValue(clave, out var paquete))
            {
                Aplicar(gv, clave, paquete);
                return;
            }
            // Only one background read per key at a time; a grid that arrives during the read
            // returns here and gets nothing from this read, and picks up the cached package the
            // next time its data loads.
            if (!_leyendo.TryAdd(clave, 0)) return;

            Task.Run(() =>
            {
                PaqueteVista leido;
                try
                {
                    leido = LectorPaquete(form, clave);
                }
                catch (Exception ex)
                {
                    AppLogger.Debug($"[ColumnasRejilla] {clave}: {ex.Message}");
                    // A failed read is cached as an empty package, so that key is not read again
                    // until OlvidarTodo clears the cache.
                    leido = PaqueteVista.Vacio;
                }
                // The cache is filled before the key leaves _leyendo, so a concurrent caller finds
                // either the read in progress or the result, never neither.
                _leidos[clave] = leido;
                _leyendo.TryRemove(clave, out _);

                var control = gv.GridControl;
                // The grid may have closed while the read ran; BeginInvoke needs a live handle, so
                // in that case the result is only cached.
                if (control is null || control.IsDisposed || !control.IsHandleCreated) return;
                try
                {
                    control.BeginInvoke(new Action(() => Aplicar(gv, clave, leido)));
                }
                catch { }
            });
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[ColumnasRejilla] encabezados publicados: {ex.Message}");
        }
    }

    private static void Aplicar(GridView gv, string clave, PaqueteVista paquete)
    {
        try
        {
            // Pending renames go on top of the published ones, so a rename not yet saved is not
            // overwritten when the data reloads.
            var encabezados = ConPendientes(gv, paquete.EncabezadosDe(clave));
            if (encabezados is null || encabezados.Count == 0) return;
            ConsultaVistasLayoutHelper.AplicarSobreRejilla(gv, null, encabezados, false, false);
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[ColumnasRejilla] {clave}: {ex.Message}");
        }
    }

    /// <summary>
    /// Vuelve a aplicar los encabezados publicados después de que la rejilla
    /// rehace sus columnas.
    /// </summary>
    private static void PostearPublicados(GridView gv)
    {
        var control = gv.GridControl;
        if (control is not null && control.IsHandleCreated && !control.IsDisposed)
        {
            try
            {
                // Deferred so the grid finishes rebuilding its columns after the data source
                // change before the headers are applied; without a handle it is applied at once.
                control.BeginInvoke(new Action(() => AplicarPublicados(gv)));
            }
            catch { }
        }
        else
        {
            AplicarPublicados(gv);
        }
    }

    /// <summary>Olvida los paquetes leídos para que la próxima apertura los relea.</summary>
    internal static void OlvidarPublicados(Form form) => OlvidarTodo();

    /// <summary>Olvida todos los paquetes leídos.</summary>
    internal static void OlvidarTodo()
    {
        _leidos.Clear();
    }

    /// <summary>
    /// Publica para todos los usuarios los renombrados pendientes de esta
    /// rejilla. Requiere el permiso de vistas.
    /// </summary>
    private static void PublicarAhora(Form ventana, object rejilla)
    {
        var pend = Pendientes(rejilla);
        if (pend.Count == 0) return;
        // Asked again at publish time even though the dialog checked it, in case the user lacks it
        // or it changed.
        if (!RoleGuard.RequirePermissionEstricto(ventana, "FUNC_CFG_VISTAS",
            "Renombrar encabezados para todos los usuarios")) return;
        try
        {
            string clave = ClaveVista.DeRejilla(ventana.GetType().Name, NombreDeRejilla(ventana, rejilla));
            new VistasPublicadasService().Publicar(
                [(clave, null, pend.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal))],
                Program.UsuarioActual?.IdUsuario ?? 0,
                Program.IdCaja);
            LimpiarPendientes(rejilla);
            // After publishing, the cache is emptied so the next load reads the new headers from
            // the service.
            OlvidarPublicados(ventana);
        }
        catch (Exception ex)
        {
            ConsultaVistasLayoutHelper.AvisarFalla?.Invoke(ventana,
                "No se pudieron guardar los encabezados para todos los usuarios. " +
                "Se ven así en esta ventana mientras esté abierta.", ex);
        }
    }

    /// <summary>Engancha las rejillas y árboles contenidos en el control.</summary>
    public static void Asegurar(Control raiz)
    {
        if (raiz is null || raiz.IsDisposed) return;

        foreach (Control c in raiz.Controls)
        {
            if (c is GridControl gc)
                foreach (var gv in VistasDe(gc)) Enganchar(gv);
            else if (c is TreeList tl)
                Enganchar(tl);
            else if (c.HasChildren)
                Asegurar(c);
        }
    }

    private static IEnumerable<GridView> VistasDe(GridControl gc)
    {
        var vistas = new HashSet<GridView>();
        // A HashSet keeps the main view from being hooked twice when it also appears in Views.
        if (gc.MainView is GridView principal) vistas.Add(principal);
        try
        {
            foreach (var item in gc.Views)
                if (item is BaseView bv && bv is GridView gv) vistas.Add(gv);
        }
        catch { }
        return vistas;
    }

    private static string? Llave(Control? control, string? nombreVista) =>
        control?.FindForm()?.GetType().FullName + "." + nombreVista;

    private static void Enganchar(GridView gv)
    {
        // The key is the form's full type name, a dot and the view name, as in the Excepciones
        // entries.
        if (Excepciones.ContainsKey(Llave(gv.GridControl, gv.Name) ?? "")) return;
        // Sin encabezados no hay dónde hacer el doble clic.
        if (!gv.OptionsView.ShowColumnHeaders) gv.OptionsView.ShowColumnHeaders = true;

        // Asegurar can run many times on the same form; the table makes hooking happen only once
        // per view.
        if (_enganchadas.TryGetValue(gv, out _)) return;

        var est = new Enganche();
        _enganchadas.Add(gv, est);

        gv.MouseDown += (_, e) => AlPresionar(gv, est, e);

        if (gv.GridControl is not null) ColumnasRejilla.FiltroDobleClic.Poner(gv.GridControl);

        // La rejilla rehace sus columnas al cambiar la fuente de datos: se vuelven
        // a aplicar los encabezados publicados.
        gv.DataSourceChanged += (_, _) => PostearPublicados(gv);

        AplicarPublicados(gv);
    }

    private static void Enganchar(TreeList tl)
    {
        if (Excepciones.ContainsKey(Llave(tl, tl.Name) ?? "")) return;
        if (!tl.OptionsView.ShowColumns) tl.OptionsView.ShowColumns = true;

        if (_enganchadas.TryGetValue(tl, out _)) return;

        var est = new Enganche();
        _enganchadas.Add(tl, est);
        tl.MouseDown += (_, e) => AlPresionar(tl, est, e);

        ColumnasRejilla.FiltroDobleClic.Poner(tl);
    }

    // ----- clics sobre el encabezado --------------------------------------

    private static void AlPresionar(object rejilla, Enganche est, MouseEventArgs e)
    {
        try
        {
            // Sólo el primer clic del botón izquierdo: sobre el encabezado es el
            // que ordena, y el segundo del par el que abre.
            if (e.Button != MouseButtons.Left || e.Clicks != 1) return;
            // La foto se toma ANTES de que el motor ordene
            est.OrdenAntes = EnEncabezado(rejilla, e.Location) ? CopiarOrden(rejilla) : null;

            // Se recuerda la rejilla del primer clic para que el doble clic la encuentre.
            var control = ControlDe(rejilla);
            if (control is not null)
                _primerClic.GetOrCreateValue(control).Rejilla = est.OrdenAntes is not null ? rejilla : null;
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[ColumnasRejilla] primer clic: {ex.Message}");
        }
    }

    /// <summary>
    /// En el doble clic: anula el orden del primer clic y abre las
    /// columnas en un marco diferido.
    /// </summary>
    private static bool AlDobleClic(Control control, System.Drawing.Point punto)
    {
        try
        {
            // La rejilla del primer clic de este par, o la que está bajo el punto.
            object? rejilla =
                _primerClic.TryGetValue(control, out var ultimo) && ultimo.Rejilla is not null
                && EsDobleClicEnEncabezado(ultimo.Rejilla, punto)
                    ? ultimo.Rejilla
                    : control is GridControl gc
                        ? (object?)gc.GetViewAt(punto) as GridView ?? gc.MainView as GridView
                        : control as TreeList;
            // The remembered grid is used by one double click only, whatever the outcome.
            if (ultimo is not null) ultimo.Rejilla = null;
            if (rejilla is null || !_enganchadas.TryGetValue(rejilla, out var est)) return false;

            if (!EsDobleClicEnEncabezado(rejilla, punto))
                return false;

            // Se deshace el orden que puso el primer clic.
            if (est.OrdenAntes is not null)
                RestituirOrden(rejilla, est.OrdenAntes);

            est.OrdenAntes = null;

            // The dialog opens in a deferred message so the double click finishes first; opening a
            // modal dialog inside WndProc would run it in the middle of the grid's mouse handling.
            control.BeginInvoke(new Action(() => Abrir(rejilla, null)));
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[ColumnasRejilla] doble clic: {ex.Message}");
            return false;
        }
    }

    private static Control? ControlDe(object? rejilla) =>
        rejilla is GridView gv ? gv.GridControl
        : rejilla is TreeList tl ? tl
        : null;

    /// <summary>
    /// Solo en el encabezado se abren las columnas: el cuerpo y el
    /// indicador siguen siendo navegación y no se tocan.
    /// </summary>
    private static bool EnEncabezado(object? rejilla, System.Drawing.Point punto)
    {
        switch (rejilla)
        {
            case BandedGridView bgv:
            {
                var h = bgv.CalcHitInfo(punto);
                // On a banded view a click on a band header also counts as a header click; service
                // columns never do.
                return h.HitTest == BandedGridHitTest.Column
                       && !EsColumnaDeServicio(h.Column)
                       || h.HitTest == BandedGridHitTest.Band;
            }

            case GridView gv:
            {
                var h = gv.CalcHitInfo(punto);
                return h.HitTest == GridHitTest.Column && !EsColumnaDeServicio(h.Column);
            }

            case TreeList tl:
            {
                var h = tl.CalcHitInfo(punto);
                return h.HitInfoType is HitInfoType.Column or HitInfoType.ColumnPanel;
            }

            default:
                return false;
        }
    }

    /// <summary>
    /// Las columnas de servicio de la rejilla, cuyo campo empieza con <c>DX$</c>.
    /// </summary>
    internal static bool EsColumnaDeServicio(GridColumn? c) =>
        (c?.FieldName ?? string.Empty).StartsWith("DX$", StringComparison.Ordinal);

    internal static bool EsDobleClicEnEncabezado(
        object? rejilla, System.Drawing.Point puntoCliente, int clics = 2) =>
        clics == 2 && EnEncabezado(rejilla, puntoCliente);

    internal static object? CopiarOrden(object? rejilla) => rejilla switch
    {
        GridView gv =>
            new OrdenGrid(
                gv.SortInfo.Cast<GridColumnSortInfo>()
                    .Select(s => new GridColumnSortInfo(s.Column,
                        s.SortOrder)).ToArray(),
                gv.SortInfo.GroupCount),

        TreeList tl =>
            tl.Columns.Cast<TreeListColumn>()
                .Where(c => c.SortOrder != SortOrder.None)
                .OrderBy(c => c.SortIndex)
                .Select(c => (c, c.SortOrder)).ToArray(),

        _ => null,
    };

    internal static void RestituirOrden(object? rejilla, object? copia)
    {
        switch (rejilla)
        {
            case GridView gv when copia is OrdenGrid or_:
                gv.SortInfo.ClearAndAddRange(
                    or_.Orden.Where(s => s.Column is not null
                                         && gv.Columns.Contains(s.Column)).ToArray(),
                    or_.Grupos);
                break;

            case TreeList tl when copia is (TreeListColumn, SortOrder)[] orden:
                // BeginSort/EndSort batch the changes into one sort; the finally ensures EndSort
                // runs even if setting a column throws.
                tl.BeginSort();
                try
                {
                    foreach (TreeListColumn c in tl.Columns)
                        c.SortOrder = SortOrder.None;

                    int indice = 0;
                    foreach (var (c, direccion) in orden)
                        if (tl.Columns.Contains(c))
                        {
                            c.SortOrder = direccion;
                            // Sort indexes are renumbered from zero over the surviving columns, so
                            // removed columns leave no gaps.
                            c.SortIndex = indice++;
                        }
                }
                finally { tl.EndSort(); }
                break;
        }
    }

    /// <summary>
    /// El nombre de la rejilla dentro de la ventana: el del campo que la guarda,
    /// el de la vista o el del control, y si no, su posición.
    /// </summary>
    internal static string NombreDeRejilla(Form form, object? rejilla)
    {
        var control = ControlDe(rejilla);
        foreach (object? objetivo in new[] { rejilla, control })
        {
            if (objetivo is null) continue;
            // Fields are searched up the form's class hierarchy, stopping at Form itself.
            for (var tipo = form?.GetType();
                 tipo is not null && tipo != typeof(Form);
                 tipo = tipo.BaseType)
            {
                foreach (var campo in tipo.GetFields(BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    object? valor;
                    try { valor = campo.GetValue(form); }
                    catch { continue; }
                    // Compiler-generated fields, whose names contain '<', are not used as grid
                    // names.
                    if (ReferenceEquals(valor, objetivo) && !campo.Name.Contains('<'))
                        return campo.Name;
                }
            }
        }

        if (rejilla is GridView named && !string.IsNullOrEmpty(named.Name)) return named.Name;
        if (!string.IsNullOrEmpty(control?.Name)) return control!.Name;

        // As a last resort the name is the grid's position among grids in the form, for example
        // the third grid gives "rejilla3"; it changes if grids are added before it.
        int indice = 0;
        if (form is not null)
            foreach (Control c in Todos(form))
            {
                if (c is GridControl or TreeList) indice++;
                if (ReferenceEquals(c, control)) break;
            }

        return "rejilla" + indice;
    }

    private static IEnumerable<Control> Todos(Control raiz)
    {
        foreach (Control c in raiz.Controls)
        {
            yield return c;
            // Grids and trees are counted but not searched inside, so nested controls do not
            // change the numbering.
            if (c is not GridControl and not TreeList)
                foreach (var hijo in Todos(c)) yield return hijo;
        }
    }

    // ----- la foto que se anula al repetir el gesto -----------------------

    private sealed class Enganche
    {
        public object? OrdenAntes;
    }

    private sealed class UltimoPrimerClic
    {
        public object? Rejilla;
    }

    private sealed record OrdenGrid(GridColumnSortInfo[] Orden, int Grupos);

    /// <summary>
    /// Toma el doble clic del botón izquierdo en el mensaje de la ventana del
    /// control, antes de que lo procese la rejilla.
    /// </summary>
    private sealed class FiltroDobleClic : NativeWindow
    {
        private const int WM_LBUTTONDBLCLK = 0x0203;

        /// <summary>
        /// Un filtro por control; se libera junto con el control.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, FiltroDobleClic> _puestos = new();

        private readonly Control _control;

        private FiltroDobleClic(Control control)
        {
            _control = control;
            control.HandleCreated += (_, _) =>
            {
                // HandleCreated can fire again after the handle is recreated; HandleDestroyed
                // already released the old one, so Handle is zero and the filter attaches to the
                // new window. Without this the double click would stop being caught after a handle
                // rebuild.
                if (Handle == IntPtr.Zero) AssignHandle(control.Handle);
            };
            control.HandleDestroyed += (_, _) => ReleaseHandle();
            if (control.IsHandleCreated) AssignHandle(control.Handle);
        }

        public static void Poner(Control control)
        {
            if (_puestos.TryGetValue(control, out _)) return;
            _puestos.Add(control, new FiltroDobleClic(control));
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_LBUTTONDBLCLK)
            {
                long lParam = m.LParam.ToInt64();
                // The client point is packed into lParam: low word X, high word Y. The cast to
                // short keeps the sign, so a point left of or above the client area stays negative
                // instead of becoming 65535-ish.
                var punto = new System.Drawing.Point((short)(lParam & 0xFFFF),
                                                     (short)((lParam >> 16) & 0xFFFF));
                // Returning without calling base swallows the double click, so the grid never
                // processes it as its own double click; any other message, or a double click off
                // the header, goes through normally.
                if (ColumnasRejilla.AlDobleClic(_control, punto))
                    return;
            }
            base.WndProc(ref m);
        }
    }
}
