/*
 * Stores a raw byte payload per service name, which is the key, with its creation time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace LanvoTec.Client.API.Infrastructure.Entities;

public class Config
{
    [Key]
    public string ServiceName { get; set; }
    public byte[] Data { get; set; }
    public DateTime Created { get; set; }
}
