/*
 * Describes one update step for a service: setup link, type, target version, installer path, and
 * whether it finished or ended with an error.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanvoTec.Client.API.Infrastructure.Entities;

public class Update
{
    public int Id { get; set; }
    public string ServiceName { get; set; }
    public string SetUpLink { get; set; }
    public string Type { get; set; }
    public string Version { get; set; }
    public string InstallerPath { get; set; }
    public bool Finished { get; set; }
    public string Error { get; set; }
}
