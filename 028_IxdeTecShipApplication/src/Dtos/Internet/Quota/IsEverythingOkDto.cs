/*
 * Carries two independent int fields and no logic or validation.
 */
namespace IxdeTec.Ship.Application.Dtos.Internet.Quota
{
    public class IsEverythingOkDto
    {
        public int DuaCorePro { get; set; }
        public int Web4Sea { get; set; }
    }
}
