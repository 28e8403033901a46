/*
 * Queries and controls the Windows service named by ServiceName, and reads its install folder from
 * the registry. Start, stop and restart each follow the same steps. First they probe the service
 * through ServiceController, where an InvalidOperationException is taken to mean it is not
 * installed. Next they run the matching PowerShell cmdlet in an elevated process. Finally they
 * wait up to 30 seconds for the expected status. Control methods report their outcome as a success
 * flag and a message; OpenEventViewer instead wraps any failure in an exception.
 */
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace PrideLia.Sync.Client.ConfigTool.Services;

/// <summary>
/// Service for managing the Windows Service.
/// </summary>
public class ServiceManagerService
{
    /// <summary>
    /// Used both as the ServiceController name and as the key name under the registry Services
    /// branch, so it must match the installed service name for both lookups.
    /// </summary>
    private const string ServiceName = "DataSyncClient";

    /// <summary>
    /// Gets the current status of the service.
    /// </summary>
    public ServiceStatusInfo GetServiceStatus()
    {
        try
        {
            using var controller = new ServiceController(ServiceName);

            // Reading Status throws InvalidOperationException when no such service exists, which
            // sends control to the not-installed branch below.
            return new ServiceStatusInfo
            {
                IsInstalled = true,
                Status = controller.Status,
                DisplayName = controller.DisplayName,
                ServiceName = controller.ServiceName
            };
        }
        catch (InvalidOperationException)
        {
            // Service not installed
            return new ServiceStatusInfo
            {
                IsInstalled = false,
                Message = "Service is not installed"
            };
        }
        catch (Exception ex)
        {
            // Any other exception also yields IsInstalled false, with the error text in Message,
            // so the flag alone cannot tell it from a missing service.
            return new ServiceStatusInfo
            {
                IsInstalled = false,
                Message = $"Error checking service: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Starts the service with UAC elevation.
    /// </summary>
    public async Task<(bool Success, string Message)> StartServiceAsync()
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            
            // A service that is already running returns success at once, so no UAC prompt is
            // shown.
            if (controller.Status == ServiceControllerStatus.Running)
            {
                return (true, "Service is already running");
            }
        }
        catch (InvalidOperationException)
        {
            return (false, "Service is not installed");
        }

        // Use PowerShell to start with elevation
        var result = await RunElevatedServiceCommandAsync("Start-Service", ServiceName);
        // A failed or cancelled elevated command is returned unchanged, and the status wait is
        // skipped.
        if (!result.Success)
            return result;

        return await WaitForServiceStatusAsync(ServiceControllerStatus.Running, "start");
    }

    /// <summary>
    /// Stops the service with UAC elevation.
    /// </summary>
    public async Task<(bool Success, string Message)> StopServiceAsync()
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            
            if (controller.Status == ServiceControllerStatus.Stopped)
            {
                return (true, "Service is already stopped");
            }
        }
        catch (InvalidOperationException)
        {
            return (false, "Service is not installed");
        }

        var result = await RunElevatedServiceCommandAsync("Stop-Service", ServiceName);
        if (!result.Success)
            return result;

        return await WaitForServiceStatusAsync(ServiceControllerStatus.Stopped, "stop");
    }

    /// <summary>
    /// Restarts the service with UAC elevation.
    /// </summary>
    public async Task<(bool Success, string Message)> RestartServiceAsync()
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            // Status is read only so that a missing service raises InvalidOperationException;
            // restart goes ahead whatever the current state is.
            _ = controller.Status;
        }
        catch (InvalidOperationException)
        {
            return (false, "Service is not installed");
        }

        var result = await RunElevatedServiceCommandAsync("Restart-Service", ServiceName);
        if (!result.Success)
            return result;

        return await WaitForServiceStatusAsync(ServiceControllerStatus.Running, "restart");
    }

    /// <summary>
    /// Runs a PowerShell command with UAC elevation.
    /// </summary>
    private static async Task<(bool Success, string Message)> RunElevatedServiceCommandAsync(
        string command,
        string serviceName)
    {
        try
        {
            // The service name is wrapped in single quotes inside the PowerShell command, and
            // -ErrorAction Stop turns a cmdlet error into a terminating one, so PowerShell exits
            // with a nonzero code.
            var psCommand = $"{command} -Name '{serviceName}' -ErrorAction Stop";
            
            // UseShellExecute must be true for the runas verb to raise the UAC prompt; in this
            // mode output cannot be redirected, so only the exit code is available.
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -Command \"{psCommand}\"",
                UseShellExecute = true,
                Verb = "runas", // Request elevation
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using var process = Process.Start(startInfo);
            // Process.Start can return null when no new process is started.
            if (process == null)
            {
                return (false, "Failed to start elevated process");
            }

            // This wait has no time limit; the 30-second limit applies only to the later status
            // wait.
            await process.WaitForExitAsync();

            if (process.ExitCode == 0)
            {
                return (true, string.Empty);
            }

            return (false, $"Command failed with exit code {process.ExitCode}");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // User cancelled UAC prompt
            return (false, "Operation cancelled by user");
        }
        catch (Exception ex)
        {
            return (false, $"Failed to execute command: {ex.Message}");
        }
    }

    /// <summary>
    /// Waits for the service to reach the expected status.
    /// </summary>
    private static async Task<(bool Success, string Message)> WaitForServiceStatusAsync(
        ServiceControllerStatus expectedStatus,
        string operation)
    {
        try
        {
            using var service = new ServiceController(ServiceName);
            
            // WaitForStatus blocks while it polls, so it runs on a thread-pool thread. It throws
            // TimeoutException if the status is not reached within 30 seconds.
            await Task.Run(() =>
            {
                service.WaitForStatus(expectedStatus, TimeSpan.FromSeconds(30));
            });

            return (true, $"Service {operation} successful");
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            return (false, $"Timeout waiting for service to {operation}");
        }
        catch (Exception ex)
        {
            return (false, $"Error waiting for service: {ex.Message}");
        }
    }

    /// <summary>
    /// Opens Windows Event Viewer to the Application log.
    /// </summary>
    public void OpenEventViewer()
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "eventvwr.msc",
                UseShellExecute = true
            };

            // The .msc file is opened through the shell, which resolves the program for it; the
            // returned process is not kept.
            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to open Event Viewer: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Gets the service installation path from registry.
    /// </summary>
    public string? GetServicePath()
    {
        try
        {
            // Reading under HKLM needs no elevation.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                $@"SYSTEM\CurrentControlSet\Services\{ServiceName}");

            if (key != null)
            {
                var imagePath = key.GetValue("ImagePath") as string;
                if (!string.IsNullOrEmpty(imagePath))
                {
                    // Clean up the path (remove quotes and executable name)
                    var closingQuote = imagePath.StartsWith('"') ? imagePath.IndexOf('"', 1) : -1;
                    // A quoted value such as "C:\A B\x.exe" -k arg has a closing quote at index
                    // 13, so Substring(1, 12) gives C:\A B\x.exe.
                    if (closingQuote > 0)
                    {
                        imagePath = imagePath.Substring(1, closingQuote - 1);
                    }
                    else
                    {
                        // For an unquoted path, anything after ".exe" is taken to be arguments,
                        // so C:\A B\x.exe --flag becomes C:\A B\x.exe.
                        imagePath = imagePath.Trim('"');
                        var exeIndex = imagePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                        // If no ".exe" is found, or it starts at index 0, the whole string is kept
                        // as the path.
                        if (exeIndex > 0)
                        {
                            imagePath = imagePath.Substring(0, exeIndex + ".exe".Length);
                        }
                    }
                    
                    // For C:\A B\x.exe this returns C:\A B. An ImagePath that is missing, empty,
                    // or not a string falls through to null.
                    return Path.GetDirectoryName(imagePath);
                }
            }
        }
        catch
        {
            // Ignore registry errors
        }

        return null;
    }
}

/// <summary>
/// Service status information.
/// </summary>
public class ServiceStatusInfo
{
    public bool IsInstalled { get; set; }
    public ServiceControllerStatus Status { get; set; }
    public string? DisplayName { get; set; }
    public string? ServiceName { get; set; }
    public string? Message { get; set; }

    /// <summary>
    /// When the service is not installed, Message is shown if set, otherwise "Not Installed";
    /// Status is ignored in that case.
    /// </summary>
    public string StatusText => IsInstalled ? Status.ToString() : Message ?? "Not Installed";
}
