using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Mask;
using DevExpress.XtraEditors.Repository;
using Microsoft.Data.SqlClient;
using IxriZo.Articulos;

namespace IxriZo.Edicion;

/// <summary>
/// Puente entre una columna del catálogo y su editor de DevExpress: primero decide qué editor corresponde a la
/// columna, después sabe leerlo y escribirlo. El editor puede venir del llamador —un diálogo genérico o un formulario
/// con identidad propia—: en ese caso basta recibirlo ya decidido para mostrarse, etiquetarse y leerse.
/// </summary>
public sealed class CatalogoCampo
{
    public CatalogoColumna Columna { get; }
    public BaseEdit Editor { get; }
    /// <summary>La etiqueta legible derivada del nombre de la columna; el nombre en bruto del catálogo como último recurso.</summary>
    public string Etiqueta { get; }

    private CatalogoCampo(CatalogoColumna columna, BaseEdit editor, string etiqueta)
    {
        Columna = columna;
        Editor = editor;
        Etiqueta = etiqueta;
    }

    /// <summary>
    /// Constructor del campo. <paramref name="editorPersonalizado"/> lo lleva la entidad que necesita un editor propio
    /// en lugar del que se construiría a partir de la columna.
    /// </summary>
    public static CatalogoCampo Crear(CatalogoColumna c, BaseEdit editorPersonalizado = null)
    {
        string etiqueta = Humanizar(c);
        BaseEdit editor = editorPersonalizado ?? ConstruirEditor(c);
        // The caption is set only when the editor's text is empty, so a custom CheckEdit keeps its
        // own caption.
        if (editor is CheckEdit ch && string.IsNullOrEmpty(ch.Text))
            ch.Text = etiqueta;   // el CheckEdit lleva su propia leyenda a la derecha de la casilla
        return new CatalogoCampo(c, editor, etiqueta);
    }

    private static BaseEdit ConstruirEditor(CatalogoColumna c)
    {
        if (c.TablaReferida != null)
        {
            var cbo = new LookUpEdit();
            cbo.Properties.NullText = c.AceptaNulo ? "(ninguno)" : "(seleccione)";
            cbo.Properties.DisplayMember = "Descripcion";
            cbo.Properties.ValueMember = "Id";
            cbo.Properties.ShowHeader = false;
            cbo.Properties.SearchMode = SearchMode.AutoComplete;
            cbo.Properties.DataSource = CargarCatalogoReferido(c.TablaReferida, c.ColumnaReferida);
            return cbo;
        }
        // The caption starts empty so that Crear fills it with the label.
        if (c.EsBit) return new CheckEdit { Text = string.Empty };
        if (EsColor(c))
        {
            var el = new ColorPickEdit();
            el.Properties.ShowSystemColors = false;
            el.Properties.ShowWebColors = true;
            el.Properties.ShowCustomColors = true;
            el.Properties.ColorAlignment = DevExpress.Utils.HorzAlignment.Center;
            el.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            el.Properties.NullText = "(automático)";                // color nulo = el del botón se calcula solo
            return el;
        }
        if (c.EsFecha)
        {
            var dt = new DateEdit();
            dt.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dt.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dt.Properties.Mask.MaskType = MaskType.DateTime;
            dt.Properties.AllowNullInput = c.AceptaNulo ? DevExpress.Utils.DefaultBoolean.True : DevExpress.Utils.DefaultBoolean.False;
            return dt;
        }
        if (c.EsEntero || c.EsDecimal)
        {
            var sp = new SpinEdit();
            sp.Properties.Mask.UseMaskAsDisplayFormat = true;
            sp.Properties.Mask.MaskType = MaskType.Numeric;
            // Decimal columns show at most six decimal places. For example, scale 4 gives the mask
            // "n4", and scale 10 is capped to "n6".
            sp.Properties.Mask.EditMask = c.EsEntero ? "n0" : "n" + Math.Min((int)c.Escala, 6);
            sp.Properties.IsFloatValue = !c.EsEntero;
            sp.Properties.AllowNullInput = c.AceptaNulo ? DevExpress.Utils.DefaultBoolean.True : DevExpress.Utils.DefaultBoolean.False;
            // The maximum and minimum are opened to the full decimal range so the spinner does not
            // clip typed values. The database still enforces its own column limits.
            sp.Properties.MaxValue = decimal.MaxValue ;
            sp.Properties.MinValue = decimal.MinValue;
            return sp;
        }
        // Binary columns that are not images get a disabled text box with a notice. Mostrar later
        // overwrites that notice with the value's text.
        if (c.EsBinario && !c.EsImagen)
        {
            var t = new TextEdit { Enabled = false };
            t.EditValue = "(datos binarios: no se capturan aquí)";
            return t;
        }
        if (c.EsImagen)
        {
            var pic = new PictureEdit { Properties = { SizeMode = PictureSizeMode.Squeeze, ShowMenu = true } };
            pic.Properties.NullText = "(sin imagen)";
            pic.MinimumSize = new Size(0, 90);
            return pic;
        }
        // A length of -1 means MAX. Such columns, and any longer than 250, get a multiline editor.
        if (c.Longitud == -1 || c.Longitud > 250)
        {
            var memo = new MemoEdit();
            memo.Properties.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            // The length limit is applied only when it is positive, so MAX columns stay unlimited.
            if (c.Longitud > 0) memo.Properties.MaxLength = c.Longitud;
            memo.MinimumSize = new Size(0, 60);
            return memo;
        }

        var t2 = new TextEdit();
        if (c.Longitud > 0) t2.Properties.MaxLength = c.Longitud;
        t2.Properties.NullValuePrompt = PistaDe(c);
        t2.Properties.NullValuePromptShowForEmptyValue = true;
        return t2;
    }

    /// <summary>Muestra en el editor el valor que llegó del motor. DBNull cuenta como vacío, nunca como error.</summary>
    public void Mostrar(object valor)
    {
        // Null and DBNull are handled the same way, and every editor turns them into an empty
        // display.
        bool vacio = valor == null || valor == DBNull.Value;
        switch (Editor)
        {
            case CheckEdit ch:
                // An empty BIT value shows as unchecked. Valor then returns false, so a NULL bit
                // is saved back as false.
                ch.Checked = !vacio && Convert.ToBoolean(valor);
                break;
            case ColorPickEdit el:
                el.EditValue = vacio ? null : ColorDeValor(valor);
                break;
            case PictureEdit pic:
                // A stored value that is not a byte array makes this cast throw, because the
                // PictureEdit branch has no fallback.
                pic.Image = vacio ? null : ArticulosImagenesService.AImage((byte[])valor);   // bytes guardados → Image
                break;
            case LookUpEdit l:
                l.EditValue = vacio ? null : valor;
                break;
            case DateEdit d:
                d.EditValue = vacio ? null : Convert.ToDateTime(valor);
                break;
            case SpinEdit s:
                s.EditValue = vacio ? null : Convert.ToDecimal(valor, System.Globalization.CultureInfo.InvariantCulture);
                break;
            default:
                // Any editor not matched above receives the value as text.
                Editor.EditValue = vacio ? string.Empty : valor.ToString();
                break;
        }
    }

    /// <summary>Valor listo para ir de parámetro: vacío → NULL si la columna lo acepta, cadena vacía o cero si no.</summary>
    public object Valor()
    {
        switch (Editor)
        {
            case CheckEdit ch:
                return ch.Checked;
            case ColorPickEdit el:
                return ValorColor(el);
            case PictureEdit pic:
                return ValorImagen(pic);
            case LookUpEdit l:
                // An empty lookup always returns NULL, even when the column does not accept nulls.
                // Faltante reports that case as missing.
                if (l.EditValue == null || l.EditValue == DBNull.Value)
                    return DBNull.Value;
                // El editor entrega el valor del miembro: si la columna es numérica, se convierte
                if (Columna.EsEntero) return Convert.ToInt32(l.EditValue);
                string elegido = l.EditValue.ToString()?.Trim() ?? string.Empty;
                return elegido.Length == 0 ? (Columna.AceptaNulo ? DBNull.Value : (object)string.Empty) : elegido;
            case DateEdit d:
                return d.EditValue != null && d.EditValue != DBNull.Value
                    ? Convert.ToDateTime(d.EditValue)
                    : (Columna.AceptaNulo ? DBNull.Value : (object)IxriZo.Configuracion.HorarioSistema.Ahora().Date);
            case SpinEdit s:
                if (s.EditValue == null || s.EditValue == DBNull.Value)
                    return Columna.AceptaNulo ? DBNull.Value : (object)0m;
                var val = Convert.ToDecimal(s.EditValue, System.Globalization.CultureInfo.InvariantCulture);
                // Convert.ToInt64 rounds a fractional value to the nearest even integer, so 2.5
                // becomes 2 and 3.5 becomes 4.
                return Columna.EsEntero ? Convert.ToInt64(val) : val;
            default:
                string texto = (Editor.EditValue?.ToString() ?? string.Empty).Trim();
                return texto.Length == 0 ? (Columna.AceptaNulo ? DBNull.Value : (object)string.Empty) : texto;
        }
    }

    /// <summary>La columna lleva color si se llama así y es entera, o texto corto (hasta 20 caracteres) que no es otro tipo.</summary>
    public static bool EsColor(CatalogoColumna c) => c.TablaReferida == null && c.Nombre.StartsWith("Color", StringComparison.OrdinalIgnoreCase)
        && (c.EsEntero || (!c.EsBinario && !c.EsBit && !c.EsFecha && !c.EsDecimal && c.Longitud > 0 && c.Longitud <= 20));

    /// <summary>
    /// El valor guardado vuelto color. Se atiende primero el tipo entero y después la forma del texto;
    /// cuando nada cuadra no se pinta.
    /// </summary>
    private static Color? ColorDeValor(object valor)
    {
        try
        {
            // Numeric types go straight to the saved-color conversion. Text that parses as an
            // integer takes the same route, and any other text is read as HTML hex with or without
            // a leading '#'.
            if (valor is int or long or short)
                return IxriZo.Ventas.TemaTouch.ColorGuardado(Convert.ToInt32(valor));
            string texto = (valor.ToString() ?? string.Empty).Trim();
            if (texto.Length == 0) return null;
            if (int.TryParse(texto, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int entero))
                return IxriZo.Ventas.TemaTouch.ColorGuardado(entero);
            System.Drawing.Color c = System.Drawing.ColorTranslator.FromHtml(texto.StartsWith('#') ? texto : "#" + texto);
            return c;
        }
        catch { return null; }   // una cadena que no es ningún color — se deja sin pintar
    }

    /// <summary>
    /// Color → valor de la columna. Sin color (vacío o transparente): NULL si la columna lo acepta, si no cero o cadena vacía.
    /// La columna entera lo recibe ARGB con el alfa forzado a FF; la de texto, como #RRGGBB.
    /// </summary>
    private object ValorColor(ColorPickEdit el)
    {
        Color c = el.EditValue is Color v ? v : Color.Empty;
        // A transparent color (alpha 0) counts as no color, the same as an empty editor value.
        if (c.IsEmpty || c.A == 0)
            return Columna.AceptaNulo ? DBNull.Value : (Columna.EsEntero ? (object)0 : string.Empty);
        // An integer column gets the ARGB value with alpha forced to FF, so a color picked with
        // partial transparency is stored opaque. For example, pure red gives 0xFFFF0000, which
        // reads as -65536 in an int.
        return Columna.EsEntero ? (object)(c.ToArgb() | unchecked((int)0xFF000000)) : $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }

    private Image _imagenCodificada;   // para no recodificar el PNG en cada lectura del mismo valor
    private byte[] _bytesCodificados;

    /// <summary>La imagen llega como Image del editor, pero la base la guarda PNG — se codifica. Imagen quitada → NULL, no bytes vacíos.</summary>
    private object ValorImagen(PictureEdit pic)
    {
        if (pic.Image == null)
            return DBNull.Value;
        // The cache is checked by reference, so only the same Image object reuses the stored
        // bytes. A newly loaded picture is always encoded again, even if its pixels match.
        if (ReferenceEquals(pic.Image, _imagenCodificada) && _bytesCodificados != null)
            return _bytesCodificados;
        using var s = new MemoryStream();
        pic.Image.Save(s, ImageFormat.Png);
        _imagenCodificada = pic.Image;
        return _bytesCodificados = s.ToArray();
    }

    /// <summary>Tipo de los parámetros ADO.NET, para que el saber de qué tipo va la columna no se repita en quien guarda.</summary>
    public SqlDbType TipoParametro() => Columna.TipoSql switch
    {
        "varbinary" or "binary" or "image" => SqlDbType.VarBinary,
        "bit" => SqlDbType.Bit,
        "int" => SqlDbType.Int,
        "smallint" => SqlDbType.SmallInt,
        "tinyint" => SqlDbType.TinyInt,
        "bigint" => SqlDbType.BigInt,
        "decimal" or "numeric" => SqlDbType.Decimal,
        "money" => SqlDbType.Money,
        "float" => SqlDbType.Float,
        "real" => SqlDbType.Real,
        "date" => SqlDbType.Date,
        "datetime" => SqlDbType.DateTime,
        "datetime2" => SqlDbType.DateTime2,
        "smalldatetime" => SqlDbType.SmallDateTime,
        "varchar" or "char" or "text" => SqlDbType.VarChar,
        _ => SqlDbType.NVarChar
    };

    /// <summary>Marca obligatoria la columna no anulable. BIT y binarios quedan fuera.</summary>
    public bool EsObligatorio => !Columna.AceptaNulo && !Columna.EsBit && !Columna.EsBinario;

    /// <summary>Detecta el faltante real: NULL o texto vacío en una columna obligatoria. null = se capturó.</summary>
    public string Faltante()
    {
        // BIT and binary columns are never reported as missing.
        if (!EsObligatorio) return null;
        object v = Valor();
        // Zero from a SpinEdit, or a value substituted with a default, is not reported as missing.
        // Only NULL or an empty string is.
        if (v == DBNull.Value || (v is string s && s.Length == 0))
            return "Capture " + Etiqueta.ToLowerInvariant() + ".";
        return null;
    }

    public void MarcarError(string mensaje) => Editor.ErrorText = mensaje ?? string.Empty;
    public bool Revisar() { string f = Faltante(); MarcarError(f); return f == null; }

    private static string PistaDe(CatalogoColumna c) => c.Nombre.ToLowerInvariant() switch
    {
        _ when c.Nombre.ToLowerInvariant().Contains("rfc") => "XAXX010101000",
        _ when c.Nombre.ToLowerInvariant().Contains("curp") => "18 caracteres",
        _ when c.Nombre.ToLowerInvariant().Contains("mail") => "nombre@dominio.com",
        _ when c.Nombre.ToLowerInvariant().Contains("telefono") || c.Nombre.ToLowerInvariant().Contains("celular") || c.Nombre.ToLowerInvariant().Contains("movil") => "10 dígitos",
        _ when c.Nombre.ToLowerInvariant().Contains("codigopostal") || c.Nombre.ToLowerInvariant() == "cp" || c.Nombre.ToLowerInvariant().EndsWith("_cp") => "5 dígitos",
        _ when c.Nombre.ToLowerInvariant().Contains("color") => "#RRGGBB",
        _ when c.Longitud > 0 && c.Longitud <= 20 => $"hasta {c.Longitud} caracteres",
        _ => string.Empty
    };

    /// <summary>'RegimenFiscal' → 'Régimen fiscal'. Solo estética; si no se entiende, deja el nombre original.</summary>
    private static string Humanizar(CatalogoColumna c)
    {
        string nombre = c.Nombre;
        // The "Id" prefix is removed only for lookup columns and only when something follows it.
        if (c.TablaReferida != null && nombre.StartsWith("Id", StringComparison.Ordinal) && nombre.Length > 2)
            nombre = nombre.Substring(2);   // IdProveedor → 'Proveedor', no 'Id proveedor'
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < nombre.Length; i++)
        {
            char ch = nombre[i];
            if (ch == '_') { sb.Append(' '); continue; }
            // A space is added only at a lowercase-to-uppercase change, so runs of capitals such
            // as "RFC" stay together.
            if (i > 0 && char.IsUpper(ch) && !char.IsUpper(nombre[i - 1])) sb.Append(' ');
            sb.Append(ch);
        }
        // Underscores next to capitals can produce double spaces, and this collapses them.
        string texto = sb.ToString().Trim().Replace("  ", " ");
        // A name made only of underscores produces no text, so the raw name is used instead.
        if (texto.Length == 0) return c.Nombre;
        texto = texto.ToLowerInvariant();

        // Los nombres de columna van sin acentos: se restituyen para la etiqueta.
        foreach (var (sin, con) in Acentos)
            texto = texto.Replace(sin, con, StringComparison.OrdinalIgnoreCase);

        char mayus = char.ToUpperInvariant(texto[0]);
        texto = mayus + texto.Substring(1);
        // Acronyms are restored after capitalization. For example, "Rfc cliente" becomes "RFC
        // cliente".
        return Siglas(texto);
    }

    /// <summary>Algunas palabras son siglas y en mayúsculas quedan mejor: 'Rfc', 'Sat', 'Iva'.</summary>
    private static string Siglas(string texto)
    {
        var palabras = texto.Split(' ');
        for (int i = 0; i < palabras.Length; i++)
            if (SiglasConocidas.Contains(palabras[i].ToLowerInvariant()))
                palabras[i] = palabras[i].ToUpperInvariant();
        return string.Join(' ', palabras);
    }

    /// <summary>
    /// Catálogo del lado referido: la llave y una descripción legible según el esquema.
    /// Si la tabla tiene columna de activo, los activos van primero.
    /// </summary>
    private static DataTable CargarCatalogoReferido(string tabla, string llave)
    {
        var dt = new DataTable();
        try
        {
            var esq = CatalogoEsquema.Leer(tabla);                // la descripción y el activo se leen del esquema compartido
            // Without a schema or a descriptive column, the key itself serves as the description.
            string desc = esq?.ColumnaDescriptiva ?? llave;
            string activo = esq?.ColumnaActivo;
            string sql = $"SELECT [{Identificador(llave)}] AS Id, CAST([{Identificador(desc)}] AS NVARCHAR(300)) AS Descripcion " +
                         $"FROM [dbo].[{Identificador(tabla)}] ORDER BY 2";
            // Active rows sort first only when the schema names an active column different from
            // the description. ISNULL(...,1) treats a NULL flag as active, and rows inside each
            // group are then ordered by description.
            if (activo != null && !activo.Equals(desc, StringComparison.OrdinalIgnoreCase))
                sql = $"SELECT [{Identificador(llave)}] AS Id, CAST([{Identificador(desc)}] AS NVARCHAR(300)) AS Descripcion " +
                      $"FROM [dbo].[{Identificador(tabla)}] ORDER BY CASE WHEN ISNULL([{Identificador(activo)}],1) = 1 THEN 0 ELSE 1 END, 2";
            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            new SqlDataAdapter(sql, cn).Fill(dt);
        }
        catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[CatalogoCampo] catálogo referido {tabla}: {ex.Message}"); }
        return dt;
    }

    /// <summary>Nombre de objeto SQL seguro entre corchetes.</summary>
    private static string Identificador(string nombre) => nombre?.Replace("]", "]]");

    private static readonly (string, string)[] Acentos =
    {
        ("comision", "comisión"), ("descripcion", "descripción"), ("direccion", "dirección"),
        ("telefono", "teléfono"), ("codigo", "código"), ("credito", "crédito"),
        ("numero", "número"), ("articulo", "artículo"), ("almacen", "almacén"),
        ("razon", "razón"), ("ubicacion", "ubicación"), ("maximo", "máximo"),
        ("minimo", "mínimo"), ("dias", "días"), ("limite", "límite"),
        ("imagen", "imagen"), ("regimen", "régimen"), ("pais", "país"), ("region", "región"),
        ("telefono2", "teléfono 2"),
    };

    private static readonly HashSet<string> SiglasConocidas = new(StringComparer.OrdinalIgnoreCase)
    { "rfc", "cfdi", "cp", "sat", "iva", "ieps", "isr", "curp", "uuid", "pac", "sku", "ean", "upc", "url", "id", "iepss", "nss", "imss" };
}
