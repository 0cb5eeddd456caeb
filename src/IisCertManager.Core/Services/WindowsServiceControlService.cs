/*
 * Reads, starts and stops the "IIS Cert Manager" Windows service through ServiceController. Each
 * call runs on a thread-pool task so the caller is not blocked. Failures come back as values, an
 * Unknown state or a failed OperationResult, instead of exceptions.
 */
using System.Runtime.Versioning;
using System.ServiceProcess;
using IisCertManager.Core.Models;

namespace IisCertManager.Core.Services;

[SupportedOSPlatform("windows")]
public sealed class WindowsServiceControlService
{
    private const string ServiceName = "IIS Cert Manager";
    private static readonly TimeSpan StateTimeout = TimeSpan.FromSeconds(30);

    public Task<ManagedServiceStatus> GetStatusAsync()
    {
        // An error while reading the status, such as the service not being installed, is caught
        // below and reported as Unknown with the exception text.
        return Task.Run(() =>
        {
            try
            {
                using ServiceController controller = new(ServiceName);
                ServiceControllerStatus status = controller.Status;
                return new ManagedServiceStatus
                {
                    State = (ManagedServiceState)status,
                    CanStart = status == ServiceControllerStatus.Stopped,
                    CanStop = status == ServiceControllerStatus.Running && controller.CanStop
                };
            }
            catch (Exception ex)
            {
                return new ManagedServiceStatus { State = ManagedServiceState.Unknown, Details = ex.Message };
            }
        });
    }

    public Task<OperationResult> StartAsync() => ChangeStateAsync(controller => controller.Start(), ServiceControllerStatus.Running, "started");

    public Task<OperationResult> StopAsync() => ChangeStateAsync(controller => controller.Stop(), ServiceControllerStatus.Stopped, "stopped");

    private static Task<OperationResult> ChangeStateAsync(Action<ServiceController> change, ServiceControllerStatus expected, string verb)
    {
        return Task.Run(() =>
        {
            try
            {
                using ServiceController controller = new(ServiceName);
                change(controller);
                // Waits up to 30 seconds for the target state. A timeout throws and is reported as
                // a failure, even if the change finishes later.
                controller.WaitForStatus(expected, StateTimeout);
                return OperationResult.Ok($"Service {ServiceName} {verb}.", null);
            }
            catch (Exception ex)
            {
                return OperationResult.Fail($"Service {ServiceName} could not be {verb}.", ex.Message);
            }
        });
    }
}
