/*
 * Client for the license server. It posts a license request or a hardware attach request as JSON
 * and returns the server's envelope, which holds either data or an error. Both public calls go
 * through PostAsync, which prefers the per-call address over the configured one and creates an
 * HttpClient for the call. Status and body problems become an Error string rather than an
 * exception; callers can then call ThrowIfError. A missing address and transport failures still
 * throw.
 */
namespace SolvaRio.Licensing.AppServices.Client;

using System.Net.Http.Json;
using System.Text.Json;

public class LicenseClientOptions
{
    // Адрес сервера лицензий, например http://127.0.0.1:5080/
    public String? Uri { get; set; }
}

public enum HardwareAttachStatus
{
    Attached,
    Pending,
    Declined,
}

public enum LicenseStatus
{
    Valid,
    Expired,
    NotLicensed,
}

public class LicenseClientException : Exception
{
    public LicenseClientException( String message ) : base( message ) { }
}

// Ответ сервера лицензий: данные либо ошибка.
public class LicenseClientResponse<T>
{
    public T? Data { get; set; }

    public String? Error { get; set; }

    /// <summary>
    /// Only Error is checked here, so an envelope that has neither data nor error passes without an
    /// exception.
    /// </summary>
    public void ThrowIfError()
    {
        if( this.Error != null )
            throw new LicenseClientException( this.Error );
    }
}

public interface ILicenseClient
{
    Task<LicenseClientResponse<GetLicenseResponse>> GetLicenseAsync( GetLicenseRequest request, LicenseClientOptions? clientOptions, CancellationToken ct );

    Task<LicenseClientResponse<AttachHardwareFingerprintResponse>> AttachAsync( AttachHardwareFingerprintRequest request, LicenseClientOptions? clientOptions, CancellationToken ct );
}

public class LicenseClient : ILicenseClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; enums travel as
    /// their names.
    /// </summary>
    private static readonly JsonSerializerOptions _serializerOptions = new( JsonSerializerDefaults.Web )
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    private readonly IOptions<LicenseClientOptions> _options;

    public LicenseClient( IOptions<LicenseClientOptions> options )
    {
        this._options = options;
    }

    public Task<LicenseClientResponse<GetLicenseResponse>> GetLicenseAsync( GetLicenseRequest request, LicenseClientOptions? clientOptions, CancellationToken ct )
        => PostAsync<GetLicenseRequest, GetLicenseResponse>( "license", request, clientOptions, ct );

    public Task<LicenseClientResponse<AttachHardwareFingerprintResponse>> AttachAsync( AttachHardwareFingerprintRequest request, LicenseClientOptions? clientOptions, CancellationToken ct )
        => PostAsync<AttachHardwareFingerprintRequest, AttachHardwareFingerprintResponse>( "hardware/attach", request, clientOptions, ct );

    private async Task<LicenseClientResponse<TResponse>> PostAsync<TRequest, TResponse>( String path, TRequest request, LicenseClientOptions? clientOptions, CancellationToken ct )
    {
        // The per-call address wins over the configured one; when neither is set, the call fails
        // before any request is sent.
        var uri = clientOptions?.Uri ?? this._options.Value.Uri
            ?? throw new InvalidOperationException( "LicenseClientOptions:Uri is not set" );

        // The trailing slash matters: a base ending in .../api combined with "license" resolves to
        // .../license, but with the slash it resolves to .../api/license.
        using var httpClient = new HttpClient { BaseAddress = new Uri( uri.EndsWith( '/' ) ? uri : uri + "/" ) };
        using var response = await httpClient.PostAsJsonAsync( path, request, _serializerOptions, ct );

        LicenseClientResponse<TResponse>? result = null;
        try
        {
            // A body that is empty or not JSON, such as an HTML error page, throws JsonException;
            // the catch below leaves result null instead.
            result = await response.Content.ReadFromJsonAsync<LicenseClientResponse<TResponse>>( _serializerOptions, ct );
        }
        catch( JsonException ) { }

        // A failed status whose body carries no error message gets an error built from the status,
        // for example "License server answered 503 Service Unavailable". A server-supplied error
        // is kept as is.
        if( !response.IsSuccessStatusCode && result?.Error == null )
            return new LicenseClientResponse<TResponse> { Error = $"License server answered {(int)response.StatusCode} {response.ReasonPhrase}" };

        // A successful status with an unreadable body, or a JSON null body, still returns an
        // envelope, carrying an error rather than null data.
        return result ?? new LicenseClientResponse<TResponse> { Error = "License server sent an empty answer" };
    }
}
