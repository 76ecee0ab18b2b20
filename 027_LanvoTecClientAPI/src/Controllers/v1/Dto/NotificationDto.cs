/*
 * Positional record carrying a notification's title, content and optional location.
 */
namespace LanvoTec.Client.API.Controllers.v1.Dto;

public record NotificationDto(string Title, string Content, string Location = "");
