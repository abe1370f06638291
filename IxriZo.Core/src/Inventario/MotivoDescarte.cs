namespace IxriZo.Core.Inventario;

/// <summary>Por qué una lectura no entra al traspaso por artículo genérico.</summary>
public enum MotivoDescarte
{
    ArticuloDesconocido,
    EsElGenerico,
    FueraDeCategoria,
    OrigenNoPermitido,
    CantidadNoPositiva,
    TopeDeRenglones,
    SinExistencia,
    RecortadoADisponible,
    MenorQuePrecision,
}
