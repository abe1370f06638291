using System.Data;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Catalogos;
using IxriZo.Helpers;

namespace IxriZo.Edicion;

/// <summary>
/// Las columnas editables del esquema que el formulario principal no cubre, colgadas en una pestaña «Otros datos».
/// </summary>
/// <remarks>
/// <b>Qué decide el editor</b> sale de la columna, no de un catálogo escrito aquí: lo arma <see cref="CatalogoLayout"/>.
/// </remarks>
public sealed class CatalogoComplemento
{
    private readonly CatalogoEsquema _esquema;

    /// <summary>Si la pestaña tiene algún editor.</summary>
    public bool HayCampos => _campos.Count > 0;

    /// <summary>Los nombres de las columnas de la pestaña.</summary>
    public IEnumerable<string> Columnas => _campos.Select(c => c.Columna.Nombre);

    private readonly List<CatalogoCampo> _campos = [];

    /// <summary>Estado leído de la base con <see cref="Mostrar"/>, para comparar al guardar con lo que hay ahora en la tabla.</summary>
    private readonly Dictionary<string, object?> _cargados = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Si la última lectura por id falló: los editores no reflejan la fila y no se guardan.</summary>
    private bool _lecturaFallida;

    private CatalogoComplemento(CatalogoEsquema esquema)
    {
        _esquema = esquema;
    }

    /// <param name="yaCubiertas">
    /// Columnas que ya tienen quien las edita (las que forman el layout principal): no se duplican en la pestaña.
    /// </param>
    public static CatalogoComplemento? Montar(XtraForm form, CatalogoEsquema esquema, params string[] yaCubiertas)
    {
        // Matching ignores case, so a covered name spelled with different case from the schema is
        // still skipped rather than shown twice.
        var cubiertas = new HashSet<string>(yaCubiertas, StringComparer.OrdinalIgnoreCase);
        var pendientes = esquema.Editables
            .Where(c => !cubiertas.Contains(c.Nombre))
            .ToList();
        // Returns null rather than an empty tab, so callers must treat null as "no extra columns",
        // not as a failure.
        if (pendientes.Count == 0) return null;

        var comp = new CatalogoComplemento(esquema);
        var contenedor = PrepararContenedor(form);
        // With neither tab control nor layout control there is nowhere to hang the editors; the
        // columns are logged and dropped, not edited.
        if (contenedor is null)
        {
            AppLogger.Debug($"[CatalogoComplemento] {esquema.Tabla}: sin contenedor donde colgar {pendientes.Count} columna(s); se omiten.");
            return null;
        }
        var resultado = CatalogoLayout.Construir(contenedor, contenedor.Root, pendientes);
        comp._campos.AddRange(resultado.Campos);
        return comp;
    }

    /// <summary>
    /// El contenedor donde colgar las columnas no cubiertas: una pestaña «Otros datos» si el formulario
    /// usa <see cref="XtraTabControl"/>, o el <see cref="LayoutControl"/> que ya tenga si no usa pestañas.
    /// </summary>
    private static LayoutControl? PrepararContenedor(Control raiz)
    {
        var tabs = Buscar<XtraTabControl>(raiz);
        if (tabs is not null)
        {
            // The tab is added every time Montar runs, so calling it twice on one form gives two
            // «Otros datos» pages.
            var pagina = new XtraTabPage { Text = "Otros datos" };
            var layout = new LayoutControl { Dock = System.Windows.Forms.DockStyle.Fill };
            layout.Root.GroupBordersVisible = false;
            pagina.Controls.Add(layout);
            tabs.TabPages.Add(pagina);
            return layout;
        }
        // Without tabs the columns join the first LayoutControl found, which is the main layout
        // itself.
        return Buscar<LayoutControl>(raiz);
    }

    private static T? Buscar<T>(Control contenedor) where T : Control
    {
        // Depth-first, in Controls order: the first match at any depth wins, so a nested control
        // can be returned before a later sibling at the top level.
        foreach (Control hijo in contenedor.Controls)
        {
            if (hijo is T hallado) return hallado;
            if (Buscar<T>(hijo) is { } dentro) return dentro;
        }
        return null;
    }

    /// <summary>Carga los valores de la fila en los editores y recuerda cuáles eran (el punto de referencia del «antes» y del «después»).</summary>
    public void Mostrar(DataRow? row)
    {
        _lecturaFallida = false;
        foreach (var campo in _campos)
        {
            // A missing column or a null row both load as null, so the editor shows empty instead
            // of throwing.
            object? valor = row is not null && row.Table.Columns.Contains(campo.Columna.Nombre) ? row[campo.Columna.Nombre] : null;
            // DBNull is stored as null so the later comparison with values read through IsDBNull
            // treats both as the same empty value.
            _cargados[campo.Columna.Nombre] = valor == DBNull.Value ? null : valor;
            campo.Mostrar(valor);
        }
    }

    /// <summary>
    /// Lee la fila del maestro por su id y la muestra. Sin id, o si la lectura falla, deja los editores vacíos.
    /// </summary>
    public void MostrarPorId(int? id)
    {
        if (id is null) { Mostrar(null); return; }
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            // Table and key names come from the schema and are placed inside brackets; only the id
            // travels as a parameter.
            using var cmd = new SqlCommand($"SELECT * FROM [dbo].[{_esquema.Tabla}] WHERE [{_esquema.Pk}] = @id", cnn);
            cmd.Parameters.AddWithValue("@id", id.Value);
            var tabla = new DataTable();
            new SqlDataAdapter(cmd).Fill(tabla);
            Mostrar(tabla.Rows.Count > 0 ? tabla.Rows[0] : null);
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[CatalogoComplemento] leer {_esquema.Tabla}#{id}: {ex.Message}");
            Mostrar(null);
            _lecturaFallida = true;
        }
    }

    /// <summary>
    /// Guarda aparte las columnas de estos complementos: el formulario principal guarda lo suyo en su UPDATE.
    /// Sin nada que guardar no abre conexión.
    /// </summary>
    /// <returns>Si se guardó; si no, <paramref name="error"/> trae el motivo.</returns>
    public bool Guardar(int id, out string? error)
    {
        error = null;
        // Returns true with nothing to save, so callers cannot tell "saved" from "no columns".
        if (_campos.Count == 0) return true;
        if (_lecturaFallida)
        {
            error = "No se pudieron leer los otros datos del registro; no se guardan.";
            return false;
        }
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand { Connection = cnn };
            ArmarUpdate(cmd, id, _campos);
            cmd.ExecuteNonQuery();
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            AppLogger.Debug($"[CatalogoComplemento] guardar {_esquema.Tabla}#{id}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Guarda las columnas de complementos (o solo las indicadas) dentro de la transacción del dueño.
    /// Con <paramref name="columnas"/> en <c>null</c> guarda todas.
    /// </summary>
    public void Guardar(SqlTransaction tx, int id, IReadOnlyCollection<string>? columnas = null, bool verificarConcurrencia = false)
    {
        ArgumentNullException.ThrowIfNull(tx);
        // A committed or rolled-back SqlTransaction has a null Connection; checking here gives a
        // clear message instead of a failure inside the command.
        if (tx.Connection is null) throw new ArgumentException("La transacción ya terminó.", nameof(tx));

        // A name in columnas that is not on this tab is ignored without error.
        var elegidos = columnas is null
            ? [.. _campos]
            : _campos.Where(c => columnas.Contains(c.Columna.Nombre, StringComparer.OrdinalIgnoreCase)).ToList();
        if (elegidos.Count == 0) return;

        // The check runs before the UPDATE and in the same transaction, so the lock it takes is
        // held until the caller commits or rolls back.
        if (verificarConcurrencia) VerificarSinCambiosAjenos(tx, id, elegidos);

        using var cmd = new SqlCommand { Connection = tx.Connection, Transaction = tx };
        ArmarUpdate(cmd, id, elegidos);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Falla si la fila cambió en el maestro entre la lectura y el guardado de las columnas editables, o si ya no existe.
    /// Bloquea la fila (UPDLOCK) durante la comparación para cerrar la carrera contra otro guardado concurrente.
    /// </summary>
    private void VerificarSinCambiosAjenos(SqlTransaction tx, int id, IReadOnlyList<CatalogoCampo> campos)
    {
        List<string> tocadas = [];
        var columnas = string.Join(", ", campos.Select(c => $"[{c.Columna.Nombre}]"));
        using (var lectura = new SqlCommand(
                   $"SELECT {columnas} FROM [dbo].[{_esquema.Tabla}] WITH (UPDLOCK, HOLDLOCK) WHERE [{_esquema.Pk}] = @id",
                   tx.Connection!, tx))
        {
            lectura.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
            using var reader = lectura.ExecuteReader();
            // A deleted row reports every chosen column as a conflict.
            if (!reader.Read())
                throw new ConflictoDeEdicionException(campos.Select(c => c.Columna.Nombre).ToList());
            // Reader ordinal i matches campos[i] because the SELECT lists the columns in that same
            // order.
            for (int i = 0; i < campos.Count; i++)
            {
                object? actual = reader.IsDBNull(i) ? null : reader.GetValue(i);
                // A column never loaded by Mostrar compares as null, so any value now in the table
                // counts as a foreign change.
                _cargados.TryGetValue(campos[i].Columna.Nombre, out var cargado);
                if (HuellaCaptura.Normalizar(cargado) != HuellaCaptura.Normalizar(actual))
                    tocadas.Add(campos[i].Columna.Nombre);
            }
        }
        if (tocadas.Count > 0) throw new ConflictoDeEdicionException(tocadas);
    }

    private void ArmarUpdate(SqlCommand cmd, int id, IEnumerable<CatalogoCampo> campos)
    {
        var sets = new List<string>();
        int n = 0;
        foreach (var campo in campos)
        {
            // Parameters are numbered instead of named after the column, so column names never
            // have to be valid parameter names.
            var param = $"@c{n++}";
            sets.Add($"[{campo.Columna.Nombre}] = {param}");
            var p = cmd.Parameters.Add(param, campo.TipoParametro());
            // A length of 0 leaves Size to the provider, which infers it from the value.
            if (campo.Columna.Longitud != 0) p.Size = campo.Columna.Longitud;
            p.Value = campo.Valor();
        }
        cmd.Parameters.AddWithValue("@id", id);
        cmd.CommandText = $"UPDATE [dbo].[{_esquema.Tabla}] SET {string.Join(", ", sets)} WHERE [{_esquema.Pk}] = @id";
    }

    /// <summary>Las columnas y sus valores cargados en el editor (campos ya tipados), para decidir al guardar.</summary>
    public IReadOnlyList<(string Columna, object? Valor)> Valores() =>
        _campos.Select(c => (c.Columna.Nombre, Nulo(c.Valor()))).ToList();

    private static object? Nulo(object? valor) => valor == DBNull.Value ? null : valor;

    /// <summary>El editor de una columna, si está en esta pestaña.</summary>
    internal CatalogoCampo? Campo(string columna) =>
        _campos.FirstOrDefault(c => c.Columna.Nombre.Equals(columna, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Sin edición: los editores siguen visibles, pero no permiten cambiar el contenido.
    /// </summary>
    public bool SoloLectura
    {
        // With no fields this reports false even though nothing is editable.
        get => _campos.Count > 0 && _campos.All(c => c.Editor.Properties.ReadOnly);
        set
        {
            foreach (var campo in _campos)
                campo.Editor.Properties.ReadOnly = value;
        }
    }

    /// <summary>
    /// La fila actual de las columnas de la pestaña, seleccionadas del maestro por su id.
    /// </summary>
    public DataRow? LeerFila(int id)
    {
        if (_campos.Count == 0) return null;
        using var cnn = SqlConnectionFactory.OpenNew();
        return LeerFila(cnn, null, id);
    }

    /// <summary>Versión dentro de una transacción.</summary>
    internal DataRow? LeerFila(SqlConnection cnn, SqlTransaction? tx, int id)
    {
        // Returns null both when the tab has no fields and when the id has no row.
        if (_campos.Count == 0) return null;
        var columnas = string.Join(", ", _campos.Select(c => $"[{c.Columna.Nombre}]"));
        using var cmd = new SqlCommand($"SELECT {columnas} FROM [dbo].[{_esquema.Tabla}] WHERE [{_esquema.Pk}] = @id", cnn, tx);
        cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
        var tabla = new DataTable();
        new SqlDataAdapter(cmd).Fill(tabla);
        return tabla.Rows.Count > 0 ? tabla.Rows[0] : null;
    }

    /// <summary>
    /// Las piezas de las columnas cambiadas, ya redactadas («otros datos: precio u.: 900 → 950»).
    /// </summary>
    public IReadOnlyList<string> PiezasDeCambio(IReadOnlyList<(string Columna, object? Valor)> antes)
    {
        List<string> piezas = [];
        var anteriores = antes.ToDictionary(v => v.Columna, v => v.Valor, StringComparer.OrdinalIgnoreCase);
        // Credential columns never appear in the change text, since ColumnasCambiadas skips them.
        var cambiadas = ColumnasCambiadas(antes).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var campo in _campos.Where(c => cambiadas.Contains(c.Columna.Nombre)))
        {
            anteriores.TryGetValue(campo.Columna.Nombre, out var antesV);
            var despues = Nulo(campo.Valor());
            // Binary values are only reported as changed; their contents are never written out.
            piezas.Add(campo.Columna.EsBinario
                ? $"otros datos: {campo.Etiqueta} cambió"
                : $"otros datos: {campo.Etiqueta} «{Texto(campo, antesV)}» → «{Texto(campo, despues)}»");
        }
        return piezas;
    }

    /// <summary>
    /// Las columnas de la pestaña, salvo las de credencial, cuyo valor cambió respecto de <paramref name="antes"/>.
    /// </summary>
    /// <remarks>
    /// Compara con <see cref="HuellaCaptura.Normalizar"/>, porque el editor devuelve el tipo convertido: una fecha
    /// puede salir de la base como <c>DateTime</c> y seguir siendo el mismo valor.
    /// </remarks>
    public IReadOnlyList<string> ColumnasCambiadas(IReadOnlyList<(string Columna, object? Valor)> antes)
    {
        var anteriores = antes.ToDictionary(v => v.Columna, v => v.Valor, StringComparer.OrdinalIgnoreCase);
        List<string> mandar = [];
        foreach (var campo in _campos)
        {
            if (campo.Columna.EsCredencial) continue;
            anteriores.TryGetValue(campo.Columna.Nombre, out var valorAntes);
            // Values before and after go through the same normalization, so a different .NET type
            // holding the same value is not a change.
            if (HuellaCaptura.Normalizar(valorAntes) != HuellaCaptura.Normalizar(Nulo(campo.Valor())))
                mandar.Add(campo.Columna.Nombre);
        }
        return mandar;
    }

    /// <summary>El valor de una columna en la redacción del cambio: el nombre del catálogo cuando el editor lo muestra, en vez de su id.</summary>
    private static string Texto(CatalogoCampo campo, object? valor)
    {
        if (valor is null) return string.Empty;
        var cultura = CultureInfo.InvariantCulture;
        if (valor is bool b) return b ? "sí" : "no";
        if (valor is DateTime fecha)
            return fecha.ToString(fecha.TimeOfDay == TimeSpan.Zero ? "dd/MM/yyyy" : "dd/MM/yyyy HH:mm", cultura);
        if (campo.Editor is LookUpEdit lookUp)
        {
            var descripcion = lookUp.Properties.GetDisplayValueByKeyValue(valor)?.ToString();
            // Falls back to the Id and Descripcion columns of the data source when the editor
            // gives no display text; both sides are compared as invariant strings, so 5 and "5"
            // match.
            if (string.IsNullOrWhiteSpace(descripcion)
                && lookUp.Properties.DataSource is DataTable catalogo
                && catalogo.Columns.Contains("Id") && catalogo.Columns.Contains("Descripcion"))
            {
                descripcion = catalogo.Rows.Cast<DataRow>()
                    .FirstOrDefault(r => Convert.ToString(r["Id"], cultura) == Convert.ToString(valor, cultura))
                    ?["Descripcion"]?.ToString();
            }
            // An id with no description prints as "#5", so the change text still shows which id
            // was picked.
            return string.IsNullOrWhiteSpace(descripcion) ? "#" + Convert.ToString(valor, cultura) : descripcion.Trim();
        }
        return (Convert.ToString(valor, cultura) ?? string.Empty).Trim();
    }

    /// <summary>El primer campo obligatorio vacío de la pestaña, para bloquear el guardado como el formulario principal.</summary>
    public string? Faltante()
    {
        foreach (var campo in _campos)
        {
            // Stops at the first field in tab order, so only one missing field is reported at a
            // time.
            var mensaje = campo.Faltante();
            if (mensaje is not null) return mensaje;
        }
        return null;
    }

    /// <summary>
    /// Las columnas que otra terminal cambió en el maestro desde que este editor las leyó.
    /// </summary>
    public sealed class ConflictoDeEdicionException(IReadOnlyList<string> columnas)
        : Exception("Otra terminal modificó " + string.Join(", ", columnas) + " desde que se leyó el registro.")
    {
        /// <summary>
        /// These are the names of the conflicting columns, with the same spelling as the tab's
        /// columns.
        /// </summary>
        public IReadOnlyList<string> Columnas { get; } = columnas;
    }
}
