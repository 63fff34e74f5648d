/*
 * Builds and resolves FilePointer values through static state that Initialize must set before any
 * other call, because until then the clients and logger are null. A pointer is made in one of two
 * ways. A readable stream can be staged with the file API, which returns a token that is turned
 * into a location. Or an absolute URL is probed with HEAD, falling back to GET when the server
 * answers 405. RetrieveAsync later opens the content at a pointer's location as a stream. Every
 * public method first throws if the process is flagged as a cache writer.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using Galmeza.Connector.SDK.Client.FileApi;

namespace Galmeza.Connector.SDK.FileConnectivity;

public class FilePointerHandler
{
    private static IFilePointerRetrieverClient _filePointerRetrieverClient = null!;
    private static IFileApiClient _fileApiClient = null!;
    private static ILogger<FilePointerHandler> _logger = null!;
    /// <summary>
    /// The workspace passed to the file API on every staging call.
    /// </summary>
    private static int _workspaceId;

    /// <summary>
    /// Internal, so only this assembly can set it; while it is true, every public method throws
    /// InvalidOperationException.
    /// </summary>
    internal static bool IsRunningOnCacheWriter { get; set; }

    /// <summary>
    /// Must run before any public method. A later call replaces the shared state for every caller,
    /// since all fields are static.
    /// </summary>
    internal static void Initialize(IFilePointerRetrieverClient filePointerRetrieverClient, IFileApiClient fileApiClient,
        ILogger<FilePointerHandler> logger, int workspaceId)
    {
        _filePointerRetrieverClient = filePointerRetrieverClient;
        _fileApiClient = fileApiClient;
        _logger = logger;
        _workspaceId = workspaceId;
    }

    public static async Task<FilePointer> CreateFilePointerAsync(Stream content, string? filename = null, string? contentType = null,
        CancellationToken cancellationToken = default)
    {
        EnsureNotRunningOnCacheWriter();
        // A blank or whitespace filename falls back to "untitled" and a blank type to
        // application/octet-stream before staging.
        if (string.IsNullOrWhiteSpace(filename))
        {
            filename = FilePointer.DefaultFilename;
        }

        if (string.IsNullOrWhiteSpace(contentType))
        {
            contentType = FilePointer.DefaultContentType;
        }

        // This check runs before any network call, so an unreadable stream fails without
        // contacting the file API.
        if (!content.CanRead)
        {
            _logger.LogError("Content stream is not readable. Please provide a valid stream.");
            throw new ArgumentException("Content stream must be readable.", nameof(content));
        }

        // The connector key comes from the PELNERIX__QueueName environment variable and is required for
        // staging.
        var connectorKey = Environment.GetEnvironmentVariable("PELNERIX__QueueName") ?? throw new InvalidOperationException("Could not resolve connector key from environment");
        // Sends the stream with the resolved filename, content type, workspace and connector key;
        // the returned wrapper carries Successful, StatusCode and Data.
        var stagingResponse =
            await _fileApiClient.StageFile(content, filename, contentType, _workspaceId, connectorKey, cancellationToken);
        
        if (!stagingResponse.Successful)
        {
            _logger.LogError("Failed to stage file. Status Code: {StatusCode}", stagingResponse.StatusCode);
            throw new InvalidOperationException($"Failed to stage file. Status Code: {stagingResponse.StatusCode}");
        }

        // A successful reply with no data or a blank token is still treated as failure, because no
        // location can be built from it.
        if (stagingResponse.Data == null || string.IsNullOrWhiteSpace(stagingResponse.Data.Token))
        {
            _logger.LogError("Staging response did not contain a valid location. Status Code: {StatusCode}", stagingResponse.StatusCode);
            throw new InvalidOperationException("Staging response did not contain a valid location.");
        }
        // Size is taken from the staging response rather than from the stream, and Location is
        // built from the token by the file API client.
        return new FilePointer
        {
            Filename = filename,
            ContentType = contentType,
            Size = stagingResponse.Data.Size,
            Location = _fileApiClient.CreateLocation(stagingResponse.Data.Token)
        };
    }

    public static async Task<FilePointer> CreateFilePointerAsync(string location, string? filename = null,
        string? contentType = null, CancellationToken cancellationToken = default)
    {
        EnsureNotRunningOnCacheWriter();
        // Only absolute URIs pass; a relative path such as "files/a.pdf" throws ArgumentException
        // before any request is sent.
        if (!Uri.TryCreate(location, UriKind.Absolute, out _))
        {
            throw new ArgumentException("Location must be a valid URL", nameof(location));
        }

        // HEAD is tried first so metadata is read without the body. Only NotSupportedException,
        // which is thrown on 405, triggers the GET fallback; authorization failures and other HTTP
        // errors propagate.
        try
        {
            return await GetDataByHeadRequest(location, filename, contentType,
                cancellationToken);
        }
        catch (NotSupportedException)
        {
            return await GetDataByGetRequest(location, filename, contentType,
                cancellationToken);
        }
    }

    public static async Task<Stream> RetrieveAsync(FilePointer filePointer, CancellationToken cancellationToken = default)
    {
        EnsureNotRunningOnCacheWriter();
        // On success the request and response are left undisposed because the returned stream
        // reads from the response, so the caller owns that stream.
        var request = new HttpRequestMessage(HttpMethod.Get, filePointer.Location);
        var response = await _filePointerRetrieverClient.SendAsync(request, cancellationToken);

        // After logging, the response is disposed and EnsureSuccessStatusCode is used to throw
        // HttpRequestException carrying the status.
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("Failed to resolve content from {Location}. Status code: {StatusCode}",filePointer.Location, response.StatusCode); 
            response.Dispose();
            response.EnsureSuccessStatusCode();
        }

        return await response.Content.ReadAsStreamAsync(cancellationToken);
    }

    private static async Task<FilePointer> GetDataByHeadRequest(string location, string? filename,
        string? contentType, CancellationToken cancellationToken)
    {
        // Both request and response are disposed when the method ends, since only headers are
        // read.
        using var request = new HttpRequestMessage(HttpMethod.Head, location);
        using var response = await _filePointerRetrieverClient.SendAsync(request, cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            // Explicit arguments win. Otherwise the filename comes from Content-Disposition
            // filename*, then filename, then "untitled". The content type takes the media type
            // without parameters, so "text/html; charset=utf-8" gives "text/html". A missing
            // Content-Length yields size 0.
            var filePointer = new FilePointer
            {
                Location = location,
                Filename = string.IsNullOrWhiteSpace(filename)
                    ? response.Content.Headers.ContentDisposition?.FileNameStar ?? response.Content.Headers.ContentDisposition?.FileName ?? FilePointer.DefaultFilename
                    : filename,
                ContentType = string.IsNullOrWhiteSpace(contentType)
                    ? response.Content.Headers.ContentType?.MediaType ?? FilePointer.DefaultContentType
                    : contentType,
                Size = response.Content.Headers.ContentLength ?? 0
            };
            return filePointer;
        }

        // 401 and 403 throw UnauthorizedAccessException here, before the 405 check, so they never
        // reach the GET fallback.
        response.EnsureAuthorizedAccess(location, _logger);
        if (response.StatusCode == HttpStatusCode.MethodNotAllowed)
        {
            _logger.LogDebug("HEAD request not supported for {Location}. Falling back to GET request.",
                location);
            // This empty NotSupportedException acts as a signal, caught only by
            // CreateFilePointerAsync, to switch to GET.
            throw new NotSupportedException();
        }

        _logger.LogError("Failed to get file pointer for {Location}. Status code: {StatusCode}",
            location, response.StatusCode);
        throw new HttpRequestException($"Failed to get file pointer for {location}. Status code: {response.StatusCode}");
    }

    private static async Task<FilePointer> GetDataByGetRequest(string location, string? filename,
        string? contentType, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, location);
        // Because the client returns after the headers, the body is left unread and released when
        // the response is disposed.
        using var response = await _filePointerRetrieverClient.SendAsync(request, cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            var filePointer = new FilePointer
            {
                Location = location,
                Filename = string.IsNullOrWhiteSpace(filename)
                    ? response.Content.Headers.ContentDisposition?.FileNameStar ?? response.Content.Headers.ContentDisposition?.FileName ?? FilePointer.DefaultFilename
                    : filename,
                ContentType = string.IsNullOrWhiteSpace(contentType)
                    ? response.Content.Headers.ContentType?.MediaType ?? FilePointer.DefaultContentType
                    : contentType,
                Size = response.Content.Headers.ContentLength ?? 0
            };
            return filePointer;
        }
        
        // Same header rules as the HEAD path apply, but here a 405 is not special and ends in
        // HttpRequestException.
        response.EnsureAuthorizedAccess(location, _logger);
        _logger.LogError("Failed to get file pointer for {Location}. Status code: {StatusCode}",
            location, response.StatusCode);
        throw new HttpRequestException($"Failed to get file pointer for {location}. Status code: {response.StatusCode}");
    }
    
    
    /// <summary>
    /// Every public method runs this guard first, so cache writers fail before any validation or
    /// network call.
    /// </summary>
    private static void EnsureNotRunningOnCacheWriter()
    {
        if (IsRunningOnCacheWriter)
        {
            throw new InvalidOperationException("File pointers cannot be used in cache writers.");
        }
    }
}
