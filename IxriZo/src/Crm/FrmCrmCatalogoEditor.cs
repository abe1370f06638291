using System;
using System.Linq;
using IxriZo.Core.Crm;
using IxriZo.Edicion;

namespace IxriZo.Crm;

/// <summary>
/// El editor de un catálogo del CRM.
///
/// Sobre <see cref="CatalogoEditorFrm"/> añade solo lo suyo: las etapas llevan qué significan (la probabilidad por
/// defecto y tres banderas), y antes de guardar una se valida el catálogo de etapas completo. Los demás catálogos
/// se editan tal cual.
/// </summary>
public sealed class FrmCrmCatalogoEditor : CatalogoEditorFrm
{
    readonly string _tabla;
    System.ComponentModel.IContainer components;

    public FrmCrmCatalogoEditor(string tabla, string titulo, int? id) : base([tabla], titulo, id)
    {
        _tabla = tabla;
        InitializeComponent();
    }

    protected override string Validar()
    {
        // Only the stage catalogue has rules; for every other catalogue null means there is
        // nothing to report.
        if (!string.Equals(_tabla, "crm_Etapas", StringComparison.OrdinalIgnoreCase))
            return null;

        // Solo las etapas llevan reglas: primero la probabilidad, luego el catálogo entero.
        var nombre = (Campo("Nombre")?.Editor.EditValue?.ToString() ?? "").Trim();
        // The probability is checked first, so a bad value is reported on its own, before any
        // catalogue-wide reasons.
        var probabilidad = Decimal(Campo("ProbabilidadDefault")?.Editor.EditValue);
        var error = EtapaCrm.ValidarProbabilidad(probabilidad);
        if (error != null) return error;

        // A new stage goes in with id 0, so unless a saved stage has id 0 the filter below drops
        // nothing and the new stage is added beside the rest.
        var editada = new EtapaDef(IdActual ?? 0, nombre,
            (int)Decimal(Campo("Orden")?.Editor.EditValue), probabilidad,
            Bool(Campo("EsGanada")?.Editor.EditValue),
            Bool(Campo("EsPerdida")?.Editor.EditValue),
            Bool(Campo("AvanzaAlCotizar")?.Editor.EditValue), Bool(Campo("Activo")?.Editor.EditValue ?? true));

        // El catálogo se valida entero, con la etapa ya editada en lugar de la guardada.
        var quedan = CrmService.Etapas().Values.Where(e => e.Id != editada.Id).ToList();
        quedan.Add(editada);

        var motivos = EtapaCrm.ValidarCatalogo(quedan);
        return motivos.Count == 0 ? null : string.Join("\n", motivos);
    }

    /// <summary>
    /// Null and DBNull count as 0, and "Orden" is truncated by the int cast, so 2.7 becomes 2.
    /// </summary>
    static decimal Decimal(object v) =>
        v == null || v is DBNull ? 0m : Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Null and DBNull read as false; "Activo" alone is passed true when its field or value is
    /// missing.
    /// </summary>
    static bool Bool(object v) => v is bool b ? b : v != null && !(v is DBNull) && Convert.ToBoolean(v);

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    void InitializeComponent()
    {
        SuspendLayout();
        Name = "FrmCrmCatalogoEditor";
        ResumeLayout(false);
    }
}
