namespace IxriZo.Migracion;

/// <summary>
/// Un lector de archivos de migración (Excel, CSV...): dice si acepta la ruta y la lee a
/// encabezados y filas.
/// </summary>
public interface IFuenteMigracion
{
    bool Soporta(string ruta);
    DatosArchivo Leer(string ruta);
}
