using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Fenlalio.CommonLibrary.Entities.Common;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.Communication.Library.DispatcherAgent;
using Fenlalio.Communication.Library.ImportExportAnnualPurchasingPlanNADispatcherAgent;
using NextWay.Entities.Marketplace.App;
using Xunit;

// The settings are the process's own, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImportExportAnnualPurchasingPlanNADispatcherAgent.Tests
{
    /// <summary>Runs the agents as the outbox dispatcher does, on a store in a folder of each test's own.</summary>
    public class AgentTests : IDisposable
    {
        /// <summary>
        /// Every item that Send builds carries this id, so ItemRecordedAsFailed knows which XML
        /// file the failed-item repository would write: OutboxItem/5.xml.
        /// </summary>
        private const int OutboxItemId = 5;
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test gets its own
        /// uniquely named temp folder for data, files and notifications.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("agents").FullName;

        public AgentTests()
        {
            SetSettings(new Dictionary<string, string>
            {
                ["DataFolder"] = Path.Combine(root, "data"),
                ["MaxNumberOfRetries"] = "3",
                ["SystemNotificationEnabled"] = "true",
                ["ApplicationName"] = "Tests",
                ["SystemCompanyCode"] = "SYSTEM",
                ["SystemUserCode"] = "system",
                ["SystemNotificationFolder"] = Path.Combine(root, "notifications"),
                ["SystemNotificationEmail"] = "admin@example.com",
            });
            // Seeds version 1 of plan 42 with two lines. The export test expects exactly these
            // lines in the workbook, and the missing-file import test expects them left unchanged.
            AnnualPurchasingPlan.Repository.Save(new AnnualPurchasingPlan { Id = 42, State = "Published", APPVersionNumber = 1, Lines = { "Steel", "Bolts" } });
            // The request starts as Completed with an empty ContentData element. The export tests
            // expect Executed, which shows the agent rewrote it. The missing-file test expects it
            // untouched, with FeedbackData still null because it is never seeded.
            AsyncRequest.Repository.Save(new AsyncRequest { Id = 7, ContentData = "<ContentData />", State = AsyncRequestStateEnum.Completed });
        }

        public void Dispose()
        {
            // Deletes the whole tree recursively, including the store, the file-store folders and
            // the mails, so nothing leaks into the next test's instance.
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Both content builders pass this folder as PPI, and the file store treats it as the root
        /// that holds one numbered folder per stored file.
        /// </summary>
        private string Ppi => Path.Combine(root, "files");

        private bool ItemRecordedAsFailed => File.Exists(Path.Combine(root, "data", nameof(OutboxItem), OutboxItemId + ".xml"));

        /// <summary>The notification mails, their quoted-printable line breaks undone.</summary>
        private string[] Mails
        {
            get
            {
                // The pickup folder is created only when a mail is sent. When no mail was sent,
                // the empty array lets Assert.Empty and Length checks pass instead of throwing.
                string folder = Path.Combine(root, "notifications");
                // The quoted-printable encoding wraps long lines with a trailing = and a CRLF.
                // Removing those soft breaks rejoins text such as "Annual Purchasing Plan:
                // 42<br/>" so Contains can find it.
                return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(file => File.ReadAllText(file).Replace("=\r\n", "")).ToArray() : new string[0];
            }
        }

        /// <summary>Writes the settings into the test host's config file, where ConfigurationManager reads them.</summary>
        private static void SetSettings(IDictionary<string, string> settings)
        {
            // ConfigurationUserLevel.None opens the config file of the running test host
            // executable, the same file that ConfigurationManager.AppSettings reads.
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            foreach (var setting in settings)
            {
                // Removing each key before adding it lets a later call, such as the one in the
                // retry-limit theory, replace the value that the constructor wrote.
                configuration.AppSettings.Settings.Remove(setting.Key);
                configuration.AppSettings.Settings.Add(setting.Key, setting.Value);
            }
            configuration.Save();
            // Without the refresh, AppSettings could keep serving the section it had already
            // loaded, and the stubs would see stale values.
            ConfigurationManager.RefreshSection("appSettings");
        }

        private static List<DeliveryReport> Send(Type agentType, string contentData, int retryCounter = 0)
        {
            // The agent gets no recipient and no request id directly. Everything comes through the
            // item's ContentData and the single recipient built below.
            var agent = (DispatcherAgentBase)Activator.CreateInstance(agentType);
            var item = new OutboxItem { Id = OutboxItemId, ContentData = contentData, RetryCounter = retryCounter };
            var recipients = new[] { new CommunicationAddress { Fields = new CommunicationDefinition { Channel = "Outbox" } } };
            // ToList runs the report sequence to the end before the caller inspects the store,
            // because an iterator-based SendItem would otherwise do nothing until enumerated.
            return agent.SendItem(item, recipients, false).ToList();
        }

        private string ExportContent(long appId)
        {
            // The asyncRequestId of 7 ties the export to the seeded request. Passing appId 99
            // produces the missing-plan case because only plan 42 is stored.
            return string.Format("<DataFields><appId>{0}</appId><companycode>ACME</companycode><usercode>jdoe</usercode><entitytype>AnnualPurchasingPlan</entitytype>" +
                "<asyncRequestId>7</asyncRequestId><PPI>{1}</PPI><LanguageCode>es</LanguageCode></DataFields>", appId, Ppi);
        }

        private string ImportContent(string fileIds)
        {
            // fileIds names the numbered folders under PPI. The tests pass a single id, either 3,
            // 4 or the absent 8.
            return string.Format("<DataFields><appId>42</appId><fileIds>{0}</fileIds><companycode>ACME</companycode><usercode>jdoe</usercode><contactName>John</contactName>" +
                "<contactPhone>555</contactPhone><contactEmail>john@example.com</contactEmail><entitytype>AnnualPurchasingPlan</entitytype><asyncRequestId>7</asyncRequestId>" +
                "<PPI>{1}</PPI><CultureCode>es-ES</CultureCode><CategorizationMainIdentifier>UNSPSC</CategorizationMainIdentifier></DataFields>", fileIds, Ppi);
        }

        /// <summary>Puts a file into the file store as an upload would.</summary>
        private string StoredFilePath(string fileId)
        {
            // The file store's lookup returns the first file in Ppi/<fileId>, so the upload name
            // does not matter, as long as the folder holds only this one file.
            return Path.Combine(Directory.CreateDirectory(Path.Combine(Ppi, fileId)).FullName, "upload.xlsx");
        }

        [Theory]
        [InlineData(typeof(ExportAnnualPurchasingPlanNADispatcherAgent))]
        [InlineData(typeof(ExportAnnualPurchasingPlanNASupplierDispatcherAgent))]
        public void Export_saves_the_plan_as_a_workbook_and_records_it_on_the_request(Type agentType)
        {
            // The files folder starts empty, so the file store takes max(none)=0 plus 1 and stores
            // the workbook under id 1. The content and path asserted below depend on that.
            DeliveryReport report = Assert.Single(Send(agentType, ExportContent(42)));

            Assert.True(report.Success);
            // Export acknowledges with Delivered, while the successful import expects Immediate.
            Assert.Equal(AcknowledgeTypeEnum.Delivered, report.AcknowledgeType);
            AsyncRequest request = AsyncRequest.Repository.GetById(7);
            Assert.Equal(AsyncRequestStateEnum.Executed, request.State);
            Assert.Equal("<ContentData><ExportedFileId>1</ExportedFileId><ExportedFileName>AnnualPurchasingPlan_42.xlsx</ExportedFileName></ContentData>", request.ContentData);
            Assert.Equal("<FeedbackData><ErrorMessages></ErrorMessages></FeedbackData>", request.FeedbackData);
            using (var workbook = new XLWorkbook(Path.Combine(Ppi, "1", "AnnualPurchasingPlan_42.xlsx")))
            {
                // Row order matters: line index 0 is expected in row 1, column A, and so on down.
                Assert.Equal(new[] { "Steel", "Bolts" }, workbook.Worksheet(1).RowsUsed().Select(row => row.Cell(1).GetString()));
            }
        }

        [Fact]
        public void Every_agent_reports_an_error_when_there_is_no_recipient()
        {
            // All three agent types are checked in one loop, each with an empty recipient array,
            // and each is expected to return one failed report whose Recipient is null.
            foreach (Type agentType in new[] { typeof(ExportAnnualPurchasingPlanNADispatcherAgent), typeof(ExportAnnualPurchasingPlanNASupplierDispatcherAgent), typeof(ImportAnnualPurchasingPlanNADispatcherAgent) })
            {
                var agent = (DispatcherAgentBase)Activator.CreateInstance(agentType);

                DeliveryReport report = Assert.Single(agent.SendItem(new OutboxItem { ContentData = ExportContent(42) }, new CommunicationAddress[0], false));

                Assert.False(report.Success);
                Assert.Null(report.Recipient);
                Assert.Equal("No recipient specified.", report.Message);
            }
        }

        [Fact]
        public void Export_of_a_missing_plan_below_the_retry_limit_reports_the_error_without_a_notification()
        {
            // Retry counter 2 is below the limit of 3. The error is reported and written to the
            // request's feedback, but no failed-item record or mail is expected.
            DeliveryReport report = Assert.Single(Send(typeof(ExportAnnualPurchasingPlanNADispatcherAgent), ExportContent(99), 2));

            Assert.False(report.Success);
            // The expected message has no space between "App" and the id, unlike the import
            // messages.
            Assert.Equal("Error Exporting Excel from App99", report.Message);
            AsyncRequest request = AsyncRequest.Repository.GetById(7);
            Assert.Equal(AsyncRequestStateEnum.Executed, request.State);
            Assert.Equal("<FeedbackData><ErrorMessages>Annual purchasing plan 99 not found.</ErrorMessages></FeedbackData>", request.FeedbackData);
            Assert.False(ItemRecordedAsFailed);
            Assert.Empty(Mails);
        }

        [Theory]
        [InlineData("true", 1)]
        [InlineData("false", 0)]
        public void Export_of_a_missing_plan_at_the_retry_limit_records_the_item_as_failed_and_notifies_where_enabled(string notificationEnabled, int expectedMails)
        {
            // Only this key changes. The rest keep the constructor's values, including the limit
            // of 3.
            SetSettings(new Dictionary<string, string> { ["SystemNotificationEnabled"] = notificationEnabled });

            DeliveryReport report = Assert.Single(Send(typeof(ExportAnnualPurchasingPlanNASupplierDispatcherAgent), ExportContent(99), 3));

            Assert.False(report.Success);
            Assert.True(ItemRecordedAsFailed);
            Assert.Equal(expectedMails, Mails.Length);
            // With notifications disabled there are no mails, so Assert.All passes without
            // checking anything. The content is checked only in the enabled case.
            Assert.All(Mails, mail => Assert.Contains("Annual Purchasing Plan: 99<br/>", mail));
        }

        [Fact]
        public void Import_makes_the_workbook_rows_the_plan_lines_and_completes_the_request()
        {
            using (var workbook = new XLWorkbook())
            {
                // InsertData with a string array writes one value per row down column A, giving
                // three lines, which the expected "3 lines imported." counts.
                workbook.AddWorksheet("Plan").Cell(1, 1).InsertData(new[] { "Copper", "Nuts", "Washers" });
                workbook.SaveAs(StoredFilePath("3"));
            }

            DeliveryReport report = Assert.Single(Send(typeof(ImportAnnualPurchasingPlanNADispatcherAgent), ImportContent("3")));

            Assert.True(report.Success);
            Assert.Equal(AcknowledgeTypeEnum.Immediate, report.AcknowledgeType);
            Assert.Equal(new[] { "Copper", "Nuts", "Washers" }, AnnualPurchasingPlan.Repository.GetById(42).Lines);
            AsyncRequest request = AsyncRequest.Repository.GetById(7);
            Assert.Equal(AsyncRequestStateEnum.Completed, request.State);
            Assert.Equal("<ContentData><EntityType>AnnualPurchasingPlan</EntityType></ContentData>", request.ContentData);
            Assert.Equal("<FeedbackData><ErrorMessages></ErrorMessages><SuccessMessage>3 lines imported.</SuccessMessage><WarningMessage></WarningMessage></FeedbackData>", request.FeedbackData);
        }

        [Fact]
        public void Import_of_a_missing_file_below_the_retry_limit_reports_the_error_and_leaves_request_and_plan_alone()
        {
            DeliveryReport report = Assert.Single(Send(typeof(ImportAnnualPurchasingPlanNADispatcherAgent), ImportContent("8"), 2));

            Assert.False(report.Success);
            Assert.Equal("Error Importing Excel from App 42 with error: File 8 not found.", report.Message);
            AsyncRequest request = AsyncRequest.Repository.GetById(7);
            // Below the limit the request keeps its seeded ContentData and unset FeedbackData,
            // unlike the export, which writes feedback even when it fails below the limit.
            Assert.Equal("<ContentData />", request.ContentData);
            Assert.Null(request.FeedbackData);
            AnnualPurchasingPlan plan = AnnualPurchasingPlan.Repository.GetById(42);
            Assert.Equal("Published", plan.State);
            Assert.Equal(new[] { "Steel", "Bolts" }, plan.Lines);
            Assert.False(ItemRecordedAsFailed);
            Assert.Empty(Mails);
        }

        [Theory]
        [InlineData(1, "InEdition")]
        [InlineData(2, "InEditionAfterPublish")]
        public void Import_of_a_missing_file_at_the_retry_limit_completes_the_request_and_reopens_the_plan(int versionNumber, string expectedState)
        {
            // This replaces the seeded plan, because it has the same id and therefore the same XML
            // file. The version number alone decides the expected reopened state: 1 gives
            // InEdition, 2 gives InEditionAfterPublish.
            AnnualPurchasingPlan.Repository.Save(new AnnualPurchasingPlan { Id = 42, State = "Published", APPVersionNumber = versionNumber, Lines = { "Steel" } });

            DeliveryReport report = Assert.Single(Send(typeof(ImportAnnualPurchasingPlanNADispatcherAgent), ImportContent("8"), 3));

            Assert.False(report.Success);
            AsyncRequest request = AsyncRequest.Repository.GetById(7);
            Assert.Equal(AsyncRequestStateEnum.Completed, request.State);
            // At the limit the request completes with the transaction's error as ErrorMessage and
            // with empty success and warning elements.
            Assert.Equal("<FeedbackData><ErrorMessages>File 8 not found.</ErrorMessages><SuccessMessage></SuccessMessage><WarningMessage></WarningMessage></FeedbackData>", request.FeedbackData);
            AnnualPurchasingPlan plan = AnnualPurchasingPlan.Repository.GetById(42);
            Assert.Equal(AppStateEnum.Editing, plan.BaseState);
            Assert.Equal(expectedState, plan.State);
            Assert.True(ItemRecordedAsFailed);
            string mail = Assert.Single(Mails);
            Assert.Contains("Annual Purchasing Plan: 42<br/>", mail);
            Assert.Contains("Archive FileId: 8<br/>", mail);
        }

        [Fact]
        public void Import_of_a_file_that_is_not_a_workbook_at_the_retry_limit_completes_the_request_with_a_warning()
        {
            // Plain text under an .xlsx name makes the workbook open throw. This checks the
            // exception path rather than the missing-file path.
            File.WriteAllText(StoredFilePath("4"), "not a workbook");

            DeliveryReport report = Assert.Single(Send(typeof(ImportAnnualPurchasingPlanNADispatcherAgent), ImportContent("4"), 3));

            Assert.False(report.Success);
            Assert.StartsWith("Error Importing Excel from App 42 with exception", report.Message);
            AsyncRequest request = AsyncRequest.Repository.GetById(7);
            Assert.Equal(AsyncRequestStateEnum.Completed, request.State);
            // The exception text is expected in the report message, but the request's feedback
            // carries only the generic warning, and ErrorMessages stays empty.
            Assert.Equal("<FeedbackData><ErrorMessages></ErrorMessages><SuccessMessage></SuccessMessage><WarningMessage>Internal Error Importing File</WarningMessage></FeedbackData>", request.FeedbackData);
            // The seeded plan has version 1, so the reopened state matches the first case of the
            // missing-file theory.
            Assert.Equal("InEdition", AnnualPurchasingPlan.Repository.GetById(42).State);
            Assert.True(ItemRecordedAsFailed);
        }
    }
}
