// Stand-in for the marketplace's annual purchasing plan entity, kept in the file-backed entity
// store; its Lines are what the export writes and the import replaces.
using System.Collections.Generic;
using Fenlalio.CommonLibrary.Entities;

namespace NextWay.Entities.Marketplace.App
{
    public enum AppStateEnum
    {
        Editing
    }

    public class AnnualPurchasingPlan
    {
        public static Repository<AnnualPurchasingPlan> Repository { get; } = new Repository<AnnualPurchasingPlan>(plan => plan.Id);

        public long Id { get; set; }
        public AppStateEnum BaseState { get; set; }
        public string State { get; set; }
        public int APPVersionNumber { get; set; }
        public List<string> Lines { get; set; } = new List<string>();
    }
}
