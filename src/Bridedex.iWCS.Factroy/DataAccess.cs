/*
 * Factory returning a new WorkflowDispatch for IProtocolAnalysis and a new EnentListen for
 * IEnentListen on each call.
 */
using Bridedex.iWCS.DeviceDriver;
using Bridedex.iWCS.Interface;

namespace Bridedex.iWCS.Factroy
{
    public static class DataAccess
    {
        public static IProtocolAnalysis CreateProtocolAnalysis()
        {
            return new WorkflowDispatch();
        }

        public static IEnentListen CreateEnentListen()
        {
            return new EnentListen();
        }
    }
}
