namespace IxriZo.Core.Restaurante;

/// <summary>Una opcion editable del ramo Restaurantes en la ventana de Opciones Comandas: su clave, el grupo en que aparece, el texto,
/// el tipo, el valor por omision y, para las numericas, el rango.</summary>
public sealed record OpcionRestaurante(
    string Clave,
    string Grupo,
    string Texto,
    TipoOpcionRestaurante Tipo,
    string PorOmision,
    decimal Minimo = 0m,
    decimal Maximo = 0m);
