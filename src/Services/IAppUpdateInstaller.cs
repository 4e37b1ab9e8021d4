/*
 * Declares the in-app update install contract. Callers can check or request permission to install
 * from unknown sources, then install a package by file path. Results come back as an
 * AppUpdateInstallOutcome, and an event reports completion.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MobApp.Services;

/// <summary>Outcome of an in-app update package install.</summary>
public enum AppUpdateInstallOutcome
{
    Success,
    Cancelled,
    Failure,
    NeedsUnknownSourcesPermission,
    NotSupported
}

public interface IAppUpdateInstaller
{
    event EventHandler UnknownSourcesPermissionRequired;

    event EventHandler<AppUpdateInstallOutcome> InstallCompleted;

    bool CanRequestPackageInstalls();

    void OpenUnknownSourcesSettings();

    /// <summary>
    /// The result can be awaited, and the token lets the caller cancel.
    /// </summary>
    Task<AppUpdateInstallOutcome> InstallAsync(string apkPath, CancellationToken cancellationToken = default);
}
