/*
 * Hands a CutKeycardService to the service runtime, which hosts it until stopped.
 */
using System.ServiceProcess;

namespace CutKeycard
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new CutKeycardService());
        }
    }
}
