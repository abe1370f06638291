namespace IxriZo.Core.Bancos;

/// <summary>
/// Cómo viene acomodado el archivo del estado de cuenta de un banco: cuántas filas de
/// encabezado trae, en qué columna está cada dato y cómo se leen fechas e importes.
/// </summary>
public sealed record FormatoEstadoCuenta(
    int FilasEncabezado,
    int ColFecha,
    int ColDescripcion,
    int? ColReferencia,
    int? ColCargo,
    int? ColAbono,
    int? ColImporte,
    bool ImporteNegativoEsCargo,
    string FormatoFecha,
    char SeparadorDecimal)
{
    /// <summary>El formato que se usa cuando la cuenta no tiene uno propio.</summary>
    public static FormatoEstadoCuenta PorOmision { get; } =
        new(1, 1, 2, null, 3, 4, null, true, "dd/MM/yyyy", '.');
}

/// <summary>Un renglón leído del estado de cuenta, con la huella que lo identifica.</summary>
public sealed record RenglonEstadoCuenta(
    int Fila,
    DateTime Fecha,
    string Descripcion,
    string? Referencia,
    decimal Cargo,
    decimal Abono,
    string Huella);
