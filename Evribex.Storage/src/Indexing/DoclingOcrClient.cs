/*
 * Sends one attachment to a Docling conversion service over HTTP and returns the extracted text,
 * or null. ExtractTextWithOcrAsync posts the stream as multipart form data to the v1/convert/file
 * path of the configured endpoint, asking for Markdown with OCR, and reads the text from the JSON
 * reply. Settings come from the Docling section of StorageOptions, and the constructor also sets
 * the HttpClient timeout from them. A null result covers a disabled client, a rejected request, a
 * reply without usable text and a failed request alike.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Evribex.Storage.Indexing;

public sealed class DoclingOcrClient : IOcrClient
{
    private readonly HttpClient _http;
    private readonly DoclingOcrOptions _options;
    private readonly ILogger<DoclingOcrClient> _logger;
    private readonly IExceptionRecorder _exceptions;

    public DoclingOcrClient(
        HttpClient http,
        IOptions<StorageOptions> storageOptions,
        ILogger<DoclingOcrClient> logger,
        IExceptionRecorder? exceptionRecorder = null)
    {
        _http = http;
        _options = storageOptions.Value.Docling;
        _logger = logger;
        _exceptions = exceptionRecorder ?? NullExceptionRecorder.Instance;

        // A configured timeout below 5 s is raised to 5 s, e.g. 0 or 2 both become 5 s. HttpClient
        // accepts this setting only before it has sent a request, so the injected client must not
        // have been used yet.
        _http.Timeout = TimeSpan.FromSeconds(Math.Max(5, _options.TimeoutSeconds));
    }

    public async Task<string?> ExtractTextWithOcrAsync(Stream attachmentStream, string fileName, string contentType, CancellationToken cancellationToken = default)
    {
        // With OCR turned off or no endpoint set, null comes back without any network call, and
        // the background worker treats that like an empty result and does not cache it.
        if (!_options.Enabled || string.IsNullOrWhiteSpace(_options.EndpointUrl))
        {
            return null;
        }

        // Ensure we read from the beginning of the stream
        if (attachmentStream.CanSeek)
        {
            attachmentStream.Position = 0;
        }

        // Trimming trailing slashes keeps a single slash before v1 even when the configured
        // endpoint ends in one or more slashes.
        var endpoint = _options.EndpointUrl.TrimEnd('/') + "/v1/convert/file";

        using var form = new MultipartFormDataContent();
        
        // Add the file part
        var fileContent = new StreamContent(attachmentStream);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
        // Blank metadata falls back to application/octet-stream and document.pdf so the form part
        // always carries a type and a file name.
        form.Add(fileContent, "files", string.IsNullOrWhiteSpace(fileName) ? "document.pdf" : fileName);

        // Add required metadata keys for Docling schema
        form.Add(new StringContent("md"), "to_formats"); // Request Markdown format
        form.Add(new StringContent("true"), "do_ocr"); // Instruct engine to perform OCR

        using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
        req.Content = form;

        if (!string.IsNullOrWhiteSpace(_options.ApiKey))
        {
            // Apply both common key header and standard Bearer token for maximum compatibility
            req.Headers.TryAddWithoutValidation("X-Api-Key", _options.ApiKey);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.ApiKey);
        }

        try
        {
            // ResponseHeadersRead returns once headers arrive, so the JSON body is parsed straight
            // from the network stream rather than buffered first.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // The body of an error response is not read; only the status code is logged.
                _logger.LogWarning("Docling OCR returned HTTP {StatusCode} for {FileName}.", (int)resp.StatusCode, fileName);
                return null;
            }

            var respStream = await resp.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using (respStream.ConfigureAwait(false))
            {
                using var doc = await JsonDocument.ParseAsync(respStream, cancellationToken: cancellationToken).ConfigureAwait(false);
                var root = doc.RootElement;

                // Standard DoclingDocument output format:
                // { "document": { "md_content": "...", "text_content": "..." } }
                if (root.TryGetProperty("document", out var docProp))
                {
                    // md_content wins over text_content; each is taken only if it is a JSON
                    // string, so a null or non-string value falls through to the next option.
                    if (docProp.TryGetProperty("md_content", out var mdContent) && mdContent.ValueKind == JsonValueKind.String)
                    {
                        return mdContent.GetString();
                    }
                    if (docProp.TryGetProperty("text_content", out var textContent) && textContent.ValueKind == JsonValueKind.String)
                    {
                        return textContent.GetString();
                    }
                }

                // Fallback for custom implementations returning md_content at root level
                if (root.TryGetProperty("md_content", out var rootMdContent) && rootMdContent.ValueKind == JsonValueKind.String)
                {
                    return rootMdContent.GetString();
                }
            }

            // Reached when the JSON holds none of the expected string fields.
            return null;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation requested through the caller's token propagates.
            throw;
        }
        catch (Exception ex)
        {
            _exceptions.Record(ex, source: "DoclingOcr", operation: $"Extract:{fileName}");
            _logger.LogWarning(ex, "Docling OCR request failed for {FileName}.", fileName);
            // Every error but the caller's cancellation, the HttpClient timeout too, becomes null, so
            // the caller treats it like a blank result.
            return null;
        }
    }
}
