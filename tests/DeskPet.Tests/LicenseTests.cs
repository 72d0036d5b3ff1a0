/*
 * Exercises licence activation, revalidation, deactivation, demo expiry and file storage against a
 * local Python licence server started for each test. Each test gets a temporary home directory,
 * and the server's address reaches the code through DESKPET_LICENSE_API; Dispose undoes both.
 * Requests are checked by waiting for their exact path and JSON body to appear in the server's
 * error-stream log.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using DeskPet.Linux;
using DeskPet.Shell;

namespace DeskPet.Tests;

/// Every test runs with the licence server's stand-in (stubs/), which refuses every key.
public sealed class LicenseTests : IDisposable
{
    private readonly TempHome home = new();
    private readonly Process stub;
    private readonly List<string> log = [];

    public LicenseTests()
    {
        home.applyToProcess();
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        var info = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(dir, "stubs", "license-server.py"));
        info.ArgumentList.Add("0");
        stub = Process.Start(info)!;
        // Error lines arrive on another thread, hence the lock that logged also takes.
        stub.ErrorDataReceived += (_, e) => { lock (log) log.Add(e.Data ?? ""); };
        stub.BeginErrorReadLine();
        // Blocks until the server prints its first stdout line, which becomes the API address for
        // the code under test.
        Environment.SetEnvironmentVariable("DESKPET_LICENSE_API", stub.StandardOutput.ReadLine());
    }

    public void Dispose()
    {
        // Cleared so that no later test reaches this server after it is killed.
        Environment.SetEnvironmentVariable("DESKPET_LICENSE_API", null);
        stub.Kill();
        stub.WaitForExit();
        stub.Dispose();
        home.Dispose();
    }

    /// The stand-in's log line arrives through a pipe, a moment after its answer.
    private bool logged(string text)
    {
        // Polls up to 200 times at 10 ms, about two seconds, before giving up.
        for (var i = 0; i < 200; i++, Thread.Sleep(10))
            lock (log) if (log.Any(l => l.Contains(text))) return true;
        return false;
    }

    /// <summary>
    /// A fixed key, activation ID and instance name, shared by every test that stores a licence.
    /// </summary>
    private static LicenseRecord record(DateTimeOffset validatedAt, DateTimeOffset? expiresAt = null) => new()
    {
        key = "POLAR-TEST-0000", activationID = "1b4e28ba-2fa1-41d2-883f-0016d3cca427", instanceName = "testbox",
        validatedAt = validatedAt, expiresAt = expiresAt,
    };

    [AvaloniaFact]
    public async Task refusedKeyStaysInTheBoxWithTheMessage()
    {
        var block = new LicenseBlock();
        var window = new Window { Content = block };
        window.Show();
        var box = block.Children.OfType<TextBox>().Single();
        var button = block.Children.OfType<Button>().Single();
        // The button stays disabled while the box is empty.
        Assert.False(button.IsEnabled);
        box.Focus();
        window.KeyTextInput(" POLAR-UNKNOWN-KEY ");
        Assert.True(button.IsEnabled);
        // Enter in the box submits the key, as the button would.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        // Waits up to 500 × 10 ms for the request to finish, then runs pending UI jobs so the
        // result reaches the controls.
        for (var i = 0; i < 500 && Licensing.shared.busy; i++) await Task.Delay(10);
        Dispatcher.UIThread.RunJobs();

        var message = block.Children.OfType<TextBlock>().Last();
        Assert.True(message.IsVisible);
        Assert.Contains("wasn't accepted", message.Text);
        // The box keeps the text as typed, spaces included, while the logged request carries the
        // trimmed key.
        Assert.Equal(" POLAR-UNKNOWN-KEY ", box.Text);
        Assert.False(Licensing.shared.isUnlocked);
        Assert.True(logged($"/activate {{\"key\":\"POLAR-UNKNOWN-KEY\",\"organization_id\":\"{AppConfig.licenseOrganizationID}\",\"label\":\"{Environment.MachineName}\"}}"));
        window.Close();
    }

    [Fact]
    public async Task goneRecordIsRevokedWhileAnOutageKeepsIt()
    {
        // Checked only once its last validation is old: the stand-in would revoke this one.
        var freshStorage = new MemoryLicenseStorage();
        freshStorage.save(record(DateTimeOffset.UtcNow));
        var fresh = new LicenseService(freshStorage, "testbox");
        fresh.revalidateIfDue();
        // checking is the task of the pending revalidation, awaited so the assertions see its
        // outcome.
        await fresh.checking;
        Assert.True(fresh.isUnlocked);

        var storage = new MemoryLicenseStorage();
        // Two days old, so the next revalidateIfDue contacts the server.
        storage.save(record(DateTimeOffset.UtcNow.AddDays(-2)));
        var license = new LicenseService(storage, "testbox");
        var changes = 0;
        license.onChange += () => changes++;
        var api = Environment.GetEnvironmentVariable("DESKPET_LICENSE_API");
        // An unreachable endpoint makes the check fail as an outage: the licence stays unlocked,
        // the record stays stored and onChange never fires.
        Environment.SetEnvironmentVariable("DESKPET_LICENSE_API", "http://127.0.0.1:9");
        license.revalidateIfDue();
        await license.checking;
        Assert.True(license.isUnlocked);
        Assert.NotNull(storage.load());
        Assert.Equal(0, changes);

        // With the server reachable again, the refusal revokes the licence: the record is deleted,
        // a revoked note is set and onChange fires once.
        Environment.SetEnvironmentVariable("DESKPET_LICENSE_API", api);
        license.revalidateIfDue();
        await license.checking;
        Assert.False(license.isActivated);
        Assert.Null(storage.load());
        Assert.NotNull(license.revokedNote);
        Assert.Equal(1, changes);
        Assert.True(logged("/validate {\"key\":\"POLAR-TEST-0000\""));
    }

    [Fact]
    public async Task deactivateReleasesTheActivationAndForgetsIt()
    {
        var storage = new MemoryLicenseStorage();
        storage.save(record(DateTimeOffset.UtcNow));
        var license = new LicenseService(storage, "testbox");
        await license.deactivate();
        Assert.False(license.isActivated);
        Assert.Null(storage.load());
        // The deactivate request names the stored activation ID along with the key and
        // organization.
        Assert.True(logged("/deactivate {\"key\":\"POLAR-TEST-0000\",\"organization_id\":\"" + AppConfig.licenseOrganizationID + "\",\"activation_id\":\"1b4e28ba-2fa1-41d2-883f-0016d3cca427\"}"));
    }

    [Fact]
    public void staleDemoIsDropped()
    {
        var storage = new MemoryLicenseStorage();
        // An expiry three days ahead keeps the demo unlocked through dropStaleDemo.
        storage.save(record(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(3)));
        var live = new LicenseService(storage, "testbox");
        live.dropStaleDemo();
        Assert.True(live.isUnlocked);

        // Expired a minute ago, the demo is already locked on load, and dropStaleDemo then deletes
        // the stored record.
        storage.save(record(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddMinutes(-1)));
        var license = new LicenseService(storage, "testbox");
        Assert.False(license.isUnlocked);
        license.dropStaleDemo();
        Assert.False(license.isActivated);
        Assert.Null(storage.load());
    }

    /// <summary>
    /// Linux only, because the test reads Unix file modes.
    /// </summary>
    [Fact, System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public void fileStorageKeepsTheRecordForThisMachineAndUserOnly()
    {
        var path = Path.Combine(home.root, "license.dat");
        var day = DateTimeOffset.UnixEpoch;
        // The stored record is bound to the machine name and user name given to the storage.
        new FileLicenseStorage(path, "machine-a", "alice").save(record(day, day.AddDays(30)));
        var back = new FileLicenseStorage(path, "machine-a", "alice").load()!;
        Assert.Equal(("POLAR-TEST-0000", "1b4e28ba-2fa1-41d2-883f-0016d3cca427", "testbox", day, (DateTimeOffset?)day.AddDays(30)),
            (back.key, back.activationID, back.instanceName, back.validatedAt, back.expiresAt));
        // Only the owner can read or write the file.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
        // A different machine name or user name makes load return null.
        Assert.Null(new FileLicenseStorage(path, "machine-b", "alice").load());
        Assert.Null(new FileLicenseStorage(path, "machine-a", "bob").load());
        var bytes = File.ReadAllBytes(path);
        // Flipping one bit of the last byte also makes load return null, so an altered file is
        // rejected rather than read.
        bytes[^1] ^= 1;
        File.WriteAllBytes(path, bytes);
        Assert.Null(new FileLicenseStorage(path, "machine-a", "alice").load());
    }
}
