/*
 * Pairs a service name with a JSON string; Id and Updated are left out by System.Text.Json
 * serialization.
 */
using System;
using System.Text.Json.Serialization;

namespace LanvoTec.Client.API.Infrastructure.Entities;

public class StatusReport
{
    [JsonIgnore]
    public Guid Id { get; set; }
    public string ServiceName { get; set; }
    [JsonIgnore]
    public DateTime Updated { get; set; }
    public string JsonData { get; set; }
}
