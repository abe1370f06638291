/*
 * Loads each article's SAT unit-key situation from ClaveUnidadSatService, shows it in the grid,
 * and lets an authorized operator write the unit's key into the selected articles as one batch or
 * revert the last batch. Cargar fills _filas and sets _leido. Pintar, the summary counts, the row
 * colors and Aplicar all work from that in-memory list, so the checkboxes only repaint it without
 * querying again. Aplicar and Deshacer do nothing until a load has succeeded, and both call Cargar
 * again after a successful write so the grid shows what is stored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Diagnostico;
using IxriZo.Fiscal;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.Articulos;

/// <summary>
/// Asiste la adopción de las claves SAT por unidad en el catálogo de artículos.
///
/// Hay artículos sin clave propia y artículos que traen el default H87 (pieza) aunque su
/// unidad sea otra. Esta pantalla detecta esos casos y, previa confirmación del operador,
/// copia la clave que define la unidad.
///
/// NO decide nada por su cuenta.
/// </summary>
public sealed partial class FrmClaveUnidadSat : XtraForm
{
    /// <summary>
    /// Used as the window caption by the designer code and as the caption of the "nothing to
    /// update" message.
    /// </summary>
    private const string Titulo = "Claves SAT por unidad";

    /// <summary>
    /// Created on first use through Servicio, so the service is not built until the form first
    /// needs data.
    /// </summary>
    private ClaveUnidadSatService? _servicio;
    private ClaveUnidadSatService Servicio => _servicio ??= new();

    /// <summary>
    /// Replaced as a whole on every successful load and emptied when a load fails, so it never
    /// mixes rows from two reads.
    /// </summary>
    private List<ClaveUnidadSatService.Fila> _filas = new();
    /// <summary>
    /// True only after Analizar and the painting that follows it succeed. It gates Pintar, Aplicar
    /// and the Aplicar button.
    /// </summary>
    private bool _leido;

    public FrmClaveUnidadSat()
    {
        InitializeComponent();
        // Runs after InitializeComponent because it touches btnAplicar. With _leido still false,
        // it leaves Aplicar disabled until the first load.
        ConfigurarUi();
    }

    // ----------------------------------------------------------------------
    // Interfaz
    // ----------------------------------------------------------------------
    private void ConfigurarUi()
    {
        TemaTouch.AccionPrincipal(btnAplicar);
        HabilitarAcciones();
    }

    private void FrmClaveUnidadSat_Load(object? sender, EventArgs e) => Cargar();

    /// <summary>
    /// Both checkboxes share this handler and only rebuild the grid from _filas; they never query
    /// the catalog.
    /// </summary>
    private void chkOpcion_CheckedChanged(object? sender, EventArgs e) => Pintar();

    private void btnActualizar_Click(object? sender, EventArgs e) => Cargar();

    private void btnAplicar_Click(object? sender, EventArgs e) => Aplicar();

    private void btnDeshacer_Click(object? sender, EventArgs e) => Deshacer();

    private void btnCerrar_Click(object? sender, EventArgs e) => Close();

    private void HabilitarAcciones()
    {
        // Only Aplicar depends on a successful read. Deshacer stays enabled and checks its own
        // conditions.
        btnAplicar.Enabled = _leido;
    }

    // ----------------------------------------------------------------------
    // Datos
    // ----------------------------------------------------------------------
    private void Cargar()
    {
        try
        {
            Cursor = Cursors.WaitCursor;

            // _leido is set before the notice and the grid are painted. If either of them throws,
            // the catch below turns it back to false.
            _filas = Servicio.Analizar();
            _leido = true;

            MostrarUnidadesSinClave();
            Pintar();
        }
        catch (Exception ex)
        {
            // Any failure, whether in Analizar, UnidadesSinClave or Pintar, clears the list and
            // the grid, so nothing stale can be applied.
            _leido = false;
            _filas = new();
            grid.DataSource = null;

            lblResumen.Text = "No se pudo consultar el catálogo de artículos. Presione «Actualizar» para intentarlo de nuevo.";
            lblResumen.Appearance.ForeColor = ColorSemantico.Neutro;
            lblInfo.Text = "Nada por aplicar mientras el catálogo no se pueda leer.";

            ErroresUi.Mostrar(this, nameof(FrmClaveUnidadSat) + "." + nameof(Cargar),
                "No se pudo leer el catálogo de artículos y unidades.",
                ex);
        }
        finally
        {
            Cursor = Cursors.Default;
            // Runs on success and on failure, so the Aplicar button always matches the final value
            // of _leido.
            HabilitarAcciones();
        }
    }

    /// <summary>
    /// Una unidad sin clave SAT deja a sus artículos sin de dónde heredarla. Se muestra siempre,
    /// aunque no haya artículos que cambiar; esas unidades se capturan en Catálogos → Unidades.
    /// </summary>
    private void MostrarUnidadesSinClave()
    {
        DataTable unidades = Servicio.UnidadesSinClave();

        // A result without a "Unidad" column is reported as a failed check rather than as "all
        // units have a key".
        if (!unidades.Columns.Contains("Unidad"))
        {
            lblAviso.Text = "No se pudo revisar si a alguna unidad de medida le falta su clave del SAT. Presione «Actualizar» para intentarlo de nuevo.";
            lblAviso.Appearance.ForeColor = ColorSemantico.Neutro;
            return;
        }

        if (unidades.Rows.Count == 0)
        {
            lblAviso.Text = "Todas las unidades de medida tienen su clave del SAT.";
            lblAviso.Appearance.ForeColor = System.Drawing.Color.Empty;
            return;
        }

        // Only the first six unit names are listed. With 8 units, the text shows six names
        // followed by "…", while the count still says 8.
        List<string> nombres = unidades.Rows.Cast<DataRow>()
            .Take(6)
            .Select(r => r["Unidad"]?.ToString() ?? "?")
            .ToList();

        // Adds up each unit's article count and treats DBNull as 0. For example, counts 3, DBNull
        // and 5 give 8.
        int articulos = unidades.Rows.Cast<DataRow>()
            .Sum(r => r["Articulos"] is DBNull
                ? 0
                : Convert.ToInt32(r["Articulos"]));

        string lista = string.Join(", ", nombres) + (unidades.Rows.Count > nombres.Count ? "…" : "");

        lblAviso.Text = $"Faltan claves del SAT en {unidades.Rows.Count} unidad(es) — {lista} — que entre todas tienen {articulos} artículo(s). "
                      + "Captúrelas en Catálogos → Unidades; mientras estén vacías, "
                      + "esos artículos no tienen de dónde heredar.";
        lblAviso.Appearance.ForeColor = ColorSemantico.Malo;
    }

    private void Pintar()
    {
        // Before a successful load there is nothing to paint, and the grid keeps whatever it had.
        if (!_leido) return;

        bool incluirH87 = chkIncluirH87.Checked;

        // Column names must match the FieldName of the designer's grid columns. IdArticulo has no
        // grid column, so it travels in the row without being shown.
        DataTable tabla = new();
        tabla.Columns.Add("IdArticulo", typeof(int));
        tabla.Columns.Add("Clave", typeof(string));
        tabla.Columns.Add("Artículo", typeof(string));
        tabla.Columns.Add("Unidad", typeof(string));
        tabla.Columns.Add("Clave del artículo", typeof(string));
        tabla.Columns.Add("Clave de la unidad", typeof(string));
        tabla.Columns.Add("Se timbra hoy", typeof(string));
        tabla.Columns.Add("Quedaría", typeof(string));
        tabla.Columns.Add("Situación", typeof(string));

        foreach (ClaveUnidadSatService.Fila f in _filas)
        {
            // The H87 checkbox changes which cases count as changeable, both for this filter and
            // for the "Quedaría" value.
            bool cambiaria = ClaveUnidadSat.EsAdoptable(f.Caso, incluirH87);

            if (chkSoloPendientes.Checked && !cambiaria) continue;

            // Lo que el timbrado usa AHORA (regla de fallback) y lo que quedaría de aplicar.
            string seTimbraHoy = ClaveUnidadSat.Resolver(f.ClaveArticulo, f.ClaveUnidad);
            // The unit key is used only when the row would change. Otherwise "Quedaría" repeats
            // what is used today, so the two columns differ only on rows that would be written.
            string quedaria = cambiaria ? f.ClaveUnidad! : seTimbraHoy;

            // The values go in the same positional order as the columns declared above.
            tabla.Rows.Add(
                f.IdArticulo,
                f.Clave,
                f.Nombre,
                f.Unidad,
                f.ClaveArticulo,
                f.ClaveUnidad,
                seTimbraHoy,
                quedaria,
                Describir(f.Caso));
        }

        grid.DataSource = tabla;
        view.BestFitColumns();

        // The counts cover every loaded row, not only the rows visible under "Ver solo los que
        // cambiarían". Only pendientes depends on the H87 checkbox.
        int pendientes = _filas.Count(f => ClaveUnidadSat.EsAdoptable(f.Caso, incluirH87));
        int sinPropia = _filas.Count(f => f.Caso == ClaveUnidadCaso.Adoptable);
        int conH87 = _filas.Count(f => f.Caso == ClaveUnidadCaso.DefaultH87);
        int conPropia = _filas.Count(f => f.Caso == ClaveUnidadCaso.Divergente);
        int enConflicto = _filas.Count(f => f.Caso == ClaveUnidadCaso.SinDato);

        // Rows in the Igual case appear in no bucket, so the buckets can add up to less than the
        // total.
        lblResumen.Text =
            $"{_filas.Count} artículo(s).  "
            + $"Sin clave propia: {sinPropia}.  "
            + $"Con H87 y unidad distinta: {conH87}.  "
            + $"Con clave propia distinta a su unidad (NO se tocan): {conPropia}.  "
            + $"Sin unidad o unidad sin clave: {enConflicto}.";

        lblResumen.Appearance.ForeColor = System.Drawing.Color.Empty;
        lblInfo.Text = pendientes == 0
            ? "Nada por aplicar con las opciones actuales."
            : $"Se escribirían {pendientes} artículo(s).";
    }

    /// <summary>
    /// Igual and each named case get their own text. SinDato and any other value fall to the last
    /// text. view_RowStyle colors rows by the start of these strings, so changing the wording
    /// changes the coloring.
    /// </summary>
    private static string Describir(ClaveUnidadCaso caso) => caso switch
    {
        ClaveUnidadCaso.Adoptable => "Sin clave: adopta la de su unidad",
        ClaveUnidadCaso.DefaultH87 => "Dice H87 (default) y su unidad dice otra",
        ClaveUnidadCaso.Divergente => "Clave propia distinta: no se toca",
        ClaveUnidadCaso.Igual => "Ya coincide con su unidad",
        _ => "Sin unidad o unidad sin clave",
    };

    private void view_RowStyle(object? sender, RowStyleEventArgs e)
    {
        // Negative handles are not data rows, so they have no "Situación" cell to read.
        if (e.RowHandle < 0) return;

        string? situacion = view.GetRowCellValue(e.RowHandle, "Situación")?.ToString();
        if (situacion == null) return;

        // The prefix matches Describir's text for Divergente. Rows matching neither prefix keep
        // the default color.
        if (situacion.StartsWith("Clave propia", StringComparison.Ordinal))
        {
            // Clave propia distinta → no se toca.
            e.Appearance.ForeColor = ColorSemantico.Malo;
            return;
        }

        if (situacion.StartsWith("Dice H87", StringComparison.Ordinal))
        {
            e.Appearance.ForeColor = ColorSemantico.Alerta;
        }
    }

    // ----------------------------------------------------------------------
    // Acciones
    // ----------------------------------------------------------------------
    private void Aplicar()
    {
        if (!_leido) return;

        // The permission check comes before the list is built and before any confirmation is
        // shown.
        if (!RoleGuard.RequirePermissionOSupervisor(this, "FUNC_ART_EDITAR", "Adoptar claves SAT de la unidad"))
        {
            return;
        }

        bool incluirH87 = chkIncluirH87.Checked;

        // Recomputed from all loaded rows under the current H87 option. It does not depend on
        // which rows the grid is showing.
        List<ClaveUnidadSatService.Fila> aplicables = _filas
            .Where(f => ClaveUnidadSat.EsAdoptable(f.Caso, incluirH87))
            .ToList();

        if (aplicables.Count == 0)
        {
            XtraMessageBox.Show(this, "No hay artículos por actualizar con las opciones actuales.", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        int deH87 = aplicables.Count(f => f.Caso == ClaveUnidadCaso.DefaultH87);

        string avisoH87 = deH87 == 0
            ? string.Empty
            : $"\n\nDe esos, {deH87} hoy dicen H87 y pasarán a la clave de su unidad. Si alguno es realmente "
              + "por pieza y lo que está mal es su unidad, corrija la unidad ANTES de aplicar.";

        DialogResult conf = XtraMessageBox.Show(this,
            $"Se va a escribir la clave del SAT de su unidad en {aplicables.Count} artículo(s).{avisoH87}"
            + "\n\nQueda registrado y se puede deshacer con «Deshacer último lote». ¿Continuar?",
            "Aplicar", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

        if (conf != DialogResult.Yes) return;

        try
        {
            Cursor = Cursors.WaitCursor;

            // Escritos counts the articles written and Omitidos counts those skipped because their
            // key changed after loading. Lote identifies the batch that Deshacer can revert.
            ClaveUnidadSatService.Resultado resultado = Servicio.Aplicar(aplicables);

            string aviso = resultado.Omitidos > 0
                ? $"\n\n{resultado.Omitidos} no se tocaron porque su clave cambió desde que se cargó esta lista "
                  + "(otra caja los modificó). Presione «Actualizar» para verlos."
                : string.Empty;

            XtraMessageBox.Show(this,
                $"Listo: {resultado.Escritos} artículo(s) actualizados.{aviso}\n\nLote: {resultado.Lote}",
                "Aplicar", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Reloads so the grid and the counts reflect the stored keys and skipped rows become
            // visible. This is not done on failure.
            Cargar();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, nameof(FrmClaveUnidadSat) + "." + nameof(Aplicar),
                "No se aplicó nada: ningún artículo cambió de clave.", ex,
                $"Artículos={aplicables.Count}");
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private void Deshacer()
    {
        // Unlike Aplicar, this does not require a loaded list; it only needs the permission and an
        // existing batch.
        if (!RoleGuard.RequirePermissionOSupervisor(this, "FUNC_ART_EDITAR", "Deshacer adopción de claves SAT"))
        {
            return;
        }

        (string lote, DateTime fecha, int escritos)? ultimo;
        // Reading the last batch is handled separately, so a failure here ends before any
        // confirmation or write.
        try
        {
            ultimo = Servicio.UltimoLote();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, nameof(FrmClaveUnidadSat) + ".UltimoLote",
                "No se pudo consultar cuál fue el último lote aplicado.", ex);
            return;
        }

        // A null result means there is no applied batch to revert.
        if (ultimo == null)
        {
            XtraMessageBox.Show(this, "No hay ningún lote aplicado para deshacer.", "Deshacer",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        DialogResult conf = XtraMessageBox.Show(this,
            $"Se va a revertir el lote del {ultimo.Value.fecha:dd/MM/yyyy HH:mm} "
            + $"({ultimo.Value.escritos} artículo(s)), devolviéndolos a la clave que tenían antes.\n\n"
            + "Los que alguien haya corregido a mano después NO se tocan. ¿Continuar?",
            "Deshacer último lote", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

        if (conf != DialogResult.Yes) return;

        try
        {
            Cursor = Cursors.WaitCursor;

            // Omitidos counts articles left as they were because they no longer held the key the
            // batch had written.
            ClaveUnidadSatService.Resultado resultado = Servicio.Deshacer(ultimo.Value.lote);

            string aviso = resultado.Omitidos > 0
                ? $"\n\n{resultado.Omitidos} se dejaron como estaban porque ya no tenían la clave que puso el lote."
                : string.Empty;

            XtraMessageBox.Show(this,
                $"Revertidos {resultado.Escritos} artículo(s).{aviso}",
                "Deshacer", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Reloads after the revert so the grid shows the restored keys.
            Cargar();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, nameof(FrmClaveUnidadSat) + "." + nameof(Deshacer),
                "No se revirtió nada: ningún artículo cambió de clave.", ex,
                "Lote=" + ultimo.Value.lote);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }
}
