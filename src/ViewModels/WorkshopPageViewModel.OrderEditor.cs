using Pelretia.Telemetry.Models;

namespace Pelretia.Telemetry.ViewModels;

public sealed partial class WorkshopPageViewModel
{
    /// <summary>
    /// Copies the order into the editor fields, the counterpart of ResetOrderEditor. Missing
    /// values fill in as empty text and zero; a missing date leaves its switch off.
    /// </summary>
    private void ApplyOrder(WorkshopOrderItem order)
    {
        OrderType = order.Type;
        OrderPriority = order.Priority;
        OrderTitle = order.Title;
        OrderDescription = order.Description ?? string.Empty;
        WorkshopName = order.WorkshopName ?? string.Empty;
        OrderOdometerKm = order.OdometerKm ?? 0;
        EstimatedCost = order.EstimatedCost ?? 0;
        ActualCost = order.ActualCost ?? 0;
        HasPlannedDate = order.PlannedAt is not null;
        PlannedDate = order.PlannedAt?.LocalDateTime.Date ?? DateTime.Today;
        HasDueDate = order.DueAt is not null;
        DueDate = order.DueAt?.LocalDateTime.Date ?? DateTime.Today.AddDays(7);

        OnPropertyChanged(nameof(OrderEditorTitle));
        OnPropertyChanged(nameof(IsNewOrder));
        OnPropertyChanged(nameof(CanPlanOrder));
    }
}
