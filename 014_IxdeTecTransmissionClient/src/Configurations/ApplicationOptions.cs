/*
 * Carries one init-only Debug flag for the application's settings.
 */
namespace IxdeTec.Transmission.Client.Configurations;


internal class ApplicationOptions
{
    public bool Debug { get; init; }
}
