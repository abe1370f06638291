using System.Runtime.CompilerServices;

namespace IxriZo.Lavanderia
{
    /// <summary>Rutas del código fuente para marcar de dónde sale cada conexión.</summary>
    internal static class CodePaths
    {
        /// <summary>El archivo fuente de quien llama; lo pone el compilador.</summary>
        internal static string SourceFilePath([CallerFilePath] string archivo = "") => archivo;
    }
}
