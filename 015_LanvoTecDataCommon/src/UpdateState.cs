/*
 * Mutable holder describing one service update: service name, version, UpdateStateEnum status,
 * exit code and error text.
 */
namespace LanvoTec.Data.Common
{
    public class UpdateState
    {
        public UpdateStateEnum UpdateStatus
        {
            get;
            set;
        }

        public string ServiceName
        {
            get;
            set;
        }

        public string Version
        {
            get;
            set;
        }

        public int ExitCode
        {
            get;
            set;
        }

        public string Error
        {
            get;
            set;
        }
    }
}
