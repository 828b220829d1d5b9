/*
 * Declares two page contracts: auto-refresh at an interval, and cancelling pending work.
 */
using Pelretia.Telemetry.Models;
namespace Pelretia.Telemetry.ViewModels;
public interface IAutoRefreshPage
{
    TimeSpan AutoRefreshInterval { get; }
    Task AutoRefreshAsync();
}
public interface ICancelablePage
{
    void CancelPending();
}
