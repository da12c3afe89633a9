/*
 * Posts one SMS per call to a Twilio Messages endpoint as a form-encoded request with Basic
 * authentication. The endpoint URI and the Authorization header are built once in the constructor
 * and reused by every send. The passed HttpClient is used but never disposed here.
 */
using System.Net.Http.Headers;
using System.Text;

namespace Pritador.Fusion.Pipeline.Standard.Sms.Twilio;

/// <summary>
/// accountSid goes into both the endpoint path and the Basic credentials; accountKey only into the
/// credentials. baseUrl is the API's address (the public Twilio API unless set).
/// </summary>
public class TwilioClient(HttpClient http, string accountSid, string accountKey, string baseUrl = TwilioClient.DefaultBaseUrl)
{
    public const string DefaultBaseUrl = "https://api.twilio.com";

    private HttpClient Http { get; } = http;
    private Uri? ApiUri { get; set; } = new(baseUrl.TrimEnd('/') + "/2010-04-01/Accounts/" + accountSid + "/Messages.json");
    private string? AccountSid { get; set; } = accountSid;
    private AuthenticationHeaderValue Authentication { get; } = new(
        "Basic",
        Convert.ToBase64String(Encoding.UTF8.GetBytes(accountSid + ":" + accountKey))
    );
    
    public async Task SendMessageAsync(string message, string senderPhoneNumber, string phoneNumber, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage();
        request.RequestUri = ApiUri;
        request.Method = HttpMethod.Post;

        // Asks the server to close the connection after this response rather than keep it for
        // reuse.
        request.Headers.ConnectionClose = true;
        request.Headers.Authorization = Authentication;
        request.Content = new FormUrlEncodedContent([
            new KeyValuePair<string, string>("Body", message),
            new KeyValuePair<string, string>("To", phoneNumber),
            new KeyValuePair<string, string>("From", senderPhoneNumber)
        ]);

        // Send message    
        using var response = await Http.SendAsync(request, cancellationToken);
        
        // A non-success status such as 401 throws HttpRequestException carrying that StatusCode,
        // which ToApiError in TwilioSmsClient maps to an error code.
        response.EnsureSuccessStatusCode();
    }
}
