namespace IxriZo.Core.Contabilidad;

/// <summary>La cuenta que se abona contra el gasto: caja, bancos o proveedores.</summary>
public enum ContrapartidaGasto
{
    Caja,
    Bancos,
    Proveedores
}
