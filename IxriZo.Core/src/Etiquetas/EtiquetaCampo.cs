namespace IxriZo.Core.Etiquetas;

/// <summary>Qué dato imprime un elemento de la etiqueta.</summary>
public enum EtiquetaCampo
{
    /// <summary>Texto libre.</summary>
    Texto,
    Nombre,
    Clave,
    Precio,
    PrecioNivel,
    EscalaPrecios,
    /// <summary>Precio máximo al público.</summary>
    PrecioMaximo,
    CodigoBarras,
    CodigoQR,
    Existencia,
    Almacen,
    Tienda,
    Familia,
    Subfamilia,
    Categoria,
    Tipo,
    Proveedor,
    Unidad,
    Empresa,
    /// <summary>Fecha de impresión.</summary>
    Fecha,
    /// <summary>Foto del empleado, usuario o artículo.</summary>
    Foto,
    /// <summary>Imagen fija (logo, sello).</summary>
    ImagenFija,
    /// <summary>Logotipo de la empresa.</summary>
    ImagenEmpresa,
    /// <summary>Firma de la empresa.</summary>
    FirmaEmpresa,
    /// <summary>Folio consecutivo.</summary>
    Folio,
    Puesto,
    Rfc,
    Curp,
    Nss,
    FechaIngreso,
    /// <summary>Se captura al imprimir.</summary>
    Vigencia,
    /// <summary>Usuario del sistema.</summary>
    Usuario,
    /// <summary>Línea dibujada.</summary>
    Linea,
    /// <summary>Recuadro dibujado.</summary>
    Recuadro,
}
