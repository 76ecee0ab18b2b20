/*
 * Names the only equipment row status used here: 0 means available for use.
 */
namespace IxdeTec.Ship.Application.Dtos.Communication.Equipment;

/// <summary>DV_VESSELEQUIPMENT.VEQ_ROWSTATUS.</summary>
public enum EquipmentRowStatus
{
    AvailableForUse = 0
}
