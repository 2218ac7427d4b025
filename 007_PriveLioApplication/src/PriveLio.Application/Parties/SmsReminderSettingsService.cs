using System.Text.RegularExpressions;
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Application.Sync;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;
using PriveLio.Hardware;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Parties;

/// <summary>
/// Payment reminders by SMS – Settings → SMS Reminders. The admin pastes the SendPK
/// API key, names the sender ID SendPK approved, and enters the payment-reminder
/// template with its variables. The key is stored protected, never handed back in
/// the clear.
/// </summary>
public sealed class SmsReminderSettingsService
{
    private IStoreDb db;
    private UnitOfWork uow;
    private Audit audit;
    private ISecretProtector secrets;
    private SendPkClient sendPk;
    private IClock clock;

    public SmsReminderSettingsService(IStoreDb db, UnitOfWork uow, Audit audit, ISecretProtector secrets, SendPkClient sendPk, IClock clock)
    {
        this.db = db;
        this.uow = uow;
        this.audit = audit;
        this.secrets = secrets;
        this.sendPk = sendPk;
        this.clock = clock;
    }

    public const int ApiKeyMax = 200,
        SenderMax = 20,
        TemplateMax = 40;

    public const string KeyUnreadable = "The saved SendPK API key cannot be read on this PC (the database was moved or restored here): enter it again.";

    static readonly Regex TemplateId = new(@"^[A-Za-z0-9_-]{1,40}$", RegexOptions.CultureInvariant),
        Variable = new(@"^[A-Za-z0-9_]{1,40}$", RegexOptions.CultureInvariant);

    public async Task<SmsReminderSettingsDto> GetAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        return Of(await db.StoreSettings.AsNoTracking().SingleAsync(ct));
    }

    public async Task<SmsReminderSettingsDto> SaveAsync(Actor actor, SaveSmsReminderSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        var fields = new Dictionary<string, object>();

        var key = Clean(r.ApiKey);
        if ((key is { Length: > ApiKeyMax }) || (key is not null && key.Any(char.IsWhiteSpace)))
            fields["apiKey"] = $"Paste the API key from your SendPK account (no spaces, up to {ApiKeyMax} characters).";

        var sender = Clean(r.SenderId);
        if (sender is { Length: > SenderMax } || (sender is not null && sender.Any(c => c is < ' ' or > '~')))
            fields["senderId"] = $"Enter the sender ID SendPK approved for you (English letters and digits, up to {SenderMax} characters).";

        var template = Clean(r.TemplateId);
        if (template is not null && !TemplateId.IsMatch(template))
            fields["templateId"] = "Enter the template ID as SendPK shows it (letters, digits, - and _, up to 40).";

        var variables = new Dictionary<string, string?>
        {
            ["nameVariable"] = Strip(r.NameVariable),
            ["amountVariable"] = Strip(r.AmountVariable),
            ["shopVariable"] = Strip(r.ShopVariable),
            ["daysVariable"] = Strip(r.DaysVariable)
        };
        foreach (var (field, v) in variables)
            if (v is not null && !Variable.IsMatch(v))
                fields[field] = "Enter the template's variable name as it is between the # signs (letters, digits and _), or leave it empty if the template has none.";
        foreach (var (field, v) in variables.Where(v => v.Value is not null)
            .GroupBy(v => v.Value, StringComparer.Ordinal).Where(g => g.Count() > 1).SelectMany(g => g.Skip(1)))
            fields[field] = $"#{v}# is already used for another value.";
        if (template is not null && variables.Values.All(v => v is null))
            fields["amountVariable"] = "Enter at least the variable the template fills with the amount due.";

        if (r.MinDaysBetween is < 1 or > 90)
            fields["minDaysBetween"] = $"Enter 1 to {90} days (1: at most one reminder a customer a day).";
        if (fields.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", fields);

        await uow.WriteAsync(async () =>
        {
            var settings = await db.StoreSettings.SingleAsync(ct);
            if (settings.SmsRemindersVersion != r.ExpectedVersion)
                throw new ConflictException("concurrency.version_mismatch",
                    "These settings were changed by someone else. Reload and try again.",
                    new Dictionary<string, object> { ["expected"] = r.ExpectedVersion, ["current"] = settings.SmsRemindersVersion });
            var before = Of(settings) with { Version = 0 };
            var keyChanged = false;
            if (r.ClearApiKey) { keyChanged = settings.SmsApiKeyProtected is not null; settings.SmsApiKeyProtected = null; settings.SmsApiKeyHint = null; }
            else if (key is not null) { keyChanged = true; settings.SmsApiKeyProtected = secrets.Protect(key); settings.SmsApiKeyHint = key.Length > 4 ? key[^4..] : new string('•', key.Length); }
            settings.SmsSenderId = sender;
            settings.SmsTemplateId = template;
            settings.SmsVarName = variables["nameVariable"];
            settings.SmsVarAmount = variables["amountVariable"];
            settings.SmsVarShop = variables["shopVariable"];
            settings.SmsVarDays = variables["daysVariable"];
            settings.SmsMinDaysBetween = r.MinDaysBetween;
            settings.SmsRemindersVersion++;
            audit.Record(actor, actor.TenantId, "settings.sms_reminders", "store_settings", settings.TenantId, before, new { settings = Of(settings) with { Version = 0 }, keyChanged });
            return true;
        }, ct);
        return Of(await db.StoreSettings.AsNoTracking().SingleAsync(ct));
    }

    /// <summary>The balance of the saved SendPK account.</summary>
    public async Task<SmsCheckResultDto> BalanceAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var key = ApiKey(settings);
        SmsCheckResultDto result;
        if (key is null)
            result = new SmsCheckResultDto(false,
                settings.SmsApiKeyProtected is null ? "Save the SendPK API key first." : KeyUnreadable, clock.UtcNow, null);
        else
        {
            var (ok, message) = await sendPk.BalanceAsync(key, ct);
            result = new SmsCheckResultDto(ok, message, clock.UtcNow, null);
        }
        await uow.WriteAsync(() =>
        {
            audit.Record(actor, actor.TenantId, "settings.sms_balance", "store_settings", actor.TenantId, null, new { result.Ok, result.Message });
            return Task.FromResult(true);
        }, ct);
        return result;
    }

    /// <summary>Sends one reminder to a chosen number, using the saved settings, so they can be tested from the form.</summary>
    public async Task<SmsCheckResultDto> TestAsync(Actor actor, SendTestSmsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        var mobile = PakistaniMobile.ForSms(r.Mobile);
        if (mobile is null)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["mobile"] = "Enter a Pakistani mobile number, e.g. 0300-1234567." });
        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var missing = Missing(settings);
        SmsCheckResultDto result;
        if (missing is not null)
            result = new SmsCheckResultDto(false, missing, clock.UtcNow, null);
        else if (ApiKey(settings) is not { } key)
            result = new SmsCheckResultDto(false, KeyUnreadable, clock.UtcNow, null);
        else
        {
            var shop = await ShopNameAsync(db, ct);
            var sent = await sendPk.SendAsync(key, settings.SmsSenderId!, mobile, settings.SmsTemplateId!,
                Values(settings, "Test customer", 1m, shop, 0), ct);
            result = new SmsCheckResultDto(sent.Outcome == SmsOutcome.Sent, sent.Message, clock.UtcNow, sent.ProviderId);
        }
        await uow.WriteAsync(() =>
        {
            audit.Record(actor, actor.TenantId, "settings.sms_test", "store_settings", actor.TenantId, null,
                new { mobile = WalkInBuyer.MaskPhone(r.Mobile), result.Ok, result.Message, result.ProviderId });
            return Task.FromResult(true);
        }, ct);
        return result;
    }

    /// <summary>What the admin sees: nothing of the key itself, and the last four
    /// characters of the key they pasted.</summary>
    public static SmsReminderSettingsDto Of(StoreSettings s) => new(
        s.SmsApiKeyProtected is not null,
        s.SmsApiKeyProtected is null ? null : s.SmsApiKeyHint,
        s.SmsSenderId, s.SmsTemplateId, s.SmsVarName, s.SmsVarAmount, s.SmsVarShop, s.SmsVarDays,
        Math.Clamp(s.SmsMinDaysBetween, 1, 90),
        Missing(s) is null, Missing(s), s.SmsRemindersVersion);

    /// <summary>What still has to be set before a reminder can be sent, in the order
    /// the admin's clicks follow – or <c>null</c> when nothing is missing. One place so
    /// the button, the test send and the send path never disagree about "ready".</summary>
    public static string? Missing(StoreSettings s)
    {
        if (s.SmsApiKeyProtected is null) return "No SendPK API key is saved.";
        if (string.IsNullOrWhiteSpace(s.SmsSenderId)) return "No sender ID is saved: enter the one SendPK approved for you.";
        if (string.IsNullOrWhiteSpace(s.SmsTemplateId)) return "No SendPK template is chosen for payment reminders.";
        return s.SmsVarName is null && s.SmsVarAmount is null && s.SmsVarShop is null && s.SmsVarDays is null
            ? "The template's variable names are not saved."
            : null;
    }

    /// <summary>The reminder's template variables with values, keyed by the names the
    /// admin typed in SendPK – without an entry when a variable's name was left blank
    /// (it is not this template's). The send path and the test message are built the
    /// same way, so what is tested is what is sent.</summary>
    internal static IReadOnlyDictionary<string, string> Values(StoreSettings s, string customer, decimal amount, string shop, int days)
    {
        var v = new Dictionary<string, string>(StringComparer.Ordinal);
        if (s.SmsVarName is not null) v[s.SmsVarName] = customer.Length <= TemplateMax ? customer : customer[..TemplateMax];
        if (s.SmsVarAmount is not null) v[s.SmsVarAmount] = PakistaniMobile.Amount(amount);
        if (s.SmsVarShop is not null) v[s.SmsVarShop] = shop.Length <= TemplateMax ? shop : shop[..TemplateMax];
        if (s.SmsVarDays is not null) v[s.SmsVarDays] = days.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return v;
    }

    internal static async Task<string> ShopNameAsync(IStoreDb db, CancellationToken ct)
    {
        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var tenant = await db.Tenants.AsNoTracking().SingleAsync(t => t.Id == settings.TenantId, ct);
        var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == settings.BranchId, ct);
        var business = StoreProfileService.BusinessOf(tenant, branch, settings);
        return string.IsNullOrWhiteSpace(business.ShopName) ? business.BusinessName : business.ShopName!.Trim();
    }

    /// <summary>The saved API key; <c>null</c> means the reminders cannot be sent –
    /// not set up, or unreadable on this PC because the database was moved here without
    /// this computer's own key.</summary>
    internal string? ApiKey(StoreSettings s)
    {
        if (s.SmsApiKeyProtected is null) return null;
        try { return secrets.Unprotect(s.SmsApiKeyProtected); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>The variable's name without the # signs SendPK puts around it in its
    /// template text – both "amount" and "#amount#" name the same variable.</summary>
    static string? Strip(string? s) => Clean(s?.Trim().Trim('#'));
}
