namespace IxriZo.Dispositivos
{
    /// <summary>Nombre con el que cada modelo aparece en el selector de la pestaña Dispositivos.</summary>
    public static class ModeloBasculaNombres
    {
        extension(ModeloBascula modelo)
        {
            public string NombreDisplay => modelo == ModeloBascula.Magellan ? "Magellan" : "Torrey";
        }
    }
}
