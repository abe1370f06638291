namespace IxriZo.Core.Contabilidad;

/// <summary>Rubro de los estados financieros de una cuenta, por el primer dígito de su código agrupador SAT.</summary>
public enum RubroFinanciero
{
    Desconocido,
    Activo,
    Pasivo,
    Capital,
    Ingreso,
    Costo,
    Gasto,
    Otros,
    Orden
}
