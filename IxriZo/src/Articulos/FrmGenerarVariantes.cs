using System.Data;
using DevExpress.XtraEditors;

namespace IxriZo.Articulos;

/// <summary>
/// Genera los artículos HIJOS de un artículo base por matriz marca/estilo/color/medida
/// (pedido 20260721).
/// 
/// La matriz se presenta como TEXTO SEPARADO POR COMAS y no con un checkbox por combinación
/// porque el número de combinaciones es el producto de los ejes: con colores × medidas la
/// cuadrícula pasa de 100 casillas y nadie sabe qué está marcando. El archivo
/// Reportemaster_y_utilidades/plan_v2_1086_articulos.md define la estructura de la clave:
/// HIJO → PADRE_marca_estilo_color_medida, sin guiones, truncada a 20 caracteres.
/// 
/// El botón de crear NO se habilita hasta que se vea la previa (CREACION_SEGURA_Y_UI_v2):
/// confirmar a ciegas una generación de varios artículos, o peor una que se va a cancelar
/// sola por una clave repetida, es indistinguible de que el botón fuera decorativo.
/// </summary>
public partial class FrmGenerarVariantes : XtraForm
{
    /// <summary>
    /// This stays null until the first preview. BtnCrear_Click checks it before using it.
    /// </summary>
    private IxriZo.Core.Articulos.PlanVariantes? _plan;

    // La previa marca la base por su clave, pero el artículo hijo es por ID, así que la
    // resolvemos UNA vez al previsualizar y no confiamos en "el artículo en pantalla".
    private int _idBase;

    private readonly DataTable _dt = new();
    private string _claveBase = string.Empty;
    private string _nombreBase = string.Empty;

    public FrmGenerarVariantes()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // The grid enhancements are applied before the columns are defined and the grid is bound.
        IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(vistaPlan);

        _dt.Columns.Add("Clave", typeof(string));
        _dt.Columns.Add("Nombre", typeof(string));
        _dt.Columns.Add("Entra", typeof(string));
        _dt.Columns.Add("Motivo", typeof(string));
        gridPlan.DataSource = _dt;

        txtBase.Properties.NullValuePrompt = "Clave del artículo que se va a clonar";
        txtEje1.Properties.NullValuePrompt = "Nike, Puma, Adidas";
        txtEje2.Properties.NullValuePrompt = "Casual, Deportivo";
        txtEje3.Properties.NullValuePrompt = "Negro, Blanco, Azul";
        txtEje4.Properties.NullValuePrompt = "25, 26, 27, 28";
    }

    private void FrmGenerarVariantes_Load(object? sender, EventArgs e)
    {
        // Sin campos adicionales los ejes se quedarían SOLO en el nombre, y un eje que no se
        // puede filtrar en el listado es el mismo problema que las variantes sueltas: muchos
        // artículos iguales y nadie puede reportarlos.
        var defs = CamposArticuloRepo.Definiciones(soloActivos: false, out var fallo);
        // A read failure is reported separately from an empty catalog, because the cure differs:
        // one case is an error, the other means the fields must be created.
        if (fallo)
        {
            lblAyuda.Text = "No se pudo leer el catálogo de campos adicionales; los artículos se crean igual, pero los ejes no se van a poder reportar.";
        }
        else if (defs.Count == 0)
        {
            lblAyuda.Text = "Separe los valores con comas. NOTA: no hay campos adicionales dados de alta, así que los ejes quedarán " +
                            "solo en el NOMBRE y no se podrán filtrar. Créelos en Catálogos → Campos adicionales de artículos.";
        }
    }

    private void BtnBuscarBase_Click(object? sender, EventArgs e)
    {
        ResolverBase();
    }

    /// <summary>
    /// Busca el artículo base por su CLAVE exacta y recuerda tanto su ID (el hijo va por ID) como
    /// su clave canónica. Devuelve false —avisando al operador— si no existe.
    /// </summary>
    private bool ResolverBase()
    {
        var captura = (txtBase.Text ?? string.Empty).Trim();
        if (captura.Length == 0)
        {
            Avisar("Capture la clave del artículo base.");
            return false;
        }

        try
        {
            var r = ArticuloBuscadorPos.Resolver(captura);
            // A result with a non-positive ID counts as not found, because children are created by
            // ID.
            if (!r.Encontrado || r.IdArticulo <= 0)
            {
                Avisar(r.NoEncontradoTexto($"No se encontró «{captura}» en el catálogo de artículos."));
                return false;
            }

            _idBase = r.IdArticulo;
            // A new base invalidates any earlier preview, so creating requires a fresh one.
            _plan = null;
            _dt.Rows.Clear();
            btnCrear.Enabled = false;
            // If the lookup returns no canonical key, the text the operator typed is used as the
            // key prefix.
            _claveBase = string.IsNullOrWhiteSpace(r.Clave) ? captura : r.Clave;
            _nombreBase = r.Nombre;
            // The canonical key is written back so the box shows exactly the article that will be
            // cloned.
            txtBase.Text = _claveBase;
            lblBase.Text = "Artículo base:";
            return true;
        }
        catch (Exception ex)
        {
            Avisar("No se pudo leer el artículo: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Valores separados por comas o punto y coma, ya recortados y sin vacíos. La coma y el
    /// punto y coma son los dos separadores que un operador de CAPTURA usa sin pensarlo; una
    /// "medida" como «7.5» o «9.5» NO se separa por punto.
    /// </summary>
    private static IReadOnlyList<string> Valores(DevExpress.XtraEditors.TextEdit txt)
    {
        // RemoveEmptyEntries keeps entries that are only spaces, so the Where after Trim drops
        // them. "25, 26;; ,27" becomes ["25","26","27"], and "7.5" stays one value.
        return (txt.Text ?? string.Empty)
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(v => v.Trim())
            .Where(v => v.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Arma la lista de ejes en el orden MARCA, ESTILO, COLOR, MEDIDA, que es el orden de la
    /// estructura de la clave («HIJO → PADRE_marca_estilo_color_medida»). Los vacíos los descarta
    /// el planificador; aquí solo les quitamos las comas que el operador haya escrito sueltas.
    /// </summary>
    private IxriZo.Core.Articulos.EjeVariante[] Ejes()
    {
        return new[]
        {
            new IxriZo.Core.Articulos.EjeVariante(Etiqueta(lblEje1), Valores(txtEje1)), // Marca
            new IxriZo.Core.Articulos.EjeVariante(Etiqueta(lblEje2), Valores(txtEje2)), // Estilo
            new IxriZo.Core.Articulos.EjeVariante(Etiqueta(lblEje3), Valores(txtEje3)), // Color
            new IxriZo.Core.Articulos.EjeVariante(Etiqueta(lblEje4), Valores(txtEje4)), // Medida
        };
    }

    private static string Etiqueta(DevExpress.XtraEditors.LabelControl lbl)
    {
        // "Marca:" becomes "Marca". The label text, not a fixed string, becomes the axis name.
        return (lbl.Text ?? string.Empty).TrimEnd(':', ' ');
    }

    private void BtnPrevia_Click(object? sender, EventArgs e)
    {
        // The base is resolved only when none is held yet, so a key typed after a successful
        // search is ignored here until Buscar is pressed again.
        if (_idBase <= 0 && !ResolverBase()) return;

        _plan = IxriZo.Core.Articulos.VariantesArticulo.Planear(
            _claveBase,
            _nombreBase,
            Ejes(),
            VariantesArticuloRepo.ClavesExistentes());

        // The table is cleared first so repeated previews don't accumulate rows.
        _dt.Rows.Clear();
        foreach (var v in _plan.Crear)
            _dt.Rows.Add(v.Clave, v.Nombre, "Sí", string.Empty);
        foreach (var d in _plan.Descartadas)
            _dt.Rows.Add(d.Clave, d.Nombre, "No", d.Motivo);
        vistaPlan.BestFitColumns();

        lblAyuda.Text = _plan.Resumen;
        // El botón de crear solo se habilita con la PREVIA ya hecha (CREACION_SEGURA_Y_UI_v2);
        // y si el plan está bloqueado, no hay nada que crear y el botón se queda apagado.
        btnCrear.Enabled = !_plan.Bloqueado && _plan.Crear.Count > 0;
    }

    private void BtnCrear_Click(object? sender, EventArgs e)
    {
        // This repeats the enable rule as a guard: there must be a preview that is not blocked and
        // has at least one row to create.
        if (_plan == null || _plan.Bloqueado || _plan.Crear.Count == 0)
        {
            Avisar("Presione primero «Ver qué se va a crear».");
            return;
        }

        var pregunta = _plan.Resumen + Environment.NewLine + Environment.NewLine +
                       $"Se van a CLONAR desde «{_claveBase}»: heredan familia, impuestos, unidad, precio y costo." +
                       Environment.NewLine + Environment.NewLine + "¿Continuar?";

        // When the plan skips combinations, the dialog shows a warning and defaults to No, so
        // pressing Enter does not confirm a partial generation.
        var conDescartes = _plan.Descartadas.Count > 0;
        var resp = DevExpress.XtraEditors.XtraMessageBox.Show(
            pregunta,
            "Generar artículos",
            MessageBoxButtons.YesNo,
            conDescartes ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
            conDescartes ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1);

        if (resp != DialogResult.Yes) return;

        // Mapa "Nombre del catálogo (sin distinguir mayúsculas)" → ID. Si hay varios campos con
        // el mismo nombre, se queda el primero que llegue.
        var idPorNombre = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Names match without regard to case, and the first definition wins. If "Color" and
        // "COLOR" both exist, the ID of whichever comes first is used.
        foreach (var def in CamposArticuloRepo.Definiciones(soloActivos: false, out _))
        {
            if (!idPorNombre.ContainsKey(def.Nombre))
                idPorNombre[def.Nombre] = def.Id;
        }

        int creados;
        try
        {
            creados = VariantesArticuloRepo.Crear(_idBase, _plan.Crear, idPorNombre);
        }
        catch (Exception ex)
        {
            // Regla 20260720: el error se registra en el diario Y se muestra, no solo se loguea.
            Diagnostico.ErroresUi.Registrar("FrmGenerarVariantes.Crear", ex, null);
            // The message states that nothing was created, because the rollback covers the whole
            // batch.
            Avisar("No se creó NINGÚN artículo: " + ex.Message +
                   Environment.NewLine + Environment.NewLine +
                   "Todo va en una transacción, así que el catálogo quedó como estaba.");
            return;
        }

        DevExpress.XtraEditors.XtraMessageBox.Show(
            $"Se crearon {creados} artículo(s).",
            "Generar artículos", MessageBoxButtons.OK, MessageBoxIcon.Information);

        // La previa ya no refleja el catálogo (las que se crearon ahora cuentan como existentes).
        BtnPrevia_Click(sender, e);
    }

    private void BtnCerrar_Click(object? sender, EventArgs e)
    {
        Close();
    }

    private static void Avisar(string texto)
    {
        DevExpress.XtraEditors.XtraMessageBox.Show(texto, "Generar artículos",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
