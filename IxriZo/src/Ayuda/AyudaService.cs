using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using IxriZo.Core.Ayuda;

namespace IxriZo.Ayuda;

/// <summary>
/// El puente entre la capa pura (que sólo ENCUENTRA) y la app WinForms (que
/// permite y abre):
///
///   <list type="bullet">
///     <item>Busca en el manual que está EMBEBIDO en el programa.</item>
///
///     <item>Decide el permiso con el MISMO <c>RoleGuard</c> que usa el
///     resto de la app.</item>
///
///     <item>Ejecuta la acción resolviendo el destino contra el menú REAL
///     del shell abierto.</item>
/// </list>
/// </summary>
public static class AyudaService
{
    /// <summary>Una sección encontrada y lo que se puede hacer con ella.</summary>
    public sealed class Item
    {
        public SeccionAyuda Seccion { get; set; } = new();
        public bool EsSugerencia { get; set; }

        /// <summary>
        /// El renglón habla de un procedimiento concreto: dice dónde está o
        /// qué abrir. Si no, describe un concepto o un KPI.
        /// </summary>
        public bool EsProcedimiento => Seccion.DondeEsta.Length > 0 || Seccion.Abrir.Length > 0;

        public AyudaPermiso.Decision Permiso { get; set; } = new();

        /// <summary>
        /// Renglón del menú real por el que se llega a esta sección, o "" si no
        /// se resolvió dentro del shell abierto. Ver <see cref="ResolverDestino"/>.
        /// </summary>
        public string Destino { get; set; } = "";

        /// <summary>
        /// A section can open either through its own form alias or through a resolved menu row;
        /// either one is enough.
        /// </summary>
        public bool PuedeAbrir => Seccion.Abrir.Length > 0 || Destino.Length > 0;
    }

    public sealed class Respuesta
    {
        public List<Item> Items { get; set; } = new();
        public AyudaBusqueda.Veredicto Veredicto { get; set; }
        public string Motivo { get; set; } = "";
    }

    /// <summary>
    /// Busca y decide el permiso. No abre nada: el formulario sólo quiere
    /// presentar.
    /// </summary>
    public static Respuesta Preguntar(string pregunta, int tope = 4)
    {
        var (veredicto, encontradas, motivo) = AyudaBusqueda.Analizar(AyudaManualEmbebido.Indice, pregunta, tope);

        var resp = new Respuesta { Veredicto = veredicto, Motivo = motivo };
        // With no matches the response keeps the verdict and reason but carries no items.
        if (encontradas.Count == 0)
            return resp;

        foreach (var e in encontradas)
        {
            resp.Items.Add(new Item
            {
                Seccion = e.Seccion,
                EsSugerencia = e.EsDebil,
                Permiso = AyudaPermiso.Decidir(e.Seccion, TienePermiso, AyudaPermiso.EsEstrictaConocida),
                Destino = ResolverDestino(e.Seccion),
            });
        }

        return resp;
    }

    /// <summary>
    /// Qué claves puede ejercer este usuario, por el MISMO método que el
    /// resto de la app. Si la consulta falla se trata como que no la tiene.
    /// </summary>
    private static bool TienePermiso(string clave)
    {
        try
        {
            return IxriZo.Security.RoleGuard.HasPermission(clave);
        }
        catch (Exception ex)
        {
            IxriZo.Helpers.AppLogger.Debug($"[AyudaService.TienePermiso] {clave}: {ex.Message}");
            // A failing permission query counts as denied, so an error never grants access.
            return false;
        }
    }

    /// <summary>
    /// Autoriza abrir esta sección según la decisión de permiso ya tomada:
    /// si está permitida o sin comprobar pasa sola, si está denegada no pasa,
    /// y en otro caso se pide la clave. Devuelve false cuando no se autorizó.
    /// </summary>
    public static bool AutorizarSeccion(Form? owner, Item item)
    {
        var l = item?.Permiso;
        if (l == null) return false;

        // Any verdict other than the three listed falls through to an interactive key request,
        // whose result decides whether the section may open.
        return l.Veredicto switch
        {
            AyudaPermiso.Veredicto.Permitido => true,
            AyudaPermiso.Veredicto.Libre => true,
            AyudaPermiso.Veredicto.NoDelegable => false,
            _ => IxriZo.Security.RoleGuard.RequirePermission(
                owner,
                l.Clave,
                $"consultar cómo se hace «{item!.Seccion.Titulo}»"),
        };
    }

    private static string ResolverDestino(SeccionAyuda seccion)
    {
        // Without an open shell there is no menu to match against, so every item gets an empty
        // destination.
        var shell = System.Windows.Forms.Application.OpenForms.OfType<AccordionShellForm>().FirstOrDefault();
        if (shell == null)
            return "";

        foreach (var candidato in CandidatosDestino(seccion))
        {
            try
            {
                // The first candidate the shell recognizes wins, so route order decides which row
                // is chosen.
                if (shell.ExisteModulo(candidato))
                    return candidato;
            }
            catch
            {
                // Ante la duda NO se resuelve a un destino que quizá no sea
                // el correcto.
            }
        }

        return "";
    }

    /// <summary>
    /// Nombres de renglón por los que se puede llegar, en orden de
    /// preferencia: los tramos de la ruta primero, el título después.
    /// </summary>
    private static IEnumerable<string> CandidatosDestino(SeccionAyuda seccion)
    {
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var tramos = TramosDeRuta(seccion.DondeEsta);
        // Del más específico (el final) para atrás: «CAJAS» es el cajón y no
        // debe ganarle a «Historial de cajas».
        for (var i = tramos.Count - 1; i >= 0; i--)
        {
            if (vistos.Add(tramos[i])) yield return tramos[i];
        }

        var titulo = LimpiarNombre(seccion.Titulo);
        // The cleaned title is the last resort, tried only after every route token, and skipped if
        // it matches one of them.
        if (titulo.Length > 0 && vistos.Add(titulo)) yield return titulo;
    }

    private static List<string> TramosDeRuta(string ruta)
    {
        var tramos = new List<string>();
        if (string.IsNullOrWhiteSpace(ruta)) return tramos;

        // The route can use "→", ">" or "·" as a separator, so "Ventas > Cortes · Historial" gives
        // three raw tokens.
        foreach (var cruda in ruta.Split(new[] { '→', '>', '·' }))
        {
            var t = LimpiarNombre(cruda);
            // Tokens shorter than three characters after cleaning are dropped, as are the generic
            // "menú lateral", "cintilla", "cajón…" and "pestaña…" segments, which name containers
            // rather than menu rows.
            if (t.Length < 3) continue; // "BI", "EY"…
            if (t.Equals("menú lateral", StringComparison.OrdinalIgnoreCase)) continue;
            if (t.Equals("cintilla", StringComparison.OrdinalIgnoreCase)) continue;
            if (t.StartsWith("cajón", StringComparison.OrdinalIgnoreCase)) continue;
            if (t.StartsWith("pestaña", StringComparison.OrdinalIgnoreCase)) continue;
            tramos.Add(t);
        }
        return tramos;
    }

    /// <summary>La ruta tal como se le enseña al usuario.</summary>
    public static string Ruta(Item item)
        => (item?.Seccion.DondeEsta ?? "")
            .Replace("**", "").Replace("*", "").Replace("`", "")
            .Replace("→", " > ")
            .Trim();

    private static string LimpiarNombre(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var t = s!.Replace("**", "").Replace("*", "").Replace("`", "").Trim();
        // «Emisión masiva de etiquetas / (impresión)»: el paréntesis es
        // aclaración, no nombre.
        t = System.Text.RegularExpressions.Regex.Replace(t, @"\s*\([^)]*\)", "").Trim();
        // Trailing and leading punctuation and dashes are trimmed after the parenthesis removal,
        // so a leftover "Nombre:" ends as "Nombre".
        return t.Trim(new[] { ' ', '.', ',', ':', ';', '—', '-' });
    }

    /// <summary>
    /// Abre la pantalla de la sección: por su formulario y su parámetro de
    /// inicio cuando la sección los indica, y si no por el renglón del menú.
    /// Devuelve null si se abrió (o si no se autorizó), y si no el motivo
    /// para mostrarlo.
    /// </summary>
    public static string? AbrirDestino(Form? owner, Item item)
    {
        if (item == null || !item.EsProcedimiento)
            return "Esta sección no lleva a una pantalla concreta.";

        var shell = System.Windows.Forms.Application.OpenForms.OfType<AccordionShellForm>().FirstOrDefault();

        // Pantalla técnica conocida: se abre POR SU FORMULARIO.
        var (alias, parametro) = DestinoTecnico(item);

        // A form alias takes priority over the menu row even when a destination was resolved.
        if (alias.Length > 0)
        {
            var t = AccordionShellForm.ResolverTipoFormulario(alias);
            if (t == null)
                return $"No encontré la pantalla «{alias}» en esta versión.\n\nRuta:  {Ruta(item)}";

            // El permiso se toma del formulario, no del alias.
            var clave = AccordionShellForm.PermisoDeFormulario(t.Name);
            if (clave != null)
            {
                var motivo = $"abrir «{item.Seccion.Titulo}»";
                // When the key is known as strict or the section declares it needs no supervisor,
                // only the strict check can authorize; otherwise an open shell counts as already
                // authorized and the ordinary check runs only without it.
                var autorizado = IxriZo.Core.Ayuda.AyudaPermiso.EsEstrictaConocida(clave)
                              || IxriZo.Core.Ayuda.AyudaPermiso.DeclaraSinSupervisor(item.Seccion)
                    ? IxriZo.Security.RoleGuard.RequirePermissionEstricto(owner, clave, motivo)
                    : shell != null || IxriZo.Security.RoleGuard.RequirePermission(owner, clave, motivo);
                if (!autorizado) return null;
            }

            // This screen opens through its own static entry point rather than the shell, and a
            // true result means permissions changed, so the shell redraws the menu to match.
            if (t == typeof(IxriZo.Security.FrmUsuariosPermisos))
            {
                // Si cambiaron los permisos, el menú se redibuja.
                if (IxriZo.Security.FrmUsuariosPermisos.Abrir(owner, null, null))
                    shell?.RefrescarMenu();
                return null;
            }

            if (shell != null)
            {
                // The open is posted to the shell's message loop so this call returns at once; an
                // exception inside the posted call is only logged and never reaches the caller,
                // which has already returned null.
                shell.BeginInvoke(() =>
                {
                    try
                    {
                        shell.AbrirFormularioPorTipo(t.Name, f => Configurar(f, parametro));
                    }
                    catch (Exception ex)
                    {
                        IxriZo.Helpers.AppLogger.Debug($"[AyudaService] {ex.Message}");
                    }
                });
                shell.Activate();
                return null;
            }

            try
            {
                // Without a shell the form is created here and shown modally, so this call blocks
                // until the user closes it; the form is disposed right after.
                if (Activator.CreateInstance(t) is not System.Windows.Forms.Form f)
                    return $"No se pudo abrir la pantalla.\n\nRuta:  {Ruta(item)}";
                Configurar(f, parametro);
                f.ShowDialog(owner);
                ((Component)f).Dispose();
                return null;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug($"[AyudaService.AbrirDestino diálogo] {ex.Message}");
                return $"No se pudo abrir la pantalla desde aquí.\n\nRuta:  {Ruta(item)}";
            }
        }

        // Opening by menu row needs the shell, since both the lookup and the open go through it.
        if (shell == null)
            return "Esto se hace desde Administración POS, que no está abierta en esta caja.\n\nRuta:  " + Ruta(item);

        if (item.Destino.Length == 0)
            return "No encontré ese renglón en el menú de esta caja —puede estar renombrado.\n\nRuta:  " + Ruta(item);

        try
        {
            // La orden se PROGRAMA y se devuelve: quien abre la ayuda no debe
            // quedar esperando a que el shell termine de abrir el módulo.
            shell.BeginInvoke(() =>
            {
                try
                {
                    shell.AbrirModuloPorNombre(item.Destino);
                }
                catch (Exception ex)
                {
                    IxriZo.Helpers.AppLogger.Debug($"[AyudaService.AbrirDestino] {ex.Message}");
                }
            });
            // Traer la pantalla pedida a la vista.
            shell.Activate();
            return null;
        }
        catch (Exception ex)
        {
            IxriZo.Helpers.AppLogger.Debug($"[AyudaService.AbrirDestino] {ex.Message}");
            return $"No se pudo abrir la pantalla: {ex.Message}";
        }
    }

    /// <summary>
    /// «Formulario?clave=valor» → formulario + parámetro de inicio. Sin «?»
    /// no hay parámetro; sin «=» el parámetro es todo lo que sigue al «?».
    /// </summary>
    private static (string alias, string? parametro) DestinoTecnico(Item item)
    {
        var crudo = (item.Seccion.Abrir ?? "").Trim();
        if (crudo.Length == 0) return ("", null);

        var i = crudo.IndexOf('?');
        if (i < 0) return (crudo, null);

        var formulario = crudo.Substring(0, i).Trim();
        var consulta = crudo.Substring(i + 1).Trim();
        var igual = consulta.IndexOf('=');
        // For "FrmX?tipo=Entrada" the result is ("FrmX", "Entrada"); for "FrmX?Entrada" it is
        // ("FrmX", "Entrada"); only the first "=" splits, so a later "=" stays in the value.
        return (formulario, igual >= 0 ? consulta.Substring(igual + 1).Trim() : consulta);
    }

    /// <summary>
    /// Pasa el parámetro de inicio al formulario que lo admite
    /// (<c>FrmMovimientoInventario.IniciarEnTipo</c>). Los demás no lo usan.
    /// </summary>
    private static void Configurar(System.Windows.Forms.Form form, string? parametro)
    {
        if (form == null || string.IsNullOrWhiteSpace(parametro)) return;

        if (form is IxriZo.Inventario.FrmMovimientoInventario mov)
            mov.IniciarEnTipo(parametro!);
    }
}
