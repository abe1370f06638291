namespace IxriZo.Articulos
{
    /// <summary>Redondeo de precios (clave PRECIOS_REDONDEO_MODO): al múltiplo más cercano,
    /// hacia arriba, o terminación .90 / .99.</summary>
    public enum ModoRedondeo
    {
        Cercano,
        Arriba,
        Terminacion90,
        Terminacion99,
    }
}
