using System;
using System.Collections.Generic;

namespace IxriZo.Core.Restaurante
{
    /// <summary>
    /// One diner's share: their own items, their portion of the centre, and the detail ids that
    /// belong to them.
    /// </summary>
    public sealed record ParteComensal(int Lugar, decimal Propio, decimal Compartido, IReadOnlyList<int> IdsDetalle)
    {
        public decimal Total => Propio + Compartido;
    }

    /// <summary>
    /// A quién le toca pagar una mesa donde cada quien paga lo suyo.
    ///
    /// Estas funciones viven separadas de la base de datos: son reglas de texto y de números
    /// y hay que poder probarlas sin Windows Forms ni un SQL Server vivo.
    /// </summary>
    public static class ComensalesComanda
    {
        /// <summary>Si la captura de platillos graba en un lugar de la mesa o todos juntos.</summary>
        public const string ClaveSelector = "REST_COMANDA_POR_COMENSAL";
        /// <summary>Si la captura PREGUNTA de qué lugar son los platillos que se piden.</summary>
        public const string ClavePregunta = "REST_PREGUNTA_COMENSAL";
        /// <summary>Si se permite añadir lugares a una cuenta ya abierta.</summary>
        public const string ClaveAgrega = "REST_AGREGA_COMENSALES";
        /// <summary>Si cada lugar de una mesa imprime su propio ticket.</summary>
        public const string ClaveTicketLugar = "REST_TICKET_POR_COMENSAL";

        /// <summary>Tope. Más comensales de los que caben en una mesa de verdad no es un caso
        /// que haya que volver loco a nadie, y el número hay que poder meterlo en un casillero.</summary>
        public const int MaximoComensales = 99;

        /// <summary>Resuelve las dos claves en un modo: la pregunta manda sobre el selector.</summary>
        public static ModoComensal Modo(bool selector, bool preguntar)
        {
            // Asking wins over the selector, so both on behaves as Preguntar.
            return preguntar
                ? ModoComensal.Preguntar
                : (selector ? ModoComensal.Selector : ModoComensal.Apagado);
        }

        /// <summary>Acota `NumPersonas` al rango que se le puede ofrecer al mesero.</summary>
        public static int Comensales(int numPersonas) => Math.Min(MaximoComensales, Math.Max(1, numPersonas));

        /// <summary>El lugar con el que se graba una captura: ninguno con el modo apagado, y
        /// «al centro» (0) si el lugar activo no es válido para la mesa.</summary>
        public static int? LugarParaCaptura(ModoComensal modo, int lugarActivo, int numPersonas)
        {
            if (modo == ModoComensal.Apagado) return null;
            // A zero or negative active seat records to the centre (0) rather than failing.
            if (lugarActivo <= 0) return 0;
            return lugarActivo <= Comensales(numPersonas) ? lugarActivo : 0;
        }

        /// <summary>Cuántos lugares se le pueden ofrecer al mesero en el combo: 1..comensales,
        /// en ese orden, con «al centro» (0) siempre al final. El 0 hay que ponerlo siempre:
        /// el dueño puede armar un platillo de mesa y llegarle un comensal después.</summary>
        public static IReadOnlyList<int> Opciones(int numPersonas)
        {
            var n = Comensales(numPersonas);
            var lugares = new List<int>(n + 1);
            for (int i = 1; i <= n; i++) lugares.Add(i);
            lugares.Add(0);
            return lugares;
        }

        /// <summary>Lo que la columna de la comanda y el ticket le ponen a cada lugar; a
        /// `LugarCuenta = 0` le ponen «Al centro».</summary>
        public static string Rotulo(int lugar) => lugar > 0 ? $"Comensal {lugar}" : "Al centro";

        /// <summary>La forma corta, para las columnas angostas de la comanda: «C1», «C2».</summary>
        public static string RotuloCorto(int lugar) => lugar > 0 ? $"C{lugar}" : "Centro";

        /// <summary>Reparte para pagar, por lugar, lo que cada uno pidió, con lo del centro a
        /// partes iguales.</summary>
        public static IReadOnlyList<ParteComensal> Repartir(IEnumerable<(int lugar, int idDetalle, decimal importe)> lineas)
        {
            return Repartir(lineas, RepartoCentro.PartesIguales, null);
        }

        /// <summary>Reparte para pagar, por lugar, lo que cada uno pidió.
        /// Cada comensal se queda con lo suyo; lo que se pidió al centro se divide entre los que
        /// pagan y se le suma a cada parte en `Compartido`. El último absorbe el redondeo.
        ///
        /// `quienesPagan` manda sobre los lugares que pidieron; si viene vacío pagan los lugares
        /// con consumo propio. `modo` decide si el centro se divide a partes iguales o en
        /// proporción a lo que cada uno consumió.
        /// </summary>
        public static IReadOnlyList<ParteComensal> Repartir(IEnumerable<(int lugar, int idDetalle, decimal importe)> lineas,
            RepartoCentro modo, IReadOnlyCollection<int> quienesPagan)
        {
            var importes = new SortedDictionary<int, decimal>();
            var ids = new Dictionary<int, List<int>>();
            foreach (var (lugar, idDetalle, importe) in lineas)
            {
                // Negative seats are folded into the centre (0), so they share as centre items.
                int l = Math.Max(0, lugar);
                importes[l] = (importes.TryGetValue(l, out decimal previo) ? previo : 0m) + importe;
                if (!ids.TryGetValue(l, out var lista)) ids[l] = lista = new List<int>();
                lista.Add(idDetalle);
            }

            var partes = new List<ParteComensal>();
            if (importes.Count == 0) return partes;

            var pagan = new List<int>();
            if (quienesPagan != null)
                foreach (var p in quienesPagan)
                    if (p > 0 && !pagan.Contains(p)) pagan.Add(p);
            // With no valid payers given, every seat with its own consumption pays; duplicates and
            // non-positive ids from the caller are dropped.
            if (pagan.Count == 0)
                foreach (var l in importes.Keys)
                    if (l != 0) pagan.Add(l);
            pagan.Sort();

            // With nothing at the centre, or nobody to pay it, each seat gets only its own amount;
            // if only centre items exist, the centre is returned as its own part.
            if (!importes.ContainsKey(0) || pagan.Count == 0)
            {
                foreach (var kv in importes)
                    partes.Add(new ParteComensal(kv.Key, kv.Value, 0m, ids[kv.Key]));
                return partes;
            }

            decimal centro = importes[0];
            int n = pagan.Count;
            var cuotas = new decimal[n];
            decimal consumo = 0m;
            foreach (var p in pagan)
                consumo += Math.Max(0m, importes.TryGetValue(p, out decimal suyo) ? suyo : 0m);
            // Proportional split falls back to equal shares when the payers consumed nothing,
            // avoiding a division by zero.
            bool proporcional = modo == RepartoCentro.ProporcionalAlConsumo && consumo > 0m;
            decimal igual = Math.Round(centro / n, 2);
            decimal asignado = 0m;
            for (int i = 0; i < n; i++)
            {
                decimal propio = Math.Max(0m, importes.TryGetValue(pagan[i], out decimal v) ? v : 0m);
                // The last payer takes the remainder, so shares always add up to the centre
                // exactly; 100 among 3 gives 33.33, 33.33, 33.34.
                decimal cuota = i == n - 1
                    ? centro - asignado
                    : (proporcional ? Math.Round(centro * propio / consumo, 2) : igual);
                asignado += cuota;
                cuotas[i] = cuota;
            }

            // Payers without their own consumption still appear, with zero own amount, and seats
            // that ordered but do not pay appear with no shared part.
            var lugares = new SortedSet<int>(pagan);
            foreach (var l in importes.Keys)
                if (l != 0) lugares.Add(l);
            foreach (var l in lugares)
            {
                int indice = pagan.IndexOf(l);
                partes.Add(new ParteComensal(l,
                    importes.TryGetValue(l, out decimal importeLugar) ? importeLugar : 0m,
                    indice >= 0 ? cuotas[indice] : 0m,
                    ids.TryGetValue(l, out var idsLugar) ? idsLugar : new List<int>()));
            }
            return partes;
        }

        /// <summary>Si se puede agregar un comensal a la cuenta abierta, con el mensaje para el
        /// mesero.</summary>
        public static (bool puede, string mensaje) PuedeAgregar(bool permitido, int numPersonas)
        {
            if (!permitido)
                return (false, "Agregar comensales a una cuenta ya abierta está apagado en esta caja. Se enciende en Configuración → Restaurante → «Comanda por comensal».");
            // At 99 guests nothing more can be added; otherwise the message names the next number,
            // based on the clamped count.
            if (Comensales(numPersonas) >= MaximoComensales)
                return (false, $"La cuenta ya tiene {MaximoComensales} comensales, que es el máximo.");
            return (true, $"Se agrega el comensal {Comensales(numPersonas) + 1}.");
        }
    }
}
