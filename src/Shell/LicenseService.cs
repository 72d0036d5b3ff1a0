using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DeskPet.Linux;

namespace DeskPet.Shell;

/// This machine's licence: activation, revalidation and release of a key through Polar's
/// customer-portal licence-key API. The pet appears only while isUnlocked.
public sealed class LicenseService
{
    /// A stored record older than this is checked with the server again; App asks every 6 hours.
    private static readonly TimeSpan revalidateAfter = TimeSpan.FromHours(24);
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly ILicenseStorage storage;
    private readonly string machineName;

    public LicenseService(ILicenseStorage storage, string machineName)
    {
        this.storage = storage;
        this.machineName = machineName;
        record = storage.load();
    }

    /// Why the record was dropped; the activation screen shows it in place of its intro.
    public string? revokedNote { get; private set; }
    /// busy or message changed. Both events may come from a background thread.
    public event Action? stateChanged;
    /// The record was gained or lost.
    public event Action? onChange;
    public bool busy { get; private set; }
    public LicenseRecord? record { get; private set; }
    public bool isActivated => record != null;
    /// The last refusal or failure, in plain words.
    public string? message { get; private set; }
    public bool isUnlocked => record is { } r && !r.isExpired(DateTimeOffset.UtcNow);
    /// The revalidation in flight, so that checks never overlap.
    internal Task checking { get; private set; } = Task.CompletedTask;

    public async Task<bool> activate(string key)
    {
        key = key.Trim();
        if (busy) return false;
        if (key.Length == 0) { message = "Paste your license key first."; stateChanged?.Invoke(); return false; }
        setBusy(true);
        var answer = await post("activate", new() { ["key"] = key, ["organization_id"] = AppConfig.licenseOrganizationID, ["label"] = machineName });
        var id = answer?.status == 200 ? LicenseRecord.text(answer?.body?["id"]) : null;
        if (string.IsNullOrEmpty(id)) message = refusal(answer?.status);
        else
        {
            record = new()
            {
                key = key, activationID = id, instanceName = machineName, validatedAt = DateTimeOffset.UtcNow,
                expiresAt = LicenseRecord.date((answer?.body?["license_key"] as JsonObject)?["expires_at"]),
            };
            storage.save(record);
            message = null;
            revokedNote = null;
        }
        setBusy(false);
        if (message == null) onChange?.Invoke();
        return message == null;
    }

    private static string refusal(int? status) => status switch
    {
        null => "Couldn't reach the license server. Check your internet connection and try again.",
        404 => "This key wasn't accepted: it is unknown, expired or no longer active. Check it in your Polar account.",
        403 => "This key is already in use on as many computers as it allows. Deactivate it on another one, or in your Polar customer portal, and try again.",
        422 => "That doesn't look like a license key. Copy it again from your Polar account.",
        _ => $"The license server couldn't take this key just now (error {status}). Please try again later.",
    };

    public async Task deactivate()
    {
        if (busy || record is not { } r) return;
        setBusy(true);
        var answer = await post("deactivate", new() { ["key"] = r.key, ["organization_id"] = AppConfig.licenseOrganizationID, ["activation_id"] = r.activationID });
        // Forgotten whatever the answer: the user asked, and a release the server missed can be
        // made in the customer portal. 404 means the server had already let it go.
        record = null;
        storage.save(null);
        message = answer is { status: 204 or 200 or 404 } ? null
            : "This PC no longer uses the key, but the license server couldn't be told. You can release it in your Polar customer portal.";
        setBusy(false);
        onChange?.Invoke();
    }

    public void dropStaleDemo()
    {
        if (record?.isExpired(DateTimeOffset.UtcNow) == true) drop("Your demo key has expired. Enter a license key to keep your pet.");
    }

    public void revalidateIfDue()
    {
        // A demo that ran out while the program was running ends here, even offline.
        dropStaleDemo();
        if (!checking.IsCompleted || record is not { } r || DateTimeOffset.UtcNow - r.validatedAt < revalidateAfter) return;
        checking = validate(r);
    }

    private async Task validate(LicenseRecord r)
    {
        var answer = await post("validate", new() { ["key"] = r.key, ["organization_id"] = AppConfig.licenseOrganizationID, ["activation_id"] = r.activationID });
        // Unreachable: the record stands until the next check. A deactivation meanwhile wins.
        if (answer is not { } a || record != r) return;
        // Polar answers 404 for a key it doesn't know, one revoked, disabled or expired, and an
        // activation that is gone.
        if (a.status == 404 || LicenseRecord.text(a.body?["status"]) is "revoked" or "disabled")
            drop("This PC's license is no longer active: the key was revoked, expired or released in your Polar account. Enter a key to bring your pet back.");
        else if (a.status == 200)
        {
            r.validatedAt = DateTimeOffset.UtcNow;
            r.expiresAt = LicenseRecord.date(a.body?["expires_at"]);
            storage.save(r);
        }
        // Other answers (a server error, a rate limit) leave the record for the next check.
    }

    private void drop(string note)
    {
        record = null;
        storage.save(null);
        revokedNote = note;
        onChange?.Invoke();
    }

    private void setBusy(bool value)
    {
        busy = value;
        stateChanged?.Invoke();
    }

    /// Polar's status and JSON body, or null when the server can't be reached.
    private static async Task<(int status, JsonObject? body)?> post(string verb, JsonObject request)
    {
        // Read on each request rather than once, so a test or a try can point it at the stand-in.
        var api = Environment.GetEnvironmentVariable("DESKPET_LICENSE_API") is { Length: > 0 } v ? v : AppConfig.licenseAPIURL;
        try
        {
            using var response = await http.PostAsync($"{api.TrimEnd('/')}/v1/customer-portal/license-keys/{verb}",
                new StringContent(request.ToJsonString(), Encoding.UTF8, "application/json"));
            var text = await response.Content.ReadAsStringAsync();
            JsonObject? body = null;
            try { body = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { }
            return ((int)response.StatusCode, body);
        }
        catch (Exception e) { Log.error($"license {verb}", e); return null; }
    }
}
