/*
 * Holds a single boolean return value under the property name _retVal.
 */
namespace IxdeTec.Ship.Application.Dtos.ManualConnect;

public class JsonResponse
{
    public bool _retVal { get; set; }
}
