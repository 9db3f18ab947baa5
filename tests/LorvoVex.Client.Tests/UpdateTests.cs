/*
 * Tests for the update check started from Settings against the stub's version answer and signed
 * installer. A verified newer version is handed to the shell and shutdown is approved. Any failed
 * check, same version, missing key or cancellation leaves the client running. Tests that change
 * the signing key beside the program reinstall it in finally, because the key file is shared by
 * later tests.
 */
using System.Security.Cryptography;
using LorvoVex.Client.Services;
using LorvoVex.Client.ViewModels;
using Xunit;

namespace LorvoVex.Client.Tests;

/// <summary>
/// The update check in Settings against the stub's version answer and signed installer.
/// </summary>
public class UpdateTests
{
    /// <summary>
    /// Runs the update check on a client whose shutdown approval is recorded instead of carried
    /// out, and hands the body the client and whether shutdown was approved.
    /// </summary>
    private static Task CheckForUpdateAsync(Func<MainViewModel, bool, Task> body) =>
        TestEnvironment.RunAsync(async main =>
        {
            // Subscribing to ShutdownApprovedAsync replaces a real exit with a flag that the body
            // can inspect.
            bool approved = false;
            main.ApplicationExitService.ShutdownApprovedAsync += () =>
            {
                approved = true;
                return Task.CompletedTask;
            };
            // approved is captured after the command completes, so the body sees the final value.
            await main.SettingsViewModel.ShowVersionCommand.ExecuteAsync(null);
            await body(main, approved);
        });

    [Fact]
    public async Task Newer_signed_version_is_handed_to_the_shell_and_shutdown_approved()
    {
        await CheckForUpdateAsync(async (main, approved) =>
        {
            Assert.True(approved);
            Assert.True(main.ApplicationExitService.IsShutdownInProgress);
            // The installer path reaches the shell log asynchronously, so the test waits for the
            // single entry.
            await TestEnvironment.WaitUntilAsync(() => TestEnvironment.ShellOpened().Length == 1);
            string installer = TestEnvironment.ShellOpened()[0];
            Assert.EndsWith("LorvoVexSetup-1.1.0.exe", installer);
            // The installer outlives this process, so its staged file is kept.
            Assert.True(File.Exists(installer));
        });
    }

    [Fact]
    public async Task Signature_from_another_key_is_refused_and_nothing_starts()
    {
        using var otherKey = RSA.Create(2048);
        // A freshly generated key's public half replaces the installed one, so the stub's
        // signature cannot verify.
        File.WriteAllText(TestEnvironment.SigningKeyBesideProgram, otherKey.ExportSubjectPublicKeyInfoPem());
        try
        {
            await CheckForUpdateAsync((main, approved) =>
            {
                Assert.Equal("공식 업데이트 파일인지 확인하지 못해 설치하지 않았습니다.", main.SettingsViewModel.StatusMessage);
                Assert.False(approved);
                // A refused signature leaves the shell log empty, so no installer was started.
                Assert.Empty(TestEnvironment.ShellOpened());
                return Task.CompletedTask;
            });
        }
        finally
        {
            TestEnvironment.InstallSigningKey();
        }
    }

    [Fact]
    public async Task Same_version_means_no_update()
    {
        // The stub's current version is set to 1.0.0, the same as the running client, so the check
        // reports that nothing newer exists.
        using var same = TestEnvironment.EditStubData(data => data["client_version"]!["current_version"] = "1.0.0");
        await CheckForUpdateAsync((main, approved) =>
        {
            Assert.Equal("현재 버전은 v1.0.0입니다. 새 업데이트가 없습니다.", main.SettingsViewModel.StatusMessage);
            Assert.False(approved);
            return Task.CompletedTask;
        });
    }

    [Fact]
    public async Task Without_the_key_file_the_user_is_sent_to_a_manual_download()
    {
        // Without the key file the client cannot verify an installer, so it points the user to a
        // manual download instead.
        File.Delete(TestEnvironment.SigningKeyBesideProgram);
        try
        {
            await CheckForUpdateAsync((main, approved) =>
            {
                Assert.StartsWith("앱에서 설치할 수 없는 버전입니다.", main.SettingsViewModel.StatusMessage);
                Assert.False(approved);
                return Task.CompletedTask;
            });
        }
        finally
        {
            TestEnvironment.InstallSigningKey();
        }
    }

    [Fact]
    public async Task Cancelling_before_the_download_ends_says_so()
    {
        await TestEnvironment.RunAsync(async main =>
        {
            var settings = main.SettingsViewModel;
            // The check is started but not awaited, so cancellation can happen while it is still
            // running.
            Task checking = settings.ShowVersionCommand.ExecuteAsync(null);
            // CanCancelUpdate is true while the check is in progress and false again once it has
            // finished.
            Assert.True(settings.CanCancelUpdate);
            settings.CancelUpdateCommand.Execute(null);
            await checking;

            Assert.Equal("업데이트를 취소했습니다.", settings.StatusMessage);
            Assert.False(main.ApplicationExitService.IsShutdownInProgress);
            Assert.False(settings.CanCancelUpdate);
        });
    }

    [Fact]
    public void Version_comparison_ignores_the_revision_and_a_leading_v()
    {
        var running = new Version(1, 0, 0, 0);
        Assert.False(ClientUpdateService.IsNewer("1.0.0", running));
        Assert.False(ClientUpdateService.IsNewer("1.0", running));
        Assert.True(ClientUpdateService.IsNewer("v1.0.1", running));
        Assert.False(ClientUpdateService.IsNewer("v0.9.9", running));
        // A string that is not a version is never treated as newer.
        Assert.False(ClientUpdateService.IsNewer("latest", running));
    }
}
