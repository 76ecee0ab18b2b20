/*
 * Three values with aliases: Started/NotInitialized 0, Finished/Success/Complete 1, Error/Failed
 * 2.
 */
namespace LanvoTec.Data.Common
{
    public enum UpdateStateEnum
    {
        Started,
        Finished,
        Error,
        NotInitialized = Started,
        Success = Finished,
        Complete = Finished,
        Failed = Error
    }
}
