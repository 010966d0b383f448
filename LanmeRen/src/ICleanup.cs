/*
 * Contract with one method, DoCleanUp, for implementers to run on request.
 */
namespace LanmeRen
{
    public interface ICleanup
    {
        void DoCleanUp();
    }
}
