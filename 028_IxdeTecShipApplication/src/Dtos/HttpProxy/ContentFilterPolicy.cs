namespace IxdeTec.Ship.Application.Dtos.HttpProxy;

/// <summary>DV_WEB4SEA W4S_FILTERPOLICYENABLED.</summary>
public enum ContentFilterPolicy
{
}
