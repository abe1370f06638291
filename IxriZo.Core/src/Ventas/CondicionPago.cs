using System;

namespace IxriZo.Core.Ventas
{
    /// <summary>
    /// Condición de pago de una cotización: sin capturar, de contado o a crédito.
    /// Solo decide lo que dice el documento que NO se cobra: ningún cálculo de crédito cambia por estar aquí.
    /// </summary>
    public enum CondicionCotizacion
    {
        /// <summary>Sin marcar. El documento sale sin línea de condición.</summary>
        SinCapturar = 0,
        /// <summary>Se cubre al recibir la mercancía.</summary>
        Contado = 1,
        /// <summary>A plazo; el plazo es el del cliente.</summary>
        Credito = 2,
    }

    /// <summary>Lo que el papel puede decir y lo que hay que mostrar.</summary>
    public readonly struct DictamenCondicion
    {
        /// <summary>La condición ya normalizada: <c>SinCapturar</c> si el valor guardado no se reconoce.</summary>
        public CondicionCotizacion Condicion { get; }
        /// <summary>La línea que sí entra al papel. Vacía si no hay nada que afirmar.</summary>
        public string Leyenda { get; }
        /// <summary>Lo que la UI le debe decir a quien captura. Vacía si no hay qué decir.</summary>
        public string Aviso { get; }
        /// <summary>Por qué se resolvió así. Para el log y para la auditoría de por qué un papel no traía condición.</summary>
        public string Motivo { get; }

        /// <summary>
        /// This is internal so that only the resolver inside this assembly builds verdicts.
        /// </summary>
        internal DictamenCondicion(CondicionCotizacion c, string leyenda, string aviso, string motivo)
        {
            Condicion = c;
            Leyenda = leyenda;
            Aviso = aviso;
            Motivo = motivo;
        }
    }

    public static class CondicionPagoCotizacion
    {
        // Las claves que se guardan en la columna CondicionPago.
        public const string ClaveContado = "Contado";
        /// <summary>
        /// These strings must match what is already stored. If they change, existing rows read back
        /// as SinCapturar.
        /// </summary>
        public const string ClaveCredito = "Credito";

        /// <summary>
        /// Normaliza lo que viene de BD: sin distinguir mayúsculas, <c>Contado</c> es contado,
        /// <c>Credito</c> o <c>Crédito</c> es crédito, y cualquier otra cosa es <c>SinCapturar</c>.
        /// Mejor no mostrar que mostrar a medias.
        /// </summary>
        public static CondicionCotizacion Leer(object valorColumna)
        {
            // Both a CLR null and a database NULL mean nothing was captured.
            if (valorColumna == null || valorColumna == DBNull.Value) return CondicionCotizacion.SinCapturar;
            // The value is trimmed, so stored padding does not stop a match.
            var s = (valorColumna.ToString() ?? string.Empty).Trim();
            if (s.Length == 0) return CondicionCotizacion.SinCapturar;

            if (s.Equals(ClaveContado, StringComparison.OrdinalIgnoreCase)) return CondicionCotizacion.Contado;
            // The accented spelling is accepted on read, but only the unaccented key is ever
            // written.
            if (s.Equals(ClaveCredito, StringComparison.OrdinalIgnoreCase)
                || s.Equals("Crédito", StringComparison.OrdinalIgnoreCase)) return CondicionCotizacion.Credito;

            return CondicionCotizacion.SinCapturar;
        }

        /// <summary>Lo que se escribe en la columna. <c>SinCapturar</c> se escribe como NULL.</summary>
        public static string Guardar(CondicionCotizacion c) => c switch
        {
            CondicionCotizacion.Contado => ClaveContado,
            CondicionCotizacion.Credito => ClaveCredito,
            _ => null,
        };

        /// <summary>
        /// <c>diasCredito</c> llega ya resuelto por la consulta; <c>null</c> si no se pudo resolver.
        /// Aquí no hay conexión y el test no puede necesitarla.
        /// </summary>
        /// <param name="clienteIdentificado">El documento lleva un cliente real (≠ cliente común).
        /// A crédito sin cliente identificado hay que advertirlo, porque ahí no hay a quién cobrarle.</param>
        public static DictamenCondicion Resolver(CondicionCotizacion condicion, int? diasCredito, bool clienteIdentificado)
        {
            switch (condicion)
            {
                case CondicionCotizacion.Contado:
                    return new DictamenCondicion(condicion,
                        "Condición de pago: CONTADO. El importe se cubre al recibir la mercancía.",
                        string.Empty,
                        "Contado: el papel dice que se paga al recibir.");

                case CondicionCotizacion.Credito:
                    // The warning goes to the UI only. The printed line is the same with or
                    // without an identified customer.
                    var aviso = clienteIdentificado
                        ? string.Empty
                        : "Esta cotización va a CRÉDITO y no tiene un cliente identificado: al público en general no hay a quién cobrarle. Seleccione al cliente (F6) antes de entregarla.";

                    string dias;
                    // Null means the term could not be resolved, so the paper promises no term.
                    // Zero or negative means the customer's agreed term is cash.
                    if (diasCredito == null) dias = "Condición de pago: CRÉDITO. El plazo se confirma al facturar.";
                    else if (diasCredito <= 0) dias = "Condición de pago: CRÉDITO. Este cliente tiene pactado pago de CONTADO.";
                    else dias = $"Condición de pago: CRÉDITO a {diasCredito} {(diasCredito == 1 ? "día." : "días.")}";

                    // The reason text prints the raw day count, even when it is zero or negative.
                    var motivo = diasCredito == null
                        ? "Crédito, pero no se pudo resolver el plazo del cliente: el papel no lo promete."
                        : $"Crédito con el plazo del cliente ({diasCredito} días), el MISMO que "
                          + "usa la caja para decidir si está vencido.";

                    return new DictamenCondicion(condicion, dias, aviso, motivo);

                // This also catches enum values outside the declared ones and normalizes them to
                // SinCapturar.
                default:
                    return new DictamenCondicion(CondicionCotizacion.SinCapturar,
                        string.Empty,
                        string.Empty,
                        "Sin capturar: la cotización sale como sale hoy, sin una línea de condición.");
            }
        }

        /// <summary>Para la UI: la etiqueta que la gente lee, no la clave que se guarda.</summary>
        public static string Etiqueta(CondicionCotizacion c) => c switch
        {
            CondicionCotizacion.Contado => ClaveContado,
            CondicionCotizacion.Credito => "Crédito",
            _ => string.Empty,
        };
    }
}
