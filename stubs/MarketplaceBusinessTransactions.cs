// Stand-ins for the marketplace's annual purchasing plan transactions: the export writes the plan's
// lines into a workbook in the file store, the import reads them back from stored workbooks.
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using Fenlalio.CommonLibrary.BusinessTransactions;

namespace NextWay.Entities.Marketplace.App.BusinessTransactions
{
    public class ExportAnnualPurchasingPlanNABusinessTransactionInput
    {
        public string EntityType { get; set; }
        public long AppId { get; set; }
        public string UserCode { get; set; }
        public string CompanyCode { get; set; }
        public string PPI { get; set; }
        public string LanguageCode { get; set; }
    }

    public class ExportAnnualPurchasingPlanNABusinessTransactionOutput : BusinessTransactionOutput
    {
        public long ExportedFileId { get; set; }
        public string ExportedFileName { get; set; }
    }

    public class ExportAnnualPurchasingPlanNABusinessTransaction : BusinessTransaction<ExportAnnualPurchasingPlanNABusinessTransactionInput, ExportAnnualPurchasingPlanNABusinessTransactionOutput>
    {
        public ExportAnnualPurchasingPlanNABusinessTransaction(ApplicationInfo applicationInfo, SessionInfo sessionInfo, ProcessInfo processInfo)
            : base(applicationInfo, sessionInfo, processInfo)
        {
        }

        public override void Execute()
        {
            Export(Input, Output);
        }

        /// <summary>The export that the buyer and the supplier transactions share.</summary>
        public static void Export(ExportAnnualPurchasingPlanNABusinessTransactionInput input, ExportAnnualPurchasingPlanNABusinessTransactionOutput output)
        {
            AnnualPurchasingPlan plan = AnnualPurchasingPlan.Repository.GetById(input.AppId);
            if (plan == null)
            {
                output.ErrorMessage = string.Format("Annual purchasing plan {0} not found.", input.AppId);
                return;
            }
            string fileName = string.Format("AnnualPurchasingPlan_{0}.xlsx", input.AppId);
            output.ExportedFileId = FileStore.Save(input.PPI, fileName, path =>
            {
                using (var workbook = new XLWorkbook())
                {
                    IXLWorksheet worksheet = workbook.AddWorksheet("Plan");
                    for (int row = 0; row < plan.Lines.Count; row++)
                    {
                        worksheet.Cell(row + 1, 1).Value = plan.Lines[row];
                    }
                    workbook.SaveAs(path);
                }
            });
            output.ExportedFileName = fileName;
            output.FinishedSuccessfully = true;
        }
    }

    public class ImportAnnualPurchasingPlanNABusinessTransactionInput
    {
        public string FileIDs { get; set; }
        public long AppId { get; set; }
        public string CompanyCode { get; set; }
        public string ContactEmail { get; set; }
        public string ContactName { get; set; }
        public string ContactPhone { get; set; }
        public string EntityType { get; set; }
        public string UserCode { get; set; }
        public string PPI { get; set; }
        public string CultureCode { get; set; }
        public string CategorizationMainIdentifier { get; set; }
        public long AsyncRequestId { get; set; }
    }

    public class ImportAnnualPurchasingPlanNABusinessTransaction : BusinessTransaction<ImportAnnualPurchasingPlanNABusinessTransactionInput, BusinessTransactionOutput>
    {
        public ImportAnnualPurchasingPlanNABusinessTransaction(ApplicationInfo applicationInfo, SessionInfo sessionInfo, ProcessInfo processInfo)
            : base(applicationInfo, sessionInfo, processInfo)
        {
        }

        public override void Execute()
        {
            AnnualPurchasingPlan plan = AnnualPurchasingPlan.Repository.GetById(Input.AppId);
            if (plan == null)
            {
                Output.ErrorMessage = string.Format("Annual purchasing plan {0} not found.", Input.AppId);
                return;
            }
            var lines = new List<string>();
            foreach (string fileId in Input.FileIDs.Split(',').Select(id => id.Trim()))
            {
                string path = FileStore.GetPath(Input.PPI, fileId);
                if (path == null)
                {
                    Output.ErrorMessage = string.Format("File {0} not found.", fileId);
                    return;
                }
                using (var workbook = new XLWorkbook(path))
                {
                    lines.AddRange(workbook.Worksheet(1).RowsUsed().Select(row => row.Cell(1).GetString()));
                }
            }
            plan.Lines = lines;
            AnnualPurchasingPlan.Repository.Save(plan);
            Output.SuccessMessage = string.Format("{0} lines imported.", lines.Count);
            Output.FinishedSuccessfully = true;
        }
    }
}
