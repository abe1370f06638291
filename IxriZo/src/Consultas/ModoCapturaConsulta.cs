namespace IxriZo.Consultas;

/// <summary>Con qué se abre un formulario de captura desde su consulta: alta, edición o sólo lectura.</summary>
public enum ModoCapturaConsulta
{
    Nuevo,
    Editar,
    Consultar
}
