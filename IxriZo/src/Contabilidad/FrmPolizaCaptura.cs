using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Consultas;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using IxriZo.Security;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using WF = System.Windows.Forms;

namespace IxriZo.Contabilidad;

/// <summary>
/// Captura de pólizas en pantalla, con validación EN VIVO: los hallazgos
/// (cuentas, periodo, descuadre) se muestran mientras se captura, ANTES de
/// registrar la póliza.
///
/// <para>La regla (qué es un hallazgo y cuáles bloquean) está en
/// <see cref="PolizaManualCalculo"/>; aquí no se reimplementa nada. Esta clase
/// sólo lee el árbol, los periodos y lo que el usuario teclea, y pinta el
/// resultado.</para>
/// </summary>
public sealed partial class FrmPolizaCaptura : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// Number of postable accounts loaded into the account editor. Zero with no catalog error means
    /// the catalog has none.
    /// </summary>
    int _cuentasAfectables;

    /// <summary>
    /// El detalle de la póliza: una fila por renglón. <c>Cuenta</c> lleva el
    /// código de la cuenta; el editor muestra la etiqueta, pero lo que se guarda
    /// es el código.
    /// </summary>
    readonly DataTable _detalle = new DataTable();

    /// <summary>
    /// El árbol arranca construido sobre un catálogo vacío: si la lectura del
    /// catálogo falla, el árbol sigue existiendo y la revisión no se cae.
    /// </summary>
    ArbolCuentas _arbol = CuentaJerarquia.Construir([]);
    List<PeriodoContable> _periodos = new();
    string _motivoCatalogo = "";

    /// <summary>
    /// Por qué no se pudo consultar el catálogo o los periodos. Se reporta —y se
    /// limpia al recargar—, pero nunca adivina un resultado.
    /// </summary>
    string _errorCatalogo = "";

    /// <summary>
    /// Set by LeerPeriodosDeLaRazon and cleared at the start of each read.
    /// </summary>
    string _errorPeriodos = "";

    public FrmPolizaCaptura()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    void ConfigurarUi()
    {
        _detalle.Columns.Add("Cuenta", typeof(string));
        _detalle.Columns.Add("Concepto", typeof(string));
        _detalle.Columns.Add("Cargo", typeof(decimal));
        _detalle.Columns.Add("Abono", typeof(decimal));
        _detalle.Columns.Add("Centro", typeof(int));

        _grid.BringToFront();
        _hallazgos.BringToFront();
        _estado.BringToFront();
    }

    void FrmPolizaCaptura_Load(object sender, EventArgs e)
    {
        // Checked before anything is read or shown; if it closes the form, nothing else is loaded.
        if (ContabilidadAcceso.CerrarSiFranquicia(this)) return;

        _fecha.DateTime = HorarioSistema.Ahora().Date;

        // La póliza se asienta en el libro de la razón social elegida.
        SelectorRazonSocial.Cargar(_razon, _piezaRazon, true);

        // El detalle se asigna antes de conectar el layout guardado, para que la
        // vista tenga ya sus columnas.
        _grid.DataSource = _detalle;

        CargarCatalogo();
        // Subscribed only after the selector is filled and the catalog is loaded, so filling the
        // selector does not trigger a second period read.
        _razon.EditValueChanged += Razon_EditValueChanged;

        ConsultaVistasLayoutHelper.Attach(this);

        // Runs once at load, so the status, the findings and the initially disabled buttons
        // reflect the real state before any edit.
        Revalidar();
    }

    void Campo_EditValueChanged(object sender, EventArgs e) => Revalidar();

    /// <summary>
    /// Los periodos son los del libro que se está capturando: otra razón social
    /// puede tener cerrado un mes que ésta tiene abierto.
    /// </summary>
    void Razon_EditValueChanged(object sender, EventArgs e)
    {
        LeerPeriodosDeLaRazon();
        Revalidar();
    }

    void Vista_CellValueChanged(object sender, CellValueChangedEventArgs e) => Revalidar();
    void Vista_RowUpdated(object sender, RowObjectEventArgs e) => Revalidar();

    void BtnQuitar_Click(object sender, EventArgs e)
    {
        // Deleting rows does not raise the cell or row events wired to Revalidar, so it is called
        // explicitly.
        _vista.DeleteSelectedRows();
        Revalidar();
    }

    void BtnGuardar_Click(object sender, EventArgs e) => Guardar(comoBorrador: false);

    /// <summary>
    /// El documento preliminar: la misma captura, pero para que se revise ANTES de
    /// asentarse. No llega a los libros ni tiene número de póliza hasta aprobarse.
    /// Basta con que cuadre; los avisos no se confirman.
    /// </summary>
    void BtnBorrador_Click(object sender, EventArgs e) => Guardar(comoBorrador: true);

    /// <summary>
    /// De qué tipo es la póliza que se está capturando, según el texto del combo.
    /// </summary>
    TipoPoliza TipoElegido() => (_tipo.Text ?? "").Trim().ToUpperInvariant() switch
    {
        "INGRESO" => TipoPoliza.Ingreso,
        "EGRESO" => TipoPoliza.Egreso,
        "ORDEN" => TipoPoliza.Orden,
        _ => TipoPoliza.Diario,
    };

    // ---------------------------------------------------------------------
    void CargarCatalogo()
    {
        // Reset before reading, so a failed reload does not keep the count or the error from the
        // previous load.
        _cuentasAfectables = 0;
        _errorCatalogo = "";

        try
        {
            _arbol = ContabilidadService.LeerArbol(true);

            // Sólo las afectables son elegibles en una póliza.
            var eligibles = new RepositoryItemLookUpEdit
            {
                DisplayMember = "Etiqueta",
                ValueMember = "Codigo",
                NullText = "(cuenta de detalle)",
            };
            var cuentas = new DataTable();
            cuentas.Columns.Add("Codigo", typeof(string));
            cuentas.Columns.Add("Etiqueta", typeof(string));
            foreach (var c in _arbol.Afectables)
                cuentas.Rows.Add(c.Codigo, $"{c.Codigo} — {c.Nombre}");
            eligibles.DataSource = cuentas;
            eligibles.Columns.Add(new LookUpColumnInfo("Etiqueta", "Cuenta"));
            _grid.RepositoryItems.Add(eligibles);

            if (_vista.Columns["Cuenta"] is GridColumn cuenta)
                cuenta.ColumnEdit = eligibles;
            if (_vista.Columns["Cargo"] is GridColumn cargo)
                cargo.DisplayFormat.FormatString = "n2";
            if (_vista.Columns["Abono"] is GridColumn abono)
                abono.DisplayFormat.FormatString = "n2";

            // Counted from the rows actually added, so zero here means the read worked but the
            // tree has no postable accounts.
            _cuentasAfectables = cuentas.Rows.Count;

            CargarCentros();
        }
        catch (Exception ex)
        {
            AppLogger.Error("[FrmPolizaCaptura] " + ex.Message, ex);
            _errorCatalogo = "No se pudo leer el catálogo de cuentas, así que no hay de dónde elegir la cuenta de cada renglón.\n" + ex.Message;
        }

        // Runs even when the catalog failed. It has to run after _errorCatalogo and
        // _cuentasAfectables are set, because it builds the combined reason from them.
        LeerPeriodosDeLaRazon();
    }

    /// <summary>
    /// El centro de costo de cada renglón. Es opcional, así que la columna sólo
    /// se muestra cuando hay centros dados de alta.
    /// </summary>
    void CargarCentros()
    {
        var opciones = CentrosCostoService.Opciones(soloActivos: true);
        // The options are read before the column is checked, so a failing read still reaches the
        // catch in CargarCatalogo.
        if (_vista.Columns["Centro"] is not GridColumn centro) return;

        centro.Caption = "Centro de costo";

        // Sin centros dados de alta la columna sobra.
        if (opciones.Count == 0)
        {
            centro.Visible = false;
            return;
        }

        var repo = new RepositoryItemLookUpEdit
        {
            DisplayMember = "Etiqueta",
            ValueMember = "IdCentroCosto",
            NullText = "(de toda la empresa)",
            DataSource = opciones,
        };
        repo.Columns.Add(new LookUpColumnInfo("Etiqueta", "Centro"));
        _grid.RepositoryItems.Add(repo);
        centro.ColumnEdit = repo;
    }

    void LeerPeriodosDeLaRazon()
    {
        _errorPeriodos = "";
        try { _periodos = ContabilidadService.LeerPeriodos(idRazonSocial: SelectorRazonSocial.Elegida(_razon)); }
        catch (Exception ex)
        {
            AppLogger.Error("[FrmPolizaCaptura] periodos: " + ex.Message, ex);
            // An empty list on failure, so the check reports no open period instead of reusing the
            // previous legal entity's periods.
            _periodos = new List<PeriodoContable>();
            _errorPeriodos = "No se pudieron leer los periodos contables, así que no se sabe si el mes de la póliza está abierto.\n" + ex.Message;
        }

        // Los motivos se juntan en lugar de pisarse.
        var motivos = new List<string>();

        // After a read failure the count is zero, so "else" keeps a failed read from also being
        // reported as an empty catalog. The same applies to the periods below.
        if (_errorCatalogo.Length > 0) motivos.Add(_errorCatalogo);
        else if (_cuentasAfectables == 0)
            motivos.Add("No hay ninguna cuenta AFECTABLE (de detalle) en el catálogo. Vaya a Contabilidad → Catálogo de cuentas; ahí mismo está el botón «Sembrar catálogo base» si todavía no se captura el propio.");

        if (_errorPeriodos.Length > 0) motivos.Add(_errorPeriodos);
        else if (_periodos.Count == 0)
            motivos.Add("No hay ningún periodo contable" + (SelectorRazonSocial.Nombre(_razon) is { Length: > 0 } razon ? " de " + razon : "")
                        + ". Créelo en Contabilidad → Periodos contables: una póliza sin periodo abierto no se puede guardar.");

        // An empty string means nothing prevents capture. Revalidar compares against "" to decide
        // the status text, the findings text and both buttons.
        _motivoCatalogo = motivos.Count == 0 ? "" : string.Join("\n", motivos);
    }

    /// <summary>
    /// Recalcula los hallazgos y habilita o deshabilita «Guardar». Se llama
    /// desde TODOS los eventos que cambian algo; así lo que se ve es lo que
    /// se va a guardar.
    /// </summary>
    ValidacionPoliza Revalidar()
    {
        // Commits the cell still being edited, so the value just typed counts toward the findings
        // and the buttons; without it, the check would run on the previous value.
        _vista.PostEditor();

        // Removed rows stay in the table marked Deleted, and reading their fields throws, so they
        // are skipped here and again when saving.
        var renglones = _detalle.AsEnumerable()
            .Where(r => r.RowState != DataRowState.Deleted)
            .Select(r => new RenglonCaptura(
                r["Cuenta"]?.ToString() ?? "",
                r["Concepto"]?.ToString() ?? "",
                r["Cargo"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cargo"]),
                r["Abono"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Abono"])))
            .ToList();

        var val = PolizaManualCalculo.Validar(renglones, _fecha.DateTime.Date, _arbol, _periodos, _concepto.Text);

        // While there is a catalog or period reason, it replaces the summary and the findings, and
        // both buttons stay disabled.
        _estado.Text = _motivoCatalogo != ""
            ? "No se puede capturar todavía: falta lo que dice abajo."
            : PolizaManualCalculo.Resumen(val);

        var lineas = val.Hallazgos.Count == 0
            ? "Sin observaciones: la póliza se puede guardar."
            : string.Join("\n", val.Hallazgos.Select(x =>
                (x.Severidad == Severidad.Bloquea ? "IMPIDE  " : "aviso   ")
                + (x.Renglon >= 0 ? $"renglón {x.Renglon + 1}: " : "")
                + x.Motivo));
        _hallazgos.Text = _motivoCatalogo == "" ? lineas : _motivoCatalogo;

        // Se exigen al menos dos renglones, también para el documento preliminar.
        bool requierePartidas = renglones.Count >= 2;

        // Posting needs SePuedeGuardar, meaning no blocking finding. A draft only needs Cuadra, so
        // warnings and other non-balance findings do not stop it.
        _btnGuardar.Enabled = _motivoCatalogo == "" && requierePartidas && val.SePuedeGuardar;
        _btnBorrador.Enabled = _motivoCatalogo == "" && requierePartidas && val.Cuadra;
        return val;
    }

    void Guardar(bool comoBorrador)
    {
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_CAPTURA", "Capturar una póliza")) return;

        if (!SelectorRazonSocial.Permite(_razon, this, Text)) return;

        var val = Revalidar();
        // The buttons were enabled by an earlier check, so the same rule is applied again here on
        // what is on screen now: a draft only has to balance, while a posted entry needs
        // SePuedeGuardar.
        if (comoBorrador ? !val.Cuadra : !val.SePuedeGuardar) return;

        // Los avisos no bloquean la póliza, pero se confirman antes de guardar.
        if (!comoBorrador && val.Advertencias.Count > 0)
        {
            var resp = DevExpress.XtraEditors.XtraMessageBox.Show(this,
                    "La póliza tiene avisos:\n\n" +
                    string.Join("\n", val.Advertencias.Select(a => "· " + a.Motivo)) +
                    "\n\n¿Guardar de todos modos?",
                    Text, WF.MessageBoxButtons.YesNo, WF.MessageBoxIcon.Warning);
            if (resp != WF.DialogResult.Yes) return;
        }

        // An empty cost center cell becomes null, meaning the line is not assigned to a center.
        var partidas = _detalle.AsEnumerable()
            .Where(r => r.RowState != DataRowState.Deleted)
            .Select(r => new PolizaLibro.Partida(
                r["Cuenta"]?.ToString() ?? "",
                r["Concepto"]?.ToString() ?? "",
                r["Cargo"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cargo"]),
                r["Abono"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Abono"]),
                r["Centro"] == DBNull.Value ? null : Convert.ToInt32(r["Centro"])))
            .ToList();

        // The number is built from the entry date (yyyyMMdd) and the current clock time (HHmmss).
        // Two saves with the same entry date in the same second produce the same text.
        var noPoliza = $"MAN-{_fecha.DateTime:yyyyMMdd}-{HorarioSistema.Ahora():HHmmss}";

        // El concepto y el tipo se toman del encabezado.
        var concepto = _concepto.Text.Trim();

        string err;
        var idPoliza = comoBorrador
            ? PolizaLibro.RegistrarBorrador("Manual", "Captura", noPoliza, concepto, partidas, out err,
                  null, _fecha.DateTime.Date, TipoElegido(),
                  SelectorRazonSocial.Elegida(_razon))
            : PolizaLibro.Registrar("Manual", "Captura", null, noPoliza, concepto, partidas, out err,
                  null, _fecha.DateTime.Date, TipoElegido(), false, false,
                  SelectorRazonSocial.Elegida(_razon));

        if (idPoliza == null)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(this,
                (comoBorrador ? "No se guardó el documento preliminar.\n\n" : "No se guardó la póliza.\n\n") + err,
                Text, WF.MessageBoxButtons.OK, WF.MessageBoxIcon.Warning);
            return;
        }

        DevExpress.XtraEditors.XtraMessageBox.Show(this,
            comoBorrador
                ? $"Documento preliminar guardado (#{idPoliza}).\n\nTODAVÍA NO está en los libros: no cuenta en la balanza, ni en los estados financieros, ni en la DIOT, ni en el XML del Anexo 24, y no tiene número de póliza.\n\nPara contabilizarlo: Contabilidad → Pólizas → Documentos preliminares, y ahí «Aprobar y contabilizar»."
                : $"Póliza registrada (#{idPoliza})."
                  + (SelectorRazonSocial.Nombre(_razon) is { Length: > 0 } libro ? "\n\nEn el libro de " + libro + "." : ""),
            Text, WF.MessageBoxButtons.OK, WF.MessageBoxIcon.Information);

        // Captura continua: se deja limpio el detalle y el concepto para la
        // siguiente póliza. La fecha y la razón permanecen.
        _detalle.Rows.Clear();
        _concepto.Text = "";
        // Recomputes with the table empty, which has fewer than two rows, so both buttons are
        // disabled again.
        Revalidar();
    }
}
