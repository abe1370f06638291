using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using IxriZo.Configuracion;
using IxriZo.Core.Reportes;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas;

/// <summary>Panel de filtros REUTILIZABLE de las consultas WinForms: Desde/Hasta (default mes en curso), Tiendas, Cajas y Almacenes.
/// La consulta sólo pone su botón, sus columnas y su manejador de Consultar. Aquí se arma el panel y sus controles y se expone su
/// cláusula AND + parámetros.</summary>
internal sealed class PanelFiltrosConsulta
{
    /// <summary>Panel contenedor de los filtros.</summary>
    public PanelControl Panel { get; private set; } = null!;
    public DateEdit Desde { get; private set; } = null!;
    public DateEdit Hasta { get; private set; } = null!;
    public CheckedComboBoxEdit Tiendas { get; private set; } = null!;
    public CheckedComboBoxEdit Cajas { get; private set; } = null!;
    public CheckedComboBoxEdit Almacenes { get; private set; } = null!;
    public SimpleButton BtnConsultar { get; private set; } = null!;

    /// <summary>Se dispara al pulsar Consultar.</summary>
    public event Action? Consultar;

    /// <summary>Monta el panel (Dock = Top) sobre <paramref name="host"/> y lo rellena con los filtros estándar del sistema:
    /// Desde/Hasta (default mes en curso), Tienda, Caja (desde la tienda elegida) y Almacén.</summary>
    public static PanelFiltrosConsulta Montar(Control host, bool conCajaAlmacen = true)
    {
        var p = new PanelFiltrosConsulta();
        var panel = new PanelControl { Dock = DockStyle.Top, Height = 92 };
        p.Panel = panel;

        // Fechas: default mes en CURSO (día 1 ... hoy).
        p.Desde = new DateEdit { Size = new Size(110, 24) };
        // Desde starts on day 1 of the current month and Hasta on today, so on the 1st both
        // filters hold the same day.
        Fecha(p.Desde, new DateTime(HorarioSistema.Ahora().Date.Year, HorarioSistema.Ahora().Date.Month, 1));
        p.Hasta = new DateEdit { Size = new Size(110, 24) };
        Fecha(p.Hasta, HorarioSistema.Ahora().Date);

        p.Tiendas = new CheckedComboBoxEdit { Size = new Size(240, 24) };
        p.Cajas = new CheckedComboBoxEdit { Size = new Size(160, 24) };
        p.Almacenes = new CheckedComboBoxEdit { Size = new Size(160, 24) };

        // Date fields first, then Tienda, then Caja and Almacén, then the button; the band lays
        // them out in this order.
        List<Control> filtrosConsulta = new() { UiReflujo.Campo("Desde:", p.Desde, 110), UiReflujo.Campo("Hasta:", p.Hasta, 110), UiReflujo.Campo("Tienda:", p.Tiendas, 240) };
        UiReflujo.CampoPanel? campoCaja = UiReflujo.Campo("Caja:", p.Cajas, 160);
        UiReflujo.CampoPanel? campoAlmacen = UiReflujo.Campo("Almacén:", p.Almacenes, 160);
        filtrosConsulta.Add(campoCaja);
        filtrosConsulta.Add(campoAlmacen);
        // The Caja and Almacén fields are always built and only hidden when conCajaAlmacen is
        // false, so their combos and clauses still exist.
        UiReflujo.MostrarCampo(p.Cajas, conCajaAlmacen); UiReflujo.MostrarCampo(p.Almacenes, conCajaAlmacen);

        // Cadena Tienda -> Caja -> Almacén: cambiar la Tienda repuebla Caja y Almacén.
        p.Tiendas.EditValueChanged += (_, _) => { List<int> tiendas = ReporteFiltros.Seleccionados(p.Tiendas); ReporteFiltros.CargarCajas(p.Cajas, tiendas); CargarAlmacenesCascada(p.Almacenes, tiendas); };

        p.BtnConsultar = new SimpleButton { Text = "Consultar", Size = new Size(110, 28) };
        p.BtnConsultar.Click += (_, _) => p.Consultar?.Invoke();
        filtrosConsulta.Add(UiReflujo.CampoSuelto(p.BtnConsultar, 110, 30));
        UiReflujo.EnContenedor(panel, UiReflujo.Banda(filtrosConsulta.ToArray()));

        host.Controls.Add(panel);
        // SendToBack puts the Top panel first in the docking order, so it takes the top edge
        // before a Fill control added to the same host.
        panel.SendToBack();   // arriba del todo: se acopla antes que el Fill de la grilla
        return p;
    }

    /// <summary>Llena los tres combos con las tiendas a las que el usuario tiene acceso y, por cascada, sus cajas y almacenes.
    /// Llámalo en Load de la consulta.</summary>
    public void CargarCatalogos()
    {
        // Load stores first, then Caja and Almacén with no store filter, so both start from the
        // unfiltered lists before any store is checked.
        ReporteFiltros.CargarTiendas(Tiendas);
        ReporteFiltros.CargarCajas(Cajas, Array.Empty<int>());
        CargarAlmacenesCascada(Almacenes, Array.Empty<int>());
    }

    /// <summary>Fechas de inicio/fin del día de los filtros Desde/Hasta.</summary>
    public DateTime FechaDesde => ((DateEdit)Desde).EditValue is DateTime d ? d.Date : HorarioSistema.Ahora().Date;
    public DateTime FechaHasta => ((DateEdit)Hasta).EditValue is DateTime d ? d.Date : HorarioSistema.Ahora().Date;

    /// <summary>Cláusula AND inclusive sobre una columna DATETIME con los parámetros @desde y @hasta.</summary>
    public string ClausulaFecha(string colFecha)
        => $" AND {colFecha} >= @desde AND {colFecha} < DATEADD(DAY,1,@hasta)";

    /// <summary>Agrega al comando los parámetros de la cláusula anterior.</summary>
    public void AgregarParamsFecha(SqlCommand cmd)
    {
        cmd.Parameters.AddWithValue("@desde", FechaDesde);
        cmd.Parameters.AddWithValue("@hasta", FechaHasta);
    }

    /// <summary>Cláusula de Tienda ESTRICTA para una columna concreta, según las tiendas elegidas en el combo.</summary>
    public string ClausulaTienda(string colTienda) => ReporteFiltros.FiltroTiendaCandado(colTienda, Tiendas);

    /// <summary>Cláusula de Caja para una columna concreta: vacía si no hay cajas seleccionadas.</summary>
    public string ClausulaCaja(string colCaja) => ReporteFiltros.InClause(colCaja, ReporteFiltros.Seleccionados(Cajas));

    /// <summary>Cláusula de Almacén ESTRICTA para una columna concreta, según los almacenes elegidos en el combo.</summary>
    public string ClausulaAlmacen(string colAlmacen) => ReporteFiltros.FiltroAlmacenCandado(colAlmacen, Almacenes);

    private static void Fecha(DateEdit d, DateTime val)
    {
        d.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        d.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        // The DateTime mask together with the "dd/MM/yyyy" format makes typed input day-first in
        // both edit and display.
        d.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.DateTime;
        d.EditValue = val;
    }

    /// <summary>Almacén por Tienda (cascada): trae los almacenes activos de las tiendas seleccionadas.
    /// La tabla sin columna IdTienda da el catálogo entero.</summary>
    private static void CargarAlmacenesCascada(CheckedComboBoxEdit combo, IEnumerable<int> tiendas)
    {
        try
        {
            DataTable dt = new();
            using SqlConnection cnn = SqlConnectionFactory.OpenNew();
            List<int> t = new(tiendas);
            // The store filter applies only when the table has IdTienda and at least one store is
            // checked; otherwise every active warehouse is listed.
            string filtroT = ReporteFiltros.ColExiste(cnn, "Almacenes", "IdTienda") && t.Count > 0
                ? " AND a.IdTienda IN (" + string.Join(",", t) + ")" : "";
            // Solo la bandera Activo en las bases que la traen.
            string filtroE = ReporteFiltros.ColExiste(cnn, "Almacenes", "Activo") ? "WHERE ISNULL(a.Activo,1)=1" : "WHERE 1=1";
            new SqlDataAdapter("SELECT a.IdAlmacen AS Id, ISNULL(a.Nombre,'') AS Nombre FROM dbo.Almacenes a " + filtroE + filtroT + " ORDER BY a.Nombre", cnn).Fill(dt);
            combo.Properties.DataSource = dt;
            combo.Properties.DisplayMember = "Nombre"; combo.Properties.ValueMember = "Id";
            combo.Properties.SelectAllItemVisible = true; combo.Properties.IncrementalSearch = true;
            combo.Properties.NullText = "(Todos los almacenes)"; combo.EditValue = null;
        }
        catch (Exception ex) { AppLogger.Debug("[PanelFiltrosConsulta] almacenes: " + ex.Message); }
    }
}
