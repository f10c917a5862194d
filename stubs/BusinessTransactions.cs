// Stand-in for the platform's business transaction framework: the session types and the shape
// that every business transaction shares.
using System;

namespace Fenlalio.CommonLibrary.BusinessTransactions
{
    public class ApplicationInfo
    {
        public string ClientApplicationName { get; set; }
        public DateTime ClientApplicationDateTime { get; set; }
    }

    public class SessionInfo
    {
        public string ResponsibleUser { get; set; }
        public string LoggedCompanyCode { get; set; }
        public string LanguageCode { get; set; }
    }

    public class ProcessInfo
    {
    }

    public class BusinessTransactionOutput
    {
        public bool FinishedSuccessfully { get; set; }
        public string ErrorMessage { get; set; }
        public string SuccessMessage { get; set; }
        public string WarningMessage { get; set; }
    }

    public abstract class BusinessTransaction<TInput, TOutput> : IDisposable where TOutput : BusinessTransactionOutput, new()
    {
        // The stand-in transactions need nothing of the session they run in.
        protected BusinessTransaction(ApplicationInfo applicationInfo, SessionInfo sessionInfo, ProcessInfo processInfo)
        {
        }

        public TInput Input { get; set; }
        public TOutput Output { get; } = new TOutput();

        public abstract void Execute();

        public void Dispose()
        {
        }
    }
}
