/*
 * Installs, starts, stops and deletes Windows services through advapi32 calls. Each operation
 * opens the service control manager and then the named service, and closes the handles it opened
 * in finally blocks, the service before the manager; WithServiceAsync does this for start, stop
 * and delete, and Install opens or creates the service itself. A failed native call becomes an
 * InstallerException carrying the system message of the last Win32 error, unless the operation
 * accepts that error code. Start and stop then poll the service state until it is reached or a
 * one-minute timeout passes.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SolvaRio.Installer.WinServices;

namespace SolvaRio.Installer.Commands
{
    /// <summary>
    /// Windows services through the service control manager (advapi32), for the service commands
    /// </summary>
    internal static class ServiceControlManager
    {
        /// <summary>
        /// Access, type, start and control values passed to the native calls; SERVICE_NO_CHANGE
        /// tells ChangeServiceConfig to keep a setting as it is.
        /// </summary>
        private const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
        private const uint SERVICE_ALL_ACCESS = 0xF01FF;
        private const uint SERVICE_WIN32_OWN_PROCESS = 0x10;
        private const uint SERVICE_AUTO_START = 0x2;
        private const uint SERVICE_ERROR_NORMAL = 0x1;
        private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
        private const uint SERVICE_CONTROL_STOP = 0x1;
        private const uint SERVICE_CONFIG_DESCRIPTION = 1;
        private const uint SERVICE_CONFIG_FAILURE_ACTIONS = 2;
        private const uint SC_ACTION_RESTART = 1;

        /// <summary>
        /// Values of dwCurrentState in SERVICE_STATUS that the waits compare against.
        /// </summary>
        private const uint SERVICE_STOPPED = 1;
        private const uint SERVICE_RUNNING = 4;

        /// <summary>
        /// Last-error codes that some operations accept instead of failing.
        /// </summary>
        private const int ERROR_SERVICE_ALREADY_RUNNING = 1056;
        private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
        private const int ERROR_SERVICE_NOT_ACTIVE = 1062;
        private const int ERROR_SERVICE_MARKED_FOR_DELETE = 1072;

        /// <summary>
        /// Longest wait for a start or stop to reach its state; at one poll every 500 ms this
        /// allows about 120 status reads.
        /// </summary>
        private static readonly TimeSpan StateTimeout = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Creates the service, or points the existing one at <paramref name="exePath"/>
        /// </summary>
        public static void Install(string serviceName, string? description, string exePath, bool defaultRecovery)
        {
            // The path is quoted so the service manager does not split a path with spaces into a
            // program and arguments.
            var binaryPath = "\"" + exePath + "\"";
            var scm = OpenManager();
            try
            {
                var service = OpenService(scm, serviceName, SERVICE_ALL_ACCESS);
                if (service == IntPtr.Zero)
                {
                    // Only a missing service leads to creation; any other open error stops the
                    // install.
                    var error = Marshal.GetLastWin32Error();
                    if (error != ERROR_SERVICE_DOES_NOT_EXIST)
                        throw Error($"Service \"{serviceName}\" cannot be opened", error);

                    // A new service runs in its own process, starts automatically, and also uses
                    // the service name as its display name.
                    service = CreateService(scm, serviceName, serviceName, SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS,
                        SERVICE_AUTO_START, SERVICE_ERROR_NORMAL, binaryPath, null, IntPtr.Zero, null, null, null);
                    if (service == IntPtr.Zero)
                    {
                        error = Marshal.GetLastWin32Error();
                        // A service marked for deletion cannot be recreated until Windows has
                        // removed it, so a restart is demanded instead of a plain error.
                        if (error == ERROR_SERVICE_MARKED_FOR_DELETE)
                            throw new RestartRequiredException($"Service \"{serviceName}\" is marked for deletion. Restart the computer and run the installation again");
                        throw Error($"Service \"{serviceName}\" cannot be created", error);
                    }
                }
                else if (!ChangeServiceConfig(service, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE, binaryPath,
                             null, IntPtr.Zero, null, null, null, null))
                {
                    // The error is read before CloseServiceHandle, which could replace the last
                    // Win32 error.
                    var error = Marshal.GetLastWin32Error();
                    CloseServiceHandle(service);
                    throw Error($"Service \"{serviceName}\" cannot be changed", error);
                }

                // Both a new and an existing service get the description and, if asked, the
                // recovery actions; the inner finally closes the service handle even when these
                // steps fail.
                try
                {
                    // A null description is stored as an empty one, which clears any earlier text.
                    var serviceDescription = new SERVICE_DESCRIPTION { lpDescription = description ?? string.Empty };
                    if (!ChangeServiceConfig2(service, SERVICE_CONFIG_DESCRIPTION, ref serviceDescription))
                        throw Error($"Description of service \"{serviceName}\" cannot be set", Marshal.GetLastWin32Error());

                    if (defaultRecovery)
                        SetRestartOnFailure(serviceName, service);
                }
                finally
                {
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(scm);
            }
        }

        public static Task StartAsync(string serviceName, CancellationToken ct) =>
            WithServiceAsync(serviceName, async service =>
            {
                // A running service is left as it is; the service must exist, since mustExist is
                // true and a missing one throws.
                if (GetState(serviceName, service) == SERVICE_RUNNING)
                    return;

                if (!StartService(service, 0, null))
                {
                    var error = Marshal.GetLastWin32Error();
                    // Already running counts as success, because the state read above can be
                    // outdated by the time StartService runs.
                    if (error != ERROR_SERVICE_ALREADY_RUNNING)
                        throw Error($"Service \"{serviceName}\" cannot be started", error);
                }

                // StartService returns before the service is up, so the state is polled until it
                // is running.
                await WaitForStateAsync(serviceName, service, SERVICE_RUNNING, ct);
            }, mustExist: true);

        /// <summary>
        /// Stops the service; nothing to do when it is not installed (Windows services exist on Windows only)
        /// </summary>
        public static Task StopAsync(string serviceName, CancellationToken ct)
        {
            // Other systems have no service manager, so stopping does nothing there.
            if (!OperatingSystem.IsWindows())
                return Task.CompletedTask;

            return WithServiceAsync(serviceName, async service =>
            {
                // Stopped services are left alone; a missing service is skipped because mustExist
                // is false.
                if (GetState(serviceName, service) == SERVICE_STOPPED)
                    return;

                var status = new SERVICE_STATUS();
                if (!ControlService(service, SERVICE_CONTROL_STOP, ref status))
                {
                    var error = Marshal.GetLastWin32Error();
                    // Not active means the service stopped in the meantime, which is the wanted
                    // outcome.
                    if (error != ERROR_SERVICE_NOT_ACTIVE)
                        throw Error($"Service \"{serviceName}\" cannot be stopped", error);
                }

                // The stop request only begins the shutdown; the loop waits for the stopped state.
                await WaitForStateAsync(serviceName, service, SERVICE_STOPPED, ct);
            }, mustExist: false);
        }

        /// <summary>
        /// Deletes the service; nothing to do when it is not installed
        /// </summary>
        public static Task DeleteAsync(string serviceName, CancellationToken ct) =>
            WithServiceAsync(serviceName, service =>
            {
                // DeleteService only marks the service, and Windows removes it once all handles to
                // it are closed, including the one WithServiceAsync closes; a service that is
                // already marked counts as deleted.
                if (!DeleteService(service))
                {
                    var error = Marshal.GetLastWin32Error();
                    if (error != ERROR_SERVICE_MARKED_FOR_DELETE)
                        throw Error($"Service \"{serviceName}\" cannot be deleted", error);
                }

                return Task.CompletedTask;
            }, mustExist: false);

        /// <summary>
        /// Opens the manager and the service, runs the action with the service handle, and closes
        /// both handles afterwards even when the action throws. With mustExist false, a missing
        /// service returns without running the action; any other open failure throws.
        /// </summary>
        private static async Task WithServiceAsync(string serviceName, Func<IntPtr, Task> action, bool mustExist)
        {
            var scm = OpenManager();
            try
            {
                var service = OpenService(scm, serviceName, SERVICE_ALL_ACCESS);
                if (service == IntPtr.Zero)
                {
                    var error = Marshal.GetLastWin32Error();
                    if (error == ERROR_SERVICE_DOES_NOT_EXIST && !mustExist)
                        return;
                    throw Error($"Service \"{serviceName}\" cannot be opened", error);
                }

                try
                {
                    await action(service);
                }
                finally
                {
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(scm);
            }
        }

        private static IntPtr OpenManager()
        {
            // Requests all access to the service control manager; failing to open it throws with
            // the system message.
            var scm = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scm == IntPtr.Zero)
                throw Error("Service control manager cannot be opened", Marshal.GetLastWin32Error());
            return scm;
        }

        private static uint GetState(string serviceName, IntPtr service)
        {
            // Reads dwCurrentState; a failed query throws instead of returning a guessed state.
            var status = new SERVICE_STATUS();
            if (!QueryServiceStatus(service, ref status))
                throw Error($"Status of service \"{serviceName}\" cannot be read", Marshal.GetLastWin32Error());
            return status.dwCurrentState;
        }

        /// <summary>
        /// Polls every 500 ms, so a service that reaches its state after 2 s takes about five
        /// reads. Past StateTimeout an InstallerException names the awaited state, and cancelling
        /// ct ends the wait through Task.Delay.
        /// </summary>
        private static async Task WaitForStateAsync(string serviceName, IntPtr service, uint state, CancellationToken ct)
        {
            var started = DateTime.UtcNow;
            while (GetState(serviceName, service) != state)
            {
                if (DateTime.UtcNow - started > StateTimeout)
                    throw new InstallerException($"Service \"{serviceName}\" has not reached the state {(state == SERVICE_RUNNING ? "running" : "stopped")} in {StateTimeout.TotalSeconds} seconds");

                await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
            }
        }

        /// <summary>
        /// Restart the service 1 minute after each failure; the failure count is reset after a day
        /// </summary>
        private static void SetRestartOnFailure(string serviceName, IntPtr service)
        {
            // Three restart actions, one each for the first, second and later failures, each
            // waiting 60000 ms before the restart.
            var actions = new[]
            {
                new SC_ACTION { Type = SC_ACTION_RESTART, Delay = 60000 },
                new SC_ACTION { Type = SC_ACTION_RESTART, Delay = 60000 },
                new SC_ACTION { Type = SC_ACTION_RESTART, Delay = 60000 }
            };
            // SC_ACTION is two uints, 8 bytes, so the buffer holds 3 × 8 = 24 bytes, with the
            // structs copied one after another.
            var size = Marshal.SizeOf<SC_ACTION>();
            var buffer = Marshal.AllocHGlobal(size * actions.Length);
            try
            {
                // false because the buffer is fresh, so there is no old content to free before
                // writing.
                for (var i = 0; i < actions.Length; i++)
                    Marshal.StructureToPtr(actions[i], buffer + i * size, false);

                // dwResetPeriod is in seconds: 24 × 60 × 60 = 86400, so a day without failures
                // resets the failure count; the reboot message and command stay null.
                var failureActions = new SERVICE_FAILURE_ACTIONS
                {
                    dwResetPeriod = 24 * 60 * 60,
                    cActions = (uint)actions.Length,
                    lpsaActions = buffer
                };
                if (!ChangeServiceConfig2(service, SERVICE_CONFIG_FAILURE_ACTIONS, ref failureActions))
                    throw Error($"Recovery of service \"{serviceName}\" cannot be set", Marshal.GetLastWin32Error());
            }
            finally
            {
                // The buffer only needs to live through the ChangeServiceConfig2 call, so it is
                // freed in finally whatever the outcome.
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Appends the system text for the Win32 code after a colon to the operation's own message.
        /// </summary>
        private static InstallerException Error(string message, int error) =>
            new(message + ": " + new Win32Exception(error).Message);

        /// <summary>
        /// The sequential layout mirrors the native structure field by field; only dwCurrentState
        /// is read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS
        {
            public uint dwServiceType;
            public uint dwCurrentState;
            public uint dwControlsAccepted;
            public uint dwWin32ExitCode;
            public uint dwServiceSpecificExitCode;
            public uint dwCheckPoint;
            public uint dwWaitHint;
        }

        /// <summary>
        /// The Unicode string field is marshalled as a pointer to a wide string for the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SERVICE_DESCRIPTION
        {
            public string lpDescription;
        }

        /// <summary>
        /// lpsaActions points at the unmanaged SC_ACTION array that SetRestartOnFailure builds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SERVICE_FAILURE_ACTIONS
        {
            public uint dwResetPeriod;
            public string? lpRebootMsg;
            public string? lpCommand;
            public uint cActions;
            public IntPtr lpsaActions;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SC_ACTION
        {
            public uint Type;
            public uint Delay;
        }

        /// <summary>
        /// SetLastError on each import keeps the error code for Marshal.GetLastWin32Error after a
        /// failed call.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateService(IntPtr scManager, string serviceName, string displayName, uint desiredAccess,
            uint serviceType, uint startType, uint errorControl, string binaryPathName, string? loadOrderGroup, IntPtr tagId,
            string? dependencies, string? serviceStartName, string? password);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig(IntPtr service, uint serviceType, uint startType, uint errorControl,
            string? binaryPathName, string? loadOrderGroup, IntPtr tagId, string? dependencies, string? serviceStartName,
            string? password, string? displayName);

        /// <summary>
        /// ChangeServiceConfig2 takes a different structure for each info level, so each structure
        /// has its own overload of the same entry point.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref SERVICE_DESCRIPTION info);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref SERVICE_FAILURE_ACTIONS info);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr service);

        [DllImport("advapi32.dll", EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool StartService(IntPtr service, uint numServiceArgs, string[]? serviceArgVectors);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ControlService(IntPtr service, uint control, ref SERVICE_STATUS status);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatus(IntPtr service, ref SERVICE_STATUS status);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);
    }
}
