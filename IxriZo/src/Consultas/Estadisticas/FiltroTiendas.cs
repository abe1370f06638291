using IxriZo.Core.Franquicias;
using IxriZo.Franquicias;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using SqlConnectionFactory = IxriZo.Helpers.SqlConnectionFactory;
using ColorSemantico = IxriZo.Helpers.ColorSemantico;

namespace IxriZo.Consultas.Estadisticas;

// Filtro "Tiendas" para los reportes que toman cifras de VENTA: CheckedComboBoxEdit con las tiendas del catálogo
// y la selección memorizada en la configuración.
// Catálogo = tabla de tiendas detectada por EstadisticasSchemaHelper (sólo activas si existe la columna Activo),
// acotado por FranquiciaReportGuard. La leyenda "(Todas las tiendas)" abarca el "ninguna seleccionada".
internal static class FiltroTiendas
{
    /// <summary>
    /// Config key under which the comma-separated Ids of the checked stores are saved;
    /// HabilitarMemoria reads and writes it.
    /// </summary>
    public const string KEY_SELECCION = "ESTADISTICAS_TIENDAS_SEL";

    /// <summary>
    /// Looked up by name on the form, so repeated runs reuse one notice label instead of stacking
    /// new ones.
    /// </summary>
    private const string NombreAviso = "lblAvisoFranquicia";

    // Carga el catálogo. Vacío si la BD no tiene catálogo de tiendas (TPVs monotienda).
    private static DataTable CargarCatalogo(out string ventasTiendaCol)
    {
        var t = new DataTable();
        // Set before the connection opens so the out parameter holds "" if OpenNew or Build
        // throws.
        ventasTiendaCol = "";
        using var con = SqlConnectionFactory.OpenNew();
        var s = EstadisticasSchemaHelper.Build(con);
        ventasTiendaCol = s.VentasTiendaIdCol;
        // Without a stores table the caller gets an empty catalog and shows no filter, which
        // covers single-store databases.
        if (string.IsNullOrEmpty(s.TiendasTable)) return t;
        bool conActivo = EstadisticasSchemaHelper.ColumnExists(con, s.TiendasTable, "Activo");
        // ISNULL(...,1) counts a store with a NULL Activo as active.
        string where = conActivo ? " WHERE ISNULL(t.[Activo],1)=1" : "";
        new SqlDataAdapter(
            $"SELECT t.[{s.TiendasIdCol}] AS Id, t.[{s.TiendasNombreCol}] AS Nombre " +
            $"FROM [{s.TiendasTable}] t{where} ORDER BY 2", con).Fill(t);
        // Runs after Fill so franchise users only ever see their own stores listed.
        FranquiciaReportGuard.FiltrarCatalogoTiendas(t, "Id");
        return t;
    }

    /// <summary>Agrega el filtro "Tiendas" en un panel superior. null si no hay catálogo o la venta no tiene columna de tienda.</summary>
    public static CheckedComboBoxEdit? Adjuntar(Control form)
    {
        try
        {
            var cat = CargarCatalogo(out var ventasTiendaCol);
            // Both conditions are needed: with no store column in sales a selection could not be
            // applied, and an empty catalog has nothing to pick.
            if (string.IsNullOrEmpty(ventasTiendaCol) || cat.Rows.Count == 0) return null;

            var cbo = new CheckedComboBoxEdit { Width = 340, Name = "lkpTiendasFiltro" };
            cbo.Properties.DataSource = cat;
            cbo.Properties.DisplayMember = "Nombre";
            cbo.Properties.ValueMember = "Id";
            cbo.Properties.SelectAllItemVisible = true;
            cbo.Properties.IncrementalSearch = true;
            cbo.Properties.NullText = "(Todas las tiendas)";

            var panel = new PanelControl { Dock = DockStyle.Top, Height = 40 };
            var lbl = new LabelControl
            {
                Text = "Tiendas:",
                Location = new Point(10, 12),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new Size(52, 20)
            };
            cbo.Location = new Point(66, 5);
            panel.Controls.Add(lbl);
            panel.Controls.Add(cbo);
            form.Controls.Add(panel);

            // Restoring runs after the data source is set so the saved Ids can match catalog rows.
            HabilitarMemoria(cbo);
            return cbo;
        }
        catch (Exception ex)
        {
            // Any failure leaves the report with no store filter, never with a broken form.
            IxriZo.Helpers.AppLogger.Debug($"[FiltroTiendas] adjuntar: {ex.Message}");
            return null;
        }
    }

    /// <summary>Restaura la selección memorizada y la guarda en cuanto cambia.</summary>
    public static void HabilitarMemoria(CheckedComboBoxEdit? combo)
    {
        if (combo is null) return;
        try
        {
            var cfg = new IxriZo.Configuracion.ConfigService();
            var txt = cfg.Get(KEY_SELECCION) ?? "";
            if (!string.IsNullOrWhiteSpace(txt))
            {
                // The stored text is the same comma list EditValue produces, so it can be assigned
                // back as it is.
                combo.EditValue = txt;
                combo.RefreshEditValue();
            }
        }
        catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[FiltroTiendas] cargar memoria: {ex.Message}"); }

        // Subscribed after the restore so loading the saved value doesn't write it straight back.
        combo.EditValueChanged += (_, _) =>
        {
            // An empty string is saved when nothing is checked, which clears the memory.
            try { new IxriZo.Configuracion.ConfigService().Set(KEY_SELECCION, combo.EditValue?.ToString() ?? ""); }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[FiltroTiendas] guardar memoria: {ex.Message}"); }
        };
    }

    // Ids efectivos (marcados, acotados por el alcance de franquicia).
    public static List<int> Seleccionadas(CheckedComboBoxEdit? combo) => Efectivas(combo);

    /// <summary>
    /// Cláusula AND sobre la columna de tienda de la venta (Id tipo int). Alias por defecto "v".
    /// Vacío cuando no hay nada que filtrar.
    /// </summary>
    public static string Clausula(EstadisticasSchemaHelper.SchemaMap schema, CheckedComboBoxEdit? combo,
                                  string alias = "v")
        => schema is null ? "" : Candado(schema, combo, alias).Clausula;

    /// <summary>La negativa que acompaña a Clausula.</summary>
    public static MotivoSinCifras Motivo(EstadisticasSchemaHelper.SchemaMap schema,
                                         CheckedComboBoxEdit? combo)
        => schema is null ? MotivoSinCifras.Ninguno : Candado(schema, combo, "v").Motivo;

    // Cálculo único de la cláusula y su negativa.
    private static (string Clausula, MotivoSinCifras Motivo) Candado(
        EstadisticasSchemaHelper.SchemaMap schema, CheckedComboBoxEdit? combo, string alias)
    {
        // Reads the selection once so the clause and the reason come from the same set of Ids.
        var efectivas = Efectivas(combo);
        bool hayColumna = !string.IsNullOrEmpty(schema.VentasTiendaIdCol);
        var motivo = FranquiciaAlcance.SinVentas(efectivas.Restringido, efectivas.Count, hayColumna);

        // With no store column, a restricted scope still gets a closing clause from SinDimension
        // so no figures leak out.
        if (!hayColumna)
            return (FranquiciaAlcance.SinDimension(efectivas.Restringido), motivo);

        if (efectivas.Count == 0)   // sin selección: sólo se cierra si el alcance está restringido
            return (efectivas.Restringido ? FranquiciaAlcance.SinDimension(true) : "", motivo);

        // Only parsed ints reach this point, so the IN list never holds raw text; e.g. Ids 3 and 7
        // give " AND v.[IdTienda] IN (3,7)".
        return ($" AND {alias}.[{schema.VentasTiendaIdCol}] IN ({string.Join(",", efectivas)})", motivo);
    }

    /// <summary>
    /// Filtro de tiendas + detección del caso franquicia en un paso, para los reportes de VENTA:
    /// agrega la cláusula a la condición de ventas del schema.
    /// </summary>
    /// <returns><see cref="MotivoSinCifras.Ninguno"/> = va con cifras; el resto, la negativa que hay que pintar.</returns>
    public static MotivoSinCifras Aplicar(EstadisticasSchemaHelper.SchemaMap schema, CheckedComboBoxEdit? combo)
    {
        if (schema is null) return MotivoSinCifras.Ninguno;
        var (condicion, motivo) = Candado(schema, combo, "v");
        if (!string.IsNullOrEmpty(condicion))
            schema.VentasNoCancelCondition = $"({schema.VentasNoCancelCondition}){condicion}";
        return motivo;
    }

    /// <summary>
    /// Pinta en la ventana el MOTIVO de la negativa y devuelve si hay negativa.
    /// Sin negativa, oculta el aviso que hubiera quedado de una corrida anterior.
    /// </summary>
    public static bool AvisarSiNiega(Control form, MotivoSinCifras motivo)
    {
        // With no form there is nothing to draw, but callers still learn whether figures are
        // refused.
        if (form is null) return motivo != MotivoSinCifras.Ninguno;

        LabelControl? aviso = null;
        foreach (Control c in form.Controls)
            if (c is LabelControl l && l.Name == NombreAviso) { aviso = l; break; }

        // Hides, rather than removes, a notice left from an earlier run, so it can be shown again
        // later.
        if (motivo == MotivoSinCifras.Ninguno)
        {
            if (aviso != null) aviso.Visible = false;
            return false;
        }

        if (aviso is null)
        {
            var (fondo, texto) = ColorSemantico.Suave(ColorSemantico.Neutro);
            aviso = new LabelControl
            {
                Name = NombreAviso, Dock = DockStyle.Top,
                AutoSizeMode = LabelAutoSizeMode.Vertical, Padding = new Padding(10, 8, 10, 8)
            };
            aviso.Appearance.BackColor = fondo;
            aviso.Appearance.ForeColor = texto;
            aviso.Appearance.Options.UseBackColor = true;
            aviso.Appearance.Options.UseForeColor = true;
            aviso.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            // Docked Top, added after the stores panel.
            form.Controls.Add(aviso);
        }

        aviso.Text = FranquiciaAlcance.Aviso(motivo);
        aviso.Visible = true;
        return true;
    }

    // Ids marcados en el combo, pasados por el alcance de franquicia.
    private static TiendasEfectivas Efectivas(CheckedComboBoxEdit? combo)
    {
        var marcadas = new List<int>();
        var txt = combo?.EditValue?.ToString();
        // Accepts ',' or ';' and drops pieces that aren't numbers, so "3; x;7" gives [3,7].
        if (!string.IsNullOrWhiteSpace(txt))
            foreach (var p in txt.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (int.TryParse(p.Trim(), out var v)) marcadas.Add(v);
        return FranquiciaReportGuard.TomarTiendasEfectivas(marcadas);
    }
}
