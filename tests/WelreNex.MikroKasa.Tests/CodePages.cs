using System.Runtime.CompilerServices;
using System.Text;

namespace WelreNex.MikroKasa.Tests
{
    internal static class CodePages
    {
        // As App does at start: code pages 852 and 1250, before any test class runs.
        [ModuleInitializer]
        internal static void Register()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }
}
