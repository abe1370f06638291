namespace IxriZo.Core.Restaurante;

/// <summary>
/// Visibilidad de los MESEROS por TIENDA DE LA CAJA.
///
/// <para>Un mesero aparece en los selectores de cuenta solo cuando su tienda
/// (<c>Usuarios.IdTienda</c>) es la de la caja, cuando tiene la marca de disponible en
/// cualquier tienda (<c>Usuarios.MeseroTodasTiendas</c>) o cuando es Administrador.
/// El <c>0</c>/<c>NULL</c> no es comodín: un mesero sin tienda no aparece en ninguna caja.</para>
///
/// <para>Si la base no tiene la columna, el filtro se apaga y se muestran todos.</para>
/// </summary>
public static class MeserosPorTienda
{
    /// <summary>
    /// La columna de la marca «disponible en cualquier tienda».
    /// </summary>
    public const string ColumnaTodasLasTiendas = "MeseroTodasTiendas";

    /// <summary>
    /// La visibilidad de un mesero sin la marca de todas las tiendas.
    /// </summary>
    public static Visibilidad Resolver(int? idTiendaMesero, bool esAdministrador, int idTiendaCaja, bool baseTieneColumna)
    {
        return Resolver(idTiendaMesero, esAdministrador, false, idTiendaCaja, baseTieneColumna);
    }

    /// <summary>
    /// El filtro de visibilidad de los meseros. <paramref name="enTodasLasTiendas"/>
    /// es la marca propia (<c>Usuarios.MeseroTodasTiendas</c>): el mesero aparece en CUALQUIER
    /// tienda SIN cambiar su tienda. Va DESPUÉS del bypass del Administrador (éste ya ve todo)
    /// y ANTES de la tienda.
    /// </summary>
    public static Visibilidad Resolver(int? idTiendaMesero, bool esAdministrador, bool enTodasLasTiendas, int idTiendaCaja, bool baseTieneColumna)
    {
        // The column check goes first, so without the column everyone is visible with reason
        // BaseSinColumna, even when the admin flag or the all-stores mark would also apply.
        if (!baseTieneColumna)
        {
            // Sin la columna no hay con qué acotar: el filtro se apaga y se avisa.
            return new Visibilidad(true, MotivoVisibilidad.BaseSinColumna);
        }

        // The administrator check comes before the mark, so an administrator who is also marked
        // reports Administrador, not TodasLasTiendas.
        if (esAdministrador)
        {
            // El rol Administrador ve TODOS los meseros.
            return new Visibilidad(true, MotivoVisibilidad.Administrador);
        }

        // "Disponible en todas las tiendas" es la marca propia del mesero, independiente de
        // su IdTienda: aparece donde sea que se cobre.
        if (enTodasLasTiendas)
        {
            return new Visibilidad(true, MotivoVisibilidad.TodasLasTiendas);
        }

        // 0 no es comodín: sin tienda no aparece en ninguna caja.
        var t = idTiendaMesero ?? 0;
        // Negative store ids are treated the same as null or 0, so they give SinTienda rather than
        // DeOtraTienda.
        if (t <= 0)
        {
            return new Visibilidad(false, MotivoVisibilidad.SinTienda);
        }

        // Example: a waiter in store 3 at register 3 is DeEstaTienda and visible. At register 4
        // the same waiter is DeOtraTienda and hidden.
        return t == idTiendaCaja
            ? new Visibilidad(true, MotivoVisibilidad.DeEstaTienda)
            : new Visibilidad(false, MotivoVisibilidad.DeOtraTienda);
    }

    /// <summary>
    /// Se queda EXACTAMENTE con los que se muestran y conserva
    /// el orden. <paramref name="tiendaDe"/> es la <c>id_tienda</c> del usuario (null = sin
    /// tienda); el rol Administrador se responde con <paramref name="esAdministrador"/>.
    /// </summary>
    public static List<T> Filtrar<T>(IEnumerable<T> meseros, Func<T, int?> tiendaDe, Func<T, bool> esAdministrador, int idTiendaCaja, bool baseTieneColumna)
    {
        // This overload treats every waiter as unmarked, so a marked waiter from another store is
        // hidden here.
        return Filtrar(meseros, tiendaDe, esAdministrador, _ => false, idTiendaCaja, baseTieneColumna);
    }

    /// <summary>
    /// La sobrecarga completa, con la marca <paramref name="enTodasLasTiendas"/>.
    /// <paramref name="tiendaDe"/>, <paramref name="esAdministrador"/> y
    /// <paramref name="enTodasLasTiendas"/> son REQUERIDOS y se validan.
    /// </summary>
    public static List<T> Filtrar<T>(IEnumerable<T> meseros, Func<T, int?> tiendaDe, Func<T, bool> esAdministrador, Func<T, bool> enTodasLasTiendas, int idTiendaCaja, bool baseTieneColumna)
    {
        if (tiendaDe == null) throw new ArgumentNullException(nameof(tiendaDe));
        if (esAdministrador == null) throw new ArgumentNullException(nameof(esAdministrador));
        if (enTodasLasTiendas == null) throw new ArgumentNullException(nameof(enTodasLasTiendas));
        // A null list gives an empty result. Where keeps the input order, and each waiter is
        // decided by the same Resolver as a single lookup.
        return (meseros ?? Enumerable.Empty<T>())
            .Where(m => Resolver(tiendaDe(m), esAdministrador(m), enTodasLasTiendas(m), idTiendaCaja, baseTieneColumna).Visible)
            .ToList();
    }

    /// <summary>
    /// Solo para el aviso de cuántos meseros se ocultaron y por qué.
    /// </summary>
    public static Conteo Contar<T>(IEnumerable<T> meseros, Func<T, int?> tiendaDe, Func<T, bool> esAdministrador, int idTiendaCaja, bool baseTieneColumna)
    {
        return Contar(meseros, tiendaDe, esAdministrador, _ => false, idTiendaCaja, baseTieneColumna);
    }

    /// <summary>
    /// El aviso de cuántos se ocultaron y por qué. Mismo contrato REQUERIDO que
    /// <see cref="Filtrar{T}(IEnumerable{T},Func{T,int?},Func{T,bool},Func{T,bool},int,bool)"/>,
    /// o el contador contaría a los marcados como "de otras tiendas" y el aviso mentiría.
    /// </summary>
    public static Conteo Contar<T>(IEnumerable<T> meseros, Func<T, int?> tiendaDe, Func<T, bool> esAdministrador, Func<T, bool> enTodasLasTiendas, int idTiendaCaja, bool baseTieneColumna)
    {
        if (tiendaDe == null) throw new ArgumentNullException(nameof(tiendaDe));
        if (esAdministrador == null) throw new ArgumentNullException(nameof(esAdministrador));
        if (enTodasLasTiendas == null) throw new ArgumentNullException(nameof(enTodasLasTiendas));
        var visibles = 0;
        var sinTienda = 0;
        var deOtras = 0;
        // Each waiter falls into exactly one bucket, so the three counts add up to the number of
        // items. Every hidden reason other than SinTienda lands in deOtras.
        foreach (var m in meseros ?? Enumerable.Empty<T>())
        {
            var v = Resolver(tiendaDe(m), esAdministrador(m), enTodasLasTiendas(m), idTiendaCaja, baseTieneColumna);
            if (v.Visible)
            {
                visibles++;
            }
            else if (v.Motivo == MotivoVisibilidad.SinTienda)
            {
                sinTienda++;
            }
            else
            {
                deOtras++;
            }
        }
        return new Conteo(visibles, sinTienda, deOtras);
    }

    /// <summary>
    /// El predicado SQL de la visibilidad, sin la marca de todas las tiendas: el mesero es
    /// visible si su tienda es la del parámetro o si se cumple
    /// <paramref name="condicionAdministrador"/>.
    /// </summary>
    public static string PredicadoSql(string aliasUsuario, string condicionAdministrador, string parametroTienda = "@idTienda")
    {
        // Without the mark clause, a waiter marked for all stores but belonging to another store
        // does not match this predicate.
        return PredicadoSql(aliasUsuario, condicionAdministrador, false, parametroTienda);
    }

    /// <summary>
    /// El predicado de VISIBILIDAD del catálogo. Visible si su tienda es la de la caja,
    /// si se cumple la condición de administrador o, cuando <paramref name="baseTieneTodas"/>,
    /// si es <c>MeseroTodasTiendas = 1</c>. Es la MISMA lógica de
    /// <see cref="Resolver(int?,bool,bool,int,bool)"/>, traducida a SQL.
    /// </summary>
    public static string PredicadoSql(string aliasUsuario, string condicionAdministrador, bool baseTieneTodas, string parametroTienda = "@idTienda")
    {
        // A blank condition would leave the SQL ending in "OR )", so it is rejected here instead.
        if (string.IsNullOrWhiteSpace(condicionAdministrador))
        {
            throw new ArgumentException("Falta la condición de administrador.", nameof(condicionAdministrador));
        }
        var al = MesasPorTienda.Prefijo(aliasUsuario);
        // ISNULL makes a NULL mark count as unmarked. Only a stored 1 opens the waiter to every
        // store.
        var t = baseTieneTodas ? $" OR ISNULL({al}MeseroTodasTiendas,0) = 1" : string.Empty;
        // The result is wrapped in parentheses so callers can AND it into a larger WHERE. The
        // administrator condition goes in as raw SQL text after trimming. A NULL IdTienda never
        // equals the parameter, which matches the rule that 0/NULL is not a wildcard.
        return $"({al}IdTienda = {MesasPorTienda.Parametro(parametroTienda)} OR {condicionAdministrador.Trim()}{t})";
    }

    /// <summary>
    /// El aviso de la lista de meseros: cuántos no salen y por qué.
    /// <para><paramref name="nombreTienda"/> es <c>Tiendas.Nombre</c> —etiqueta visual, nunca
    /// criterio— y se DEGRADA si no llega. Vacío cuando todo sale.</para>
    /// </summary>
    public static string AvisoLista(string? nombreTienda, int visibles, int sinTienda, int deOtrasTiendas)
    {
        // Tiendas.Nombre only labels the message. When it is missing, the generic "Esta tienda" is
        // used.
        var tienda = string.IsNullOrWhiteSpace(nombreTienda) ? "Esta tienda" : "«" + nombreTienda.Trim() + "»";
        // Negative counts are clamped to 0 so they never print as reasons. A non-positive visibles
        // count is handled by the <= 0 check below.
        sinTienda = Math.Max(0, sinTienda);
        deOtrasTiendas = Math.Max(0, deOtrasTiendas);

        if (visibles <= 0)
        {
            // Both counts are 0 here, so the store truly has no waiters rather than hidden ones.
            if (sinTienda == 0 && deOtrasTiendas == 0)
            {
                return tienda + " no tiene meseros. Se dan de alta en ⚙ Configuración → Meseros…";
            }
            var razones = new List<string>();
            if (sinTienda > 0)
            {
                razones.Add(MesasPorTienda.Plural(sinTienda, "mesero sin tienda asignada", "meseros sin tienda asignada"));
            }
            if (deOtrasTiendas > 0)
            {
                razones.Add(MesasPorTienda.Plural(deOtrasTiendas, "mesero de otra tienda", "meseros de otras tiendas"));
            }
            // Example: 2 without a store and 1 from another gives "Hay 2 meseros sin tienda
            // asignada y 1 mesero de otra tienda".
            return tienda + " no tiene meseros asignados. Hay " + string.Join(" y ", razones) + ": la tienda se elige en la ficha del mesero (⚙ Configuración → Meseros…).";
        }

        // Once some waiters are visible, only the ones without a store are warned about. Waiters
        // from other stores are expected to be hidden.
        if (sinTienda > 0)
        {
            return MesasPorTienda.Mayuscula(MesasPorTienda.Plural(sinTienda, "mesero sin tienda asignada no sale", "meseros sin tienda asignada no salen")) + " en ningún selector: la tienda se elige en su ficha (⚙ Configuración → Meseros…).";
        }
        return string.Empty;
    }

    /// <summary>
    /// Los meseros del catálogo de la tienda elegida, sin virtuales ni marca de todas las tiendas.
    /// </summary>
    public static List<T> DelCatalogo<T>(IEnumerable<T> meseros, Func<T, int?> tiendaDe, int? idTiendaElegida, bool baseTieneColumna)
    {
        return DelCatalogo(meseros, tiendaDe, _ => false, idTiendaElegida, baseTieneColumna);
    }

    /// <summary>
    /// Los meseros del catálogo de la tienda elegida, sin marca de todas las tiendas.
    /// </summary>
    public static List<T> DelCatalogo<T>(IEnumerable<T> meseros, Func<T, int?> tiendaDe, Func<T, bool> esVirtual, int? idTiendaElegida, bool baseTieneColumna)
    {
        return DelCatalogo(meseros, tiendaDe, esVirtual, _ => false, idTiendaElegida, false, baseTieneColumna);
    }

    /// <summary>
    /// Los meseros que el catálogo muestra para la tienda elegida. Con
    /// <paramref name="elegidaTodas"/> salen solo los marcados como disponibles en cualquier
    /// tienda; si no, los de esa tienda (una tienda no positiva equivale a "sin tienda") y los
    /// virtuales cuando hay una tienda elegida. Sin la columna salen todos.
    /// </summary>
    public static List<T> DelCatalogo<T>(IEnumerable<T> meseros, Func<T, int?> tiendaDe, Func<T, bool> esVirtual, Func<T, bool> enTodasLasTiendas, int? idTiendaElegida, bool elegidaTodas, bool baseTieneColumna)
    {
        if (tiendaDe == null) throw new ArgumentNullException(nameof(tiendaDe));
        if (esVirtual == null) throw new ArgumentNullException(nameof(esVirtual));
        if (enTodasLasTiendas == null) throw new ArgumentNullException(nameof(enTodasLasTiendas));
        var todos = meseros ?? Enumerable.Empty<T>();
        if (!baseTieneColumna)
        {
            return todos.ToList();
        }
        // A chosen store of 0 or less becomes null, meaning "no store". That selection matches
        // waiters whose store is null, 0 or negative.
        int? elegida = idTiendaElegida > 0 ? idTiendaElegida : null;
        return todos
            .Where(m =>
            {
                if (esVirtual(m))
                {
                    // Virtual waiters appear under any concrete store but never in the all-stores
                    // view or the no-store view.
                    return !elegidaTodas && elegida.HasValue;
                }
                if (enTodasLasTiendas(m))
                {
                    // Marked waiters appear only in the all-stores view, never under their own
                    // store, even if they have one.
                    return elegidaTodas;
                }
                if (elegidaTodas)
                {
                    return false;
                }
                var tienda = tiendaDe(m);
                // Normalizing here lets a waiter with store 0 or -1 compare equal to a null
                // selection.
                if (!(tienda > 0))
                {
                    tienda = null;
                }
                return tienda == elegida;
            })
            .ToList();
    }

    /// <summary>
    /// Valida la ficha de un mesero sin la marca de todas las tiendas.
    /// </summary>
    public static MesasPorTienda.Veredicto ValidarFicha(int? idTienda, bool baseTieneColumna)
    {
        return ValidarFicha(idTienda, false, baseTieneColumna);
    }

    /// <summary>
    /// La ficha acepta <b>dos vías</b>: una <b>tienda fija</b> (<paramref name="idTienda"/> &gt; 0)
    /// o la marca propia <paramref name="enTodasLasTiendas"/> (<c>MeseroTodasTiendas</c>). Con
    /// ninguna de las dos, el mesero no aparecería en ningún selector.
    /// </summary>
    public static MesasPorTienda.Veredicto ValidarFicha(int? idTienda, bool enTodasLasTiendas, bool baseTieneColumna)
    {
        // Example: store 5 passes, and store 0 with the mark passes. Store null without the mark
        // is rejected, unless the column is missing, in which case anything passes.
        if (!baseTieneColumna || enTodasLasTiendas || (idTienda.HasValue && idTienda.GetValueOrDefault() > 0))
        {
            return MesasPorTienda.Veredicto.Si;
        }
        return MesasPorTienda.Veredicto.No("Elija la tienda del mesero o marque «Disponible en cualquier tienda»: sin ninguna de las dos no sale en la lista de meseros de ninguna caja.");
    }

    /// <summary>
    /// El plan de marcar o desmarcar como meseros a varios usuarios a la vez, como función pura:
    /// quiénes cambian, quiénes ya estaban y a quiénes, al marcar, hay que preguntarles la tienda.
    /// </summary>
    public static PlanMasivo PlanearMasivo(IEnumerable<UsuarioElegido> elegidos, bool marcar, bool baseTieneTienda)
    {
        // The first occurrence of a repeated id is the one that counts. Later copies are skipped
        // even if their other fields differ.
        var vistos = new HashSet<int>();
        var cambian = new List<UsuarioElegido>();
        var sinTienda = new List<UsuarioElegido>();
        var yaEstaban = 0;
        foreach (var u in elegidos ?? Enumerable.Empty<UsuarioElegido>())
        {
            // Los ids no positivos y los repetidos no se cuentan ni se clasifican.
            if (u.IdUsuario <= 0 || !vistos.Add(u.IdUsuario))
            {
                continue;
            }
            // A user already in the target state is only counted, never added to Cambian or
            // SinTienda.
            if (u.EsMesero == marcar)
            {
                yaEstaban++;
                continue;
            }
            cambian.Add(u);
            // Solo al marcar se pregunta la tienda, y no a los disponibles en todas las tiendas.
            if (marcar && baseTieneTienda && !u.EnTodasLasTiendas && (u.IdTienda ?? 0) <= 0)
            {
                sinTienda.Add(u);
            }
        }
        return new PlanMasivo(marcar, cambian, sinTienda, yaEstaban);
    }

    /// <summary>
    /// Si un mesero se ve en esta caja y por qué.
    /// </summary>
    public readonly struct Visibilidad
    {
        public Visibilidad(bool visible, MotivoVisibilidad motivo)
        {
            Visible = visible;
            Motivo = motivo;
        }

        public bool Visible { get; }

        public MotivoVisibilidad Motivo { get; }
    }

    public readonly struct Conteo
    {
        public Conteo(int visibles, int sinTienda, int deOtrasTiendas)
        {
            Visibles = visibles;
            SinTienda = sinTienda;
            DeOtrasTiendas = deOtrasTiendas;
        }

        public int Visibles { get; }

        public int SinTienda { get; }

        public int DeOtrasTiendas { get; }
    }

    /// <summary>
    /// Por qué un mesero se ve (o no) en esta caja.
    /// </summary>
    public enum MotivoVisibilidad
    {
        DeEstaTienda,

        /// <summary>Rol Administrador: ve TODOS los meseros.</summary>
        Administrador,

        /// <summary>
        /// De otra tienda.
        /// </summary>
        DeOtraTienda,

        /// <summary>
        /// <c>IdTienda</c> NULL o 0 en una base que acota. El <c>0</c> no es comodín:
        /// un mesero así es invisible hasta que se le asigne su tienda, y el aviso de
        /// "meseros sin tienda asignada" lo cuenta.
        /// </summary>
        SinTienda,

        /// <summary>
        /// Columna ausente: se muestran TODOS, sin ocultar en silencio por una columna que falta.
        /// </summary>
        BaseSinColumna,

        /// <summary>
        /// Marcado para aparecer en CUALQUIER tienda sin cambiarle el IdTienda —la
        /// marca propia <c>MeseroTodasTiendas</c>—.
        /// </summary>
        TodasLasTiendas,
    }

    /// <summary>
    /// Un usuario elegido en el plan masivo: lo mínimo para decidir.
    /// </summary>
    public readonly record struct UsuarioElegido(int IdUsuario, string Nombre, bool EsMesero, int? IdTienda, bool EnTodasLasTiendas);

    /// <summary>
    /// El plan de una selección marca|desmarca masiva.
    /// </summary>
    public sealed class PlanMasivo
    {
        internal PlanMasivo(bool marcar, IReadOnlyList<UsuarioElegido> cambian, IReadOnlyList<UsuarioElegido> sinTienda, int yaEstaban)
        {
            Marcar = marcar;
            Cambian = cambian;
            SinTienda = sinTienda;
            YaEstaban = yaEstaban;
        }

        public bool Marcar { get; }

        public IReadOnlyList<UsuarioElegido> Cambian { get; }

        public IReadOnlyList<UsuarioElegido> SinTienda { get; }

        public int YaEstaban { get; }

        /// <summary>
        /// Si al marcar quedan usuarios sin tienda a los que hay que preguntarles a dónde van.
        /// </summary>
        public bool HayQuePreguntarTienda => Marcar && SinTienda.Count > 0;

        /// <summary>
        /// El resumen del plan en una sola cadena, una línea por detalle.
        ///
        /// <para><paramref name="destinoSinTienda"/> es el destino ya conocido de los que no
        /// tienen tienda; null deja la pregunta abierta.</para>
        /// </summary>
        public string Resumen(string? destinoSinTienda = null)
        {
            // Only YaEstaban == 1 gets the singular wording. An empty selection, where YaEstaban
            // is 0, gets the plural message.
            if (Cambian.Count == 0)
            {
                // Nada que cambiar: se dice por qué.
                return Marcar
                    ? (YaEstaban == 1 ? "El usuario elegido ya es mesero: no hay nada que cambiar." : "Los usuarios elegidos ya son meseros: no hay nada que cambiar.")
                    : (YaEstaban == 1 ? "El usuario elegido no es mesero: no hay nada que quitar." : "Ninguno de los usuarios elegidos es mesero: no hay nada que quitar.");
            }

            var n = Cambian.Count;
            var lineas = new List<string>
            {
                Marcar
                    ? MesasPorTienda.Mayuscula(MesasPorTienda.Plural(n, "usuario pasa a ser mesero", "usuarios pasan a ser meseros")) + ": recibe" + (n == 1 ? "" : "n") + " la marca de mesero y el rol Mesero, sin tocar sus otros roles ni su contraseña."
                    : MesasPorTienda.Mayuscula(MesasPorTienda.Plural(n, "usuario deja de ser mesero", "usuarios dejan de ser meseros")) + ": se le" + (n == 1 ? "" : "s") + " quita la marca y el rol Mesero; el usuario no se borra.",
            };
            if (YaEstaban > 0)
            {
                lineas.Add(Marcar
                    ? MesasPorTienda.Mayuscula(MesasPorTienda.Plural(YaEstaban, "ya era mesero y no cambia", "ya eran meseros y no cambian")) + "."
                    : MesasPorTienda.Mayuscula(MesasPorTienda.Plural(YaEstaban, "no era mesero y no cambia", "no eran meseros y no cambian")) + ".");
            }
            if (Marcar)
            {
                // Marked users without a store are not in SinTienda, so they are counted as
                // keeping their store.
                var conTienda = n - SinTienda.Count;
                if (conTienda > 0)
                {
                    lineas.Add(MesasPorTienda.Mayuscula(MesasPorTienda.Plural(conTienda, "conserva la tienda que ya tiene", "conservan la tienda que ya tienen")) + ".");
                }
                if (SinTienda.Count > 0)
                {
                    // A blank destination is treated as unknown, and the line asks where they go.
                    lineas.Add(string.IsNullOrWhiteSpace(destinoSinTienda)
                        ? MesasPorTienda.Mayuscula(MesasPorTienda.Plural(SinTienda.Count, "no tiene tienda", "no tienen tienda")) + ": hay que elegir a dónde van."
                        : MesasPorTienda.Mayuscula(MesasPorTienda.Plural(SinTienda.Count, "no tenía tienda y queda", "no tenían tienda y quedan")) + " " + destinoSinTienda.Trim() + ".");
                }
            }
            return string.Join(Environment.NewLine, lineas);
        }
    }
}
