namespace NorbeVik;

using System.Net;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>
/// The panel's print API: POST {base}print/{action} with the device token as bearer. 401 and 403
/// become UnauthorizedAccessException, any other failure an HttpRequestException with StatusCode.
/// </summary>
internal sealed class ApiClient(string baseUrl)
{
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<JsonObject> PrintRequest(string action, string token, JsonObject body)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, baseUrl + "print/" + action)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new("Bearer", token);
        using HttpResponseMessage response = await http.SendAsync(request);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException("Panel cihazı tanımadı.");
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException("Panel " + (int)response.StatusCode + " döndü.")
            {
                Data = { ["StatusCode"] = response.StatusCode }
            };
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!.AsObject();
    }
}

/// <summary>
/// net48's HttpRequestException has no StatusCode; ApiClient keeps it in Data.
/// </summary>
internal static class HttpRequestExceptionStatus
{
    extension(HttpRequestException exception)
    {
        internal HttpStatusCode? StatusCode => exception.Data["StatusCode"] as HttpStatusCode?;
    }
}
