// Compat: stands in for Task.IsCompletedSuccessfully (.NET Core), which net48 lacks.
namespace System.Threading.Tasks;

/// <summary>Estado de una tarea, como en .NET Core.</summary>
public static class TaskCompat
{
    extension(Task tarea)
    {
        /// <summary>True si la tarea terminó sin error y sin cancelarse.</summary>
        public bool IsCompletedSuccessfully => tarea.Status == TaskStatus.RanToCompletion;
    }
}
