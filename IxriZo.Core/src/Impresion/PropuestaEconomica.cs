using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IxriZo.Core.Clientes;

namespace IxriZo.Core.Impresion
{
    /// <summary>
    /// Propuesta económica: los textos FIJOS del documento y sus defaults, con todas las
    /// decisiones testeables (agrupado, desglose fiscal, condiciones de pago, etiquetas).
    /// </summary>
    /// <remarks>
    ///     Los textos viven en Configuraciones y son editables; aquí están los defaults con los que sale
    ///     el documento si no se han tocado.
    /// </remarks>
    public static class PropuestaEconomica
    {
        public const string PrefijoClave = "COTIZACION_PROPUESTA_";
        public const string ClaveAgrupador = "COTIZACION_PROPUESTA_AGRUPADOR";
        public const string ClaveImporteConImpuestos = "COTIZACION_PROPUESTA_IMPORTE_CON_IMPUESTOS";

        /// <summary>
        /// Nota bajo la tabla cuando el importe se imprime CON impuestos: el precio unitario se queda sin
        /// impuestos y, si no se explica, parece un error.
        /// </summary>
        public const string NotaImporteConImpuestos =
            "El precio unitario es sin impuestos; el importe ya incluye el descuento y los impuestos.";
        public const string TituloSinCapturar = "(Sin clasificar)";
        public const string RotuloPago = "Condiciones de pago:";

        /// <summary>
        /// Interpreta el valor guardado: acepta "true"/"1"/"si"/"sí" sin distinguir mayúsculas; cualquier
        /// otro valor, o ninguno, es false.
        /// </summary>
        public static bool ImporteConImpuestosDesde(string valor)
        {
            var v = (valor ?? string.Empty).Trim().ToUpperInvariant();
            return v == "TRUE" || v == "1" || v == "SI" || v == "SÍ";
        }

        /// <summary>
        /// Impuestos de cada renglón, para que la columna “Impuestos” sume exacto a
        /// <paramref name="impuestosPie"/>, cada uno redondeado al centavo.
        /// </summary>
        /// <remarks>
        ///     Si hay impuestos guardados por renglón y su suma difiere del pie en poco (un centavo por
        ///     renglón), se mueven centavos entre los renglones con impuestos hasta cuadrar. Si no basta,
        ///     se reparte el pie por mayor residuo con los guardados como pesos o, sin ellos, con el
        ///     importe neto; sin importes, por partes iguales.
        ///     Sin renglones, o con pie de impuestos en cero, se imprime $0.00 a todos.
        /// </remarks>
        public static ImpuestosRenglones ImpuestosPorRenglon(
            IReadOnlyList<decimal> netos, IReadOnlyList<decimal?> guardados, decimal impuestosPie)
        {
            // A null list counts as no lines, so the result is an empty array and the flag is
            // false.
            int n = netos?.Count ?? 0;
            var renglon = new decimal[n];
            if (n == 0) return new ImpuestosRenglones(renglon, false);
            // The footer is rounded to the cent first, so every later sum is compared against a
            // two-decimal target; zero or negative footers print $0.00 on every line.
            decimal deseado = Math.Round(impuestosPie, 2, MidpointRounding.AwayFromZero);
            if (deseado <= 0m) return new ImpuestosRenglones(renglon, false);

            var est = new decimal[n];
            for (int i = 0; i < n; i++)
            {
                decimal? g = guardados != null && i < guardados.Count ? guardados[i] : null;
                // Missing, null or negative saved taxes count as zero, so they never pull the
                // total down or receive a cent in the nudging pass.
                est[i] = Math.Max(0m, Math.Round(g ?? 0m, 2, MidpointRounding.AwayFromZero));
            }

            decimal transferido = 0m;
            foreach (decimal g in est) transferido += g;
            decimal equilibrio = deseado - transferido;
            // One cent per line, never less than one cent: with 3 lines a footer of 10.00 against
            // saved values summing 9.97 is still close enough to nudge.
            decimal tolerancia = Math.Max(0.01m, 0.01m * n);

            // Desajuste chico: se mueven centavos entre los guardados, sin dejar ninguno bajo cero.
            if (transferido > 0m && Math.Abs(equilibrio) <= tolerancia)
            {
                // Only lines that already carry tax take part, largest first and ties by position,
                // so the extra cents land on the biggest amounts in a repeatable order.
                int[] orden = Enumerable.Range(0, n).Where(i => est[i] > 0m).OrderByDescending(i => est[i]).ThenBy(i => i).ToArray();
                decimal unidad = equilibrio > 0m ? 0.01m : -0.01m;
                // The gap in whole cents, e.g. 0.03 becomes 3 single-cent moves.
                int pendientes = (int)Math.Round(Math.Abs(equilibrio) * 100m);
                int turno = 0;
                // The step cap ends the loop even when every candidate is already at zero and a
                // negative move can never be placed.
                for (int paso = 0; pendientes > 0 && paso < pendientes * n + n; paso++)
                {
                    int idx = orden[turno % orden.Length];
                    turno++;
                    // A negative move skips any line that would drop below zero; the turn still
                    // advances to the next line.
                    if (unidad < 0m && est[idx] < 0.01m) continue;
                    est[idx] += unidad;
                    pendientes--;
                }
                // If skipped moves left cents unplaced, the sum misses the footer and the code
                // falls through to the full split below.
                if (est.Sum() == deseado)
                    return new ImpuestosRenglones(est, false);
            }

            decimal[] pesos = new decimal[n];
            for (int i = 0; i < n; i++)
            {
                decimal? g = guardados != null && i < guardados.Count ? guardados[i] : null;
                // Weights are the saved taxes when any exist, otherwise the net amounts, so lines
                // with no saved tax get nothing when others have one.
                pesos[i] = transferido > 0m
                    ? Math.Max(0m, Math.Round(g ?? 0m, 2))       // con guardados ⇒ por guardado
                    : Math.Max(0m, netos[i]);                   // sin guardados ⇒ por importe
            }
            // When every weight is zero the footer is split evenly, which also keeps Repartir from
            // dividing by zero.
            if (pesos.Sum() <= 0m)
                for (int i = 0; i < n; i++) pesos[i] = 1m;          // sin importes: por partes
            // The flag is true only here, when the saved per-line values were replaced by a fresh
            // split.
            return new ImpuestosRenglones(Repartir(deseado, pesos), true);
        }

        /// <summary>
        /// Reparte <paramref name="total"/> entre los <paramref name="pesos"/> (>0), por reparto de
        /// unidades con mayor residuo: enteros en centavos, cada parte ≥0 y la suma EXACTA al total.
        /// </summary>
        private static decimal[] Repartir(decimal total, decimal[] pesos)
        {
            int n = pesos.Length;
            decimal suma = pesos.Sum();
            // Works in whole cents so each part can be an integer; e.g. 10.00 becomes 1000.
            long base_ = (long)Math.Round(total * 100m, MidpointRounding.AwayFromZero);
            var piso = new long[n];
            var resto = new decimal[n];
            long repartido = 0;
            for (int i = 0; i < n; i++)
            {
                // Each line's exact cent share before flooring; with weights 1,1,1 and 1000 cents
                // each gets 333.33.
                decimal exacto = (decimal)base_ * pesos[i] / suma;
                piso[i] = (long)Math.Floor(exacto);
                resto[i] = exacto - piso[i];
                repartido += piso[i];
            }
            // The cents lost to flooring go one each to the largest remainders, ties by position;
            // in the example 1000-999 leaves one cent for the first line, giving 3.34, 3.33, 3.33.
            foreach (int i in Enumerable.Range(0, n).Where(i => pesos[i] > 0m)
                .OrderByDescending(i => resto[i]).ThenBy(i => i).Take((int)(base_ - repartido)))
                piso[i]++;

            return piso.Select(c => (decimal)c / 100m).ToArray();
        }

        /// <summary>La clave de Configuraciones para un bloque.</summary>
        public static string ClaveDe(BloquePropuesta bloque) => bloque switch
        {
            BloquePropuesta.Ciudad => PrefijoClave + "CIUDAD",
            BloquePropuesta.Titulo => PrefijoClave + "TITULO",
            BloquePropuesta.Presentacion => PrefijoClave + "PRESENTACION",
            BloquePropuesta.NotaTabla => PrefijoClave + "NOTA_TABLA",
            BloquePropuesta.Condiciones => PrefijoClave + "CONDICIONES",
            BloquePropuesta.CondicionesPago => PrefijoClave + "CONDICIONES_PAGO",
            BloquePropuesta.Terminos => PrefijoClave + "TERMINOS",
            BloquePropuesta.Despedida => PrefijoClave + "DESPEDIDA",
            BloquePropuesta.FirmaNombre => PrefijoClave + "FIRMA_NOMBRE",
            _ => PrefijoClave + "FIRMA_CARGO",
        };

        public static string Etiqueta(BloquePropuesta bloque) => bloque switch
        {
            BloquePropuesta.Ciudad => "Ciudad de la fecha",
            BloquePropuesta.Titulo => "Título del documento",
            BloquePropuesta.Presentacion => "Presentación (antes de la tabla)",
            BloquePropuesta.NotaTabla => "Nota al pie de la tabla",
            BloquePropuesta.Condiciones => "Condiciones (cumplimiento, entrega)",
            BloquePropuesta.CondicionesPago => "Condiciones de pago (si la cotización no trae la suya)",
            BloquePropuesta.Terminos => "Términos y condiciones adicionales",
            BloquePropuesta.Despedida => "Despedida",
            BloquePropuesta.FirmaNombre => "Firma: nombre",
            _ => "Firma: cargo",
        };

        /// <summary>
        /// Bloques en párrafo (varias líneas al editarlos) en vez de campo de una línea.
        /// </summary>
        public static bool EsParrafo(BloquePropuesta bloque) =>
            bloque == BloquePropuesta.Presentacion
            || bloque == BloquePropuesta.Condiciones
            || bloque == BloquePropuesta.CondicionesPago
            || bloque == BloquePropuesta.Terminos
            || bloque == BloquePropuesta.Despedida;

        /// <summary>Los textos con los que sale el documento si Configuraciones no los trae.</summary>
        public static string DeFabrica(BloquePropuesta bloque) => bloque switch
        {
            BloquePropuesta.Ciudad => string.Empty,
            BloquePropuesta.Titulo => "PROPUESTA ECONÓMICA",
            BloquePropuesta.Presentacion =>
                "Agradecemos la oportunidad de presentar la siguiente propuesta. Fue elaborada considerando"
                + " los requerimientos que nos indicó, y quedamos a su disposición para ampliar cualquier"
                + " punto o ajustarla conforme a sus necesidades.\r\n\r\nA continuación se presenta la relación"
                + " de productos y precios:",
            BloquePropuesta.NotaTabla =>
                "Los precios de esta cotización están expresados en moneda nacional.",
            BloquePropuesta.Condiciones =>
                "Tiempos de entrega:\r\nSe confirman al aceptar la propuesta, en función del volumen"
                + " solicitado y de la disponibilidad al momento del pedido.",
            BloquePropuesta.CondicionesPago => "Por convenir.",
            BloquePropuesta.Terminos =>
                "Términos y condiciones adicionales:\r\nVigencia: la presente cotización tiene la vigencia"
                + " indicada en este documento.\r\nPrecios: los importes están expresados en moneda"
                + " nacional.\r\nEntrega: se realiza en el domicilio indicado por el cliente o según lo"
                + " acordado entre las partes.\r\nRecepción: el cliente debe verificar cantidad y"
                + " condiciones del producto al momento de la entrega.\r\nDisponibilidad: la oferta está"
                + " sujeta a disponibilidad al confirmar el pedido.",
            BloquePropuesta.Despedida =>
                "Sin más por el momento, quedamos a sus órdenes para cualquier aclaración o información"
                + " adicional que requiera. Agradecemos la oportunidad de participar y reiteramos nuestro"
                + " compromiso con lo aquí ofrecido.",
            _ => string.Empty, // firma en blanco
        };

        /// <summary>El texto recortado de un bloque capturado ("" si no hay).</summary>
        public static string Texto(string capturado) => (capturado ?? string.Empty).Trim();

        /// <summary>
        /// Los bloques editables VACÍOS no se imprimen.
        /// </summary>
        public static bool Imprime(string capturado) => Texto(capturado).Length > 0;

        /// <summary>
        /// Fecha del documento: "Culiacán a 16 de marzo del 2026." — ciudad opcional (sin ciudad,
        /// "16 de marzo del 2026."). Vacía si la cotización no trae fecha.
        /// </summary>
        public static string LineaFecha(string ciudad, DateTime? fecha)
        {
            if (!fecha.HasValue) return string.Empty;
            var f = fecha.Value;
            // Month names come from the document culture, while day and year use the invariant
            // culture so digits never change with the machine's settings.
            string mes = FormatoFechaDocumento.Cultura.DateTimeFormat.MonthNames[f.Month - 1];
            string linea = f.Day.ToString(CultureInfo.InvariantCulture) + " de " + mes + " del "
                + f.Year.ToString(CultureInfo.InvariantCulture) + ".";
            string c = (ciudad ?? string.Empty).Trim();
            // Without a city the line starts at the day, with no leading " a ".
            return c.Length == 0 ? linea : c + " a " + linea;
        }

        /// <summary>
        /// La vigencia de la cotización: "Precios válidos hasta el 25 de febrero del 2026." Vacía si el
        /// documento no la trae (no se inventa una).
        /// </summary>
        public static string LineaVigencia(DateTime? venceHasta)
        {
            if (!venceHasta.HasValue) return string.Empty;
            var f = venceHasta.Value;
            string mes = FormatoFechaDocumento.Cultura.DateTimeFormat.MonthNames[f.Month - 1];
            return "Precios válidos hasta el " + f.Day.ToString(CultureInfo.InvariantCulture) + " de " + mes
                + " del " + f.Year.ToString(CultureInfo.InvariantCulture) + ".";
        }

        /// <summary>
        /// Membrete completo: RFC y contacto DEBAJO del domicilio, separados por " · " — lo que falte se
        /// omite sin dejar separador sobrante; si no hay nada, "".
        /// </summary>
        public static string Membrete(string rfc, string domicilio, string telefono, string correo)
        {
            var contacto = new List<string>();
            // Each part is trimmed and skipped when blank, so the joins never leave a stray " · "
            // or empty line.
            if (Recortar(rfc).Length > 0) contacto.Add("RFC: " + Recortar(rfc));
            if (Recortar(telefono).Length > 0) contacto.Add("Tel. " + Recortar(telefono));
            if (Recortar(correo).Length > 0) contacto.Add(Recortar(correo));

            var lineas = new List<string>();
            if (Recortar(domicilio).Length > 0) lineas.Add(Recortar(domicilio));
            if (contacto.Count > 0) lineas.Add(string.Join(" · ", contacto));
            return string.Join("\r\n", lineas);
        }

        /// <summary>
        /// El desglose fiscal para el pie. Si hay IEPS, los trasladados se separan en «IVA: … / IEPS: …».
        /// </summary>
        public static (string Etiqueta, string Valor) DesgloseImpuestos(decimal trasladados, decimal ieps)
        {
            var mx = CultureInfo.InvariantCulture;
            string Pesos(decimal v) => "$" + v.ToString("N2", mx);
            if (ieps > 0m)
                return ("IVA:\r\nIEPS:", Pesos(trasladados - ieps) + "\r\n" + Pesos(ieps));
            return ("IVA:", Pesos(trasladados));
        }

        /// <summary>
        /// Qué condiciones de pago imprime el documento: las que traiga la cotización; si no trae,
        /// la de Configuraciones. Ni una ni la otra → no se imprime.
        /// </summary>
        public static CondicionPagoPropuesta CondicionDePago(string delDocumento, string configurada)
        {
            var d = (delDocumento ?? string.Empty).Trim();
            // A condition on the quote wins even when the configured one is also filled in; the
            // flag records which source was used.
            if (d.Length > 0) return new CondicionPagoPropuesta(d, true);
            return new CondicionPagoPropuesta((configurada ?? string.Empty).Trim(), false);
        }

        /// <summary>
        /// Cómo se imprime la condición de pago: las que vienen de la cotización van tal cual; las de
        /// Configuraciones llevan su rótulo en el mismo bloque ("Condiciones de pago:").
        /// </summary>
        public static string BloqueCondicionesPago(string delDocumento, string configurada)
        {
            var c = CondicionDePago(delDocumento, configurada);
            if (c.Texto.Length == 0) return string.Empty;
            // Text from the quote is printed as captured; only the configured default gets the
            // heading prepended.
            return c.DelDocumento ? c.Texto : RotuloPago + "\r\n" + c.Texto;
        }

        /// <summary>El valor guardado en Configuraciones para un agrupador.</summary>
        public static string ValorConfig(AgrupadorPropuesta agrupador) => agrupador switch
        {
            AgrupadorPropuesta.Familia => "FAMILIA",
            AgrupadorPropuesta.Subfamilia => "SUBFAMILIA",
            AgrupadorPropuesta.Categoria => "CATEGORIA",
            AgrupadorPropuesta.Tipo => "TIPO",
            _ => "NINGUNO",
        };

        /// <summary>El agrupador guardado; ausente o desconocido ⇒ Ninguno (el documento sale igual).</summary>
        public static AgrupadorPropuesta AgrupadorDesde(string valor) =>
            (valor ?? string.Empty).Trim().ToUpperInvariant() switch
            {
                "FAMILIA" => AgrupadorPropuesta.Familia,
                "SUBFAMILIA" => AgrupadorPropuesta.Subfamilia,
                "CATEGORIA" => AgrupadorPropuesta.Categoria,
                "TIPO" => AgrupadorPropuesta.Tipo,
                _ => AgrupadorPropuesta.Ninguno,
            };

        public static string Etiqueta(AgrupadorPropuesta agrupador) => agrupador switch
        {
            AgrupadorPropuesta.Familia => "Familia",
            AgrupadorPropuesta.Subfamilia => "Subfamilia",
            AgrupadorPropuesta.Categoria => "Categoría",
            AgrupadorPropuesta.Tipo => "Tipo (clasificación libre del artículo)",
            _ => "Sin agrupar",
        };

        /// <summary>
        /// La agrupación del documento: por cada grupo, los índices de las partidas que le pertenecen;
        /// las vacías o solo espacios van a un grupo aparte al final, título «(Sin clasificar)».
        /// </summary>
        /// <remarks>
        ///     La partición se hace sobre la CLAVE normalizada
        ///     (<see cref="TipoClienteNormalizador.Normalizar"/>) y el título impreso es la PRIMERA captura
        ///     de cada grupo, tal cual aparece en las partidas.
        ///     <para>
        ///     ORDEN: el del documento — cada grupo aparece donde se ve su PRIMERA partida, y el
        ///     «(Sin clasificar)», al final.
        ///     </para>
        /// </remarks>
        public static IReadOnlyList<GrupoPropuesta> Agrupar(IReadOnlyList<string> grupos, AgrupadorPropuesta agrupador)
        {
            // A null list yields no groups, and an empty list with no grouping also yields none.
            if (grupos == null) return Array.Empty<GrupoPropuesta>();

            // Sin agrupar: todas las partidas juntas, bajo un título vacío. Un grupo SIN partidas no se
            // levanta.
            if (agrupador == AgrupadorPropuesta.Ninguno)
                return grupos.Count == 0
                    ? Array.Empty<GrupoPropuesta>()
                    : new[] { new GrupoPropuesta(string.Empty, false, Enumerable.Range(0, grupos.Count).ToArray()) };

            var claves = new List<string>();                                // orden de aparición
            var titulo = new Dictionary<string, string>(StringComparer.Ordinal);
            var porClave = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            var sinClasificar = new List<int>();
            for (int i = 0; i < grupos.Count; i++)
            {
                string capturado = (grupos[i] ?? string.Empty).Trim();
                // Items are grouped by the normalized key, so captures that differ only in what
                // the normalizer folds land in one group; a key that normalizes to empty is
                // treated as unclassified.
                string clave = TipoClienteNormalizador.Normalizar(capturado);
                if (clave.Length == 0)                                       // vacío o solo espacios
                {
                    sinClasificar.Add(i);
                    continue;
                }
                if (!porClave.TryGetValue(clave, out var idx))
                {
                    idx = new List<int>();
                    porClave[clave] = idx;
                    // The title is the trimmed first capture of that key; later spellings of the
                    // same key do not change it.
                    titulo[clave] = capturado;                               // la primera captura
                    claves.Add(clave);
                }
                idx.Add(i);
            }

            var resultado = new List<GrupoPropuesta>(claves.Count + 1);
            foreach (string clave in claves)
                resultado.Add(new GrupoPropuesta(titulo[clave], false, porClave[clave].ToArray()));
            // The unclassified group is always last and flagged true so it can be told apart from
            // a real group with the same title.
            if (sinClasificar.Count > 0)
                resultado.Add(new GrupoPropuesta(TituloSinCapturar, true, sinClasificar.ToArray()));
            return resultado;
        }

        /// <summary>Los bloques del documento, en su orden.</summary>
        public static IReadOnlyList<BloquePropuesta> Bloques { get; } = new[]
        {
            BloquePropuesta.Ciudad,
            BloquePropuesta.Titulo,
            BloquePropuesta.Presentacion,
            BloquePropuesta.NotaTabla,
            BloquePropuesta.Condiciones,
            BloquePropuesta.CondicionesPago,
            BloquePropuesta.Terminos,
            BloquePropuesta.Despedida,
            BloquePropuesta.FirmaNombre,
            BloquePropuesta.FirmaCargo,
        };

        /// <summary>Los agrupadores disponibles, en su orden.</summary>
        public static IReadOnlyList<AgrupadorPropuesta> Agrupadores { get; } = new[]
        {
            AgrupadorPropuesta.Ninguno,
            AgrupadorPropuesta.Familia,
            AgrupadorPropuesta.Subfamilia,
            AgrupadorPropuesta.Categoria,
            AgrupadorPropuesta.Tipo,
        };

        /// <summary>
        /// Null becomes an empty string, so callers may pass null for any letterhead field.
        /// </summary>
        internal static string Recortar(string s) => (s ?? string.Empty).Trim();

    }
}
