/*
 * Serves forms to viewers and turns a submission into an email. Listing and single-instance reads
 * go through the form catalog and reduce each form to an anonymous renderable object, while form
 * records are loaded, saved and toggled through the settings catalog. A submission first runs the
 * security gate's probe. It then either stores a spam-flagged record and stops, or builds a MIME
 * message from the instance's messaging settings. That message is sent over SMTP unless the form
 * posts by HTTP, and the submission is recorded whatever the send outcome.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using MimeKit;
using MimeKit.Text;
using Evribex.Forms;
using Evribex.Forms.Abstractions;
using Evribex.Forms.Model;
using Evribex.Security;
using Evribex.Security.Auth;
using Evribex.Core.Abstractions;
using Evribex.Protocols.Smtp;
using Evribex.Server.Email;
using Evribex.Server.Stores;

namespace Evribex.Server.Services;

/// <summary>
/// Coordinates form rendering, server-side security validation, and SMTP submission.
/// </summary>
public sealed class FormsService
{
    private readonly IFormCatalog _catalog;
    private readonly ISettingsCatalog _settings;
    private readonly IFormSecurityGate _gate;
    private readonly SmtpServiceImpl _smtp;
    private readonly SmtpOptions _smtpOptions;
    private readonly ILogger _log;
    private readonly IMailStore _mailStore; 

    public FormsService(IFormCatalog catalog, ISettingsCatalog settings, IFormSecurityGate gate, SmtpServiceImpl smtp,
                        IOptions<Options> options, IMailStore mailStore, ILogger<FormsService> log)
    {
        _catalog = catalog; _settings = settings; _gate = gate; _smtp = smtp;
        // A missing Smtp section falls back to a default SmtpOptions, so later reads of EnableDkim
        // and RequireTls never hit null.
        _smtpOptions = options.Value.Smtp ?? new SmtpOptions();
        _mailStore = mailStore;
        _log = log;
    }

    public async Task<IReadOnlyList<object>> ListRenderableAsync(string subscriptionId, CancellationToken ct = default)
    {
        var all = await _catalog.ListInstancesAsync(subscriptionId, ct);
        // Only instances whose Sys.Type equals FormType.Enabled are listed, whereas
        // GetInstanceForViewerAsync checks Sys.IsEnabled instead.
        return all.Where(i => i.Form.Sys.Type == FormType.Enabled).Select(i => ToRenderable(i.Form)).ToArray();
    }

    public async Task<object?> GetInstanceForViewerAsync(string subscriptionId, string formId, bool isAdmin, CancellationToken ct = default)
    {
        var inst = await _catalog.GetInstanceAsync(subscriptionId, formId, ct);
        if (inst is null) return null;
        // Non-admins get null for a disabled form, the same result as for an unknown one, so the
        // caller cannot tell the two apart.
        if (!isAdmin && !inst.Form.Sys.IsEnabled) return null;
        return ToRenderable(inst.Form);
    }
    
    public async Task<FormTypeRecord?> FindFormAsync(string formId, CancellationToken ct = default)
    => await _settings.LoadFormAsync(formId, ct);

    public Task UpdateFormAsync(FormTypeRecord form, CancellationToken ct = default)
    => _settings.SaveFormAsync(form, ct);

    public async Task SetFormEnabledAsync(FormTypeRecord form, bool enabled, CancellationToken ct = default)
    {
        // Only the form's Sys.Id is passed on; the rest of the record is not saved here.
        await _settings.SetFormEnabledAsync(form.Sys.Id, enabled, ct);
    }

    public async Task<object> SubmitAsync(string subscriptionId, string formId, JsonObject data,
                                          string? userAgent, string senderIp, string? authenticatedEmail, CancellationToken ct = default)
    {
        // The probe sees the raw data; the copy from ExtractSubmittedData is what gets stored in
        // both branches below.
        var probe = await _gate.ProbeAsync(data, userAgent, senderIp, ct);
        var sanitized = BuiltInForms.ExtractSubmittedData(data);
        
        if (probe.Spam)
        {
            // Spam submissions are stored with the spam flag set and reported back as ok, with no
            // email built or sent.
            var id = await _catalog.AddSubmissionAsync(subscriptionId, formId, sanitized, userAgent, senderIp, true, ct);
            _log.LogWarning("Form {Form} submission suppressed (spam probe).", formId);
            return new { ok = true, submissionId = id, spam = true };
        }

        // The instance is looked up only after the spam check, so a spam-flagged submission is
        // stored and answered before the form is resolved.
        var inst = await GetInstanceAsync(subscriptionId, formId, ct)
                   ?? throw new FormsException("Form not found.");
        var settings = await _settings.LoadSettingsAsync(ct);

        // ParsedOptions is taken as non-null; a "subject" option overrides Messaging.Subject
        // before tokens are replaced.
        var subjectToken = inst.ParsedOptions!["subject"]?.GetValue<string>();
        var subject = FormTokens.Replace(subjectToken ?? inst.Form.Messaging.Subject, inst, senderIp, userAgent);
        var formBody = inst.Form.Messaging.Body;
        // An empty or whitespace form body falls back to the built-in HTML rendering for this form
        // id.
        if (string.IsNullOrWhiteSpace(formBody))
            formBody = BuiltInForms.RenderFormHtml(inst.Sys.Id);
        var body = FormTokens.Replace(formBody, inst, senderIp, userAgent) ?? string.Empty;

        var message = new MimeMessage();
        message.From.Add(InternetAddress.Parse(inst.Form.Messaging.From));
        foreach (var recipient in BuiltInForms.ResolveRecipients(inst))
            message.To.Add(InternetAddress.Parse(recipient));
        foreach (var replyTo in inst.Form.Messaging.ReplyTo ?? [])
            message.ReplyTo.Add(InternetAddress.Parse(replyTo));
        // When token replacement yields null, the subject becomes "Form submission · " followed by
        // the form name.
        message.Subject = subject ?? $"Form submission · {inst.Form.Sys.Name}";
        message.Body = inst.Form.Messaging.Html
            ? new TextPart(TextFormat.Html) { Text = body }
            : new TextPart(TextFormat.Plain) { Text = body };

        // With DKIM on, the message is prepared for 8-bit transport before sending, so its
        // encoding is settled ahead of signing.
        if (_smtpOptions.EnableDkim)
            message.Prepare(EncodingConstraint.EightBit);

        string? sendError = null;
        bool sent = false;
        try
        {
            // The message-part adjustment runs only when all three hold: message parts enabled,
            // form type "basic" in any case, and a saved permitHtml of true.
            if (inst.Form.Pipe.MessageParts.Enabled && string.Equals(inst.Form.Type, "basic", StringComparison.OrdinalIgnoreCase) && inst.SavedData?["permitHtml"]?.GetValue<bool>() == true)
            {
                _log.LogDebug("Applying FormMessageSanitizer to ADHOC form {Form}", formId);
                FormMessageSanitizer.ApplyMessagePartSettings(message, inst);
            }
            // A ByHttp form skips SMTP dispatch yet still counts as sent.
            if (!inst.Form.Messaging.ByHttp)
                await _smtp.DispatchAsync(message, _smtpOptions.RequireTls, ct);
            sent = true;
        }
        catch (Exception ex) { sendError = ex.Message; _log.LogError(ex, "Failed to send DAF form {Form}", formId); }

        var submissionId = await _catalog.AddSubmissionAsync(subscriptionId, formId, sanitized, userAgent, senderIp, false, ct);
        // On success the message is the configured success text or the built-in fallback; on
        // failure it is the exception message.
        var okMessage = sent ? ResolveSuccessMessage(inst, settings.Scopes.ReCaptcha) : sendError;
        return new { ok = sent, submissionId, message = okMessage, redirectUrl = inst.Form.Messaging.RedirectUrl, spam = probe.Spam };
    }

    /// <summary>
    /// Picks the form's own success text first. Failing that, it returns the fixed thanks text only
    /// when the form is FormType.Enabled, baked-in forms are on and reCAPTCHA is off; otherwise it
    /// returns null.
    /// </summary>
    private static string? ResolveSuccessMessage(FormInstance inst, FormScopeSettings recaptcha)
    {
        return !string.IsNullOrWhiteSpace(inst.Form.Messaging.Success)
            ? inst.Form.Messaging.Success
            : (inst.Form.Sys.Type == FormType.Enabled && recaptcha.UseBakedInForms && !recaptcha.Enabled)
                ? "Thanks! We'll be in touch."
                : null;
    }

    public async Task<FormInstance?> GetInstanceAsync(string subscriptionId, string formId, CancellationToken ct = default)
        => await _catalog.GetInstanceAsync(subscriptionId, formId, ct);

    /// <summary>
    /// Flattens the envelope into the shape the client receives; ReplyTo is never null and becomes
    /// an empty array when the form has none.
    /// </summary>
    private object ToRenderable(FormEnvelope form)
        => new
        {
            id = form.Sys.Id,
            notes = form.Sys.Notes,
            name = form.Sys.Name,
            version = form.Sys.Version,
            type = form.Type,
            isEnabled = form.Sys.IsEnabled,
            format = form.Sys.Format,
            uiOptions = form.UiOptions,
            pipe = form.Pipe,
            messaging = form.Messaging,
            webActions = form.WebActions,
            ReplyTo = form.Messaging.ReplyTo ?? Array.Empty<string>(),
        };
}
