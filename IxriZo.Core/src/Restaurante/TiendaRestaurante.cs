using System;
using System.Text.RegularExpressions;
using System.Globalization;

namespace IxriZo.Core.Restaurante
{
    /// <summary>
    /// A qué comandas y a qué órdenes de plataforma se tiene derecho por <strong>en qué caja se está</strong>
    /// y quién es.
    ///
    /// 1. <b>Un administrador</b> ve las tiendas y puede elegir una en pantalla.
    /// 2. <b>Cualquiera</b> se queda en su tienda en cuanto la tienda de la caja es válida.
    /// 3. <b>Sin tienda elegida</b> no se enseña nada.
    /// </summary>
    public static class TiendaRestaurante
    {
        /// <summary>La razón de que no se enseñe nada, en las tres superficies igual.</summary>
        public const string SinCaja =
            "Esta computadora no tiene una caja con tienda asignada, así que no se sabe de qué sucursal enseñar " +
            "la información del restaurante. La caja se asigna en Configuración → Generales → Caja de esta computadora.";

        /// <summary>
        /// Si una cuenta se puede cobrar desde la caja donde está, o de qué sucursal es. Una cuenta sin
        /// tienda se puede cobrar.
        /// </summary>
        public static MesasPorTienda.Veredicto ComandaParaCobro(
            string? folio, int? idTiendaComanda, int idTiendaCaja, string? nombreTiendaComanda)
        {
            // A bill with no branch, or a branch id of zero or less, can be paid from any
            // register.
            if (idTiendaComanda is null or <= 0)
                return MesasPorTienda.Veredicto.Si;

            // A register without a branch never matches, even when the bill's branch is also zero,
            // because that case returned above.
            if (idTiendaCaja > 0 && idTiendaComanda == idTiendaCaja)
                return MesasPorTienda.Veredicto.Si;

            var cuenta = string.IsNullOrWhiteSpace(folio) ? "Esta cuenta" : "La cuenta " + folio.Trim();
            var de = string.IsNullOrWhiteSpace(nombreTiendaComanda)
                ? "la tienda " + idTiendaComanda.Value.ToString(CultureInfo.InvariantCulture)
                : "«" + nombreTiendaComanda.Trim() + "»";

            // The wording depends on whether the register lacks a branch or just belongs to
            // another one.
            return idTiendaCaja <= 0
                ? MesasPorTienda.Veredicto.No($"{cuenta} es de {de} y esta caja no tiene tienda asignada: se cobra desde una caja de esa sucursal.")
                : MesasPorTienda.Veredicto.No($"{cuenta} es de {de}, no de esta tienda: se cobra desde una caja de esa sucursal, para que el dinero entre a su corte y los insumos salgan de su almacén.");
        }

        /// <summary>
        /// Si «Mover partidas…» puede usar estas dos cuentas, o por qué no y de qué tienda es cada una.
        /// Se revisa primero el origen y luego el destino.
        /// </summary>
        public static MesasPorTienda.Veredicto PartidasParaTransferir(
            string? folioOrigen, int? idTiendaOrigen, string? nombreTiendaOrigen,
            string? folioDestino, int? idTiendaDestino, string? nombreTiendaDestino,
            int idTiendaCaja)
        {
            // The source is checked first, so when both bills belong elsewhere only the source is
            // reported.
            if (DeOtraTienda(idTiendaOrigen, idTiendaCaja))
            {
                var cuenta = NombrarCuenta(folioOrigen, "La cuenta de donde salen las partidas");
                var de = NombrarTienda(idTiendaOrigen!.Value, nombreTiendaOrigen);
                return MesasPorTienda.Veredicto.No(idTiendaCaja <= 0
                    ? $"{cuenta} es de {de} y esta caja no tiene tienda asignada: sus partidas se mueven desde una caja de esa sucursal."
                    : $"{cuenta} es de {de}, no de esta tienda: sus partidas se mueven desde una caja de esa sucursal, para que se cobren en su corte y sus insumos salgan de su almacén.");
            }

            if (DeOtraTienda(idTiendaDestino, idTiendaCaja))
            {
                var cuenta = NombrarCuenta(folioDestino, "La cuenta de la mesa destino");
                var de = NombrarTienda(idTiendaDestino!.Value, nombreTiendaDestino);
                return MesasPorTienda.Veredicto.No(idTiendaCaja <= 0
                    ? $"{cuenta} es de {de} y esta caja no tiene tienda asignada: no se le pasan partidas desde aquí."
                    : $"{cuenta} es de {de}, no de esta tienda: una partida no se pasa de una sucursal a otra, porque se cobraría en el corte de la otra y sus insumos saldrían de otro almacén.");
            }

            return MesasPorTienda.Veredicto.Si;
        }

        public static MesasPorTienda.Veredicto ComandaParaCancelar(
            string? folio, int? idTiendaComanda, int idTiendaCaja, string? nombreTiendaComanda)
        {
            // Bills without a branch, and bills from the register's own branch, can be cancelled
            // here.
            if (!DeOtraTienda(idTiendaComanda, idTiendaCaja))
                return MesasPorTienda.Veredicto.Si;

            var cuenta = NombrarCuenta(folio, "Esta cuenta");
            var de = NombrarTienda(idTiendaComanda!.Value, nombreTiendaComanda);
            return MesasPorTienda.Veredicto.No(idTiendaCaja <= 0
                ? $"{cuenta} es de {de} y esta caja no tiene tienda asignada: se cancela desde una caja de esa sucursal."
                : $"{cuenta} es de {de}, no de esta tienda: se cancela desde una caja de esa sucursal, que es donde está su mesa y donde se atiende la cuenta.");
        }

        /// <summary>
        /// Si una orden de plataforma en espera es de esta caja y la puede atender. Solo la atiende la
        /// caja con la misma tienda que la orden.
        /// </summary>
        public static MesasPorTienda.Veredicto OrdenPlataformaParaAtender(
            int idTiendaOrden, int idTiendaCaja, string? nombreTiendaOrden = null)
        {
            // An order is taken only when the register has a branch and it equals the order's
            // branch; an order with no branch is never taken.
            if (idTiendaCaja > 0 && idTiendaOrden == idTiendaCaja)
                return MesasPorTienda.Veredicto.Si;

            if (idTiendaCaja <= 0)
                return MesasPorTienda.Veredicto.No("Esta caja no tiene tienda asignada, así que no puede atender órdenes de plataforma. La caja se asigna en Configuración → Generales → Caja de esta computadora.");

            // An order branch of zero or less is described as unregistered instead of by its id.
            var de = idTiendaOrden > 0
                ? NombrarTienda(idTiendaOrden, nombreTiendaOrden)
                : "una tienda que no está registrada";

            return MesasPorTienda.Veredicto.No($"Esta orden es de otra sucursal ({de}): la atiende la caja de esa sucursal.");
        }

        /// <summary>
        /// Null or non-positive bill branches never count as another branch's, so bills without a
        /// branch are allowed everywhere.
        /// </summary>
        private static bool DeOtraTienda(int? idTiendaComanda, int idTiendaCaja)
            => idTiendaComanda is > 0 && idTiendaComanda != idTiendaCaja;

        /// <summary>«La cuenta tal», o como nombrar a la cuenta cuando no trae folio.</summary>
        private static string NombrarCuenta(string? folio, string sinFolio)
            => string.IsNullOrWhiteSpace(folio) ? sinFolio : "La cuenta " + folio.Trim();

        /// <summary>El nombre entre comillas, o el id cuando el nombre no vino desde la consulta.</summary>
        private static string NombrarTienda(int idTienda, string? nombre)
            => string.IsNullOrWhiteSpace(nombre)
                ? "la tienda " + idTienda.ToString(CultureInfo.InvariantCulture)
                : "«" + nombre.Trim() + "»";

        private static void ValidarColumna(string columna)
        {
            // Allows a bare identifier or table.column, no brackets or spaces inside, because the
            // text is pasted into SQL.
            if (!Regex.IsMatch(columna.Trim(), @"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?$"))
                throw new ArgumentException($"«{columna}» no es un nombre de columna válido.", nameof(columna));
        }

        /// <param name="modo">Si se filtra por la caja del dispositivo o lo deciden en pantalla.</param>
        /// <param name="idTienda">La tienda de la caja;  <c>0</c> cuando no se sabe.</param>
        /// <param name="motivo">Por qué no hay tienda, para decírselo al usuario.</param>
        public readonly struct Alcance
        {
            public Alcance(Modo modo, int idTienda, string? motivo)
            {
                Modo = modo;
                // Any non-positive id is stored as 0, so "no branch" has a single value.
                IdTienda = idTienda > 0 ? idTienda : 0;
                Motivo = motivo ?? string.Empty;
            }

            public Modo Modo { get; }

            public int IdTienda { get; }

            public string Motivo { get; }

            /// <summary>Para qué serviría elegir: el combo de «tienda a consultar».</summary>
            public bool PermiteElegir => Modo == Modo.Elige;

            /// <summary>Falso solo cuando no hay tienda y nadie puede elegir.</summary>
            public bool PuedeConsultar => Modo != Modo.SinTienda;
        }

        /// <summary>
        /// Por qué se está filtrando: por la caja donde se está, o por lo que eligió quien puede ver a
        /// todos, que son los administradores.
        /// </summary>
        public enum Modo
        {
            /// <summary>La cuenta debe ser de la caja donde está el cajero.</summary>
            Fija,
            /// <summary>Cambia lo que se ve, no la cuenta.</summary>
            Elige,
            /// <summary>Sin tienda no se enseña nada, a nadie.</summary>
            SinTienda
        }
        /// <summary>
        /// El alcance de la tienda a partir de la caja y de si el usuario es administrador.
        /// </summary>
        public static Alcance Resolver(int idTiendaCaja, bool esAdministrador)
        {
            // Administrators always choose on screen, even when the register has no branch, so
            // they never get the SinTienda mode.
            if (esAdministrador)
                return new Alcance(Modo.Elige, idTiendaCaja, string.Empty);

            // A non-admin at a register without a branch sees nothing, and the reason shown is
            // SinCaja.
            if (idTiendaCaja <= 0)
                return new Alcance(Modo.SinTienda, 0, SinCaja);

            return new Alcance(Modo.Fija, idTiendaCaja, string.Empty);
        }

        /// <summary>
        /// La tienda con la que se abre la pantalla antes de que el usuario elija otra.
        /// </summary>
        public static int? SeleccionInicial(Alcance alcance)
            => alcance.PuedeConsultar && alcance.IdTienda > 0 ? alcance.IdTienda : (int?)null;

        /// <summary>
        /// La cláusula SQL del filtro, con el <c>" AND"</c> que abre y la <paramref name="columna"/> con su
        /// punto de tabla. Vacía cuando se elige en pantalla o no hay columna.
        /// </summary>
        public static string ClausulaSql(Alcance alcance, string columna)
        {
            // "AND 1=0" makes the query return no rows instead of every branch's rows.
            if (alcance.Modo == Modo.SinTienda)
                return " AND 1=0";

            // In choose mode the filter is added elsewhere; an empty column also means no filter
            // is added.
            if (alcance.Modo == Modo.Elige || string.IsNullOrWhiteSpace(columna))
                return string.Empty;

            // Checked only when the column is actually used, so empty or choose-mode calls never
            // throw.
            ValidarColumna(columna);
            // The id is written in invariant culture as a literal; after the constructor it is
            // always above 0 here.
            return " AND " + columna.Trim() + " = " + alcance.IdTienda.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// La tienda que se consulta: la de la caja, <c>0</c> sin tienda, o la elegida en el combo cuando
        /// es válida.
        /// </summary>
        public static int? TiendaParaConsultar(Alcance alcance, int? elegidaEnElCombo)
            => alcance.Modo switch
            {
                Modo.Fija => alcance.IdTienda,
                Modo.SinTienda => 0,
                _ => elegidaEnElCombo is > 0 ? elegidaEnElCombo : null
            };

        /// <summary>
        /// La condición que amarra una <em>partida</em> a la tienda de su cuenta, como
        /// «c.IdTienda = @idTiendaCaja».
        /// </summary>
        public static string PredicadoComandaSql(string alias, string parametroTienda = "@idTiendaCaja")
        {
            // The parameter name is pasted into SQL, so it must look like "@name".
            if (string.IsNullOrWhiteSpace(parametroTienda)
                || !Regex.IsMatch(parametroTienda, @"^@[A-Za-z_][A-Za-z0-9_]*$"))
                throw new ArgumentException(
                    "El parámetro de tienda debe ser un nombre de parámetro de SQL («@nombre»).", nameof(parametroTienda));

            // An empty alias gives a bare "IdTienda"; otherwise the alias plus ".IdTienda" must
            // pass the column check.
            var prefijo = string.IsNullOrWhiteSpace(alias) ? string.Empty : alias.Trim() + ".";
            if (prefijo.Length > 0)
                ValidarColumna(prefijo + "IdTienda");

            return prefijo + "IdTienda = " + parametroTienda;
        }

        /// <summary>
        /// El fragmento SQL «AND Columna = @param» con que las listas que muestran solo una sucursal fijan
        /// la tienda, o <see cref="string.Empty"/> si la pantalla ve todas.
        /// </summary>
        public static string FiltroTiendaSql(int? idTienda, string columna, string parametro = "@idTienda")
        {
            // A null column becomes empty and is rejected, so the check throws before idTienda is
            // looked at.
            ValidarColumna(columna ?? string.Empty);

            if (string.IsNullOrWhiteSpace(parametro)
                || !Regex.IsMatch(parametro, @"^@[A-Za-z_][A-Za-z0-9_]*$"))
                throw new ArgumentException("El parámetro de tienda debe ser un nombre de parámetro de SQL («@nombre»).", nameof(parametro));

            // Sin cota, ver todas. Con cota en 0 ó menos no se ve NADA.
            if (idTienda is null) return string.Empty;
            // A bound of 0 or less yields no rows, unlike null, which shows every branch.
            if (idTienda.Value <= 0) return " AND 1=0";

            // Only the parameter name goes into SQL; the caller binds the id value.
            return " AND " + columna.Trim() + " = " + parametro;
        }

        /// <summary>«de la tienda de Oficina», o el id cuando el nombre no se conoce, para el letrero de las pestañas.</summary>
        public static string DescripcionAlcance(int? idTienda, string? nombreTienda)
            => idTienda is null ? "de todas las tiendas"
             : idTienda.Value <= 0 ? "sin tienda"
             : string.IsNullOrWhiteSpace(nombreTienda) ? "de la tienda " + idTienda.Value.ToString(CultureInfo.InvariantCulture)
             : "de la tienda «" + nombreTienda.Trim() + "»";
    }
}
