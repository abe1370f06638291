using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Core.Contabilidad;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Contabilidad;

/// <summary>
/// Catálogo de periodos contables del ejercicio, con la acción de cerrar o reabrir cada uno.
///
/// Es chico a propósito: un ejercicio son apenas 13 filas (12 meses más el ajuste anual), así que
/// la pantalla carga todo de una vez y no trae nada de paginación ni de exportación.
/// </summary>
public sealed partial class FrmPeriodosContables : XtraForm
{
    public FrmPeriodosContables()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>
    /// Aplica las mejoras comunes de la cuadrícula y propone el ejercicio del año en curso.
    /// </summary>
    private void ConfigurarUi()
    {
        GridViewHelper.AplicarTodasMejoras(_vista);

        // El ejercicio sugerido es el del año en curso, según HorarioSistema.Ahora().
        _ejercicio.Value = HorarioSistema.Ahora().Date.Year;
        // Subscribed only after the suggested year is assigned, so setting it in the constructor
        // does not run Cargar before Load and before the access check in Load.
        _ejercicio.EditValueChanged += Ejercicio_EditValueChanged;
    }

    private void FrmPeriodosContables_Load(object? sender, EventArgs e)
    {
        // Returns before attaching layouts or querying anything when the form is being closed by
        // the access check.
        if (ContabilidadAcceso.CerrarSiFranquicia(this)) return;
        ConsultaVistasLayoutHelper.Attach(this);

        // Selector de razón social: _pnlRazon queda Visible = false de diseño y
        // SelectorRazonSocial decide si se muestra.
        SelectorRazonSocial.Cargar(_razon, _pnlRazon, false);
        // Subscribed after SelectorRazonSocial.Cargar fills the selector, so that filling does not
        // trigger reloads; Load then calls Cargar exactly once.
        _razon.EditValueChanged += Razon_EditValueChanged;

        Cargar();
    }

    private void Razon_EditValueChanged(object? sender, EventArgs e) => Cargar();

    // Razón social con la que se está trabajando (o null: la principal / sin departamento, el
    // comportamiento de siempre). Por propiedad porque se pregunta desde varios lugares.
    private int? Razon => SelectorRazonSocial.Elegida(_razon, null);

    private string DeQuien
    {
        get
        {
            var nombre = SelectorRazonSocial.Nombre(_razon);
            // An empty name gives "", so messages read "ejercicio 2026." instead of "ejercicio
            // 2026 de X.".
            return string.IsNullOrEmpty(nombre) ? "" : " de " + nombre;
        }
    }

    private void Ejercicio_EditValueChanged(object? sender, EventArgs e) => Cargar();

    private void BtnCrear_Click(object? sender, EventArgs e) => CrearEjercicio();
    private void BtnCerrar_Click(object? sender, EventArgs e) => Cambiar(EstadoPeriodo.Cerrado);
    private void BtnAbrir_Click(object? sender, EventArgs e) => Cambiar(EstadoPeriodo.Abierto);

    private void Cargar()
    {
        // The SpinEdit is set to whole numbers between 2015 and 2100, so this cast does not lose a
        // fraction.
        var ejercicio = (int)_ejercicio.Value;

        try
        {
            List<PeriodoContable> periodos;
            // The connection is closed before the table is built, so it is held only for the read.
            using (var cnn = SqlConnectionFactory.OpenNew(nameof(Cargar)))
                periodos = ContabilidadService.LeerPeriodos(cnn, null, ejercicio, Razon);

            // DataTable anónimo y no clase propia: el catálogo es de consulta, no un contrato que
            // otra pantalla vaya a leer, así que no merece ensuciar la capa de modelo.
            var tabla = new DataTable();
            tabla.Columns.Add("Mes", typeof(int));
            tabla.Columns.Add("Periodo", typeof(string));
            tabla.Columns.Add("Del", typeof(DateTime));
            tabla.Columns.Add("Al", typeof(DateTime));
            tabla.Columns.Add("Estado", typeof(string));

            foreach (var p in periodos)
                tabla.Rows.Add(
                    p.Mes,
                    p.Mes >= 13 ? "Ajuste anual" : new DateTime(ejercicio, p.Mes, 1).ToString("MMMM"),
                    p.Inicio, p.Fin.Date,
                    p.Estado == EstadoPeriodo.Cerrado ? "CERRADO" : "Abierto");

            _grid.DataSource = tabla;
            _vista.BestFitColumns();

            var abiertos = periodos.Count(p => p.Estado == EstadoPeriodo.Abierto);
            Estado(periodos.Count == 0
                ? $"El ejercicio {ejercicio}{DeQuien} no está dado de alta. Créelo con «Crear ejercicio» para poder capturar pólizas en él."
                : $"{periodos.Count} periodo(s) · {abiertos} abierto(s). " +
                  "Un periodo CERRADO no acepta pólizas: lo que haya que corregir va como contra-asiento en el periodo abierto.");
        }
        catch (Exception ex)
        {
            // Fallar en silencio dejaría una lista vacía que se leería como "no hay periodos",
            // que no es lo mismo que "no pude leer".
            _grid.DataSource = null;
            // The returned folio is repeated in the status bar so the user can cite it after the
            // dialog closes.
            var folio = ErroresUi.Mostrar(this, "FrmPeriodosContables.Cargar",
                $"No se pudieron leer los periodos del ejercicio {ejercicio}.", ex, $"ejercicio {ejercicio}");
            Estado($"No se pudieron consultar los periodos del ejercicio {ejercicio} (folio {folio}). " +
                   "Cambie el ejercicio, o cierre y vuelva a abrir la ventana, para intentarlo de nuevo.", ColorSemantico.Neutro);
        }
    }

    /// <summary>
    /// Alta explícita de los periodos del ejercicio elegido; los que ya existen no se duplican.
    /// </summary>
    private void CrearEjercicio()
    {
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_PERIODOS", "Crear un ejercicio contable")) return;

        var ejercicio = (int)_ejercicio.Value;

        try
        {
            var creados = ContabilidadService.CrearEjercicio(ejercicio, Razon);
            XtraMessageBox.Show(this,
                creados == 0
                    ? $"El ejercicio {ejercicio}{DeQuien} ya estaba completo."
                    : $"Se crearon {creados} periodo(s) del ejercicio {ejercicio}{DeQuien}, todos abiertos.\n\n" +
                      "El mes 13 es el AJUSTE ANUAL: ahí van los asientos de cierre que no pertenecen a diciembre.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The list is reloaded only on success. After a failure it keeps its previous
            // contents.
            Cargar();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmPeriodosContables.CrearEjercicio",
                $"No se pudo crear el ejercicio {ejercicio}. Vuelva a presionar «Crear ejercicio»: los periodos que ya se " +
                "hayan creado no se duplican.",
                ex, $"ejercicio {ejercicio}");
        }
    }

    private void Cambiar(EstadoPeriodo destino)
    {
        var mes = _vista.GetFocusedRowCellValue("Mes");
        // With no focused row the grid returns null; DBNull is checked as well because the value
        // comes from a DataTable cell.
        if (mes == null || mes == DBNull.Value)
        {
            XtraMessageBox.Show(this,
                (destino == EstadoPeriodo.Cerrado ? "Elija en la lista el periodo que desea cerrar."
                                                  : "Elija en la lista el periodo que desea reabrir.")
                + " Si la lista está vacía, primero cree el ejercicio con «Crear ejercicio».",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Permission is checked only after a row is selected, so a user with nothing selected gets
        // the guidance message first. Closing and reopening require different permission codes.
        if (!RoleGuard.RequirePermission(this,
                destino == EstadoPeriodo.Cerrado ? "FUNC_CONT_CERRAR_PERIODO" : "FUNC_CONT_REABRIR_PERIODO",
                destino == EstadoPeriodo.Cerrado ? "Cerrar un periodo" : "Reabrir un periodo")) return;

        // The cell holds a boxed int from the "Mes" column, so Convert is used instead of a direct
        // cast.
        var periodo = Convert.ToInt32(mes);
        var ejercicio = (int)_ejercicio.Value;

        // Confirmación también en el reabrir: un periodo reabierto vuelve a aceptar pólizas y su
        // balanza puede cambiar después de haberse declarado.
        var pregunta = destino == EstadoPeriodo.Cerrado
            ? $"Se va a CERRAR el periodo {ejercicio}-{periodo:00}{DeQuien}.\n\n" +
              "Desde ese momento no aceptará pólizas: lo que haya que corregir tendrá que ir como contra-asiento en un periodo abierto.\n\n¿Cerrar?"
            : $"Se va a REABRIR el periodo {ejercicio}-{periodo:00}{DeQuien}.\n\n" +
              "Un periodo reabierto vuelve a aceptar pólizas, así que su balanza PUEDE CAMBIAR después de haberse declarado " +
              "— y lo declarado dejaría de corresponder.\n\n¿Reabrir?";

        if (XtraMessageBox.Show(this, pregunta, Text, MessageBoxButtons.YesNo,
                destino == EstadoPeriodo.Cerrado ? MessageBoxIcon.Question : MessageBoxIcon.Warning) != DialogResult.Yes) return;

        try
        {
            ContabilidadService.CambiarEstadoPeriodo(ejercicio, periodo, destino, Razon);
            // The list is reloaded so the Estado column reflects what was stored. If the change
            // throws, the list is not refreshed.
            Cargar();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmPeriodosContables.Cambiar",
                destino == EstadoPeriodo.Cerrado ? $"No se pudo cerrar el periodo {ejercicio}-{periodo:00}."
                                                 : $"No se pudo reabrir el periodo {ejercicio}-{periodo:00}.",
                ex, $"ejercicio {ejercicio}, mes {periodo}, destino {destino}");
        }
    }

    private void Estado(string texto, System.Drawing.Color? tono = null)
    {
        _estado.Text = texto;
        // Without a tone the label goes back to its default colors, so a successful load clears
        // the color left by an earlier error.
        if (tono is { } c)
        {
            // Tono suave (fondo y tinta) en vez del color pleno, para que el texto se lea bien.
            var (fondo, tinta) = ColorSemantico.Suave(c);
            _estado.Appearance.BackColor = fondo;
            _estado.Appearance.ForeColor = tinta;
            _estado.Appearance.Options.UseBackColor = true;
            _estado.Appearance.Options.UseForeColor = true;
        }
        else
        {
            _estado.Appearance.Options.UseBackColor = false;
            _estado.Appearance.Options.UseForeColor = false;
        }
    }
}
