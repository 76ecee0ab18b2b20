namespace IxdeTec.Ship.Application.Dtos.HttpProxy.Rule;

public enum HttpProxyPriority
{
}
