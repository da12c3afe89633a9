/*
 * Sends one SMS text through Twilio to configured phone numbers, acting as a resource registered
 * under ISmsClient. ConfigureAsync must run before SendSmsAsync: it reads the options, builds
 * lookups of recipients and groups by Id, and creates the TwilioClient. A send resolves target IDs
 * to recipients, removes duplicates, skips blank numbers, posts to the rest concurrently, and
 * turns any failure into one ApiException.
 */
using System.Collections.Frozen;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;

namespace Pritador.Fusion.Pipeline.Standard.Sms.Twilio;

public class TwilioSmsClient(HttpClient httpClient) : IResource, ISmsClient
{
    private HttpClient http = httpClient;

    public Task InitializeAsync(IResourceContext context)
    {
        context.RegisterTrait<ISmsClient>();
        return Task.CompletedTask;
    }
    
    private TwilioClient? Client { get; set; }
    private SmsOptions Options { get; set; } = new();
    private IDictionary<Guid, SmsRecipient>? Recipients { get; set; }
    private IDictionary<Guid, MessageGroup>? MessageGroups { get; set; }

    public Task ConfigureAsync(IResourceContext context)
    {
        // With no configuration the defaults apply, and because FromNumber stays empty every send
        // then throws 00003.
        Options = context.Resource.Configuration.GetConfiguration<SmsOptions>() ?? new SmsOptions();
        
        // A duplicate Id within PhoneNumbers or within MessageGroups makes this throw.
        Recipients = Options.PhoneNumbers.ToFrozenDictionary(x => x.Id, x => x);
        MessageGroups = Options.MessageGroups.ToFrozenDictionary(x => x.Id, x => x);
        
        // ApiKey fills the account SID slot (URL path and Basic user name) and AuthToken the Basic
        // password.
        Client = new TwilioClient(http, Options.ApiKey, Options.AuthToken, Options.BaseUrl);
        return Task.CompletedTask;
    }

    [Licensable]
    public async Task SendSmsAsync(SmsMessage message, CancellationToken cancellationToken)
    {
        if (Client is null)
        {
            throw new ApiExceptionBuilder()
                .Code("00003")
                .Message("SMS client must be configured before sending SMS messages")
                .Build();
        }

        if (MessageGroups is null || Recipients is null)
        {
            throw new ApiExceptionBuilder()
                .Code("00003")
                .Message("SMS client must be configured before sending SMS messages")
                .Build();
        }
        
        // FromNumber becomes the From field of every post, so without it nothing is sent.
        if (string.IsNullOrEmpty(Options.FromNumber))
        {
            throw new ApiExceptionBuilder()
                .Code("00003")
                .Message("SMS client must be configured before sending SMS messages")
                .Build();
        }

        // Value equality means an ID listed directly and again through a group yields one post.
        // Example: IDs [A, G] with group G = [A, B] gives {A, B}.
        HashSet<SmsRecipient> targets = new(SmsRecipientComparer.Default);
        foreach (var targetId in message.Recipients)
        {
            if (Recipients.TryGetValue(targetId, out var recipient))
            {
                targets.Add(recipient);
            }

            // This is not else-if, so an ID found in both maps adds the recipient and the group's
            // members. Unknown target IDs and member IDs are ignored.
            if (MessageGroups.TryGetValue(targetId, out var group))
            {
                foreach (var id in group.NumberIds)
                {
                    if (Recipients.TryGetValue(id, out var target))
                    {
                        targets.Add(target);
                    }
                }
            }
        }

        // WhenAll enumerates the query and starts every post at once; an empty set completes
        // immediately without error.
        var task = Task.WhenAll(targets
            .Where(IsValidRecipient)
            .Select(recipient => Client.SendMessageAsync(message.Text, Options.FromNumber, recipient.PhoneNumber!)));

        try
        {
            await task;
        }
        catch (Exception)
        {
            // Awaiting rethrows only the first failure, so task.Exception supplies all of them for
            // the error list.
            throw new ApiExceptionBuilder()
                .Code("00002")
                .Message("Failed to deliver SMS message to one or more recipients")
                .Errors(task.Exception?.InnerExceptions.Select(ToApiError) ?? [])
                .Build();
        }
    }

    private static bool IsValidRecipient(SmsRecipient recipient) => !string.IsNullOrWhiteSpace(recipient.PhoneNumber);

    /// <summary>
    /// Example: a 401 maps to 00000 with a credentials hint, a 500 to 00002 with the HTTP message,
    /// and any other exception to 00000 with its own message.
    /// </summary>
    private static ApiError ToApiError(Exception ex)
    {
        return ex switch
        {
            HttpRequestException req when req.StatusCode == HttpStatusCode.Unauthorized =>
                new ApiError("00000", "Twilio authorization failed. Check credentials (Account SID and Auth Token)"),
            HttpRequestException req =>
                new ApiError("00002", $"Twilio is unavailable or the message could not be delivered: {ex.Message}"),
            _ => new ApiError("00000", ex.Message)
        };
    }

    public void Dispose()
    {
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    private class SmsOptions
    {
        public string FromNumber { get; set; } = string.Empty;
        public string AuthToken { get; set; } = string.Empty;
        public string ApiKey { get; set; } = string.Empty;
        public string BaseUrl { get; set; } = TwilioClient.DefaultBaseUrl;
        public SmsRecipient[] PhoneNumbers { get; set; } = [];
        public MessageGroup[] MessageGroups { get; set; } = [];
    }

    private class MessageGroup
    {
        public Guid Id { get; set; } = Guid.Empty;
        public string Name { get; set; } = string.Empty;
        public Guid[] NumberIds { get; set; } = [];
    }
}
