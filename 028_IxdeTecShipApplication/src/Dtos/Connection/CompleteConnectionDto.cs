/*
 * Extends a connection record with its incoming and outbound file lists, both null until assigned.
 */
namespace IxdeTec.Ship.Application.Dtos.Connection;
public class CompleteConnectionDto : ConnectionDto
{
    public IEnumerable<FileDto> IncomingFiles { get; set; } = null!;
    public IEnumerable<FileDto> OutboundFiles { get; set; } = null!;
}
