namespace Evribex.Server.Services;

/// <summary>A survey ("survey") or customer check ("check") owned by one mailbox user; stored in forms.json.</summary>
public sealed class FormDefinition
{
    public string Id { get; set; } = string.Empty;
    public Guid OwnerId { get; set; }
    public string OwnerEmail { get; set; } = string.Empty;
    public string OwnerDisplayName { get; set; } = string.Empty;
    /// <summary>Secret part of the public link; also keys the receipt HMAC.</summary>
    public string SecretToken { get; set; } = string.Empty;
    public string Kind { get; set; } = "check";
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public bool RequireName { get; set; } = true;
    public bool RequireEmail { get; set; }
    public bool AllowMultipleSubmissions { get; set; }
    public bool DeliverPdfToOwner { get; set; } = true;
    public bool SendReceiptToGuest { get; set; } = true;
    public DateTimeOffset? ExpiresAtUtc { get; set; }
    public List<FormFieldDefinition> Fields { get; set; } = [];
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}

/// <summary>One question of a form; shown only when ShowIfFieldId's answer equals ShowIfEquals, if set.</summary>
public sealed class FormFieldDefinition
{
    public string Id { get; set; } = string.Empty;
    /// <summary>shortText, longText, singleChoice, multipleChoice, yesNo, dateTime, iban, ratingNps, filePhoto, signature, ...</summary>
    public string Type { get; set; } = "shortText";
    public string Label { get; set; } = string.Empty;
    public string? Placeholder { get; set; }
    public bool Required { get; set; }
    public List<string> Options { get; set; } = [];
    public string? ShowIfFieldId { get; set; }
    public string? ShowIfEquals { get; set; }
}

/// <summary>A time-limited check link sent to one external recipient; status sent → opened → completed.</summary>
public sealed class FormCheckDispatch
{
    public string Id { get; set; } = string.Empty;
    public string FormId { get; set; } = string.Empty;
    public Guid OwnerId { get; set; }
    public string SecretToken { get; set; } = string.Empty;
    public string RecipientEmail { get; set; } = string.Empty;
    public string RecipientName { get; set; } = string.Empty;
    public string CustomNote { get; set; } = string.Empty;
    public Dictionary<string, string> PrefilledValues { get; set; } = new();
    public string Status { get; set; } = "sent";
    public DateTimeOffset SentAtUtc { get; set; }
    public DateTimeOffset? OpenedAtUtc { get; set; }
    public DateTimeOffset? CompletedAtUtc { get; set; }
    public string? SubmissionId { get; set; }
}

/// <summary>A sealed submission: canonical SHA-256 over the answers plus the server HMAC.</summary>
public sealed class FormSubmission
{
    public string Id { get; set; } = string.Empty;
    public string FormId { get; set; } = string.Empty;
    public Guid OwnerId { get; set; }
    public string? CheckDispatchId { get; set; }
    public string RespondentName { get; set; } = string.Empty;
    public string RespondentEmail { get; set; } = string.Empty;
    public DateTimeOffset SubmittedAtUtc { get; set; }
    public string ClientIp { get; set; } = string.Empty;
    public string UserAgent { get; set; } = string.Empty;
    public Dictionary<string, string> Answers { get; set; } = new();
    public string? SignatureDataUrl { get; set; }
    public string? SignaturePrintedName { get; set; }
    public List<List<double[]>>? SignatureStrokes { get; set; }
    public List<FormUploadedFileMeta> UploadedFiles { get; set; } = [];
    public string CanonicalSha256Hex { get; set; } = string.Empty;
    public string ServerHmacHex { get; set; } = string.Empty;
}

/// <summary>An uploaded file, staged under its check/form token until a submission takes it.</summary>
public sealed class FormUploadedFileMeta
{
    public string UploadId { get; set; } = string.Empty;
    public string FieldId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = "application/octet-stream";
    public long SizeBytes { get; set; }
    public string Sha256Hex { get; set; } = string.Empty;
    public string StoredFileName { get; set; } = string.Empty;
    public string? StagedForToken { get; set; }
    public DateTimeOffset StagedAtUtc { get; set; }
}

/// <summary>Create or edit a form; null members keep the stored value. TemplateKey creates from a built-in template.</summary>
public sealed class FormUpsertDto
{
    public string? TemplateKey { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Kind { get; set; }
    public bool? Enabled { get; set; }
    public bool? RequireName { get; set; }
    public bool? RequireEmail { get; set; }
    public bool? AllowMultipleSubmissions { get; set; }
    public bool? DeliverPdfToOwner { get; set; }
    public bool? SendReceiptToGuest { get; set; }
    public DateTimeOffset? ExpiresAtUtc { get; set; }
    public List<FormFieldDefinition>? Fields { get; set; }
}

/// <summary>Send a check link to one recipient, optionally mailing the invitation right away.</summary>
public sealed class FormDispatchCheckDto
{
    public string? RecipientEmail { get; set; }
    public string? RecipientName { get; set; }
    public string? CustomNote { get; set; }
    public Dictionary<string, string>? PrefilledValues { get; set; }
    public bool SendEmailNow { get; set; } = true;
}
