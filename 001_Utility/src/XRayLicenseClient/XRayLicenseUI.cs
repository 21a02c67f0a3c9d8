/*
 * Two static UI entry points whose bodies are empty, so calling either has no effect.
 */
namespace XRayLicenseClient
{
    public class XRayLicenseUI
    {
        public static void ShowSerialNumberForm()
        {
        }

        public static void ShowMessageBox(string text, string caption)
        {
        }
    }
}
