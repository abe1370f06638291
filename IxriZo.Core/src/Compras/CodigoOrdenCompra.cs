using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Compras
{
    /// <summary>
    /// Qué hacer cuando la captura de una orden de compra escribe un código. Es decisión pura, sin base de datos
    /// ni interfaz: el repositorio reúne los candidatos y la presentación muestra lo que aquí se decide.
    /// </summary>
    public static class CodigoOrdenCompra
    {
        /// <summary>
        /// Una fila del catálogo de artículos tal como el repositorio la leyó, con la vía por la que el código
        /// la encontró.
        /// </summary>
        public sealed class Candidato
        {
            /// <summary>
            /// Zero or negative ids are dropped by Decidir.
            /// </summary>
            public int IdArticulo { get; init; }

            /// <summary>La clave del artículo.</summary>
            public string Clave { get; init; } = "";

            /// <summary>El nombre del artículo.</summary>
            public string Nombre { get; init; } = "";

            /// <summary>La vía por la que el código se encontró.</summary>
            public CodigoOrdenCompra.Via Via { get; init; }

            /// <summary>Si el artículo está de baja.</summary>
            public bool EnBaja { get; init; }

            /// <summary>Si el artículo está descontinuado.</summary>
            public bool Descontinuado { get; init; }

            /// <summary>
            /// Defaults to true, so a row that does not set it counts as active.
            /// </summary>
            public bool Activo { get; init; } = true;

            /// <summary>
            /// Si el proveedor de la orden tiene ligado este artículo. Nulo cuando la decisión no pregunta por
            /// liga, que no es lo mismo que «no está ligado».
            /// </summary>
            public bool? LigadoAlProveedor { get; init; }

            /// <summary>
            /// Si el artículo se compra: activo, ni de baja ni descontinuado.
            /// </summary>
            public bool SeCompra => Activo && !EnBaja && !Descontinuado;
        }

        /// <summary>
        /// Lo que la captura debe pasar a mostrar o hacer.
        /// </summary>
        public sealed class Veredicto
        {
            public CodigoOrdenCompra.Accion Accion { get; init; }

            /// <summary>El artículo resuelto, cuando hay uno solo.</summary>
            public CodigoOrdenCompra.Candidato Articulo { get; init; }

            /// <summary>Los candidatos entre los que se puede escoger o que explican el aviso.</summary>
            public IReadOnlyList<CodigoOrdenCompra.Candidato> Opciones { get; init; } = Array.Empty<CodigoOrdenCompra.Candidato>();

            /// <summary>El texto del aviso o de la pregunta.</summary>
            public string Mensaje { get; init; } = "";
        }

        /// <summary>La vía por la que el código se encontró.</summary>
        public enum Via
        {
            /// <summary>La clave del artículo o su código de barras.</summary>
            ClaveOCodigoBarras = 0,

            /// <summary>El código de una talla.</summary>
            Talla = 1,

            /// <summary>Un código equivalente del artículo.</summary>
            CodigoEquivalente = 2,

            /// <summary>El código del catálogo que maneja el proveedor.</summary>
            CodigoProveedor = 3,
        }

        /// <summary>La salida de una resolución de código en la captura de orden de compra.</summary>
        public enum Accion
        {
            /// <summary>No es un código conocido: la escritura sigue siendo un criterio de búsqueda por texto.</summary>
            BuscarPorTexto = 0,

            /// <summary>Se carga en el acto.</summary>
            Seleccionar = 1,

            /// <summary>El artículo existe pero el proveedor no lo tiene ligado; se pregunta si se agrega a la orden.</summary>
            PreguntarLiga = 2,

            /// <summary>El código corresponde a varios artículos y el cajero elige el que se pide.</summary>
            Elegir = 3,

            /// <summary>El código es de un artículo que no se puede pedir: inactivo, de baja o descontinuado.</summary>
            NoSeCompra = 4,

            /// <summary>El código es un equivalente desactivado de un artículo existente.</summary>
            CodigoDesactivado = 5,
        }

        /// <param name="soloDelProveedor">
        /// Si la orden está ligada a los artículos del proveedor. Junto con <paramref name="hayProveedor"/>, un
        /// artículo no ligado no queda negado: se pregunta si se agrega.
        /// </param>
        /// <param name="desactivado">
        /// El artículo nombrado por un código equivalente desactivado, o <c>null</c> si no hay nada que decir.
        /// </param>
        public static Veredicto Decidir(
            string codigo,
            IReadOnlyList<Candidato> encontrados,
            bool soloDelProveedor,
            bool hayProveedor,
            EquivalenteDesactivado desactivado = null)
        {
            // Trimmed here so that every message quotes the code without surrounding spaces.
            codigo = (codigo ?? "").Trim();

            // Dos filas del mismo artículo no cuentan como dos candidatos.
            var candidatos = new List<Candidato>();

            // Null entries and rows without a valid id are skipped; the first row of each article
            // is kept and later duplicates ignored.
            foreach (var candidato in encontrados ?? Array.Empty<Candidato>())
            {
                if (candidato is null || candidato.IdArticulo <= 0)
                    continue;

                if (candidatos.All(c => c.IdArticulo != candidato.IdArticulo))
                    candidatos.Add(candidato);
            }

            // A deactivated equivalent is only reported when no active path found anything; any
            // candidate takes precedence.
            if (candidatos.Count == 0 && desactivado != null)
            {
                return new Veredicto
                {
                    Accion = Accion.CodigoDesactivado,
                    Mensaje = IxriZo.Core.Articulos.CodigoEquivalente.AvisoDesactivado(codigo, desactivado.Clave, desactivado.Nombre, true)
                        + "\nNo se agrega a la orden ni se ofrece darlo de alta, porque ya existe.",
                };
            }

            if (candidatos.Count == 0)
            {
                return new Veredicto { Accion = Accion.BuscarPorTexto };
            }

            // Sólo los que se pueden comprar participan en la decisión.
            var compra = candidatos.Where(c => c.SeCompra).ToList();

            // If every candidate is blocked, all of them are listed with their reasons, not just
            // the first.
            if (compra.Count == 0)
            {
                return new Veredicto
                {
                    Accion = Accion.NoSeCompra,
                    Opciones = candidatos,
                    Mensaje = MensajeNoSeCompra(codigo, candidatos),
                };
            }

            // Elegir offers only the purchasable ones; blocked duplicates of the same code are not
            // shown.
            if (compra.Count > 1)
            {
                return new Veredicto
                {
                    Accion = Accion.Elegir,
                    Opciones = compra,
                    Mensaje = $"El código «{codigo}» corresponde a {compra.Count} artículos. Elija el que se pide.",
                };
            }

            // Exactly one purchasable article remains here, so only the supplier link is left to
            // check.
            return RevisarLiga(compra[0], soloDelProveedor, hayProveedor);
        }

        /// <summary>
        /// La revisión de liga ante un artículo ya elegido: si la orden es sólo del proveedor y éste no lo tiene
        /// ligado, se pregunta si se agrega; si no, se selecciona.
        /// </summary>
        public static Veredicto RevisarLiga(Candidato articulo, bool soloDelProveedor, bool hayProveedor)
        {
            if (articulo is null) throw new ArgumentNullException(nameof(articulo));

            // Only an explicit false asks; a null LigadoAlProveedor means the link was not checked
            // and selects directly.
            if (soloDelProveedor && hayProveedor && articulo.LigadoAlProveedor == false)
            {
                return new Veredicto
                {
                    Accion = Accion.PreguntarLiga,
                    Articulo = articulo,
                    Mensaje = $"El artículo {Describir(articulo)} no está ligado a este proveedor." +
                        "\n¿Desea agregarlo a la orden? Al agregarlo quedará ligado al proveedor.",
                };
            }

            return new Veredicto { Accion = Accion.Seleccionar, Articulo = articulo };
        }

        /// <summary>
        /// La cantidad que propone un código: la cantidad embebida (salvo en líneas de monto) o la unidad,
        /// multiplicada por el factor equivalente y redondeada a cuatro decimales. <c>null</c> cuando no hay
        /// carga embebida y el factor es 1.
        /// </summary>
        /// <param name="factorEquivalente">El factor de la presentación que el código nombra; 1 o menos vale 1.</param>
        /// <param name="cantidadEmbebida">Lo que el código trae por su cuenta.</param>
        /// <param name="esMonto">La línea es en pesos: se ignora la cantidad embebida.</param>
        public static decimal? CantidadPropuesta(decimal factorEquivalente, decimal cantidadEmbebida, bool esMonto)
        {
            // A factor of zero or less is taken as 1.
            var factor = factorEquivalente > 0m ? factorEquivalente : 1m;

            var hayCarga = !esMonto && cantidadEmbebida > 0m;

            // Null means the code proposes no quantity, so the caller keeps its own.
            if (!hayCarga && factor == 1m) return null;

            // Example: embedded 3 with factor 12 gives 36; no embedded quantity with factor 6
            // gives 6.
            var cantidad = hayCarga ? cantidadEmbebida : 1m;

            // Four decimals, midpoints away from zero: 0.33335 becomes 0.3334.
            static decimal Redondear(decimal x) =>
                Math.Round(x, 4, MidpointRounding.AwayFromZero);

            return Redondear(cantidad * factor);
        }

        /// <summary>
        /// El aviso cuando lo que se tecleó no apareció por ninguna vía, con la pregunta de darlo de alta.
        /// </summary>
        public static string AvisoSinCoincidencia(string criterio, bool buscoCodigoProveedor, bool textoSoloDelProveedor)
        {
            var vias = buscoCodigoProveedor
                ? "clave, código de barras, código equivalente ni código de este proveedor"
                : "clave, código de barras ni código equivalente";

            var donde = textoSoloDelProveedor
                ? "ni en la clave o el nombre de los artículos ligados a este proveedor"
                : "ni en la clave o el nombre de ningún artículo";

            return $"No se encontró «{(criterio ?? "").Trim()}» por {vias}, {donde}.\n" +
                "¿Desea darlo de alta?";
        }

        /// <summary>
        /// El nombre de la vía tal como se le muestra a la persona.
        /// </summary>
        public static string TextoVia(Via via) => via switch
        {
            Via.Talla => "Código de una talla",
            Via.CodigoEquivalente => "Código equivalente",
            Via.CodigoProveedor => "Código del proveedor",
            _ => "Clave o código de barras",
        };

        /// <summary>
        /// Por qué un artículo encontrado por un código no se puede pedir; vacío si sí se puede.
        /// </summary>
        public static string MotivoNoSeCompra(Candidato c) => c switch
        {
            null => "",
            _ when !c.Activo => "está inactivo",
            _ when c.EnBaja => "está en baja: ya no se vende ni se compra",
            _ when c.Descontinuado => "está descontinuado: se vende, pero ya no se compra",
            _ => "",
        };

        /// <summary>
        /// For a single article the reason is embedded in one sentence; for several it lists one
        /// line per article.
        /// </summary>
        private static string MensajeNoSeCompra(string codigo, IReadOnlyList<Candidato> articulos)
        {
            return (articulos.Count == 1
                ? $"El código «{codigo}» es del artículo {Describir(articulos[0])}, que {MotivoNoSeCompra(articulos[0])}."
                : $"El código «{codigo}» es de estos artículos, y ninguno se compra:\n" +
                    string.Join("\n", articulos.Select(a => $"• {Describir(a)}: {MotivoNoSeCompra(a)}"))) +
                    "\nNo se agrega a la orden ni se ofrece darlo de alta, porque ya existe. " +
                    "Para pedirlo, corrija su estado en la ficha del artículo.";
        }

        /// <summary>
        /// El artículo nombrado por un código equivalente desactivado.
        /// </summary>
        public sealed record EquivalenteDesactivado(string Clave, string Nombre);

        /// <summary>
        /// Either part may be blank; with both present they are joined by a dash, and with both
        /// blank the result is empty.
        /// </summary>
        private static string Describir(Candidato c)
        {
            var clave = (c.Clave ?? "").Trim();
            var nombre = (c.Nombre ?? "").Trim();
            if (clave.Length == 0) return nombre;
            if (nombre.Length == 0) return clave;
            return $"{clave} – {nombre}";
        }
    }
}
