using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using IxriZo.Core.Datos;

namespace IxriZo.Core.Vistas;

/// <summary>
/// Reglas puras para publicar vistas en el menú: nombre sugerido, cajones, choques de llave,
/// lápidas, orden de los renglones y controles de la pantalla del reporte. Sin SQL ni pantalla.
/// </summary>
public static class PublicacionVista
{
    /// <summary>Primer orden de la banda de reportes.</summary>
    public const int BandaReportes = 300;

    /// <summary>Primer orden fuera de la banda de reportes.</summary>
    public const int FinBandas = 900;

    /// <summary>Orden de módulo y de submenú que marca la lápida (999/999).</summary>
    public const int OrdenLapida = 999;

    /// <summary>Largo máximo del nombre de un cajón.</summary>
    public const int LargoMaximoCajon = 120;

    /// <summary>Último orden de la banda de reportes (899).</summary>
    private const int TopeBanda = FinBandas - 1;

    /// <summary>
    /// Sugiere el nombre de un reporte a partir de la vista ("VW_PS_KardexVIPExcel"
    /// -> "PS Kardex VIP Excel"): quita esquema, corchetes y el prefijo de vista, y separa las palabras.
    /// </summary>
    public static string SugerirNombre(string vista)
    {
        if (string.IsNullOrWhiteSpace(vista))
            return string.Empty;
        var limpio = vista.Replace("[", string.Empty).Replace("]", string.Empty).Replace("\"", string.Empty).Trim();
        // Everything up to the last dot is treated as schema or database and dropped. Only the
        // object name is named.
        var punto = limpio.LastIndexOf('.');
        if (punto >= 0)
            limpio = limpio[(punto + 1)..];
        if (limpio.StartsWith("vw_", StringComparison.OrdinalIgnoreCase))
            limpio = limpio[3..];
        else if (limpio.StartsWith("v_", StringComparison.OrdinalIgnoreCase))
            limpio = limpio[2..];
        else if (limpio.Length > 2 && limpio.StartsWith("vw", StringComparison.OrdinalIgnoreCase) && char.IsUpper(limpio[2]))
            limpio = limpio[2..];
        // Se parte por guion bajo, guion y espacios, y además por las mayúsculas intermedias
        // ("KardexVIPExcel" -> "Kardex VIP Excel"). Una palabra entera en mayúsculas (VIP) no se parte.
        var trozos = new List<string>();
        // Splitting happens first on underscores, hyphens and whitespace, then inside each piece
        // on case changes. A lowercase letter or digit followed by a capital splits, and so does a
        // capital followed by a capital-plus-lowercase. This makes "KardexVIPExcel" become Kardex,
        // VIP, Excel.
        foreach (var seg in Regex.Split(limpio, @"[_\-\s]+"))
            if (seg.Length > 0)
                foreach (var t in Regex.Split(seg, @"(?<=[\p{Ll}\d])(?=\p{Lu})|(?<=\p{Lu})(?=\p{Lu}\p{Ll})"))
                    if (t.Length > 0)
                        trozos.Add(t);
        if (trozos.Count == 0)
            return string.Empty;
        var sb = new StringBuilder();
        for (var i = 0; i < trozos.Count; i++)
        {
            var t = trozos[i];
            // An acronym is a piece of two or more characters whose letters are all capitals and
            // that holds at least one letter. A digit-only piece is not an acronym.
            var acronimo = t.Length > 1 && t.All(c => !char.IsLetter(c) || char.IsUpper(c)) && t.Any(char.IsLetter);
            // Every non-acronym piece is lowercased, and only the first one gets its initial
            // letter back. So "KardexVIPExcel" gives "Kardex VIP excel".
            var parte = acronimo ? t : t.ToLowerInvariant();
            if (i == 0 && !acronimo)
                parte = char.ToUpperInvariant(parte[0]) + parte[1..];
            if (sb.Length > 0)
                sb.Append(' ');
            sb.Append(parte);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Valida un cajón tecleado. <paramref name="cajonesDelGrupo"/> son los cajones que ya
    /// existen en el grupo: si el tecleado coincide con uno ignorando tildes y mayúsculas, el
    /// resultado devuelve el existente. Rechaza los cajones que no dicen nada ("Otros", "General")
    /// y los que repiten el nombre del grupo.
    /// </summary>
    public static ResultadoCajon ValidarCajon(string tecleado, string grupo, IReadOnlyList<string> cajonesDelGrupo)
    {
        var cajon = Colapsar(tecleado);
        // An empty or blank drawer is valid with no name: the row goes without a drawer.
        if (cajon.Length == 0)
            return new ResultadoCajon(true, null, null);
        var normalizado = Normalizar(cajon);
        // The set holds lowercase forms without accents. It matches only as far as Normalizar
        // reduces the typed text to that form.
        if (CajonesVacios.Contains(normalizado))
            return new ResultadoCajon(false, null,
                $"Un cajón llamado «{cajon}» no dice qué tiene dentro: póngale el nombre de lo que contesta, por ejemplo «Por hora» o «Por cliente».");
        if (normalizado == Normalizar(grupo))
            return new ResultadoCajon(false, null,
                $"El cajón no puede llamarse como su grupo («{Colapsar(grupo)}»): un cajón que repite a su grupo no dice qué tiene dentro.");
        // An existing drawer is returned with its own spelling, so typing differences do not
        // create a second drawer. This check runs before the length limit, so an existing name is
        // accepted whatever its length.
        var existente = cajonesDelGrupo?.FirstOrDefault(c => Normalizar(c) == normalizado);
        if (existente != null)
            return new ResultadoCajon(true, Colapsar(existente), null);
        // The length is counted after spaces are collapsed.
        if (cajon.Length > LargoMaximoCajon)
            return new ResultadoCajon(false, null,
                $"El nombre del cajón no puede pasar de {LargoMaximoCajon} caracteres.");
        return new ResultadoCajon(true, cajon, null);
    }

    private static readonly HashSet<string> CajonesVacios = new(StringComparer.Ordinal)
    {
        "otro", "otros", "otras", "varios", "varias", "general", "generales",
        "miscelaneos", "miscelanea", "miscelaneas"
    };

    /// <summary>
    /// Herramientas que puede traer la pantalla de un reporte: clave y etiqueta en español,
    /// en el orden de los botones.
    /// </summary>
    public static readonly IReadOnlyList<(string Clave, string Texto)> Herramientas = new[]
    {
        ("guardar_vista", "Guardar vista"),
        ("restaurar_vista", "Restaurar vista"),
        ("excel", "Exportar a Excel"),
        ("csv", "Exportar a CSV"),
        ("pdf", "Exportar a PDF"),
        ("vista_previa", "Vista previa"),
        ("email", "Enviar por correo"),
    };

    /// <summary>
    /// Catálogos de filtro: tipo, etiqueta y nombres de columna candidatos, en orden de preferencia.
    /// </summary>
    private static readonly (string Tipo, string Texto, string[] Candidatas)[] Paleta =
    {
        ("fecha", "Fechas", new[] { "Fecha", "FechaVenta", "FechaDocumento", "FechaMovimiento", "Fecha_Documento", "FechaEmision", "FechaHora", "FechaDoc" }),
        ("tienda", "Tienda", new[] { "IdTienda", "id_tienda", "IdSucursal" }),
        ("caja", "Caja", new[] { "IdCaja", "id_caja" }),
        ("categoria", "Categoría", new[] { "IdCategoria", "id_categoria" }),
        ("familia", "Familia", new[] { "IdFamilia", "id_familia" }),
        ("subfamilia", "Subfamilia", new[] { "IdSubfamilia", "id_subfamilia" }),
        ("tipo", "Tipo", new[] { "Tipo", "TipoDocumento", "Tipo_Documento", "TipoDoc" }),
        ("articulo", "Artículo", new[] { "IdArticulo", "id_articulo" }),
        ("cajero", "Cajero", new[] { "IdCajero", "IdUsuario" }),
        ("vendedor", "Vendedor", new[] { "IdVendedor", "id_vendedor" }),
        ("almacen", "Almacén", new[] { "IdAlmacen", "id_almacen" }),
        ("proveedor", "Proveedor", new[] { "IdProveedor", "id_proveedor" }),
    };

    /// <summary>
    /// Los filtros que la vista admite: un catálogo de la paleta por cada columna candidata que
    /// exista en la vista. Para las fechas, si ningún nombre calza, se toma la primera columna de fecha.
    /// </summary>
    public static IReadOnlyList<FiltroOfrecido> FiltrosOfrecidos(IReadOnlyList<ColumnaVista> columnas)
    {
        var ofrecidos = new List<FiltroOfrecido>();
        if (columnas == null || columnas.Count == 0)
            return ofrecidos;
        foreach (var (tipo, texto, candidatas) in Paleta)
        {
            var columna = Buscar(columnas, candidatas);
            // Dates are the only catalog with a fallback: the first column flagged as a date. This
            // is why a date filter is offered even when no preferred name matches.
            if (columna == null && tipo == "fecha")
                columna = columnas.FirstOrDefault(c => c.EsFecha)?.Nombre;
            if (columna != null)
                ofrecidos.Add(new FiltroOfrecido(tipo, texto, columna, tipo == "fecha"));
        }
        return ofrecidos;
    }

    /// <summary>
    /// Aviso cuando el filtro de fechas no está marcado; <c>null</c> si lo está.
    /// </summary>
    public static string? AvisoSinFechas(IReadOnlyList<ColumnaVista> columnas, bool fechaMarcada)
        => fechaMarcada ? null : "Sin filtro de fechas, cada consulta trae todo el histórico.";

    /// <summary>
    /// Aviso cuando la vista no trae columna de tienda; <c>null</c> si la trae.
    /// </summary>
    public static string? AvisoSinTienda(IReadOnlyList<ColumnaVista> columnas)
        => columnas == null || Buscar(columnas, Paleta[1].Candidatas) == null
            ? "La vista no tiene columna de tienda: los usuarios acotados a una franquicia no verán ningún renglón."
            : null;

    /// <summary>
    /// Primera candidata, en orden de preferencia, que exista como columna de la vista (sin
    /// distinguir mayúsculas); <c>null</c> si ninguna.
    /// </summary>
    private static string? Buscar(IReadOnlyList<ColumnaVista> columnas, string[] candidatas)
    {
        if (columnas == null)
            return null;
        foreach (var candidata in candidatas)
        {
            // Candidates are tried in preference order, and the column's own spelling is returned,
            // not the candidate's.
            var columna = columnas.FirstOrDefault(x => string.Equals(x.Nombre, candidata, StringComparison.OrdinalIgnoreCase));
            if (columna != null)
                return columna.Nombre;
        }
        return null;
    }

    /// <summary>
    /// Aviso de renglón suelto: sin cajón en un grupo que ya está repartido en cajones.
    /// </summary>
    public static string? AvisoSuelto(string grupo, string cajon, IReadOnlyList<string> cajonesDelGrupo)
    {
        // A row in a drawer, or in a group with no drawers, gets no warning.
        if (Colapsar(cajon).Length != 0 || cajonesDelGrupo == null || cajonesDelGrupo.Count == 0)
            return null;
        return $"El grupo {Colapsar(grupo)} está repartido en cajones: este renglón saldrá suelto, fuera de ellos.";
    }

    /// <summary>
    /// ¿Otro renglón tiene ya la misma llave (módulo más nombre del submenú)? Dice si el otro está
    /// vivo, si es una marca (lápida o versión sustituida) o si está rechazado.
    /// <paramref name="idPropio"/> es el <c>id</c> del renglón que se edita, para no chocar consigo
    /// mismo; <paramref name="todos"/> son todos los renglones y sirven para buscar el sustituto de una marca.
    /// </summary>
    public static Choque BuscarChoque(string modulo, string nombreItem, IReadOnlyList<RenglonMenu> renglones,
        int? idPropio, IReadOnlyList<RenglonMenu>? todos = null)
    {
        // A match needs both module and item name equal under MismaClave. idPropio null excludes
        // nothing, because a row's Id never equals null here.
        var otro = renglones?.FirstOrDefault(x => x.Id != idPropio
                                                  && MismaClave(x.Modulo, modulo)
                                                  && MismaClave(x.NombreItem, nombreItem));
        if (otro == null)
            return new Choque(ClaseChoque.Ninguno, null);
        if (otro.Activo)
            return new Choque(ClaseChoque.Vivo, otro);
        return new Choque(EsMarca(otro, todos ?? renglones) ? ClaseChoque.Marca : ClaseChoque.Rechazado, otro);
    }

    /// <summary>
    /// ¿Es una lápida? Un renglón apagado con orden de módulo y de submenú 999/999.
    /// </summary>
    public static bool EsLapida(bool activo, int? ordenModulo, int? ordenItem)
        => !activo && ordenModulo == OrdenLapida && ordenItem == OrdenLapida;

    /// <summary>
    /// ¿Es una marca? Un renglón apagado que es lápida, o que no es del usuario y tiene un
    /// sustituto vivo que apunta a la misma pantalla de consulta.
    /// </summary>
    public static bool EsMarca(RenglonMenu renglon, IReadOnlyList<RenglonMenu> todos)
    {
        if (renglon == null || renglon.Activo)
            return false;
        if (EsLapida(renglon.Activo, renglon.OrdenModulo, renglon.OrdenItem))
            return true;
        // Rows created by the user are never treated as replaced. Only a tombstone can make them a
        // mark.
        return !renglon.DeUsuario && EquivalenteVivo(renglon, todos) != null;
    }

    /// <summary>
    /// El sustituto vivo de un renglón: otro renglón activo que apunta a la misma pantalla de
    /// consulta y, si el renglón trae vista, a la misma vista o a ninguna. Sin él, <c>null</c>.
    /// </summary>
    public static RenglonMenu? EquivalenteVivo(RenglonMenu? renglon, IReadOnlyList<RenglonMenu>? todos)
    {
        if (renglon == null || todos == null)
            return null;
        var pantalla = PantallaCorta(renglon.FormularioConsulta);
        // Without a query screen, no row can count as a substitute.
        if (pantalla.Length == 0)
            return null;
        var vista = VistaCorta(renglon.NombreVista);
        return todos.FirstOrDefault(x => x.Id != renglon.Id
                                         && x.Activo
                                         && PantallaCorta(x.FormularioConsulta) == pantalla
                                         && (vista.Length == 0
                                             || VistaCorta(x.NombreVista) is var otra && (otra.Length == 0 || otra == vista)));
    }

    /// <summary>La pantalla de consulta en minúsculas: lo que sigue al último punto, salvo si es ACCION:.</summary>
    private static string PantallaCorta(string formulario)
    {
        var f = (formulario ?? string.Empty).Trim();
        if (f.Length == 0)
            return string.Empty;
        // An ACCION: target is compared whole, because its text after a dot is not a form name.
        if (!f.StartsWith("ACCION:", StringComparison.OrdinalIgnoreCase))
        {
            var sinQuery = f.Contains('.') ? f[(f.LastIndexOf('.') + 1)..] : f;
            f = sinQuery;
        }
        return f.ToLowerInvariant();
    }

    /// <summary>La vista sin brackets ni prefijo dbo, en minúsculas (vacío si no trae).</summary>
    private static string VistaCorta(string vista)
    {
        var v = (vista ?? string.Empty).Trim().Replace("[", "").Replace("]", "");
        // Only the dbo schema is stripped, so "ventas.Vw" and "Vw" stay different views.
        if (v.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase))
            v = v[4..];
        return v.ToLowerInvariant();
    }

    /// <summary>
    /// ¿Le toca una lápida a este guardado? Sí cuando cambia la llave del renglón (módulo o nombre).
    /// </summary>
    public static bool RequiereLapida(string moduloViejo, string itemViejo, string moduloNuevo, string itemNuevo)
        => !MismaClave(moduloViejo, moduloNuevo) || !MismaClave(itemViejo, itemNuevo);

    /// <summary>
    /// Orden de módulo para un grupo: el menor de sus renglones vivos; si el grupo es nuevo,
    /// diez después del mayor en uso, sin llegar a la lápida.
    /// </summary>
    public static int OrdenModuloDelGrupo(string grupo, IReadOnlyList<RenglonMenu> renglones)
    {
        var clave = Normalizar(grupo);
        var vivos = (renglones ?? Array.Empty<RenglonMenu>())
            .Where(r => r.Activo && r.OrdenModulo is > 0 and < OrdenLapida)
            .ToList();
        var banda = vivos.Where(r => Normalizar(r.Modulo) == clave).Select(r => r.OrdenModulo!.Value).ToList();
        // A group already in use keeps the smallest order among its live rows.
        if (banda.Count > 0)
            return banda.Min();
        var alto = vivos.Count > 0 ? vivos.Max(r => r.OrdenModulo!.Value) : 0;
        // A new group goes ten past the highest order in use and is capped at 998. Example: 120
        // gives 130, 995 gives 998, and no live rows gives 10.
        return Math.Min(alto + 10, OrdenLapida - 1);
    }

    /// <summary>
    /// Orden de un renglón dentro de su cajón. Con <paramref name="despuesDeId"/> toma el lugar
    /// siguiente a ese renglón y corre sólo a los que estorban; sin posición, o si no cabe, va al
    /// final de los renglones vivos del cajón dentro de la banda 300-899.
    /// </summary>
    public static PlanOrden CalcularOrden(string grupo, string cajon, IReadOnlyList<RenglonMenu> renglones, int? despuesDeId, int? idPropio)
    {
        var grupoClave = Normalizar(grupo);
        var cajonClave = Normalizar(Colapsar(cajon));
        // The row being edited is excluded so it neither anchors on itself nor counts as one of
        // the rows to push. Drawers compare after collapsing and normalizing, so spacing and case
        // variants share one drawer.
        var cajonVivos = (renglones ?? Array.Empty<RenglonMenu>())
            .Where(r => r.Activo && r.Id != idPropio
                        && Normalizar(r.Modulo) == grupoClave
                        && Normalizar(Colapsar(r.Subgrupo)) == cajonClave)
            .ToList();
        if (despuesDeId != null)
        {
            var x = cajonVivos.FirstOrDefault(r => r.Id == despuesDeId);
            if (x?.OrdenItem is int enX)
            {
                // An anchor below the band still puts the new row at 300. An anchor at 899 leaves
                // no room, so the row falls through to the end-of-drawer rule.
                var nuevo = Math.Max(enX + 1, BandaReportes);
                if (nuevo <= TopeBanda)
                {
                    var correccion = new List<(int Id, int Orden)>();
                    var siguiente = nuevo;
                    var libre = true;
                    // This loop walks the drawer's rows from the new slot upward and pushes
                    // forward only the consecutive run that would collide. Example: the anchor
                    // sits at 304, so the new row takes 305. Rows at 305, 306 and 308 become 306,
                    // 307 and 308; the row at 308 is untouched because 307 left a gap.
                    foreach (var r in cajonVivos.Where(r => r.Id != x.Id && r.OrdenItem is int n && n >= nuevo).OrderBy(r => r.OrdenItem).ThenBy(r => r.Id))
                    {
                        // Hay hueco: los que siguen no estorban y se quedan donde están.
                        if (r.OrdenItem!.Value > siguiente)
                            break;
                        siguiente++;
                        // When the run of shifted rows would pass 899, the position is given up
                        // and the row goes to the end of the drawer instead. Any corrections
                        // gathered so far are dropped because they are never returned.
                        if (siguiente > TopeBanda)
                        {
                            libre = false; // Sin hueco hasta el tope: el renglón va al final.
                            break;
                        }
                        correccion.Add((r.Id, siguiente));
                    }
                    if (libre)
                        return new PlanOrden(nuevo, correccion);
                }
            }
        }
        var ordenesDelCajon = cajonVivos
            .Where(r => r.OrdenItem is >= BandaReportes and < FinBandas)
            .Select(r => r.OrdenItem!.Value)
            .ToList();
        // An empty drawer starts at 300. Otherwise the row takes the drawer's highest in-band
        // order plus one, e.g. 312 gives 313. Orders outside 300-899 are ignored here.
        var inicio = ordenesDelCajon.Count > 0 ? ordenesDelCajon.Max() + 1 : BandaReportes;
        // The clamp keeps the result inside 300-899 even when the drawer's highest row already
        // sits at 899. The end-of-drawer path never renumbers other rows.
        return new PlanOrden(Math.Clamp(inicio, BandaReportes, TopeBanda), Array.Empty<(int, int)>());
    }

    /// <summary>
    /// Cita un nombre de objeto SQL parte por parte (<c>[esquema].[objeto]</c>), agregando
    /// <paramref name="esquemaPorOmision"/> si sólo trae una parte. Si el texto no se puede leer
    /// como un nombre de hasta cuatro partes, lo devuelve sin tocar.
    /// </summary>
    public static string CitarNombreObjeto(string? nombre, string? esquemaPorOmision = null)
    {
        if (string.IsNullOrWhiteSpace(nombre))
            return nombre ?? string.Empty;
        var texto = nombre;
        var partes = new List<string>();
        var i = 0;
        while (true)
        {
            while (i < texto.Length && char.IsWhiteSpace(texto[i]))
                i++;
            string parte;
            if (i < texto.Length && texto[i] == '[')
            {
                var sb = new StringBuilder();
                i++;
                var cerrado = false;
                while (i < texto.Length)
                {
                    if (texto[i] == ']')
                    {
                        // A doubled "]]" inside brackets is an escaped "]" and stays inside the
                        // part. Example: "[a]]b]" reads as the part a]b and is written back as
                        // "[a]]b]".
                        if (i + 1 < texto.Length && texto[i + 1] == ']')
                        {
                            sb.Append(']');
                            i += 2;
                            continue;
                        }
                        i++;
                        cerrado = true;
                        break;
                    }
                    sb.Append(texto[i++]);
                }
                // An unclosed bracket or an empty "[]" makes the whole text unreadable as a name,
                // so it is returned untouched.
                if (!cerrado || sb.Length == 0)
                    return nombre;
                parte = sb.ToString();
                while (i < texto.Length && char.IsWhiteSpace(texto[i]))
                    i++;
                // After a closing bracket only whitespace and then a dot or the end may follow.
                // "[a]x" is returned as typed.
                if (i < texto.Length && texto[i] != '.')
                    return nombre;
            }
            else
            {
                var punto = texto.IndexOf('.', i);
                if (punto < 0)
                    punto = texto.Length;
                parte = texto.Substring(i, punto - i).Trim();
                i = punto;
                // Parentheses, semicolons, quotes and a stray "[" in a bare part mean the text is
                // not a plain object name, so nothing is quoted.
                if (parte.Length == 0 || parte.IndexOfAny(new[] { '(', ')', ';', '\'', '"', '[' }) >= 0)
                    return nombre;
            }
            partes.Add(parte);
            if (i >= texto.Length)
                break;
            // The dot is skipped. A name ending in a dot, like "dbo.", has an empty last part and
            // is returned untouched.
            i++;
            if (i >= texto.Length)
                return nombre;
        }
        if (partes.Count > 4)
            return nombre;
        // Only a one-part name gets the default schema. With schema "dbo", "Vw" becomes
        // "[dbo].[Vw]", while "x.Vw" keeps its own schema.
        if (partes.Count == 1 && !string.IsNullOrWhiteSpace(esquemaPorOmision))
            partes.Insert(0, esquemaPorOmision.Trim());
        // Every part is rebracketed with "]" doubled, so a part read from brackets round-trips to
        // the same text.
        return string.Join(".", partes.Select(p => "[" + p.Replace("]", "]]") + "]"));
    }

    /// <summary>
    /// Mensaje para el usuario cuando la base rechaza un guardado por una llave única: toma de la
    /// primera línea del mensaje del servidor el nombre de la regla y el valor repetido, si vienen.
    /// </summary>
    public static string TextoRechazoLlaveUnica(string? mensajeServidor)
    {
        var texto = mensajeServidor ?? string.Empty;
        // Only the first line is read, so the statement-terminated line the server may append is
        // ignored.
        var salto = texto.IndexOfAny(new[] { '\r', '\n' });
        if (salto >= 0)
            texto = texto.Substring(0, salto);
        string? regla = null;
        var finRegla = -1;
        // The first quoted text without a dot is taken as the rule name. Quoted texts that contain
        // a dot, such as schema-qualified object names, are skipped.
        foreach (Match m in Regex.Matches(texto, "'([^']+)'"))
        {
            if (!m.Groups[1].Value.Contains('.'))
            {
                regla = m.Groups[1].Value.Trim();
                finRegla = m.Index + m.Length;
                break;
            }
        }
        string? valor = null;
        if (regla != null)
        {
            // The value is read from the first "(" after the rule name to the last ")" on the
            // line. This keeps parentheses inside the value, e.g. "(A (1))" gives "A (1)".
            var abre = texto.IndexOf('(', finRegla);
            var cierra = texto.LastIndexOf(')');
            if (abre >= 0 && cierra > abre)
                valor = texto.Substring(abre + 1, cierra - abre - 1).Trim();
            // Empty parentheses give no value, and the message falls back to the generic wording.
            if (valor == string.Empty)
                valor = null;
        }
        var queRegla = regla == null ? "una regla de la base" : "una regla de la base («" + regla + "»)";
        var queValor = valor == null ? "ese valor" : "el valor (" + valor + ")";
        return $"La base no aceptó el cambio: {queRegla} no permite repetir {queValor}, y ya lo tiene otro renglón del menú. "
               + "No se guardó nada. Cambie el nombre, la vista o la clave, o pida a quien administra la base que revise esa regla.";
    }

    /// <summary>
    /// Ruta de un renglón en el menú: <c>grupo › cajón › nombre</c>, o <c>grupo › nombre</c> sin cajón.
    /// </summary>
    public static string RutaAcordeon(string grupo, string cajon, string nombre)
    {
        var cajonCompleto = Colapsar(cajon);
        return cajonCompleto.Length != 0
            ? $"{Colapsar(grupo)} › {cajonCompleto} › {Colapsar(nombre)}"
            : Colapsar(grupo) + " › " + Colapsar(nombre);
    }

    /// <summary>
    /// Ruta de un renglón cuyo grupo es un módulo con Shell (<paramref name="gruposConShell"/>);
    /// <c>null</c> si el grupo no lo es.
    /// </summary>
    public static string? RutaModulo(string grupo, string nombre, IReadOnlyCollection<string>? gruposConShell)
    {
        var candidatos = Normalizar(grupo);
        if (gruposConShell == null || !gruposConShell.Any(x => Normalizar(x) == candidatos))
            return null;
        return $"Módulo {Colapsar(grupo)} › {Colapsar(nombre)} (dentro del módulo no hay cajones)";
    }

    /// <summary>
    /// Serializa los filtros y las herramientas al JSON de controles de la pantalla del reporte.
    /// Descarta filtros incompletos y herramientas vacías o repetidas; tipos y claves van en minúsculas.
    /// </summary>
    public static string ArmarControlesUi(
        IEnumerable<(string Tipo, string Columna)> filtros,
        IEnumerable<string> herramientas)
    {
        // Filters missing a type or a column are dropped. Types are lowercased and columns keep
        // their case. Tools are lowercased and deduplicated after trimming, keeping first-seen
        // order.
        var salida = new
        {
            filtros = (filtros ?? Array.Empty<(string, string)>())
                .Where(x => !string.IsNullOrWhiteSpace(x.Tipo) && !string.IsNullOrWhiteSpace(x.Columna))
                .Select(x => new { tipo = x.Tipo.Trim().ToLowerInvariant(), columna = x.Columna.Trim() })
                .ToList(),
            herramientas = (herramientas ?? Array.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim().ToLowerInvariant())
                .Distinct(StringComparer.Ordinal)
                .ToList(),
        };
        // The relaxed encoder keeps accented names readable, but it also leaves HTML-sensitive
        // characters unescaped in the stored text.
        return JsonSerializer.Serialize(salida, OpcionesJson);
    }

    /// <summary>
    /// Lee el JSON que arma <see cref="ArmarControlesUi"/>. Tolerante a texto ajeno o vacío: si no
    /// es el formato de controles, devuelve listas vacías.
    /// </summary>
    public static (IReadOnlyList<(string Tipo, string Columna)> Filtros, IReadOnlyList<string> Herramientas) LeerControlesUi(string json)
    {
        var filtros = new List<(string Tipo, string Columna)>();
        var herramientas = new List<string>();
        if (string.IsNullOrWhiteSpace(json))
            return (filtros, herramientas);
        try
        {
            using var documento = JsonDocument.Parse(json);
            // A valid JSON that is not an object, such as an array or a number, yields empty
            // lists.
            if (documento.RootElement.ValueKind != JsonValueKind.Object)
                return (filtros, herramientas);
            // Property names are matched without case, so "Filtros" reads like "filtros".
            if (Propiedad(documento.RootElement, "filtros") is { ValueKind: JsonValueKind.Array } listaFiltros)
            {
                foreach (var filtro in listaFiltros.EnumerateArray())
                {
                    // Non-object filter entries are skipped instead of failing the whole read.
                    if (filtro.ValueKind != JsonValueKind.Object)
                        continue;
                    var tipo = Texto(Propiedad(filtro, "tipo"));
                    var columna = Texto(Propiedad(filtro, "columna"));
                    if (!string.IsNullOrWhiteSpace(tipo) && !string.IsNullOrWhiteSpace(columna))
                        filtros.Add((tipo.Trim().ToLowerInvariant(), columna.Trim()));
                }
            }
            if (Propiedad(documento.RootElement, "herramientas") is { ValueKind: JsonValueKind.Array } listaHerramientas)
            {
                foreach (var herramienta in listaHerramientas.EnumerateArray())
                {
                    var clave = Texto(herramienta);
                    // Non-string tools read as null and are skipped. Unlike the writer, reading
                    // keeps duplicates.
                    if (clave != null && !string.IsNullOrWhiteSpace(clave))
                        herramientas.Add(clave.Trim().ToLowerInvariant());
                }
            }
        }
        catch (JsonException)
        {
            // A parse failure clears anything gathered so far, so the caller never gets half a
            // document.
            filtros.Clear();
            herramientas.Clear();
        }
        return (filtros, herramientas);
    }

    private static readonly JsonSerializerOptions OpcionesJson = new()
    {
        // Los acentos de los nombres quedan legibles en el JSON, no como `\u00E1`.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Forma canónica para comparar nombres de grupo, cajón y consulta: espacios colapsados y
    /// <c>TextoBusqueda.Normalizar</c>.
    /// </summary>
    public static string Normalizar(string? texto)
        => TextoBusqueda.Normalizar(Colapsar(texto));

    /// <summary>
    /// Recorta el texto y colapsa los espacios intermedios a uno solo; vacío si no trae nada.
    /// </summary>
    private static string Colapsar(string? s)
        => string.IsNullOrWhiteSpace(s) ? string.Empty : Regex.Replace(s.Trim(), @"\s+", " ");

    /// <summary>
    /// Compara dos claves del menú sin distinguir mayúsculas e ignorando los espacios finales.
    /// </summary>
    public static bool MismaClave(string? a, string? b)
        => string.Compare((a ?? string.Empty).TrimEnd(), (b ?? string.Empty).TrimEnd(),
            CultureInfo.InvariantCulture, CompareOptions.IgnoreCase) == 0;

    private static JsonElement? Propiedad(JsonElement obj, string nombre)
    {
        // The first property matching without case wins when several differ only in case.
        foreach (var p in obj.EnumerateObject())
            if (string.Equals(p.Name, nombre, StringComparison.OrdinalIgnoreCase))
                return p.Value;
        return null;
    }

    private static string Texto(JsonElement? e)
        => e is { ValueKind: JsonValueKind.String } ? e.Value.GetString()! : null!;
}

/// <summary>Un filtro que la vista admite: el catálogo, su etiqueta, la columna con que filtra y si es de fechas.</summary>
public sealed record FiltroOfrecido(string Tipo, string Etiqueta, string ColumnaPropuesta, bool MarcadoPorOmision);

/// <summary>Resultado de validar un cajón tecleado; <see cref="Cajon"/> queda reemplazado por el existente cuando el tecleado coincide normalizado.</summary>
public sealed record ResultadoCajon(bool Valido, string Cajon, string Motivo);

/// <summary>
/// Resultado de calcular el orden de un renglón: su <c>orden_item</c> y los renglones del cajón
/// que hay que renumerar para hacerle lugar.
/// </summary>
public sealed record PlanOrden(int OrdenItem, IReadOnlyList<(int Id, int Orden)> Corrimientos);
