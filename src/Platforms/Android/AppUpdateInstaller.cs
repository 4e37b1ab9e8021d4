/*
 * InstallAsync rejects a missing file or a missing unknown-sources permission at once, raising
 * InstallCompleted through Complete. Otherwise it replaces any pending request with a new task
 * and, on a background thread, writes the APK into a session and commits it with a broadcast
 * PendingIntent keyed by session id. HandleInstallStatusIntent ignores statuses for other
 * sessions, launches the confirmation activity while user action is pending, and otherwise maps
 * the status to an outcome for Finish. Finish takes the pending task under _gate, completes it and
 * raises InstallCompleted.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Provider;
using MobApp.Services;
using System.IO;

namespace MobApp.Platforms.Android;

/// <summary>
/// Hands a downloaded update off to Android's installation path: it writes the APK bytes into a
/// <c>PackageInstaller</c> session and commits it, which replaces the package after the user
/// confirms. The result arrives through <see cref="AppUpdateInstallReceiver"/> and completes a
/// single-flight task.
/// </summary>
public sealed class AppUpdateInstaller : IAppUpdateInstaller
{
    public const string InstallStatusAction = "ir.fenrovia.app.APP_UPDATE_INSTALL_STATUS";

    /// <summary>
    /// Set by each constructor call; the receiver reaches the installer through Current, as does
    /// the static LaunchConfirmationIntent on failure.
    /// </summary>
    private static AppUpdateInstaller? _current;

    /// <summary>
    /// Guards _pendingInstall and _pendingSessionId, which the caller, the worker and the receiver
    /// all touch.
    /// </summary>
    private readonly object _gate = new();
    private TaskCompletionSource<AppUpdateInstallOutcome>? _pendingInstall;
    // The session whose status settles _pendingInstall; 0 until the latest install has created one.
    private int _pendingSessionId;

    public AppUpdateInstaller()
    {
        _current = this;
    }

    /// <inheritdoc />
    public event EventHandler? UnknownSourcesPermissionRequired;

    /// <inheritdoc />
    public event EventHandler<AppUpdateInstallOutcome>? InstallCompleted;

    /// <summary>Latest wired-up instance (for BroadcastReceiver callbacks).</summary>
    internal static AppUpdateInstaller? Current => _current;

    /// <inheritdoc />
    public bool CanRequestPackageInstalls()
    {
        var pm = global::Android.App.Application.Context.PackageManager;
        return pm is not null && pm.CanRequestPackageInstalls();
    }

    /// <inheritdoc />
    public void OpenUnknownSourcesSettings()
    {
        var context = global::Android.App.Application.Context;
        var intent = new Intent(Settings.ActionManageUnknownAppSources);
        intent.SetData(global::Android.Net.Uri.Parse("package:" + context.PackageName));
        intent.AddFlags(ActivityFlags.NewTask);
        context.StartActivity(intent);
    }

    /// <inheritdoc />
    public Task<AppUpdateInstallOutcome> InstallAsync(string apkPath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(apkPath) || !File.Exists(apkPath))
            return Complete(AppUpdateInstallOutcome.Failure);

        if (!CanRequestPackageInstalls())
        {
            UnknownSourcesPermissionRequired?.Invoke(this, EventArgs.Empty);
            return Complete(AppUpdateInstallOutcome.NeedsUnknownSourcesPermission);
        }

        TaskCompletionSource<AppUpdateInstallOutcome> tcs;
        lock (_gate)
        {
            // A new install settles any earlier one as Cancelled, and resetting the session id
            // makes statuses ignored until the new session exists.
            _pendingInstall?.TrySetResult(AppUpdateInstallOutcome.Cancelled);
            tcs = new TaskCompletionSource<AppUpdateInstallOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingInstall = tcs;
            _pendingSessionId = 0;
        }

        if (cancellationToken.CanBeCanceled)
        {
            // Clears the pending slot only if it still holds this task, so a later install is not
            // dropped; an already cancelled token runs this at once.
            cancellationToken.Register(() =>
            {
                lock (_gate)
                {
                    if (ReferenceEquals(_pendingInstall, tcs))
                        _pendingInstall = null;
                }

                tcs.TrySetResult(AppUpdateInstallOutcome.Cancelled);
            });
        }

        // Session work runs off the caller's thread; any exception ends the task as Failure
        // through Finish.
        _ = Task.Run(() =>
        {
            try
            {
                StartPackageInstallerSession(apkPath);
            }
            catch
            {
                Finish(AppUpdateInstallOutcome.Failure);
            }
        }, cancellationToken);

        return tcs.Task;
    }

    /// <summary>Called by <see cref="AppUpdateInstallReceiver"/> from the PackageInstaller status <see cref="Intent"/>.</summary>
    internal void HandleInstallStatusIntent(Intent intent)
    {
        // An earlier session's status arriving late speaks for that session, not the pending one.
        lock (_gate)
        {
            if (intent.GetIntExtra("android.content.pm.extra.SESSION_ID", -1) != _pendingSessionId)
                return;
        }

        // A missing status extra counts as Failure.
        var status = intent.GetIntExtra("android.content.pm.extra.STATUS", (int)PackageInstallStatus.Failure);
        // Not final: the user is asked to confirm, and a later broadcast for the same session
        // carries the result.
        if (status == (int)PackageInstallStatus.PendingUserAction)
        {
            LaunchConfirmationIntent(intent);
            return;
        }

        var outcome = status switch
        {
            (int)PackageInstallStatus.Success => AppUpdateInstallOutcome.Success,
            (int)PackageInstallStatus.FailureAborted => AppUpdateInstallOutcome.Cancelled,
            _ => AppUpdateInstallOutcome.Failure,
        };

        Finish(outcome);
    }

    private void StartPackageInstallerSession(string apkPath)
    {
        var context = global::Android.App.Application.Context;
        var installer = context.PackageManager!.PackageInstaller!;

        var sessionParams = new PackageInstaller.SessionParams(PackageInstallMode.FullInstall);
        sessionParams.SetAppPackageName(context.PackageName!);

        // Stored before writing, so statuses for this session pass the filter in
        // HandleInstallStatusIntent.
        var sessionId = installer.CreateSession(sessionParams);
        lock (_gate)
            _pendingSessionId = sessionId;

        PackageInstaller.Session? session = null;
        try
        {
            session = installer.OpenSession(sessionId);

            var fileInfo = new FileInfo(apkPath);
            var length = fileInfo.Length;
            using (var input = new FileStream(apkPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = session.OpenWrite("package", 0, length))
            {
                input.CopyTo(output);
                // Flushes the written bytes to the session before commit.
                session.Fsync(output);
            }

            var broadcast = new Intent(context, typeof(AppUpdateInstallReceiver));
            broadcast.SetAction(InstallStatusAction);
            // From API 31 the flag must state mutability; Mutable lets the installer add its
            // status extras, and using sessionId as request code gives each session its own
            // PendingIntent.
            var flags = PendingIntentFlags.UpdateCurrent;
            if (OperatingSystem.IsAndroidVersionAtLeast(31))
                flags |= PendingIntentFlags.Mutable;

            var pendingIntent = PendingIntent.GetBroadcast(context, sessionId, broadcast, flags)!;
            session.Commit(pendingIntent.IntentSender!);
        }
        catch
        {
            // Abandons the half-written session, then rethrows so the worker reports Failure.
            try { session?.Abandon(); } catch { }
            throw;
        }
        finally
        {
            try { session?.Close(); } catch { }
        }
    }

    private static void LaunchConfirmationIntent(Intent statusIntent)
    {
        try
        {
            Intent? confirm = null;
            // API 33 adds the typed overload; older versions use the untyped one.
            if (OperatingSystem.IsAndroidVersionAtLeast(33))
                confirm = statusIntent.GetParcelableExtra("android.intent.extra.INTENT", Java.Lang.Class.FromType(typeof(Intent))) as Intent;
            else
#pragma warning disable CA1422
                confirm = statusIntent.GetParcelableExtra("android.intent.extra.INTENT") as Intent;
#pragma warning restore CA1422

            if (confirm is null)
                return;

            confirm.AddFlags(ActivityFlags.NewTask);
            global::Android.App.Application.Context.StartActivity(confirm);
        }
        catch
        {
            // Static method, so failure is reported through the current instance.
            Current?.Finish(AppUpdateInstallOutcome.Failure);
        }
    }

    private void Finish(AppUpdateInstallOutcome outcome)
    {
        TaskCompletionSource<AppUpdateInstallOutcome>? tcs;
        lock (_gate)
        {
            tcs = _pendingInstall;
            _pendingInstall = null;
        }

        tcs?.TrySetResult(outcome);

        // Raised even when no task was pending, e.g. after a cancellation already cleared it.
        InstallCompleted?.Invoke(this, outcome);
    }

    private Task<AppUpdateInstallOutcome> Complete(AppUpdateInstallOutcome outcome)
    {
        InstallCompleted?.Invoke(this, outcome);
        return Task.FromResult(outcome);
    }
}
