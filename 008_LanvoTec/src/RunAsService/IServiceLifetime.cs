/*
 * Contract for ending the host and flagging whether the stop was a controlled one.
 */
namespace LanvoTec.RunAsService
{
    public interface IServiceLifetime
    {
        void ExitHost();
        bool ControlledHostStop { get; set; }
    }
}
