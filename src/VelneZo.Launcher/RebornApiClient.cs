using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace VelneZo.Launcher;

internal sealed record GameTicket(
    [property: JsonPropertyName("ticket")] string Ticket,
    [property: JsonPropertyName("steam_id")] ulong SteamId,
    [property: JsonPropertyName("display_name")] string DisplayName);

// The BNL Reborn API: exchanges the player's access token for a ticket that one game launch can use.
internal sealed class RebornApiClient(HttpClient httpClient)
{
    /// <summary>
    /// The trailing slash is normalised so "v1/game-tickets" resolves beneath the configured base.
    /// Without it, the base's last path segment would be replaced.
    /// </summary>
    private readonly Uri baseAddress = new(
        (Environment.GetEnvironmentVariable("BNL_REBORN_API_URL") ?? "https://api.launcher-feed.example/").TrimEnd('/') + "/");

    public async Task<GameTicket> IssueGameTicketAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseAddress, "v1/game-tickets"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await httpClient.SendAsync(request, cancellationToken);
        // 401 and 403 become UnauthorizedAccessException, so a refused sign-in can be told apart
        // from other HTTP failures.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException("Your BNL Reborn sign-in was refused. Sign in again in the launcher.");
        response.EnsureSuccessStatusCode();
        var ticket = await response.Content.ReadFromJsonAsync<GameTicket>(cancellationToken);
        // A null body, an empty ticket, a zero SteamId or a missing display name is rejected
        // before the ticket reaches the caller.
        if (ticket is not { Ticket.Length: > 0, SteamId: > 0, DisplayName: not null })
            throw new InvalidDataException("The BNL Reborn API sent an incomplete game ticket.");
        return ticket;
    }
}
