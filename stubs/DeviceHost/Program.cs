// The device host's start; the rest of the host (App, the text screen and its commands) goes here.
namespace DeviceHost
{
    internal static class Program
    {
        private static void Main() => FormsPlatform.Init();
    }
}
