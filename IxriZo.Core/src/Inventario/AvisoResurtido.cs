namespace IxriZo.Core.Inventario
{
    using System.Collections.Generic;

    /// <summary>
    /// Decide cuándo hay trabajo de resurtido que el sistema ya sabe que está ahí y la persona todavía
    /// no abrió.
    /// </summary>
    /// <remarks>
    /// Dos avisos: órdenes de resurtido esperando a surtirse y traspasos en camino que nadie ha
    /// recibido. Esto no cambia el flujo: el aviso manda a la misma pantalla que ya existía.
    /// Puro y sin tablas para poderse llamar desde una prueba sin SQL Server enfrente.
    /// </remarks>
    public static class AvisoResurtido
    {
        /// <summary>
        /// Tag shared by both alerts; the screen and the message text are carried separately by
        /// each alert.
        /// </summary>
        public const string Tipo = "Resurtido";

        /// <summary>
        /// These module names are shown inside the message text and also passed as the target of
        /// the alert, so renaming one changes both.
        /// </summary>
        public const string ModuloSurtir = "Surtir órdenes de resurtido";
        public const string ModuloEnCamino = "Traspasos en camino";

        // --- ¿A partir de cuántos días dejar de llamarle resurtido normal?

        /// <summary>
        /// Días a partir de los cuales una orden sin surtir deja de ser informativa y se avisa.
        /// Tres días deja que el fin de semana completo pase sin alarmar.
        /// </summary>
        public const int DiasOrdenDefault = 3;

        /// <summary>
        /// El traspaso va más rápido que la orden: si lleva dos días sin recibirse, sobra para
        /// haberse recibido.
        /// </summary>
        public const int DiasEmbarqueDefault = 2;

        /// <summary>
        /// A partir del umbral de traspaso multiplicado por este factor la mercancía ya no va
        /// tarde: hay que averiguar dónde quedó, recibir lo que llegó o declararlo como merma.
        /// </summary>
        public const int FactorCritico = 3;

        /// <summary>
        /// Returns zero, one or two alerts, the order alert always first. Negative counts and day
        /// values are clamped to zero, so they are never reported.
        /// </summary>
        public static IReadOnlyList<AvisoPendiente> Evaluar(
            int ordenesPorSurtir,
            int diasOrdenMasVieja,
            int embarquesEnCamino,
            int diasEmbarqueMasViejo,
            int umbralOrdenDias = DiasOrdenDefault,
            int umbralEmbarqueDias = DiasEmbarqueDefault,
            bool deSusTiendas = false)
        {
            var avisos = new List<AvisoPendiente>();

            int porSurtir = System.Math.Max(0, ordenesPorSurtir);
            int viejaDias = System.Math.Max(0, diasOrdenMasVieja);

            if (porSurtir > 0)
            {
                // A threshold of zero or less turns off escalation, and then pending orders stay
                // Informative however old they are. The order alert still appears whenever there
                // is at least one order.
                bool ignorada = umbralOrdenDias > 0 && viejaDias >= umbralOrdenDias;
                string cuantas = porSurtir == 1 ? "1 orden de resurtido" : string.Concat(porSurtir, " órdenes de resurtido");

                // Zero days, including clamped negatives, reads as "today". This keeps the message
                // from ever saying "0 days".
                string antiguedad = viejaDias <= 0
                    ? "La más antigua es de hoy."
                    : viejaDias == 1
                        ? "La más antigua lleva 1 día pedida."
                        : string.Concat("La más antigua lleva ", viejaDias, " días pedida.");

                // Appended right after "esperando en la bodega", so the sentence reads "... in the
                // warehouse of your stores".
                var debajoDelMostrador = deSusTiendas ? " de sus tiendas" : string.Empty;
                avisos.Add(new AvisoPendiente(
                    Tipo,
                    ignorada ? "Órdenes de resurtido sin surtir" : "Órdenes de resurtido por surtir",
                    string.Concat(
                        cuantas,
                        " esperando en la bodega",
                        debajoDelMostrador,
                        ". ",
                        antiguedad,
                        ignorada
                            ? " Mientras no se surta, la sucursal no sabe si va en camino y vuelve a pedir lo mismo."
                            : string.Empty,
                        " ",
                        porSurtir == 1 ? "Ábrala" : "Ábralas",
                        " en Inventarios → ",
                        ModuloSurtir,
                        "."),
                    ignorada ? NivelAviso.Advertencia : NivelAviso.Info,
                    ModuloSurtir));
            }

            int enCamino = System.Math.Max(0, embarquesEnCamino);
            int embarqueDias = System.Math.Max(0, diasEmbarqueMasViejo);

            // Unlike orders, shipments only raise an alert once they reach the threshold. A
            // threshold of zero or less silences this alert completely.
            if (enCamino > 0 && umbralEmbarqueDias > 0 && embarqueDias >= umbralEmbarqueDias)
            {
                // With the defaults, 2 × 3 = 6 days or more raises the alert to Critical. Days 2
                // through 5 stay at Warning.
                bool perdido = embarqueDias >= umbralEmbarqueDias * FactorCritico;

                string cuantos = enCamino == 1 ? "1 traspaso" : string.Concat(enCamino, " traspasos");
                string dias = embarqueDias == 1 ? "1 día" : string.Concat(embarqueDias, " días");

                avisos.Add(new AvisoPendiente(
                    Tipo,
                    perdido ? "Mercancía en camino que nadie ha recibido" : "Traspasos en camino sin recibir",
                    string.Concat(
                        cuantos,
                        deSusTiendas ? " hacia sus tiendas" : string.Empty,
                        enCamino == 1 ? " salió y sigue sin recibirse; lleva " : " salieron y siguen sin recibirse; el más antiguo lleva ",
                        dias,
                        ". Esa mercancía ya no está en el almacén que la envió y todavía no entra al que la espera, así que NO ESTÁ EN LA EXISTENCIA DE NADIE: la sucursal no la vende porque el sistema dice que no la tiene.",
                        perdido
                            ? " A estas alturas ya no va tarde: hay que averiguar dónde quedó, recibir lo que llegó y declarar como merma lo que no."
                            : string.Empty,
                        " ",
                        enCamino == 1 ? "Recíbalo" : "Recíbalos",
                        " en Inventarios → ",
                        ModuloEnCamino,
                        "."),
                    perdido ? NivelAviso.Critico : NivelAviso.Advertencia,
                    ModuloEnCamino));
            }

            // An empty list means there is nothing to show.
            return avisos;
        }
    }
}
