namespace IxriZo.Core.Nomina;

/// <summary>
/// Lo que lleva un cálculo de finiquito (o de reemplazo de uno ya generado). El paso 1 le
/// entrega esto al cliente para que sepa si puede seguir, si tiene que reemplazar antes o si
/// se lo negaron. El paso 2 (guardar) lo vuelve a consultar justo antes de escribir, porque lo
/// que en pantalla se vio como permitido puede haber cambiado entre el cálculo y el guardado
/// (otra caja timbró el finiquito, se cerró el período, el paso 1 fue viejo).
///
/// Es un record y no una clase con identidad: la decisión se copia con <c>with</c> y se compara
/// por valor. Eso es justo lo que una prueba de decisor quiere comparar sin acordarse de un
/// <c>Equals</c>.
/// </summary>
public sealed record DecisionFiniquito(
    AccionFiniquito Accion,
    string? Mensaje,
    int? IdRecibo);
