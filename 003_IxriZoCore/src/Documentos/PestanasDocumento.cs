namespace IxriZo.Core.Documentos;

/// <summary>Las pestañas que mueve un tipo de documento.</summary>
public enum PestanasDocumento
{
}
