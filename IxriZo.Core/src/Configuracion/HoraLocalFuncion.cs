using System.Globalization;
using System.Text.RegularExpressions;

namespace IxriZo.Core.Configuracion;

/// <summary>
/// <c>fn_HoraLocal()</c>: la función de la base de datos que da la hora local de la tienda como
/// <c>DATEADD(MINUTE, desfase, GETDATE())</c>. Aquí se escribe su cuerpo, se lee el desfase de una definición
/// existente y se decide si hay que crearla, cambiarla o dejarla como está.
/// </summary>
public static class HoraLocalFuncion
{
    /// <summary>
    /// El desfase más grande que se acepta al leer una definición, en minutos (14 horas); uno mayor se trata
    /// como una forma que IxriZo no escribió.
    /// </summary>
    public const int DesfaseMaximoMinutos = 840;

    /// <summary>
    /// El cuerpo de la función con el desfase dado, sin el CREATE/ALTER del principio.
    /// </summary>
    public static string Cuerpo(int desfaseMinutos)
        => "FUNCTION dbo.fn_HoraLocal() RETURNS datetime AS BEGIN RETURN DATEADD(MINUTE, "
            + desfaseMinutos.ToString(CultureInfo.InvariantCulture)
            + ", GETDATE()) END";

    /// <summary>
    /// Forma EXACTA de la definición: ancla al principio Y al final, así que un cuerpo que solo contenga
    /// el DATEADD dentro NO calza y <see cref="Decidir"/> lo trata como un cuerpo hecho a mano.
    /// </summary>
    private static readonly Regex Forma = new(
        @"^\s*CREATE\s+(?:OR\s+ALTER\s+)?FUNCTION\s+(?:\[?dbo\]?\s*\.\s*)?\[?fn_HoraLocal\]?\s*\(\s*\)\s*RETURNS\s+datetime\s+AS\s+BEGIN\s+RETURN\s+DATEADD\s*\(\s*MINUTE\s*,\s*([+-]?\d{1,5})\s*,\s*GETDATE\s*\(\s*\)\s*\)\s*;?\s*END\s*;?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// El desfase de la definición, o null si el texto NO es la forma o el desfase pasa de
    /// <see cref="DesfaseMaximoMinutos"/>.
    /// </summary>
    public static int? DesfaseDe(string? definicion)
    {
        // Null, empty or whitespace gives the same result as an unrecognized shape.
        if (string.IsNullOrWhiteSpace(definicion)) return null;

        var match = Forma.Match(definicion);
        if (!match.Success) return null;

        // \d{1,5} allows up to 99999, so the range check is what enforces ±840. Example: 900 gives
        // null, while −840 is accepted.
        if (!int.TryParse(match.Groups[1].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var minutos)
            || Math.Abs(minutos) > DesfaseMaximoMinutos)
        {
            return null;
        }

        return minutos;
    }

    /// <summary>
    /// Lo que redacta el aviso y lo que se apunta en la bitácora: «UTC−7» lee directo y «minuto −420» no.
    /// </summary>
    public static string Texto(int? desfaseMinutos)
    {
        // Null stands for a definition that was missing or not in the expected shape.
        if (desfaseMinutos is not int minutos) return "una forma que IxriZo no escribió";
        if (minutos == 0) return "la hora del servidor (sin desfase)";

        var absoluto = Math.Abs(minutos);
        var horas = (absoluto / 60).ToString(CultureInfo.InvariantCulture);
        // Example: −330 becomes "UTC−5:30", and −420 becomes "UTC−7" with no minutes part.
        var resto = absoluto % 60 == 0 ? string.Empty : ":" + (absoluto % 60).ToString("00", CultureInfo.InvariantCulture);

        // The minus sign is the Unicode minus, not a hyphen, because the text is meant for
        // display.
        return "UTC" + (minutos < 0 ? "−" : "+") + horas + resto;
    }

    /// <summary>
    /// Qué hacer con la función de la base para el desfase de esta caja.
    /// </summary>
    /// <param name="desfaseCaja">
    /// El desfase de esta caja en minutos: 0 sin «Servidor Azure» o su diferencia horaria.
    /// </param>
    /// <param name="explicito">
    /// Lo eligió el operador en Configuración → Generales.
    /// </param>
    /// <param name="existe">La base ya tiene la función.</param>
    /// <param name="definicion">La definición actual de la función, si existe.</param>
    public static Decision Decidir(int desfaseCaja, bool explicito, bool existe, string? definicion)
    {
        // When the function is missing, it is always created with this register's offset, whether
        // or not the operator chose it.
        if (!existe)
            return new Decision(Accion.Crear, null, desfaseCaja,
                "la base no tenía dbo.fn_HoraLocal(): nace con " + Texto(desfaseCaja));

        var base_ = DesfaseDe(definicion);

        // A null base never equals an int offset, so an unreadable definition never ends up as
        // Nada.
        if (base_ == desfaseCaja)
            return new Decision(Accion.Nada, base_, desfaseCaja,
                "la base ya fecha con " + Texto(base_) + ", que es el de esta caja: no se toca");

        // An explicit choice overrides any existing definition, including a hand-made one, and the
        // change reaches every register.
        if (explicito)
            return new Decision(Accion.Cambiar, base_, desfaseCaja,
                $"se decidió en Configuración → Generales: la base pasa de {Texto(base_)} a {Texto(desfaseCaja)} para TODAS las cajas");

        // A register with offset 0 never overwrites a non-zero or unreadable offset in the
        // database.
        if (desfaseCaja == 0)
            return new Decision(Accion.NoTocar, base_, desfaseCaja,
                "esta caja no tiene «Servidor Azure» con desfase y la base fecha con " + Texto(base_)
                    + ": una caja sin desfase no pisa el de la base");

        // A definition that isn't in the expected shape is only replaced by an explicit choice.
        if (base_ is null)
            return new Decision(Accion.NoTocar, null, desfaseCaja,
                $"dbo.fn_HoraLocal() tiene {Texto(null)} (¿la cambió alguien a mano?) y esta caja "
                    + $"quiere {Texto(desfaseCaja)}: en automático no se pisa; si debe mandar el de esta "
                    + "caja, se guarda desde Configuración → Generales");

        // Offset 0 is the state the function is created in, so one register with an offset may set
        // it automatically.
        if (base_ == 0)
            return new Decision(Accion.Cambiar, 0, desfaseCaja,
                $"la base fechaba con {Texto(0)} —como nace— y esta caja tiene «Servidor Azure» con "
                    + $"{Texto(desfaseCaja)}: se establece para todas las cajas");

        // Two different non-zero offsets: the automatic path does not change the function, and the
        // result counts as a conflict.
        return new Decision(Accion.NoTocar, base_, desfaseCaja,
            $"la base fecha con {Texto(base_)} y esta caja con {Texto(desfaseCaja)}: cambiarlo mueve la "
                + "hora de TODAS las cajas, así que en automático no se hace; se decide en Configuración → "
                + "Generales (o se corrige la diferencia horaria de esta caja)");
    }

    /// <summary>Qué hacer con la función.</summary>
    public enum Accion
    {
        /// <summary>Ya trae el desfase de esta caja: no hay nada que hacer.</summary>
        Nada,
        /// <summary>No existía: nace con el de esta caja.</summary>
        Crear,
        /// <summary>Existía con otro desfase y se cambia.</summary>
        Cambiar,
        /// <summary>Se deja como está.</summary>
        NoTocar
    }

    /// <summary>
    /// DesfaseBase is null when the function did not exist or could not be read.
    /// </summary>
    public sealed record Decision(Accion Accion, int? DesfaseBase, int DesfaseDestino, string Motivo)
    {
        /// <summary>
        /// La función se deja como está aunque esta caja pide un desfase distinto de 0.
        /// </summary>
        public bool EsConflicto => Accion == Accion.NoTocar && DesfaseDestino != 0;
    }
}
