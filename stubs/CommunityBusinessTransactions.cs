// Stand-in for the community's supplier export of an annual purchasing plan: it runs the same
// export as the marketplace's buyer transaction.
using Fenlalio.CommonLibrary.BusinessTransactions;
using NextWay.Entities.Marketplace.App.BusinessTransactions;

namespace NextWay.Entities.Community.App.BusinessTransactions
{
    public class ExportAnnualPurchasingPlanNASupplierBusinessTransactionInput : ExportAnnualPurchasingPlanNABusinessTransactionInput
    {
    }

    public class ExportAnnualPurchasingPlanNASupplierBusinessTransaction : BusinessTransaction<ExportAnnualPurchasingPlanNASupplierBusinessTransactionInput, ExportAnnualPurchasingPlanNABusinessTransactionOutput>
    {
        public ExportAnnualPurchasingPlanNASupplierBusinessTransaction(ApplicationInfo applicationInfo, SessionInfo sessionInfo, ProcessInfo processInfo)
            : base(applicationInfo, sessionInfo, processInfo)
        {
        }

        public override void Execute()
        {
            ExportAnnualPurchasingPlanNABusinessTransaction.Export(Input, Output);
        }
    }
}
