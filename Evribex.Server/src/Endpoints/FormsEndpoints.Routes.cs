/*
 * Registers the HTTP routes for forms and checks in three groups: owner-facing webmail APIs, admin
 * APIs for policy and oversight, and token-addressed public pages and APIs for respondents. Each
 * handler first authenticates the caller or resolves a secret token. It then reads the collections
 * exposed by FormsService (AllForms, AllChecks, AllSubmissions) or hands writes to its async
 * methods. Admin handlers narrow data to the caller's tenant unless the caller is a server admin.
 * Public HTML is built by Layout and sent through Html, which adds a content security policy
 * header. The form itself travels to the browser as an embedded JSON block read by a shared page
 * script.
 */
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Localization;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static class FormsEndpoints
{
    /// <summary>
    /// Both script paths carry a version query string, so changing the number gives browsers a new
    /// URL. PageScript is only emitted on pages that carry form data, while ThemeScript goes into
    /// every page Layout builds.
    /// </summary>
    private const string PageScript = "/shared/forms-page.js?v=4";
    private const string ThemeScript = "/shared/public-theme.js?v=3";

    // ---- webmail + admin APIs under /api/mail/forms + /api/admin/forms
    public static void MapFormsEndpoints(this IEndpointRouteBuilder app)
    {
        // The three groups use disjoint path prefixes, so the order of these calls does not change
        // routing.
        MapWebmail(app);
        MapAdmin(app);
        MapPublic(app);   // /forms/{token} + /api/public/forms/*
    }

    private static void MapWebmail(IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("/api/mail/forms");

        // Lists the caller's forms, recent checks and submissions. Starter forms are seeded before
        // the overview is built, so a mailbox that has none sees them in the same response.
        api.MapGet("", async (string? lang, HttpContext http, IMailStore store,
                              WebAuthnAndStepUpService auth, FormsService forms, CancellationToken ct) =>
        {
            // The helper returns the principal plus a second value that these routes ignore. A
            // null principal gets 401 before any form data is read.
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null)
            {
                return Results.Unauthorized();
            }

            // A lang query value wins over the Accept-Language header; Lang describes the full
            // fallback chain.
            var ui = Lang(http, lang);

            // Lagging starter presets for pre-existing mailboxes.
            await forms.EnsureStarterFormsForUserAsync(user, ui, ct);

            // The base URL is resolved per request because every link in the returned overview is
            // built from it.
            var baseUrl = await BaseUrlAsync(http, ct);

            return Results.Ok(BuildOverview(user, forms, baseUrl, ui));
        });

        // Creating passes null as the form id to SaveFormAsync, where the PUT route below passes
        // the path id. A null form in the result tuple means failure, described by the
        // accompanying code and message.
        api.MapPost("", async (FormUpsertDto req, string? lang, HttpContext http, IMailStore store,
                               WebAuthnAndStepUpService auth, FormsService forms, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null)
            {
                return Results.Unauthorized();
            }

            var ui = Lang(http, lang);
            var (form, code, message) = await forms.SaveFormAsync(user, null, req, ui, ct);
            if (form is null)
            {
                return Results.BadRequest(new { error = code!, message = message! });
            }

            var baseUrl = await BaseUrlAsync(http, ct);
            return Results.Ok(new { success = true, form = FormJson(form, forms, baseUrl) });
        });

        // Updates a form through the same service call as creation. A NOT_FOUND code maps to 404;
        // every other failure code maps to 400.
        api.MapPut("/{id}", async (string id, FormUpsertDto req, string? lang, HttpContext http,
                                   IMailStore store, WebAuthnAndStepUpService auth, FormsService forms,
                                   CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null)
            {
                return Results.Unauthorized();
            }

            var ui = Lang(http, lang);
            var (form, code, message) = await forms.SaveFormAsync(user, id, req, ui, ct);
            if (form is null)
            {
                return code == "NOT_FOUND"
                    ? Results.NotFound(new { error = code!, message = message! })
                    : Results.BadRequest(new { error = code!, message = message! });
            }

            var baseUrl = await BaseUrlAsync(http, ct);
            return Results.Ok(new { success = true, form = FormJson(form, forms, baseUrl) });
        });

        // The caller and id go to the service together. A false result becomes 404 without telling
        // the client why the delete did not happen.
        api.MapDelete("/{id}", async (string id, HttpContext http, IMailStore store,
                                      WebAuthnAndStepUpService auth, FormsService forms, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null)
            {
                return Results.Unauthorized();
            }

            var ok = await forms.DeleteFormAsync(user, id, ct);
            return ok ? Results.Ok(new { success = true }) : Results.NotFound();
        });

        // Sends a check for form id to one recipient. The base URL is passed so the service can
        // build the respondent link, which comes back alongside the dispatch record.
        api.MapPost("/{id}/checks", async (string id, FormDispatchCheckDto req, string? lang, HttpContext http,
                                           IMailStore store, WebAuthnAndStepUpService auth, FormsService forms,
                                           CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null)
            {
                return Results.Unauthorized();
            }

            var ui = Lang(http, lang);
            var baseUrl = await BaseUrlAsync(http, ct);
            var (check, link, code, message) = await forms.DispatchCheckAsync(user, id, req, baseUrl, ui, ct);
            if (check is null)
            {
                return Results.BadRequest(new { error = code!, message = message! });
            }

            // Only this reduced set of dispatch fields is returned; the recipient reaches the form
            // through the link value.
            return Results.Ok(new
            {
                success = true,
                check = new
                {
                    check.Id,
                    check.FormId,
                    check.RecipientEmail,
                    check.RecipientName,
                    check.Status,
                    check.SentAtUtc,
                    link
                }
            });
        });

        // Exports all responses of one form owned by the caller as a semicolon-separated CSV
        // download.
        api.MapGet("/{id}/export.csv", async (string id, HttpContext http, IMailStore store,
                                              WebAuthnAndStepUpService auth, FormsService forms, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null)
            {
                return Results.Unauthorized();
            }

            // Matching on both id and OwnerId means another user's form id gets the same 404 as a
            // missing id.
            var form = forms.AllForms.FirstOrDefault(f => f.Id == id && f.OwnerId == user.Id);
            if (form is null)
            {
                return Results.NotFound();
            }

            // Newest submission first, with no cap, unlike the lists in the overview.
            var subs = forms.AllSubmissions.Where(s => s.FormId == form.Id)
                .OrderByDescending(s => s.SubmittedAtUtc)
                .ToList();

            var sb = new System.Text.StringBuilder();
            // UTF-8 BOM so Excel reads umlauts correctly.
            sb.Append('\uFEFF');
            // Six fixed columns come first, then one per form field in the form's current field
            // order, so a form with three fields yields nine columns. Labels pass through CsvCell
            // like every data cell.
            var header = new List<string> { "SubmissionId", "SubmittedAtUtc", "RespondentName", "RespondentEmail", "Signed", "CanonicalSha256" };
            header.AddRange(form.Fields.Select(f => f.Label));
            sb.AppendLine(string.Join(';', header.Select(CsvCell)));
            foreach (var s in subs)
            {
                // Cell order must match the header: the six fixed values first, then answers in
                // the same field order as the label columns.
                var cells = new List<string>
                {
                    s.Id,
                    s.SubmittedAtUtc.ToString("yyyy-MM-dd HH:mm:ss 'UTC'"),
                    s.RespondentName,
                    s.RespondentEmail,
                    string.IsNullOrEmpty(s.SignatureDataUrl) ? "No" : "Yes",
                    s.CanonicalSha256Hex
                };
                // Answers are looked up by field id, so a renamed label keeps its data. A field
                // added after a submission was made shows an empty cell for that row.
                foreach (var f in form.Fields)
                {
                    // TryGetValue leaves v null when the submission has no answer for this field;
                    // the next line turns that into an empty cell.
                    s.Answers.TryGetValue(f.Id, out var v);
                    cells.Add(v ?? string.Empty);
                }

                sb.AppendLine(string.Join(';', cells.Select(CsvCell)));
            }

            // The BOM appended at the start is encoded here as the first bytes of the file.
            var bytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
            // The download name embeds the form id, so exports of different forms do not collide.
            return Results.File(bytes, "text/csv; charset=utf-8", $"forms-{form.Id}-responses.csv");
        });

        // Receipt for one submission of a form the caller owns.
        api.MapGet("/{id}/submissions/{subId}/receipt.pdf",
            async (string id, string subId, string? lang, HttpContext http, IMailStore store,
                   WebAuthnAndStepUpService auth, FormsService forms, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null)
            {
                return Results.Unauthorized();
            }

            var form = forms.AllForms.FirstOrDefault(f => f.Id == id && f.OwnerId == user.Id);
            // The submission must match subId, belong to the path form id and have the caller as
            // owner, so a submission id cannot be paired with a different form.
            var sub = forms.AllSubmissions.FirstOrDefault(s => s.Id == subId && s.FormId == id && s.OwnerId == user.Id);
            if (form is null || sub is null)
            {
                return Results.NotFound();
            }

            // Lang is evaluated again for the file name. Both calls read the same query value and
            // header, so the PDF and its name use one language.
            var pdf = forms.GenerateReceiptPdf(form, sub, Lang(http, lang));
            return Results.File(pdf, "application/pdf", FormsService.ReceiptFileName(Lang(http, lang), sub.Id));
        });
    }

    /// <summary>
    /// Each admin route starts with RequireAdminAsync at a named role. Server-admin-only routes
    /// pass AdminRole.ServerAdmin; the rest pass AdminRole.TenantAdmin.
    /// </summary>
    private static void MapAdmin(IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("/api/admin/forms");

        // Returns the global policy, the domain and account overrides visible to the caller, and
        // usage statistics.
        api.MapGet("/settings", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
                                       FormsService forms, CancellationToken ct) =>
        {
            // When RequireAdminAsync supplies an early result, it is returned unchanged. The
            // handler continues only with no early result and a non-null principal.
            var (admin, early) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (early is not null || admin is null)
            {
                return early!;
            }

            var settings = forms.Settings;

            // Keys compare case-insensitively, so overrides whose keys differ only in case end up
            // as one entry, holding the last one read.
            var domainOverrides = new Dictionary<string, FormsPolicyOverride>(StringComparer.OrdinalIgnoreCase);
            // Each override key is checked against the store in turn, costing one lookup per
            // override for tenant admins. Server admins pass InTenantAsync without any lookup.
            foreach (var (key, value) in settings.Domains)
            {
                if (await InTenantAsync(admin, "domain", key, store, ct))
                {
                    domainOverrides[key] = value;
                }
            }

            var accountOverrides = new Dictionary<string, FormsPolicyOverride>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, value) in settings.Accounts)
            {
                if (await InTenantAsync(admin, "account", key, store, ct))
                {
                    accountOverrides[key] = value;
                }
            }

            IReadOnlyCollection<FormDefinition> allForms = forms.AllForms;
            IReadOnlyCollection<FormCheckDispatch> allChecks = forms.AllChecks;
            IReadOnlyCollection<FormSubmission> allSubs = forms.AllSubmissions;

            // Tenant admins only see statistics for owners whose principal still exists and
            // carries their TenantId. Owners with no principal are dropped here.
            if (admin.Role != AdminRole.ServerAdmin)
            {
                var allowedOwners = new HashSet<Guid>();
                // seenOwners ensures each owner id is looked up once, even though it appears
                // across forms, checks and submissions. allowedOwners keeps only the ids that
                // passed.
                var seenOwners = new HashSet<Guid>();
                var ownerIds = allForms.Select(f => f.OwnerId)
                    .Concat(allChecks.Select(c => c.OwnerId))
                    .Concat(allSubs.Select(s => s.OwnerId));
                foreach (var ownerId in ownerIds)
                {
                    if (!seenOwners.Add(ownerId))
                    {
                        continue;
                    }

                    // One store lookup per distinct owner id; the tenant test is plain TenantId
                    // equality with the admin.
                    var p = await store.GetPrincipalByIdAsync(ownerId, ct);
                    if (p is not null && p.TenantId == admin.TenantId)
                    {
                        allowedOwners.Add(ownerId);
                    }
                }

                // Materialised with ToList so the Count calls in the response do not rerun the
                // filter.
                allForms = allForms.Where(f => allowedOwners.Contains(f.OwnerId)).ToList();
                allChecks = allChecks.Where(c => allowedOwners.Contains(c.OwnerId)).ToList();
                allSubs = allSubs.Where(s => allowedOwners.Contains(s.OwnerId)).ToList();
            }

            // global and effectiveDefaults carry the same object. activeForms counts forms that
            // are enabled themselves and whose owner's effective policy is enabled too.
            return Results.Ok(new
            {
                global = settings.Global,
                effectiveDefaults = settings.Global,
                domainOverrides,
                accountOverrides,
                isServerAdmin = admin.Role == AdminRole.ServerAdmin,
                stats = new
                {
                    forms = allForms.Count,
                    activeForms = allForms.Count(f => f.Enabled && forms.EffectiveFor(f.OwnerEmail).Enabled),
                    dispatches = allChecks.Count,
                    opened = allChecks.Count(c => c.Status == "opened"),
                    completed = allChecks.Count(c => c.Status == "completed"),
                    submissions = allSubs.Count
                }
            });
        });

        // Replacing the global policy requires a server admin. The policy returned by
        // SavePolicyAsync is echoed in both response fields.
        api.MapPut("/settings", async (FormsPolicy req, HttpContext http, IMailStore store,
                                       WebAuthnAndStepUpService auth, FormsService forms, CancellationToken ct) =>
        {
            var (admin, early) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (early is not null || admin is null)
            {
                return early!;
            }

            var saved = await forms.SavePolicyAsync(req, ct);
            return Results.Ok(new { success = true, global = saved, effectiveDefaults = saved });
        });

        // Equivalent to PUT /settings.
        api.MapPut("/settings/global", async (FormsPolicy req, HttpContext http, IMailStore store,
                                              WebAuthnAndStepUpService auth, FormsService forms, CancellationToken ct) =>
        {
            var (admin, early) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (early is not null || admin is null)
            {
                return early!;
            }

            var saved = await forms.SavePolicyAsync(req, ct);
            return Results.Ok(new { success = true, global = saved, effectiveDefaults = saved });
        });

        // Sets or replaces a per-domain or per-account override. A null body is passed through to
        // SetOverrideAsync unchanged.
        api.MapPut("/settings/{scope}/{key}",
            async (string scope, string key, FormsPolicyOverride? req, HttpContext http, IMailStore store,
                   WebAuthnAndStepUpService auth, FormsService forms, CancellationToken ct) =>
        {
            var (admin, early) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (early is not null || admin is null)
            {
                return early!;
            }

            // Scope is matched case-insensitively. The key is URL-decoded, trimmed and lowercased,
            // so "%20Sales" becomes "sales".
            var sc = scope.ToLowerInvariant();
            var k = Uri.UnescapeDataString(key).Trim().ToLowerInvariant();
            if (sc != "domain" && sc != "account")
            {
                return Results.BadRequest(new { error = "INVALID_SCOPE", message = "Scope must be domain or account." });
            }

            // Unknown keys are rejected with a clear message.
            bool exists;
            // Existence is tested before tenancy. An unknown key gives 400 UNKNOWN_KEY even for a
            // tenant admin; only a known key in another tenant gives 403.
            if (sc == "domain")
            {
                // Domains are looked up by name, accounts by address; the lowercased key is used
                // for both lookups.
                var d = await store.GetDomainByNameAsync(k, ct);
                exists = d is not null;
            }
            else
            {
                var p = await store.GetPrincipalByAddressAsync(k, ct);
                exists = p is not null;
            }

            if (!exists)
            {
                return Results.BadRequest(new { error = "UNKNOWN_KEY",
                    message = sc == "domain" ? $"Domain {k} not found." : $"Mailbox {k} not found." });
            }

            // Guard: the target must be in the admin's tenant.
            if (!await InTenantAsync(admin, sc, k, store, ct))
            {
                return Results.Json(new { error = "FORBIDDEN", message = "Outside your tenant." }, statusCode: StatusCodes.Status403Forbidden);
            }

            await forms.SetOverrideAsync(sc, k, req, ct);
            return Results.Ok(new { success = true });
        });

        // Removes an override by passing null to SetOverrideAsync.
        api.MapDelete("/settings/{scope}/{key}",
            async (string scope, string key, HttpContext http, IMailStore store,
                   WebAuthnAndStepUpService auth, FormsService forms, CancellationToken ct) =>
        {
            var (admin, early) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (early is not null || admin is null)
            {
                return early!;
            }

            var sc = scope.ToLowerInvariant();
            var k = Uri.UnescapeDataString(key).Trim().ToLowerInvariant();
            if (sc != "domain" && sc != "account")
            {
                return Results.BadRequest(new { error = "INVALID_SCOPE", message = "Scope must be domain or account." });
            }

            // This route has no existence check. For a tenant admin an unknown key fails
            // InTenantAsync and returns 403; a server admin goes straight to the removal.
            if (!await InTenantAsync(admin, sc, k, store, ct))
            {
                return Results.Json(new { error = "FORBIDDEN", message = "Outside your tenant." }, statusCode: StatusCodes.Status403Forbidden);
            }

            await forms.SetOverrideAsync(sc, k, null, ct);
            return Results.Ok(new { success = true });
        });

        // Returns the policy that applies to one domain or account once overrides are taken into
        // account.
        api.MapGet("/effective", async (string scope, string key, HttpContext http, IMailStore store,
                                        WebAuthnAndStepUpService auth, FormsService forms, CancellationToken ct) =>
        {
            var (admin, early) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (early is not null || admin is null)
            {
                return early!;
            }

            // The key is trimmed and lowercased here but not URL-decoded as in the PUT and DELETE
            // routes.
            var k = (key ?? string.Empty).Trim().ToLowerInvariant();
            // Any scope other than exactly "domain", including "Domain", is treated as an account
            // address.
            var sc = scope == "domain" ? "domain" : "account";
            if (!await InTenantAsync(admin, sc, k, store, ct))
            {
                return Results.Json(new { error = "FORBIDDEN", message = "Outside your tenant." }, statusCode: StatusCodes.Status403Forbidden);
            }

            // Domains go to EffectiveForDomain, accounts to EffectiveFor, each with the normalised
            // key.
            return Results.Ok(sc == "domain" ? forms.EffectiveForDomain(k) : forms.EffectiveFor(k));
        });

        // Cross-user listing of forms, checks and submissions for the admin console.
        api.MapGet("/overview", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
                                       FormsService forms, CancellationToken ct) =>
        {
            var (admin, early) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (early is not null || admin is null)
            {
                return early!;
            }

            var baseUrl = await BaseUrlAsync(http, ct);

            // Each list is sorted newest first before filtering, so the later Take(300) keeps the
            // most recent entries.
            var allForms = forms.AllForms.OrderByDescending(f => f.UpdatedAtUtc).ToList();
            var allChecks = forms.AllChecks.OrderByDescending(c => c.SentAtUtc).ToList();
            var allSubs = forms.AllSubmissions.OrderByDescending(s => s.SubmittedAtUtc).ToList();

            // Visible owners are derived only from form owners. A check or submission whose owner
            // has no form in the list is not shown.
            var allowedOwners = new HashSet<Guid>();
            var ownerMap = new Dictionary<Guid, (string Name, string Display)>();
            // ownerMap doubles as the seen-set. An owner that failed the tenant test is never
            // recorded, so it is looked up again for each of its forms.
            foreach (var f in allForms)
            {
                if (ownerMap.ContainsKey(f.OwnerId))
                {
                    continue;
                }

                var p = await store.GetPrincipalByIdAsync(f.OwnerId, ct);
                if (p is not null &&
                    (admin.Role == AdminRole.ServerAdmin || p.TenantId == admin.TenantId))
                {
                    allowedOwners.Add(f.OwnerId);
                    // Display falls back to the principal's Name when DisplayName is blank.
                    ownerMap[f.OwnerId] = (p.Name,
                        string.IsNullOrWhiteSpace(p.DisplayName) ? p.Name : p.DisplayName);
                }
                else if (p is null && admin.Role == AdminRole.ServerAdmin)
                {
                    // A server admin still sees forms whose owner principal no longer exists,
                    // labelled with the email and display name stored on the form.
                    allowedOwners.Add(f.OwnerId);
                    ownerMap[f.OwnerId] = (f.OwnerEmail, string.IsNullOrWhiteSpace(f.OwnerDisplayName)
                        ? f.OwnerEmail : f.OwnerDisplayName);
                }
            }

            var myForms = allForms.Where(f => allowedOwners.Contains(f.OwnerId)).ToList();
            // Ordinal lookup by form id for the row builders below. ToDictionary throws if two
            // forms share an id.
            var formById = myForms.ToDictionary(f => f.Id, StringComparer.Ordinal);
            // Checks and submissions are capped at 300 each after tenant filtering, so the
            // dispatches, opened, completed and submissions totals never exceed 300.
            var myChecks = allChecks.Where(c => allowedOwners.Contains(c.OwnerId)).Take(300).ToList();
            var mySubs = allSubs.Where(s => allowedOwners.Contains(s.OwnerId)).Take(300).ToList();

            // Per-form counts scan the full allChecks and allSubs lists rather than the capped
            // ones, so they can exceed what the checks and submissions arrays hold. policyEnabled
            // needs the owner's policy enabled plus AllowPublicSurveys for surveys, or
            // AllowExternalChecks for any other kind.
            var formRows = myForms.Select(f => new
            {
                id = f.Id,
                ownerEmail = f.OwnerEmail,
                ownerDisplayName = f.OwnerDisplayName,
                title = f.Title,
                kind = f.Kind,
                enabled = f.Enabled,
                policyEnabled = forms.EffectiveFor(f.OwnerEmail).Enabled && (f.Kind == "survey"
                    ? forms.EffectiveFor(f.OwnerEmail).AllowPublicSurveys
                    : forms.EffectiveFor(f.OwnerEmail).AllowExternalChecks),
                fieldCount = f.Fields.Count,
                hasSignature = f.Fields.Any(x => x.Type == "signature"),
                hasUpload = f.Fields.Any(x => x.Type == "filePhoto"),
                hasIban = f.Fields.Any(x => x.Type == "iban"),
                dispatches = allChecks.Count(c => c.FormId == f.Id),
                completedChecks = allChecks.Count(c => c.FormId == f.Id && c.Status == "completed"),
                submissions = allSubs.Count(s => s.FormId == f.Id),
                createdAtUtc = f.CreatedAtUtc,
                updatedAtUtc = f.UpdatedAtUtc,
                baseLink = baseUrl.TrimEnd('/') + "/forms/" + f.SecretToken
            }).ToList();

            // Rows still render for a check whose form is gone: the title shows "-" and kind
            // defaults to "check".
            var checkRows = myChecks.Select(c =>
            {
                formById.TryGetValue(c.FormId, out var fo);
                // ownerMap values are value tuples, so a missed lookup leaves ow as the default
                // tuple with null members. The ?? chains then fall through to the form's stored
                // values, then to "-".
                ownerMap.TryGetValue(c.OwnerId, out var ow);
                return new
                {
                    id = c.Id,
                    formId = c.FormId,
                    formTitle = fo?.Title ?? "-",
                    kind = fo?.Kind ?? "check",
                    ownerEmail = ow.Name ?? fo?.OwnerEmail ?? "-",
                    ownerDisplayName = ow.Display ?? fo?.OwnerDisplayName ?? "-",
                    recipientEmail = c.RecipientEmail,
                    recipientName = c.RecipientName,
                    customNote = c.CustomNote,
                    status = c.Status,
                    sentAtUtc = c.SentAtUtc,
                    openedAtUtc = c.OpenedAtUtc,
                    completedAtUtc = c.CompletedAtUtc,
                    submissionId = c.SubmissionId,
                    link = baseUrl.TrimEnd('/') + "/forms/" + c.SecretToken
                };
            }).ToList();

            // receiptUrl points to the admin receipt route defined below, with the submission id
            // escaped.
            var subRows = mySubs.Select(s =>
            {
                formById.TryGetValue(s.FormId, out var fo);
                ownerMap.TryGetValue(s.OwnerId, out var ow);
                return new
                {
                    id = s.Id,
                    formId = s.FormId,
                    formTitle = fo?.Title ?? "-",
                    ownerEmail = ow.Name ?? fo?.OwnerEmail ?? "-",
                    ownerDisplayName = ow.Display ?? fo?.OwnerDisplayName ?? "-",
                    respondentName = s.RespondentName,
                    respondentEmail = s.RespondentEmail,
                    submittedAtUtc = s.SubmittedAtUtc,
                    clientIp = s.ClientIp,
                    signed = !string.IsNullOrEmpty(s.SignatureDataUrl),
                    signaturePrintedName = s.SignaturePrintedName,
                    uploadedFileCount = s.UploadedFiles.Count,
                    canonicalSha256Hex = s.CanonicalSha256Hex,
                    receiptUrl = "/api/admin/forms/submissions/" + Uri.EscapeDataString(s.Id) + "/receipt.pdf"
                };
            }).ToList();

            // activeForms reuses the computed rows, counting those both enabled and allowed by
            // policy.
            return Results.Ok(new
            {
                totals = new
                {
                    forms = myForms.Count,
                    activeForms = formRows.Count(x => x.enabled && x.policyEnabled),
                    dispatches = myChecks.Count,
                    opened = myChecks.Count(c => c.Status == "opened"),
                    completed = myChecks.Count(c => c.Status == "completed"),
                    submissions = mySubs.Count
                },
                forms = formRows,
                checks = checkRows,
                submissions = subRows
            });
        });

        // Enables or disables any form by id after a tenant check on its owner. A missing body or
        // an omitted Enabled passes null to the service.
        api.MapPost("/items/{id}/toggle", async (string id, AdminFormToggleDto? req, HttpContext http,
                                                  IMailStore store, WebAuthnAndStepUpService auth,
                                                  FormsService forms, CancellationToken ct) =>
        {
            var (admin, early) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (early is not null || admin is null)
            {
                return early!;
            }

            var form = forms.AllForms.FirstOrDefault(f => f.Id == id);
            if (form is null)
            {
                return Results.NotFound();
            }

            // Tenancy is decided by using the owner's email as an account key. If that address no
            // longer resolves to a principal, a tenant admin gets 403.
            if (!await InTenantAsync(admin, "account", form.OwnerEmail, store, ct))
            {
                return Results.Json(new { error = "FORBIDDEN", message = "Outside your tenant." }, statusCode: StatusCodes.Status403Forbidden);
            }

            // A null result from the service is also reported as 404.
            var next = await forms.AdminToggleFormAsync(id, req?.Enabled, ct);
            return next is null
                ? Results.NotFound()
                : Results.Ok(new { success = true, id = next.Id, enabled = next.Enabled });
        });

        // Uses the same lookup and tenant test as toggle, then deletes through the service.
        api.MapDelete("/items/{id}", async (string id, HttpContext http, IMailStore store,
                                            WebAuthnAndStepUpService auth, FormsService forms, CancellationToken ct) =>
        {
            var (admin, early) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (early is not null || admin is null)
            {
                return early!;
            }

            var form = forms.AllForms.FirstOrDefault(f => f.Id == id);
            if (form is null)
            {
                return Results.NotFound();
            }

            if (!await InTenantAsync(admin, "account", form.OwnerEmail, store, ct))
            {
                return Results.Json(new { error = "FORBIDDEN", message = "Outside your tenant." }, statusCode: StatusCodes.Status403Forbidden);
            }

            var ok = await forms.AdminDeleteFormAsync(id, ct);
            return ok ? Results.Ok(new { success = true }) : Results.NotFound();
        });

        // Admin receipt looked up by submission id alone. The form is found from the submission,
        // and tenancy is checked through that form's owner email.
        api.MapGet("/submissions/{subId}/receipt.pdf", async (string subId, string? lang, HttpContext http,
                                                              IMailStore store, WebAuthnAndStepUpService auth,
                                                              FormsService forms, CancellationToken ct) =>
        {
            var (admin, early) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (early is not null || admin is null)
            {
                return early!;
            }

            // The submission is looked up across all owners; access is decided only by the tenant
            // test further down.
            var sub = forms.AllSubmissions.FirstOrDefault(s => s.Id == subId);
            if (sub is null)
            {
                return Results.NotFound();
            }

            var form = forms.AllForms.FirstOrDefault(f => f.Id == sub.FormId);
            if (form is null)
            {
                return Results.NotFound();
            }

            if (!await InTenantAsync(admin, "account", form.OwnerEmail, store, ct))
            {
                return Results.Json(new { error = "FORBIDDEN", message = "Outside your tenant." }, statusCode: StatusCodes.Status403Forbidden);
            }

            var pdf = forms.GenerateReceiptPdf(form, sub, Lang(http, lang));
            return Results.File(pdf, "application/pdf", FormsService.ReceiptFileName(Lang(http, lang), sub.Id));
        });
    }

    /// <summary>
    /// Decides whether a domain or account key lies in the admin's tenant. Server admins always
    /// pass without any store lookup. Any scope other than "domain" is treated as an account
    /// address. A key that resolves to nothing returns false, so unknown keys and keys from other
    /// tenants look the same to callers.
    /// </summary>
    private static async Task<bool> InTenantAsync(Principal admin, string scope, string key,
                                                  IMailStore store, CancellationToken ct)
    {
        if (admin.Role == AdminRole.ServerAdmin)
        {
            return true;
        }

        if (scope == "domain")
        {
            var d = await store.GetDomainByNameAsync(key, ct);
            return d is not null && d.TenantId == admin.TenantId;
        }
        else
        {
            var p = await store.GetPrincipalByAddressAsync(key, ct);
            return p is not null && p.TenantId == admin.TenantId;
        }
    }

    // ---- public /forms/{token} + /api/public/forms/*
    private static void MapPublic(IEndpointRouteBuilder app)
    {
        // Addressing is token-only.
        app.MapGet("/forms/{token}", (string token, string? lang, HttpContext http, FormsService forms) =>
        {
            // The page is served with status 200 whether or not the token resolves, so the status
            // code is the same for valid and invalid links.
            var ui = Lang(http, lang);
            // These headers keep the token-bearing URL out of the Referer sent from the page, out
            // of caches and out of search indexes.
            http.Response.Headers["Referrer-Policy"] = "no-referrer";
            http.Response.Headers["Cache-Control"] = "no-store";
            http.Response.Headers["X-Robots-Tag"] = "noindex, nofollow";
            // Resolves the token to a form and possibly a check dispatch; both may be null.
            var (form, check) = forms.ResolveBySecretToken(token);
            // With no form there is no owner, so the global Policy supplies the branding for the
            // not-found page.
            var pol = form is null ? forms.Policy : forms.EffectiveFor(form.OwnerEmail);

            // A disabled form and a disabled owner policy render the same not-found page as an
            // unknown token.
            if (form is null || !form.Enabled || !pol.Enabled)
            {
                return Html(RenderNotFoundPage(ui, pol), StatusCodes.Status200OK);
            }

            return Html(RenderPublicFormPage(ui, token, form, check, pol), StatusCodes.Status200OK);
        });

        var api = app.MapGroup("/api/public/forms");

        // Open beacon (no complete).
        api.MapPost("/{token}/open", async (string token, FormsService forms, CancellationToken ct) =>
        {
            // The beacon answers success whatever the token; MarkCheckOpenedAsync alone decides
            // whether anything is recorded.
            await forms.MarkCheckOpenedAsync(token, ct);
            return Results.Ok(new { success = true });
        }).DisableAntiforgery();

        // Multipart upload.
        api.MapPost("/{token}/upload", async (string token, string? fieldId, string? lang, HttpContext http,
                                              FormsService forms, CancellationToken ct) =>
        {
            // DisableAntiforgery on these public POST routes lets them accept requests without an
            // antiforgery token. The rate-limit bucket is per client IP and is checked before the
            // token is resolved, so requests with bad tokens use it up too: 40 uploads per 10
            // minutes.
            var ip = ClientIp(http);
            if (!forms.RateOk("upload:" + ip, maxRequests: 40, window: TimeSpan.FromMinutes(10)))
            {
                return Results.Json(new { error = "RATE_LIMIT", message = "Too many uploads." },
                    statusCode: StatusCodes.Status429TooManyRequests);
            }

            // Only the form part of the resolution is needed here; the check is discarded.
            var (form, _) = forms.ResolveBySecretToken(token);
            // An ExpiresAtUtc in the past makes the form count as inactive for uploads.
            if (form is null || !form.Enabled || (form.ExpiresAtUtc.HasValue && form.ExpiresAtUtc.Value < DateTimeOffset.UtcNow))
            {
                return Results.NotFound(new { error = "NOT_FOUND", message = "Form is not active." });
            }

            // Uploads need both the owner's effective policy enabled and AllowFileUploads set.
            var pol = forms.EffectiveFor(form.OwnerEmail);
            if (!pol.Enabled || !pol.AllowFileUploads)
            {
                return Results.BadRequest(new { error = "UPLOADS_DISABLED", message = "File uploads are disabled." });
            }

            // Cap the multipart body to the form's limit plus overhead, only while still writable.
            var sizeFeature = http.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
            if (sizeFeature is { IsReadOnly: false })
            {
                // Example: MaxUploadFileMb 10 gives 10 MiB plus 512 KiB, 11010048 bytes. Values
                // are clamped to 1..50 first, so 0 gives 1572864. The limit must be set before
                // ReadFormAsync reads the body, because the feature becomes read-only once reading
                // starts.
                sizeFeature.MaxRequestBodySize = ((long)Math.Clamp(pol.MaxUploadFileMb, 1, 50) * 1024L * 1024L) + (512L * 1024L);
            }

            // HasFormContentType also accepts url-encoded bodies; those carry no files and end at
            // NO_FILE.
            if (!http.Request.HasFormContentType)
            {
                return Results.BadRequest(new { error = "INVALID_FORM", message = "Multipart form data expected." });
            }

            var form2 = await http.Request.ReadFormAsync(ct);
            // Only the first file part is used; any further files in the request are ignored.
            var file = form2.Files.FirstOrDefault();
            if (file is null)
            {
                return Results.BadRequest(new { error = "NO_FILE", message = "No file attached." });
            }

            var ui = Lang(http, lang);
            // The stream is disposed when the handler returns, so the service must finish reading
            // it within the awaited call.
            await using var stream = file.OpenReadStream();
            // A missing fieldId is passed as an empty string, leaving the field check to the
            // service.
            var (meta, code, message) = await forms.SavePublicUploadAsync(
                token, fieldId ?? string.Empty, file.FileName, file.ContentType, stream, ui, ct);

            // A null meta means the service rejected the upload; its code and message are returned
            // as a 400.
            if (meta is null)
            {
                return Results.BadRequest(new { error = code!, message = message! });
            }

            return Results.Ok(new
            {
                uploadId = meta.UploadId,
                fieldId = meta.FieldId,
                fileName = meta.FileName,
                sizeBytes = meta.SizeBytes,
                sha256Hex = meta.Sha256Hex
            });
        }).DisableAntiforgery();

        // Submit (JSON).
        api.MapPost("/{token}/submit", async (string token, FormPublicSubmitDto req, string? lang,
                                               HttpContext http, FormsService forms, CancellationToken ct) =>
        {
            // Separate bucket from uploads: 30 submissions per 10 minutes per IP.
            var ip = ClientIp(http);
            if (!forms.RateOk("submit:" + ip, maxRequests: 30, window: TimeSpan.FromMinutes(10)))
            {
                return Results.Json(new { error = "RATE_LIMIT", message = "Too many submissions." },
                    statusCode: StatusCodes.Status429TooManyRequests);
            }

            var ui = Lang(http, lang);
            var baseUrl = await BaseUrlAsync(http, ct);
            // IP and user agent go to the service with the answers. clientIp later appears in the
            // owner and admin listings.
            var ua = http.Request.Headers.UserAgent.ToString();
            var (sub, code, message) = await forms.SubmitPublicAsync(token, req, ip, ua, baseUrl, ui, ct);
            if (sub is null)
            {
                return Results.BadRequest(new { error = code!, message = message! });
            }

            // The receipt URL targets the token-gated route below, with both token and submission
            // id escaped.
            return Results.Ok(new
            {
                success = true,
                submissionId = sub.Id,
                submittedAtUtc = sub.SubmittedAtUtc,
                contentSha256Hex = sub.CanonicalSha256Hex,
                serverHmacHex = sub.ServerHmacHex,
                receiptUrl = "/api/public/forms/" + Uri.EscapeDataString(token) +
                  "/receipt/" + Uri.EscapeDataString(sub.Id) + ".pdf"
            });
        }).DisableAntiforgery();

        // Signed receipt PDF (token-gated).
        api.MapGet("/{token}/receipt/{subId}.pdf", (string token, string subId, string? lang, HttpContext http,
                                                    FormsService forms) =>
        {
            // Access needs only the token and a submission id that belongs to that token's form;
            // no login is checked.
            var (form, _) = forms.ResolveBySecretToken(token);
            if (form is null)
            {
                return Results.NotFound();
            }

            // Matching FormId means one form's token cannot fetch another form's receipt.
            var sub = forms.AllSubmissions.FirstOrDefault(s => s.Id == subId && s.FormId == form.Id);
            if (sub is null)
            {
                return Results.NotFound();
            }

            var pdf = forms.GenerateReceiptPdf(form, sub, Lang(http, lang));
            return Results.File(pdf, "application/pdf", FormsService.ReceiptFileName(Lang(http, lang), sub.Id));
        });
    }

    // ---- model / render helpers
    public sealed record AdminFormToggleDto(bool? Enabled = null);

    /// <summary>
    /// Builds the webmail overview for one user. It holds the user's forms by last update, the
    /// latest 100 checks and 200 submissions, the localized preset catalogue and the user's
    /// effective policy.
    /// </summary>
    private static object BuildOverview(Principal user, FormsService forms, string baseUrl, string lang)
    {
        // Forms are filtered by OwnerId only and are not capped.
        var myForms = forms.AllForms.Where(f => f.OwnerId == user.Id).OrderByDescending(f => f.UpdatedAtUtc).ToList();
        var myChecks = forms.AllChecks.Where(c => c.OwnerId == user.Id)
            .OrderByDescending(c => c.SentAtUtc).Take(100).ToList();
        var mySubs = forms.AllSubmissions.Where(s => s.OwnerId == user.Id)
            .OrderByDescending(s => s.SubmittedAtUtc).Take(200).ToList();

        // Built-in starter presets surfaced as localized templates.
        object[] presets =
        [
            new { id = "order_signature", kind = "check",
                title = I18n.T(lang, "server.forms.orderQuoteApprovalWithSignature"),
                description = I18n.T(lang, "server.forms.quoteNumberAcceptanceConfirmationPreferred") },
            new { id = "meter_photo", kind = "check",
                title = I18n.T(lang, "server.forms.meterReadingDamageReportWith"),
                description = I18n.T(lang, "server.forms.contractIdReadingValueDirect") },
            new { id = "sepa_mandate", kind = "check",
                title = I18n.T(lang, "server.forms.sepaDirectDebitMandateIban"),
                description = I18n.T(lang, "server.forms.accountHolderAutomaticIso13616") },
            new { id = "doc_upload", kind = "check",
                title = I18n.T(lang, "server.forms.secureDocumentIdUpload"),
                description = I18n.T(lang, "server.forms.encryptedFilePhotoUploadDirectly") },
            new { id = "nps_survey", kind = "survey",
                title = I18n.T(lang, "server.forms.customerSatisfactionNpsSurvey"),
                description = I18n.T(lang, "server.forms.sharedSurveyLinkNps") },
            new { id = "event_registration", kind = "survey",
                title = I18n.T(lang, "server.forms.eventWorkshopRegistration"),
                description = I18n.T(lang, "server.forms.attendanceModeTopicsOfInterest") }
        ];

        // The effective policy is looked up by the principal's Name and is computed twice, once
        // for the flag and once for the full object.
        return new
        {
            // Effective policy for this user.
            policyEnabled = forms.EffectiveFor(user.Name).Enabled,
            policy = forms.EffectiveFor(user.Name),
            baseUrl,
            presets,
            forms = myForms.Select(f => FormJson(f, forms, baseUrl)).ToList(),
            checks = myChecks.Select(c => new
            {
                id = c.Id,
                formId = c.FormId,
                formTitle = myForms.FirstOrDefault(x => x.Id == c.FormId)?.Title ?? "-",
                recipientEmail = c.RecipientEmail,
                recipientName = c.RecipientName,
                customNote = c.CustomNote,
                status = c.Status,
                sentAtUtc = c.SentAtUtc,
                openedAtUtc = c.OpenedAtUtc,
                completedAtUtc = c.CompletedAtUtc,
                submissionId = c.SubmissionId,
                link = baseUrl.TrimEnd('/') + "/forms/" + c.SecretToken
            }).ToList(),
            submissions = mySubs.Select(s => new
            {
                id = s.Id,
                formId = s.FormId,
                formTitle = myForms.FirstOrDefault(x => x.Id == s.FormId)?.Title ?? "-",
                checkDispatchId = s.CheckDispatchId,
                respondentName = s.RespondentName,
                respondentEmail = s.RespondentEmail,
                submittedAtUtc = s.SubmittedAtUtc,
                clientIp = s.ClientIp,
                answers = s.Answers,
                signed = !string.IsNullOrEmpty(s.SignatureDataUrl),
                signatureDataUrl = s.SignatureDataUrl,
                signaturePrintedName = s.SignaturePrintedName,
                uploadedFiles = s.UploadedFiles.Select(u => new { u.FileName, u.SizeBytes, u.Sha256Hex }).ToList(),
                canonicalSha256Hex = s.CanonicalSha256Hex,
                receiptUrl = $"/api/mail/forms/{Uri.EscapeDataString(s.FormId)}/submissions/{Uri.EscapeDataString(s.Id)}/receipt.pdf"
            }).ToList()
        };
    }

    /// <summary>
    /// Serializes one form for the owner UI. Counts are recomputed from the full collections on
    /// every call, so BuildOverview scans them once per form. active counts the form's checks whose
    /// status is anything but "completed", opened ones included.
    /// </summary>
    private static object FormJson(FormDefinition f, FormsService forms, string baseUrl)
    {
        var subs = forms.AllSubmissions.Count(s => s.FormId == f.Id);
        var checks = forms.AllChecks.Count(c => c.FormId == f.Id);
        var opened = forms.AllChecks.Count(c => c.FormId == f.Id && c.Status != "completed");
        return new
        {
            id = f.Id,
            title = f.Title,
            description = f.Description,
            kind = f.Kind,
            secretToken = f.SecretToken,
            checkLink = baseUrl.TrimEnd('/') + "/forms/" + f.SecretToken,
            enabled = f.Enabled,
            requireName = f.RequireName,
            requireEmail = f.RequireEmail,
            allowMultipleSubmissions = f.AllowMultipleSubmissions,
            deliverPdfToOwner = f.DeliverPdfToOwner,
            sendReceiptToGuest = f.SendReceiptToGuest,
            expiresAtUtc = f.ExpiresAtUtc,
            createdAtUtc = f.CreatedAtUtc,
            updatedAtUtc = f.UpdatedAtUtc,
            submissions = subs,
            dispatches = checks,
            active = opened,
            fields = f.Fields
        };
    }

    /// <summary>
    /// Shared page for unknown, disabled or policy-blocked links. data is null, so Layout adds no
    /// scripts beyond the theme script.
    /// </summary>
    private static string RenderNotFoundPage(string lang, FormsPolicy pol)
    {
        var body = $"<div class=\"card\"><h1>{E(I18n.T(lang, "server.forms.formOrCheckNotAvailable"))}</h1>" +
                   $"<p class=\"muted\">{E(I18n.T(lang, "server.forms.thisLinkHasExpiredHas"))}</p></div>";
        return Layout(lang, I18n.T(lang, "server.forms.formNotFoundTitle"), pol, body, null);
    }

    /// <summary>
    /// The header card is rendered on the server from encoded values. The fields travel in the JSON
    /// data block, and nxFormMount holds only a loading message in this markup.
    /// </summary>
    private static string RenderPublicFormPage(string lang, string token, FormDefinition form,
                                               FormCheckDispatch? check, FormsPolicy pol)
    {
        // Only a check can be complete, so links that resolve without a check always carry
        // complete false.
        var complete = check is not null && check.Status == "completed";
        // Layout serializes this object into the nxFormData block. Prefill values default to empty
        // strings and an empty dictionary, so the JSON never carries null for them.
        var data = new
        {
            token,
            lang,
            complete,
            completedAtUtc = check?.CompletedAtUtc,
            submissionId = check?.SubmissionId,
            maxUploadFileMb = pol.MaxUploadFileMb,
            allowUploads = pol.AllowFileUploads,
            prefillName = check?.RecipientName ?? string.Empty,
            prefillEmail = check?.RecipientEmail ?? string.Empty,
            prefillNote = check?.CustomNote ?? string.Empty,
            prefilledValues = check?.PrefilledValues ?? new Dictionary<string, string>(),
            form = new
            {
                formId = form.Id,
                title = form.Title,
                description = form.Description,
                kind = form.Kind,
                hostDisplayName = form.OwnerDisplayName,
                hostEmail = form.OwnerEmail,
                requireName = form.RequireName,
                requireEmail = form.RequireEmail,
                fields = form.Fields
            }
        };

        // Badge text depends on kind: "check" gets the check text, and any other kind gets the
        // survey text.
        var badge = form.Kind == "check" ? I18n.T(lang, "server.forms.verified11ClientCheck") : I18n.T(lang, "server.forms.sovereignOnlineSurvey100Self");
        // Every dynamic value passes through E. The description paragraph stays in the markup but
        // is hidden when blank, and the note block is left out when the check has no custom note.
        var html = $@"<div class=""card head-card"">
  <div class=""pill"">{Icon("shield-check")} <span id=""nxPreviewBadgeText"">{E(badge)}</span></div>
  <h1 id=""nxPreviewTitle"">{E(form.Title)}</h1>
  <div class=""host"" id=""nxPreviewHost"">{E(I18n.T(lang, "server.forms.providedBy"))}: <strong>{E(form.OwnerDisplayName)}</strong> ({E(form.OwnerEmail)})</div>
  <p class=""desc"" id=""nxPreviewDesc"" style=""{(string.IsNullOrWhiteSpace(form.Description) ? "display:none" : "")}"">{E(form.Description)}</p>
  {(string.IsNullOrWhiteSpace(check?.CustomNote) ? "" : $@"<div class=""note""><strong>{E(I18n.T(lang, "server.forms.personalNote"))}</strong><br>{E(check!.CustomNote)}</div>")}
</div>
<div id=""nxFormMount"" class=""card"" style=""margin-top:14px"">
  <p class=""muted"">{E(I18n.T(lang, "server.forms.loadingForm"))}</p>
</div>";

        // The form title doubles as the page title; Layout encodes it.
        return Layout(lang, form.Title, pol, html, data);
    }

    /// <summary>
    /// Assembles the full page: a head with the theme script and inline styles, a top bar with
    /// branding and language links, the given body and a footer. When data is given, the JSON block
    /// and the i18n and page scripts follow.
    /// </summary>
    private static string Layout(string lang, string title, FormsPolicy pol, string body, object? data)
    {
        var sb = new System.Text.StringBuilder();
        // lang is written into attributes without encoding; every caller in this class passes a
        // value obtained from Lang.
        sb.Append("<!doctype html><html lang=\"").Append(lang).Append("\" data-i18n-lang=\"").Append(lang).Append('"');
        // Right-to-left languages get dir="rtl" on the root element.
        if (UiLanguages.Get(lang).RightToLeft) sb.Append(" dir=\"rtl\"");
        sb.Append("><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        sb.Append("<meta name=\"robots\" content=\"noindex,nofollow\">");
        sb.Append("<title>").Append(E(title)).Append(" · evribex Forms &amp; Checks</title>");
        sb.Append("<script src=\"").Append(ThemeScript).Append("\"></script>");
        sb.Append("<style>\n" +
":root{--bg:#F4F6FA;--card:#FFFFFF;--text:#1F2937;--muted:#6B7280;--line:#D9DEE7;--blue:#2563B0;--nx-logo:#2563B0;--blue-soft:#EEF4FC;--ok:#15803D;--ok-soft:#ECFDF5;--no:#B91C1C;--no-soft:#FDECEC;--sig-bg:#FAFAFC;--on-blue:#FFFFFF;color-scheme:light}\n" +
"@media (prefers-color-scheme:dark){:root:not([data-theme=\"light\"]){--bg:#121212;--card:#1E1E1E;--text:#E5E7EB;--muted:#9CA3AF;--line:#333333;--blue:#69A7F4;--nx-logo:#7FB2F0;--blue-soft:#1B2738;--ok:#34D399;--ok-soft:#064E3B;--no:#F87171;--no-soft:#3A1717;--sig-bg:#161618;--on-blue:#0B1220;color-scheme:dark}}\n" +
":root[data-theme=\"dark\"],html.dark{--bg:#121212;--card:#1E1E1E;--text:#E5E7EB;--muted:#9CA3AF;--line:#333333;--blue:#69A7F4;--nx-logo:#7FB2F0;--blue-soft:#1B2738;--ok:#34D399;--ok-soft:#064E3B;--no:#F87171;--no-soft:#3A1717;--sig-bg:#161618;--on-blue:#0B1220;color-scheme:dark}\n" +
"*{box-sizing:border-box}body{margin:0;background:var(--bg);color:var(--text);font:15px/1.55 \"Segoe UI\",system-ui,-apple-system,Helvetica,Arial,sans-serif;transition:background-color .15s,color .15s}\n" +
"main{max-width:760px;margin:0 auto;padding:22px 16px 56px}a{color:var(--blue)}\n" +
".top{display:flex;align-items:center;justify-content:space-between;gap:12px;margin-bottom:16px;flex-wrap:wrap}.logo{color:var(--text);display:block}\n" +
".brand{font-size:20px;font-weight:700}.langs{display:flex;flex-wrap:wrap;gap:4px 8px;justify-content:flex-end;max-width:520px}.langs a{font-size:12px;color:var(--muted);text-decoration:none}.langs a.on{color:var(--blue);font-weight:700}\n" +
".card{background:var(--card);border:1px solid var(--line);border-radius:14px;padding:22px;box-shadow:0 2px 10px rgba(0,0,0,.03)}\n" +
".head-card{border-top:4px solid var(--blue)}\n" +
".pill{display:inline-flex;align-items:center;gap:6px;font-size:12px;font-weight:600;color:var(--blue);background:var(--blue-soft);padding:4px 10px;border-radius:999px;margin-bottom:8px}\n" +
"h1{font-size:22px;margin:4px 0 6px}h2{font-size:16px;margin:0 0 8px}.host{color:var(--muted);font-size:13.5px}\n" +
".desc{white-space:pre-wrap;margin:10px 0 0;color:var(--text)}.note{padding:11px 14px;border-radius:10px;background:var(--blue-soft);margin-top:12px;font-size:14px}\n" +
".err{padding:11px 14px;border-radius:10px;background:var(--no-soft);color:var(--no);font-weight:600;margin:12px 0}\n" +
".ok-box{padding:18px;border-radius:12px;background:var(--ok-soft);border:1px solid var(--ok)}\n" +
".ico{display:inline-block;width:1.05em;height:1.05em;vertical-align:-0.15em;flex-shrink:0;stroke:currentColor;fill:none}\n" +
".f-row{margin-bottom:18px;padding-bottom:16px;border-bottom:1px solid var(--line)}.f-row:last-of-type{border-bottom:0;padding-bottom:4px}\n" +
".f-lbl{display:block;font-weight:600;font-size:14.5px;color:var(--text);margin-bottom:6px}.req{color:var(--no);margin-left:3px}\n" +
"input[type=text],input[type=email],input[type=date],input[type=number],textarea,select{width:100%;padding:10px 12px;border:1px solid var(--line);border-radius:9px;background:var(--card);color:var(--text);font:inherit}\n" +
"input:focus,textarea:focus,select:focus{outline:2px solid var(--blue);border-color:transparent}\n" +
".opt-list{display:grid;gap:8px;margin-top:6px}.opt-item{display:flex;align-items:center;gap:10px;padding:9px 12px;border:1px solid var(--line);border-radius:9px;cursor:pointer;background:var(--card)}\n" +
".opt-item:hover{border-color:var(--blue)}\n" +
".nps-bar{display:grid;grid-template-columns:repeat(11,1fr);gap:5px;margin-top:6px}@media (max-width:520px){.nps-bar{grid-template-columns:repeat(6,1fr)}}\n" +
".nps-btn{border:1px solid var(--line);background:var(--card);color:var(--text);border-radius:8px;padding:9px 0;font-weight:700;cursor:pointer;text-align:center}\n" +
".nps-btn.on{background:var(--blue);color:var(--on-blue);border-color:var(--blue)}\n" +
".yn-bar{display:grid;grid-template-columns:1fr 1fr;gap:10px;margin-top:6px}\n" +
".sig-wrap{border:1.5px dashed var(--line);border-radius:12px;background:var(--sig-bg);padding:10px;text-align:center}\n" +
".sig-canvas{width:100%;height:170px;touch-action:none;cursor:crosshair;display:block;border-radius:8px}\n" +
".btns{display:flex;flex-wrap:wrap;gap:10px;margin-top:16px}\n" +
".btn{border:0;border-radius:9px;padding:11px 20px;font:inherit;font-weight:600;color:var(--on-blue);background:var(--blue);cursor:pointer;text-decoration:none;display:inline-flex;align-items:center;gap:7px}\n" +
".btn.sec{background:transparent;color:var(--blue);border:1px solid var(--line)}.btn:disabled{opacity:.55;cursor:default}\n" +
".foot{text-align:center;color:var(--muted);font-size:12px;margin-top:26px}\n" +
"</style></head><body><main>");

        // Each language link sets only the lang query on the current path, so the token path stays
        // in place; the active code gets class "on".
        var languages = UiLanguages.All;
        var switcher = "<span class=\"langs\">" + string.Concat(languages.Select(l =>
            $"<a href=\"?lang={l.Code}\" lang=\"{l.Code}\" title=\"{E(l.NativeName)}\" class=\"{(l.Code == lang ? "on" : "")}\">{l.Code.ToUpperInvariant()}</a>")) + "</span>";

        // A non-empty owner branding text takes precedence over the wordmark.
        var logo = pol.BrandingText.Length > 0
            ? "<div class=\"brand\">" + E(pol.BrandingText) + "</div>"
            : "<svg class=\"logo\" viewBox=\"0 0 450 142.9\" width=\"145\" height=\"46\" role=\"img\" aria-label=\"evribex\"><use href=\"/shared/brand.svg?v=6#evribex-wordmark\"></use></svg>";

        // Branding and the switcher share one flex row that the .top style lets wrap on narrow
        // screens.
        sb.Append("<div class=\"top\">").Append(logo).Append(switcher).Append("</div>");
        sb.Append(body);
        sb.Append("<p class=\"foot\">evribex Forms &amp; Checks · Sovereign Mail &amp; Groupware Server</p></main>");
        // The JSON sits in a script element of type application/json, which browsers do not
        // execute, so script-src 'self' does not block it. i18n.js is loaded before the page
        // script.
        if (data is not null)
        {
            // JsonSerializerOptions.Web writes camelCase names, so the page reads keys such as
            // maxUploadFileMb and prefillName.
            sb.Append("<script type=\"application/json\" id=\"nxFormData\">").Append(JsonSerializer.Serialize(data, JsonSerializerOptions.Web)).Append("</script>");
            sb.Append("<script src=\"/shared/i18n.js?v=14\"></script>");
            sb.Append("<script src=\"").Append(PageScript).Append("\"></script>");
        }

        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Wraps another result and sets the Content-Security-Policy header before delegating, so the
    /// header is in place before the inner result writes the body.
    /// </summary>
    private sealed class CspHtmlResult : IResult
    {
        private readonly IResult _inner;
        public CspHtmlResult(IResult inner) { _inner = inner; }
        public Task ExecuteAsync(HttpContext httpContext)
        {
            // style-src allows inline styles because Layout emits a style block and the page
            // markup uses style attributes. Inline scripts are not allowed, which is why page
            // logic loads from /shared.
            httpContext.Response.Headers.ContentSecurityPolicy = PublicFormsCsp;
            return _inner.ExecuteAsync(httpContext);
        }
    }

    // Content security policy for the public Forms/Checks pages; page script is served from /shared.
    public const string PublicFormsCsp =
        "default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data: blob:;" +
        " connect-src 'self'; object-src 'none'; base-uri 'self'; form-action 'self';" +
        " frame-ancestors 'self'";

    /// <summary>
    /// Every public HTML page goes through here, so each gets the CSP header and a UTF-8 content
    /// type.
    /// </summary>
    private static IResult Html(string html, int status = StatusCodes.Status200OK)
        => new CspHtmlResult(Results.Content(html, "text/html; charset=utf-8", System.Text.Encoding.UTF8, status));

    /// <summary>
    /// IMailStore is fetched from request services rather than taken as a parameter. The
    /// null-forgiving cast assumes it is registered.
    /// </summary>
    private static Task<string> BaseUrlAsync(HttpContext http, CancellationToken ct)
        => Services.PublicBaseUrlGuard.ResolveAsync(http,
            (Core.Abstractions.IMailStore)http.RequestServices.GetService(typeof(Core.Abstractions.IMailStore))!, ct);

    /// <summary>
    /// Requests without a remote address all share the key "unknown", and therefore one rate-limit
    /// bucket.
    /// </summary>
    private static string ClientIp(HttpContext http)
        => http.Connection.RemoteIpAddress?.ToString() ?? "unknown";

    /// <summary>
    /// Order: the normalized lang query, then the Accept-Language header, then "de".
    /// </summary>
    private static string Lang(HttpContext http, string? requested)
        => UiLanguages.Normalize(requested) ?? UiLanguages.FromAcceptLanguage((string?)http.Request.Headers.AcceptLanguage) ?? "de";

    /// <summary>
    /// HTML-encodes text for element content and for the double-quoted attributes used throughout
    /// Layout.
    /// </summary>
    private static string E(string s) => System.Net.WebUtility.HtmlEncode(s);

    /// <summary>
    /// The id is concatenated without encoding; the only caller here passes a constant.
    /// </summary>
    private static string Icon(string id)
        => "<svg class=\"ico\" aria-hidden=\"true\"><use href=\"/shared/icons.svg#" + id + "\"></use></svg>";

    /// <summary>
    /// Prepares one cell for the semicolon-separated export; a null value becomes an empty cell.
    /// </summary>
    private static string CsvCell(string v)
    {
        // CRLF pairs and newlines become spaces so each record stays on one line; a lone "\r" is
        // not replaced here.
        var s = (v ?? string.Empty).Replace("\r\n", " ").Replace('\n', ' ');
        // Spreadsheet apps evaluate cells starting with these characters as formulas; keep them as text.
        if (s.Length > 0 && s[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
        {
            // Example: "=SUM(A1)" becomes "'=SUM(A1)", and "-5" becomes "'-5".
            s = "'" + s;
        }

        // Quoting happens only when the cell holds ';' or '"'. Example: a;b"c becomes "a;b""c",
        // with inner quotes doubled and outer quotes added.
        if (s.Contains(';') || s.Contains('"'))
        {
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        return s;
    }
}
