using RPA.Common.Library.Objects;
using RPA.Common.Library.SystemExt;

namespace RPA.Sap.Proxy
{
    /// <summary>
    /// The SAP proxy process: serves the calls that SapUiControl sends over the named pipe, one at a time.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Singleton<SimplePipeRpc>.Instance.Serve();
        }
    }
}
