/*
 * Asks the remote server to issue an activation code: the base address comes from the link
 * configuration retriever, the DTO is posted as JSON, and the code from the reply is returned or
 * an exception is thrown.
 */
using IxdeTec.Transmission.Client.Services.LanvoTec.Dto;
using IxdeTec.Transmission.Client.Services.Link.LinkConfigurationRetriever;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace IxdeTec.Transmission.Client.Services.LanvoTec;

public class LanvoTecServerService : ILanvoTecServerService
{
    private readonly HttpClient _httpClient;
    private readonly ILinkConfigurationRetriever _linkConfigurationRetriever;

    public LanvoTecServerService(
        HttpClient httpClient,
        ILinkConfigurationRetriever linkConfigurationRetriever)
    {
        _httpClient = httpClient;
        _linkConfigurationRetriever = linkConfigurationRetriever;
    }

    public async Task<string> GenerateActivationCodeForLiveLink(GenerateActivationCodeForLiveLinkRequestDto requestDto, CancellationToken cancellationToken)
    {
        var serverAddress = await _linkConfigurationRetriever.RetrieveServerAddressAsync();

        // The path is appended straight onto the retrieved address, so that address must end with
        // a slash for the URL to be well formed.
        var response = await _httpClient.PostAsJsonAsync($"{serverAddress}api/dp-client-public-api/v1/ActivationCode", requestDto, cancellationToken);
        // A 400 reply becomes a BadHttpRequestException carrying the problem detail text, or an
        // empty message if there is none; any other failing status throws from
        // EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            var errorResponseContent = await response.Content.ReadAsStringAsync(cancellationToken);
            var problemDetails = JsonSerializer.Deserialize<ProblemDetails>(errorResponseContent);
            throw new BadHttpRequestException(problemDetails?.Detail ?? string.Empty);
        }

        response.EnsureSuccessStatusCode();

        var responseDto = await response.Content.ReadFromJsonAsync<ActivationCodeDto>(cancellationToken);

        // Covers both an empty reply body and a body without the code.
        if (responseDto?.ActivationCode == null) throw new NullReferenceException("ActivationCode is null");

        return responseDto.ActivationCode;
    }
}

public class ActivationCodeDto
{
    public string? ActivationCode { get; set; }
}
