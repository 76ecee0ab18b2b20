/*
 * Declares progress reporting where callbacks taking a long are registered and removed per owner
 * object.
 */
using System;
using System.Threading.Tasks;

namespace Garrato.BlobStore;

public interface IProgressReporting
{
    void ReportProgress();
    void RegisterProgressCallBack(Func<long,Task> progressCallBack, object owner);
    void DeRegisterProgressCallBack(Func<long,Task> progressCallBack, object owner);
}
