// Stand-in for the service layer's request header.
namespace Fenlalio.CommonLibrary.SOA
{
    public class RequestMessageInfo
    {
        public string ApplicationName { get; set; }
        public string CompanyCode { get; set; }
        public string UserCode { get; set; }
    }
}
