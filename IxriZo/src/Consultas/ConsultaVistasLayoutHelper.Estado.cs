/*
 * Holds the shared state behind the consultation layout helper. Sets and weak tables record which
 * forms, grid views, tree lists, columns and bar items are already wired up, and dictionaries keep
 * their original layouts. Lookup tables map foreign-key column names to catalogs, list filter
 * operators and name sensitive columns. The outside calls are writable delegates, so callers can
 * swap them: reading packages, listing views, reporting failures, checking permission and local
 * mode, and creating views. Text is reduced to bare lowercase letters so query buttons can be
 * matched by caption or name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraCharts;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using DevExpress.XtraRichEdit;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using IxriZo.Core.Vistas;
using IxriZo.Diagnostico;
using FontStyle = System.Drawing.FontStyle;
using IxriZo.Helpers;
using IxriZo.Reportes;
using Microsoft.Win32;
namespace IxriZo.Consultas;

public static partial class ConsultaVistasLayoutHelper
{
    /// <summary>
    /// These hash sets keep strong references, so an entry stays until it is removed.
    /// </summary>
    private static readonly HashSet<Form> AttachedForms = new();
    private static readonly HashSet<GridView> AttachedGridViewDisplayText = new();
    private static readonly HashSet<GridView> AttachedPopupMenu = new();
    /// <summary>
    /// A weak table holds its key weakly, so the entry goes away once the grid is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<GridView, object> RejillasConBarra = new();
    /// <summary>
    /// A Dictionary keyed by the view keeps each view alive for as long as its saved layout is
    /// stored.
    /// </summary>
    private static readonly Dictionary<GridView, string> OriginalLayouts = new();

    private static readonly string[] CamposClavePreferidos =
    {
        "Clave", "Codigo", "Código", "Folio", "Numero", "Número", "NoDocumento"
    };

    /// <summary>
    /// Lookups ignore case, so "idcliente" finds ("Clientes", "IdCliente", "Clave", "Nombre"). For
    /// IdFormaPago the last two elements are both "Nombre".
    /// </summary>
    private static readonly Dictionary<string, (string, string, string, string)> CatalogoRelaciones =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["IdArticulo"] = ("Articulos", "IdArticulo", "Clave", "Nombre"),
            ["IdAlmacen"] = ("Almacenes", "IdAlmacen", "Clave", "Nombre"),
            ["IdCliente"] = ("Clientes", "IdCliente", "Clave", "Nombre"),
            ["IdProveedor"] = ("Proveedores", "IdProveedor", "Clave", "Nombre"),
            ["IdUsuario"] = ("Usuarios", "IdUsuario", "Usuario", "Nombre"),
            ["IdTienda"] = ("Tiendas", "IdTienda", "Clave", "Nombre"),
            ["IdFormaPago"] = ("FormasPago", "IdFormaPago", "Nombre", "Nombre"),
            ["IdCategoria"] = ("Categorias", "IdCategoria", "Clave", "Nombre"),
            ["IdFamilia"] = ("Familias", "IdFamilia", "Clave", "Nombre"),
            ["IdSubfamilia"] = ("Subfamilias", "IdSubfamilia", "Clave", "Nombre"),
            ["IdUnidad"] = ("Unidades", "IdUnidad", "Clave", "Nombre"),
        };

    private static readonly ConditionalWeakTable<GridView, Form> Administradas = new();
    private static readonly ConditionalWeakTable<Form, Dictionary<string, PaqueteVista>> Paquetes = new();

    /// <summary>
    /// The default builds a new service for each call.
    /// </summary>
    internal static Func<string, int, PaqueteVista> LectorPaqueteVistas =
        (clave, usuario) => new VistasPublicadasService().Leer(clave, usuario);

    internal static Func<string, IReadOnlyList<(int, string)>> ProveedorVistas =
        claveBase => new VistasNombradasService().DeClaveBase(claveBase);

    internal static Action<IWin32Window?, string, Exception> AvisarFalla = (owner, queFallo, ex) =>
    {
        // Rejected views are not logged, and the empty reference is passed to the message text.
        bool rechazada = ex is VistaRechazadaException;
        // Any other failure is logged first, and the reference returned is shown to the user.
        string referencia = rechazada ? string.Empty : ErroresUi.Registrar("Vistas: " + queFallo, ex, null);
        // Errors thrown while showing the box are swallowed, so reporting a failure never throws.
        try
        {
            XtraMessageBox.Show(
                owner,
                TextoFalla(queFallo, ex, referencia),
                "Vistas",
                MessageBoxButtons.OK,
                rechazada ? MessageBoxIcon.Warning : MessageBoxIcon.Error);
        }
        catch
        {
        }
    };

    /// <summary>
    /// StrongBox lets the text be replaced in place without adding the column to the table again.
    /// </summary>
    private static readonly ConditionalWeakTable<GridColumn, StrongBox<string>> AyudaDeLaPantalla = new();
    private static readonly Dictionary<TreeList, string> OriginalLayoutsArbol = new();

    private static readonly ConditionalWeakTable<BarItem, object> BotonesCerrarVentana = new();
    private static readonly object MarcaCerrarVentana = new();

    /// <summary>
    /// The default Operador of FiltroFijo, "contiene", is the first key here.
    /// </summary>
    private static readonly (string Clave, string Texto)[] OperadoresFiltro =
    {
        ("contiene", "Contiene"),
        ("igual", "Igual a"),
        ("distinto", "Distinto de"),
        ("mayor", "Mayor que"),
        ("menor", "Menor que"),
        ("entre", "Entre"),
        ("empieza", "Empieza con"),
        ("vacio", "Está vacío")
    };

    internal static Func<bool> TienePermisoVistas =
        () => IxriZo.Security.RoleGuard.HasPermission("FUNC_CFG_VISTAS");

    internal static Func<bool> EnModoLocal =
        () => IxriZo.Sincronizacion.ConexionRouter.EnModoLocal;

    internal static Action<Form, string> CrearVistaNueva = CrearVistaNuevaFlujo;

    private static readonly string[] TokensBotonConsulta =
    {
        "consultar", "buscar", "actualizar", "refrescar", "recargar", "aplicarfiltro", "aplicarfiltros"
    };

    private static readonly (string, bool)[] MetodosDeConsulta =
    {
        ("CargarDatos", false),
        ("CargarConsulta", false),
        ("Consultar", false),
        ("Cargar", true),
        ("Recargar", true)
    };

    /// <summary>
    /// Matching ignores case, so "password" and "PASSWORD" are both in the set.
    /// </summary>
    private static readonly HashSet<string> ColumnasSecretas = new(StringComparer.OrdinalIgnoreCase)
    {
        "Password", "PasswordHash", "PasswordKEY", "PasswordPAC", "Contrasena", "Contraseña", "Pass", "Pwd", "Pin",
        "CodigoHash", "TokenHash", "token_activacion", "Token", "ApiKey", "SecretKey", "Secreto", "ClientSecret",
        "RefreshToken", "AccessToken", "Template", "Huella", "HuellaDigital"
    };

    // Deja solo las letras en minusculas y sin acentos.
    internal static string SoloLetras(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return string.Empty;

        var sb = new StringBuilder();
        // FormD splits an accented letter into its base letter plus a combining mark, for example
        // "ó" into "o" and a mark.
        string descompuesto = s.Normalize(NormalizationForm.FormD);
        foreach (char ch in descompuesto)
        {
            // Marks, digits, spaces and punctuation are dropped, so "Código" becomes "codigo" and
            // "Btn_Buscar2" becomes "btnbuscar".
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark && char.IsLetter(ch))
                sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }

    // Un boton es de consulta si su texto es uno de los tokens o su nombre termina en uno.
    internal static bool EsBotonDeConsulta(string texto, string nombre)
    {
        string textoNormalizado = SoloLetras(texto);
        string nombreNormalizado = SoloLetras(nombre);
        foreach (string token in TokensBotonConsulta)
        {
            // The text must equal a whole token. "Buscar ahora" becomes "buscarahora", which
            // matches nothing.
            if (textoNormalizado == token)
                return true;
            // The name only needs to end with a token, so "btnAplicarFiltros" matches
            // "aplicarfiltros". An empty name never matches.
            if (nombreNormalizado.EndsWith(token, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    private sealed class FiltroFijo
    {
        public string? Valor { get; set; }
        public string? Valor2 { get; set; }
        public string Campo { get; set; } = string.Empty;
        public string Operador { get; set; } = "contiene";
    }
}
