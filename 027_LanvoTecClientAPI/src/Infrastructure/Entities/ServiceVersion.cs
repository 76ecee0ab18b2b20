/*
 * Records the version and product version of one service, keyed by service name, with its
 * Installation, last change time and a reported flag.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace LanvoTec.Client.API.Infrastructure.Entities;

public class ServiceVersion
{
    [Key]
    public string ServiceName { get; set; }
    public Installation Installation { get; set; }
    public string Version { get; set; }
    public string AssemblyProductVersion { get; set; }
    public DateTime LastUpdated { get; set; }
    public bool Reported { get; set; }
}
