/*
 * Posted as JSON to the agent's notification route; Location defaults to empty.
 */
namespace LanvoTec.Services.DigitalPlaformClient.Dto;

public record NotificationDto(string Title, string Content, string Location = "");
