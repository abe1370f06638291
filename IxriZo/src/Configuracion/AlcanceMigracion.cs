namespace IxriZo.Configuracion;

/// <summary>Qué migraciones pendientes corre una pasada de <see cref="MigrationRunner"/>.</summary>
internal enum AlcanceMigracion
{
    /// <summary>Sólo las ligeras, antes del login; las diferibles quedan para el segundo plano.</summary>
    SoloLigeras,
    /// <summary>Sólo las diferibles (pesadas), desde el aplicador de segundo plano.</summary>
    SoloDiferibles,
}
