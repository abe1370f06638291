using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

/// <summary>
/// Proporción de IVA de un mes para el DIOT, con el valor calculado y el guardado.
///
/// Existe para que la pantalla mensual del DIOT y la anual publiquen el MISMO dato y ninguna
/// recalcule la fracción por su cuenta.
/// </summary>
public sealed record ProporcionMesDiot(
    int Ejercicio,
    int Mes,
    int? IdRazonSocial,
    VentasPorClaseIva Ventas,
    decimal? Calculada,
    decimal? Guardada,
    string? MotivoGuardada,
    string Lectura)
{
    /// <summary>
    /// La fracción a aplicar para este mes y un aviso si hay que avisar.
    /// </summary>
    public decimal? Aplicada(out string? aviso) => ProporcionIvaDiot.Aplicable(Guardada, Calculada, out aviso);

    /// <summary>Lectura legible del importe de un mes, para mostrarla bajo el casillero.</summary>
    public string Explicacion => ProporcionIvaDiot.Explicar(Ventas, Calculada, Guardada);
}
