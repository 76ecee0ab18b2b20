/*
 * Status update for a service version order, with optional nullable error text.
 */
namespace LanvoTec.Client.API.Model.Config.API;

public class UpdateServiceVersionOrder
{
    public OrderStatus OrderStatus { get; set; }
    public string? Error { get; set; }
}
