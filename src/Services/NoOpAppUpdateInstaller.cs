/*
 * Stands in for an update installer that can do nothing: package installs can never be requested,
 * the settings call does nothing, and every install ends at once with NotSupported.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MobApp.Services;

/// <summary>Used when the platform installer is unavailable.</summary>
public sealed class NoOpAppUpdateInstaller : IAppUpdateInstaller
{
    /// <summary>
    /// Neither event is ever raised.
    /// </summary>
    public event EventHandler? UnknownSourcesPermissionRequired;
    public event EventHandler<AppUpdateInstallOutcome>? InstallCompleted;

    public bool CanRequestPackageInstalls() => false;

    public void OpenUnknownSourcesSettings()
    {
    }

    public Task<AppUpdateInstallOutcome> InstallAsync(string apkPath,
        CancellationToken cancellationToken = default)
        => Task.FromResult(AppUpdateInstallOutcome.NotSupported);
}
