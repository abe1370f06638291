namespace IxriZo.Core.Restaurante;

/// <summary>Cómo se acomoda la cuadrícula de grupos en la pantalla.</summary>
public enum AjusteCuadriculaGrupos
{
    /// <summary>Los botones crecen hasta llenar el área.</summary>
    LlenarArea,
    /// <summary>Los botones guardan su forma.</summary>
    ConservarForma,
}
