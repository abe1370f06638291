namespace IxriZo.Mantenimiento
{
    /// <summary>En qué motor corre la base, para decidir cómo respaldarla antes de depurar.</summary>
    public enum MotorBaseDepuracion
    {
        /// <summary>La edición no se reconoció o la pregunta falló: no se borra nada.</summary>
        NoSeSabe = 0,
        /// <summary>Servidor propio (Express/Standard/Enterprise): BACKUP DATABASE a un .bak.</summary>
        Local = 1,
        /// <summary>Azure SQL: sin sistema de archivos, copia puntual de la base.</summary>
        Azure = 2,
    }
}
