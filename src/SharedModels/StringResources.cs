/*
 * Reads the ClientName and CompanyName strings once, from the application's resources, on first
 * use. A running WPF Application is required, and FindResource throws if a key is missing.
 */
namespace galsaRen.Models
{
    public static class StringResources
    {
        public static string ClientName { get; private set; }
        public static string CompanyName { get; private set; }

        static StringResources()
        {
            ClientName = (string)System.Windows.Application.Current.FindResource("ClientName");
            CompanyName = (string)System.Windows.Application.Current.FindResource("CompanyName");
        }
    }
}
