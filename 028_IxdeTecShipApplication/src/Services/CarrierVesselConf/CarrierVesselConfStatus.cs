/*
 * BaseHandler's time-allowance query keeps only rows with a status below 2, so Archived rows drop
 * out; 1 has no name here.
 */
namespace IxdeTec.Ship.Application.Services.CarrierVesselConf;

/// <summary>DV_CARRIERVESSELCONF.CVC_ROWSTATUS.</summary>
public enum CarrierVesselConfStatus
{
    Active = 0,
    Archived = 2
}
