/*
 * Holds the service manager URL, which can be set only during initialization.
 */
using System.ComponentModel.DataAnnotations;

namespace IxdeTec.Ship.Application.Configuration;

public class ServiceManagerOptions
{
    public string ServiceManagerUrl { get; init; }
    
    
}
