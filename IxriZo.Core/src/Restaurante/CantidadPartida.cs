namespace IxriZo.Core.Restaurante;

/// <summary>
/// Cuántas piezas lleva cada partida de una comanda.
///
/// <para>
/// <b>Por qué existe.</b> Una comanda graba la cantidad en
/// <c>VentasDetalle.Cantidad</c> y cobra por <c>PrecioUnitario</c>: el
/// escenario pide cantidad y precio en la misma línea y el cobro no divide
/// nada. Hasta aquí ese campo lo escribía SIEMPRE <c>1</c> y ningún mesero
/// podía meter dos iguales de un taco: había que teclear el artículo dos
/// veces y se imprimían dos marbetes con folios distintos, justo la forma
/// que el cocinero no puede relacionar (caso 026).
/// </para>
///
/// <para>
/// <b>Por qué un pesable no pregunta.</b> La báscula da la cantidad. Pedir
/// cantidad es una correa de seguridad para lo que NO está pesándose (un
/// Coca-Cola), no para una partida que ya trae su peso en el campo del
/// cobro: alguien que teclea 2 con 1.238 kg da de alta dos manzanas y medio
/// kilo que no existen, y eso sólo se nota al cerrar la caja.
/// </para>
/// </summary>
public static class CantidadPartida
{
    /// <summary>Lo que la PARTIDA captura.</summary>
    public readonly record struct Decision(Origen Origen, decimal Cantidad, string Motivo)
    {
        /// <summary>Un código que no tiene sentido en una comanda: se rechaza
        /// la captura completa, no se corrige en silencio.</summary>
        public bool Rechaza => Origen == Origen.Rechazo;

        /// <summary>Hay que pedir la cantidad antes de dejarla en el pedido.</summary>
        public bool Captura => Origen is Origen.Bascula or Origen.Teclado;

        /// <summary>Viene de la báscula: conviene decirlo en la pantalla.</summary>
        public bool EsPeso => Origen == Origen.Bascula;
    }

    /// <summary>De dónde sale la cantidad de UNA partida.</summary>
    public enum Origen
    {
        /// <summary>Sin cantidad: una pieza, el caso de todos los días.</summary>
        Uno,

        /// <summary>La caja pide la cantidad y el artículo no viene de la
        /// báscula: se teclea.</summary>
        Teclado,

        /// <summary>El artículo ES pesable: el peso de la báscula es la
        /// cantidad.</summary>
        Bascula,

        /// <summary>Código equivalente o cantidad dentro de la etiqueta.</summary>
        Codigo,

        /// <summary>La lectura trae un IMPORTE pero esta partida cobra por
        /// cantidad y precio: registrar la línea haría cobrar otro valor que
        /// el que el lector muestra. Nunca se convierte en cantidad ni en
        /// precio.</summary>
        Rechazo,
    }

    /// <summary>Tope superior de la cantidad de una partida, en piezas.
    /// 999 como mucho por partida; quien necesite más da de alta dos
    /// partidas.</summary>
    public const decimal Tope = 999M;

    /// <summary>Decimales de la cantidad: las mismas tres posiciones del
    /// peso pesable.</summary>
    public const int Decimales = 3;

    /// <summary>
    /// Picks where a line's quantity comes from, in priority order: an amount on the label rejects,
    /// a label quantity or equivalence factor wins, then the scale, then the keypad, else one
    /// piece.
    /// </summary>
    public static Decision Decidir(
        bool esPesable,
        bool pedirCantidad,
        decimal cantidadCodigo = 0M,
        decimal montoCodigo = 0M,
        decimal factorEquivalente = 1M)
    {
        // A zero or negative factor would zero or flip the quantity, so it is treated as 1 (no
        // equivalence).
        if (factorEquivalente <= 0) factorEquivalente = 1;

        // This is checked before everything else: an amount on the label rejects the line even if
        // the label also carries a quantity.
        if (montoCodigo > 0)
        {
            return new Decision(Origen.Rechazo, 0,
                $"La etiqueta trae un importe ({montoCodigo:C2}), no una cantidad. " +
                "La comanda cobra cantidad por precio y no puede respetar ese importe " +
                "al centavo. Capture el artículo por su clave para pesarlo o teclear la cantidad.");
        }

        // A factor other than 1 alone is enough to enter this branch, so an equivalent code with
        // no label quantity still counts as one unit times the factor.
        if (cantidadCodigo > 0 || factorEquivalente != 1)
        {
            // Example: label quantity 2 and factor 6 give 12 pieces; no label quantity and factor
            // 6 give 6.
            decimal total = (cantidadCodigo > 0 ? cantidadCodigo : 1) * factorEquivalente;
            // Checked as pieces, not weight, so the range is the same 0.001 to 999 as typed
            // quantities; 200 times 6 = 1200 rejects the whole scan.
            Validacion codigo = Validar(total, false);
            if (!codigo.Ok)
                return new Decision(Origen.Rechazo, 0,
                    "El código escaneado: " + codigo.Motivo);

            return new Decision(Origen.Codigo, codigo.Cantidad,
                cantidadCodigo > 0
                    ? "la cantidad la trae la etiqueta escaneada: no se vuelve a pesar ni a preguntar"
                    : "el código equivalente dice cuántas piezas son");
        }

        // The scale outranks the till's ask-quantity setting: a weighable item is weighed even
        // when the till does not ask for quantities.
        if (esPesable) return new Decision(Origen.Bascula, 0,
            "artículo pesable: la cantidad es el peso, aunque la caja no pida cantidad");

        if (pedirCantidad) return new Decision(Origen.Teclado, 0,
            "la caja pide la cantidad de cada partida");

        return new Decision(Origen.Uno, 1, "una pieza: la caja no pide cantidad");
    }

    /// <summary>
    /// Qué le abre CORREGIR un renglón: un pesable se vuelve a pesar; lo
    /// demás se teclea.
    /// </summary>
    public static Decision ParaCorregir(bool esPesable)
        => esPesable
            ? new Decision(Origen.Bascula, 0, "artículo pesable: se vuelve a pesar")
            : new Decision(Origen.Teclado, 0, "se teclea la cantidad correcta");

    /// <summary>
    /// Lo que TECLEÓ una cantidad: se redondea a tres decimales y se acepta
    /// o se pide de nuevo.
    /// </summary>
    public static Validacion Validar(decimal cantidad, bool esPeso)
    {
        // Rounding happens before the range checks, so 0.0004 rounds to 0 and is rejected, and
        // 999.0004 rounds to 999 and passes.
        decimal redondeada = Math.Round(
            cantidad, Decimales, MidpointRounding.AwayFromZero);

        // The minimum accepted after rounding is 0.001.
        if (redondeada <= 0)
            return new Validacion(false, 0, esPeso
                ? "El peso debe ser mayor que cero (se registra en kilos, con tres decimales: 0.001 como mínimo)."
                : "La cantidad debe ser mayor que cero.");

        if (redondeada > Tope)
            return new Validacion(false, 0, esPeso
                ? $"El peso ({redondeada:0.###} kg) pasa del tope de {Tope:0} por partida. " +
                  "Revise la lectura de la báscula."
                : $"La cantidad ({redondeada:0.###}) pasa del tope de {Tope:0} por partida.");

        // The returned quantity is the rounded one, not the raw input.
        return new Validacion(true, redondeada, string.Empty);
    }

    /// <summary>
    /// When Ok is false, Cantidad is always 0 and Motivo holds the message; when true, Motivo is
    /// empty.
    /// </summary>
    public readonly record struct Validacion(bool Ok, decimal Cantidad, string Motivo);
}
