// Stand-in for the platform's common settings, read from the application's settings.
using System.Configuration;

namespace Fenlalio.CommonLibrary.Common
{
    public static class CommonSettings
    {
        public static string ApplicationName => ConfigurationManager.AppSettings["ApplicationName"];
        public static string SystemCompanyCode => ConfigurationManager.AppSettings["SystemCompanyCode"];
        public static string SystemUserCode => ConfigurationManager.AppSettings["SystemUserCode"];
    }
}
