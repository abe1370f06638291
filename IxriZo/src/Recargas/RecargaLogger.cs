/*
 * Defines the recargas logging contract, a no-op implementation that drops every message, and an
 * adapter forwarding to the daily Emida log file.
 */
using IxriZo.Helpers;

namespace IxriZo.Recargas;

public interface IRecargaLogger
{
    void Info(string message);
    void Error(string message, Exception? ex = null);
}

public sealed class NullRecargaLogger : IRecargaLogger
{
    public void Info(string message)
    {
    }

    public void Error(string message, Exception? ex = null)
    {
    }
}

public sealed class RecargaLoggerAdapter : IRecargaLogger
{
    private readonly Logger _logger;

    public RecargaLoggerAdapter(Logger? logger = null)
    {
        _logger = logger ?? new Logger();
    }

    public void Info(string message) => _logger.LogInfo(message);

    public void Error(string message, Exception? ex = null)
    {
        // Only the exception message is kept, after a pipe; type and stack trace are dropped.
        var detail = ex == null ? message : message + " | " + ex.Message;
        _logger.LogError(detail);
    }
}
