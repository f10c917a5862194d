// Stand-in for the platform's async request entity, kept in the file-backed entity store.
namespace Fenlalio.CommonLibrary.Entities.Common
{
    public enum AsyncRequestStateEnum
    {
        Executed,
        Completed
    }

    public class AsyncRequestGenerated
    {
        public static Repository<AsyncRequest> Repository { get; } = new Repository<AsyncRequest>(request => request.Id);

        public long Id { get; set; }
        public string ContentData { get; set; }
        public string FeedbackData { get; set; }
        public AsyncRequestStateEnum State { get; set; }
    }

    public class AsyncRequest : AsyncRequestGenerated
    {
    }
}
