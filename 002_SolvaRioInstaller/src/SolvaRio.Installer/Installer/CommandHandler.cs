/*
 * Adapts an async delegate into a System.CommandLine handler that turns exceptions into exit codes
 * and red console messages. Only async invocation works, since Invoke always throws.
 */
using Microsoft.Extensions.Logging;
using System.CommandLine;
using System.CommandLine.Invocation;

namespace SolvaRio.Installer;

public class CommandHandler : ICommandHandler
{
    private readonly ILogger _logger;
    private readonly Func<InvocationContext, Task> _asyncHandle;

    public CommandHandler(ILogger logger, Func<InvocationContext, Task> handle)
    {
        _logger = logger;
        _asyncHandle = handle ?? throw new ArgumentNullException(nameof(handle));
    }

    /// <summary>
    /// No logger is kept here, which is why every log call below uses the null-conditional
    /// operator.
    /// </summary>
    public CommandHandler(Func<InvocationContext, Task> handle) => _asyncHandle = handle ?? throw new ArgumentNullException(nameof(handle));

    public int Invoke(InvocationContext context) => throw new InvalidOperationException();

    public async Task<int> InvokeAsync(InvocationContext context)
    {
        try
        {
            var x = _asyncHandle(context);

            // A Task<int> supplies the exit code directly; a plain Task, or a null result from the
            // delegate, falls back to context.ExitCode.
            if (x is Task<int> t)
                return await t;

            if (x is Task t0)
            {
                await t0;
                return context.ExitCode;
            }

            return context.ExitCode;
        }
        catch (InstallerAlreadyRunningException ex)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            context.Console.Error.Write(ex.Message);
            Console.ResetColor();
            _logger?.LogWarning(ex.Message);
            return (int)ExitCode.AlreadyRunnig;
        }
        catch (InstallerException ex)
        {
            // The colour is set on the process console while text goes through context.Console,
            // and is reset right after writing.
            Console.ForegroundColor = ConsoleColor.Red;
            context.Console.Error.Write("Installer exception" + Environment.NewLine + ex.Message + Environment.NewLine);
            Console.ResetColor();
            _logger?.LogError(ex, ex.Message);
            return (int)ExitCode.GeneralError;
        }
        catch (Exception ex)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            context.Console.Error.Write("Unhandled exception" + Environment.NewLine + ex.Message + Environment.NewLine);
            Console.ResetColor();
            _logger?.LogError(ex, ex.Message);
            return (int)ExitCode.UnhandledError;
        }
    }
}
