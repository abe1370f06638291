namespace IxriZo.Core.Contabilidad;

/// <summary>Un renglón del presupuesto: la cuenta, el centro de costo y el mes, con su importe.</summary>
public readonly record struct RenglonPresupuesto(string Cuenta, int? IdCentroCosto, int Mes, decimal Importe);

/// <summary>El real de un mes: lo asentado de la cuenta y el centro de costo.</summary>
public readonly record struct RealPresupuesto(string Cuenta, int? IdCentroCosto, int Mes, decimal Importe);

/// <summary>Una cuenta del catálogo, con su nombre y si es de ingreso.</summary>
public readonly record struct CuentaPresupuesto(string Nombre, bool EsIngreso);

/// <summary>Una fila de la comparación: presupuestado, real y la desviación.</summary>
public sealed record ComparacionPresupuesto(
    string Cuenta,
    string Nombre,
    int? IdCentroCosto,
    bool EsIngreso,
    decimal Presupuesto,
    decimal Real,
    decimal Desviacion,
    decimal? DesviacionPorcentaje,
    bool? Favorable);
