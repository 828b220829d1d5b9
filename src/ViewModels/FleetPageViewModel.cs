/*
 * Lists the selected company's trucks, trailers, members and maintenance entries from one overview
 * request, and edits one asset through a set of bindable fields. Selecting an asset copies it into
 * those fields, while ResetEditor clears them and the selection, so a null SelectedAsset means the
 * editor creates rather than updates. Saving validates the fields, posts or patches them and
 * reloads. The garage sync hands the company id to the sync service and reloads as well. Loads,
 * saves and syncs run through RunAsync, so while one of them runs another call returns without
 * doing anything.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Pelretia.Telemetry.Models;
using Pelretia.Telemetry.Services;

namespace Pelretia.Telemetry.ViewModels;

/// <summary>
/// The company's trucks and trailers with their maintenance history, an editor for managers, and
/// the sync of the player's own garage from the newest game save.
/// </summary>
public sealed class FleetPageViewModel : PageViewModel
{
    private readonly DesktopApiClient _api;
    private readonly CompanyContext _companyContext;
    private readonly ScsGarageSyncService _garageSync;
    private FleetSummary? _summary;
    private FleetListItem? _selectedAsset;
    private bool _canManage;
    /// <summary>
    /// Editor defaults; ResetEditor writes the same values back, and both match keys listed in
    /// AssetTypes and Statuses.
    /// </summary>
    private string _assetType = "TRUCK";
    private string _internalNumber = string.Empty;
    private string _name = string.Empty;
    private string _licensePlate = string.Empty;
    private string _status = "AVAILABLE";
    private decimal _odometerKm;
    private string _manufacturer = string.Empty;
    private string _model = string.Empty;
    private decimal _nextServiceAtKm;
    private string? _assignedMemberId;
    private string _notes = string.Empty;
    private string? _successMessage;

    public ObservableCollection<FleetListItem> Assets { get; } = [];
    public ObservableCollection<FleetMemberOption> Members { get; } = [];
    public ObservableCollection<FleetMaintenanceItem> Maintenance { get; } = [];

    /// <summary>
    /// The first value of each choice matches the keys kept in AssetType and Status, such as TRUCK
    /// or AVAILABLE.
    /// </summary>
    public IReadOnlyList<FleetChoice> AssetTypes { get; } = [new("TRUCK", "LKW"), new("TRAILER", "Auflieger")];

    public IReadOnlyList<FleetChoice> Statuses { get; } =
    [
        new("AVAILABLE", "Verfügbar"),
        new("ASSIGNED", "Zugewiesen"),
        new("IN_USE", "Im Einsatz"),
        new("MAINTENANCE", "Wartung"),
        new("DAMAGED", "Beschädigt"),
        new("RETIRED", "Ausgemustert")
    ];

    // The settings store is handed in by the shell, but nothing on this page reads or keeps a setting.
    public FleetPageViewModel(DesktopApiClient api, CompanyContext companyContext, AppSettingsStore settings, ScsGarageSyncService garageSync)
        : base("Fuhrpark", "Fahrzeuge, Auflieger und Garagenabgleich")
    {
        _api = api;
        _companyContext = companyContext;
        _garageSync = garageSync;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        // Starting a new vehicle only clears the editor, so it needs no server call and does not
        // go through RunAsync.
        NewAssetCommand = new RelayCommand<object?>(_ => ResetEditor());
        // Saving is allowed only for managers; the CanManage setter re-raises CanExecuteChanged
        // when the server's answer changes it.
        SaveAssetCommand = new AsyncRelayCommand(SaveAssetAsync, () => CanManage);
        // Every driver syncs their own garage; the server records who sent it.
        SyncGarageCommand = new AsyncRelayCommand(SyncGarageAsync);
    }

    public FleetSummary? Summary { get => _summary; private set => SetProperty(ref _summary, value); }
    public bool CanManage { get => _canManage; private set { if (SetProperty(ref _canManage, value)) SaveAssetCommand.RaiseCanExecuteChanged(); } }
    public string? SuccessMessage { get => _successMessage; private set => SetProperty(ref _successMessage, value); }

    /// <summary>Selecting an asset loads it into the editor; clearing the list leaves the editor as it is.</summary>
    public FleetListItem? SelectedAsset
    {
        get => _selectedAsset;
        set
        {
            if (!SetProperty(ref _selectedAsset, value)) return;
            // EditorTitle is raised for both a new asset and null, because it depends on
            // SelectedAsset alone.
            if (value is not null) ApplyAsset(value);
            OnPropertyChanged(nameof(EditorTitle));
        }
    }

    public string AssetType { get => _assetType; set => SetProperty(ref _assetType, value); }
    public string InternalNumber { get => _internalNumber; set => SetProperty(ref _internalNumber, value); }
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public string LicensePlate { get => _licensePlate; set => SetProperty(ref _licensePlate, value); }
    public string Status { get => _status; set => SetProperty(ref _status, value); }
    public decimal OdometerKm { get => _odometerKm; set => SetProperty(ref _odometerKm, value); }
    public string Manufacturer { get => _manufacturer; set => SetProperty(ref _manufacturer, value); }
    public string Model { get => _model; set => SetProperty(ref _model, value); }
    public decimal NextServiceAtKm { get => _nextServiceAtKm; set => SetProperty(ref _nextServiceAtKm, value); }
    public string? AssignedMemberId { get => _assignedMemberId; set => SetProperty(ref _assignedMemberId, value); }
    public string Notes { get => _notes; set => SetProperty(ref _notes, value); }

    /// <summary>
    /// Example: a selected asset numbered T-07 gives "T-07 bearbeiten"; no selection gives the
    /// new-vehicle title.
    /// </summary>
    public string EditorTitle => SelectedAsset is null ? "Neues Fahrzeug" : SelectedAsset.InternalNumber + " bearbeiten";

    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand<object?> NewAssetCommand { get; }
    public AsyncRelayCommand SaveAssetCommand { get; }
    public AsyncRelayCommand SyncGarageCommand { get; }

    public override Task RefreshAsync() => RunAsync(LoadAsync);

    private async Task LoadAsync()
    {
        var company = _companyContext.Selected;
        if (company is null)
        {
            Summary = null;
            Assets.Clear();
            Members.Clear();
            Maintenance.Clear();
            SelectedAsset = null;
            // With no company the page cannot save, so CanManage drops to false and disables the
            // save command.
            CanManage = false;
            return;
        }

        // The id is taken before the list is cleared, which may push the bound selection to null.
        var selectedId = SelectedAsset?.Id;
        var overview = await _api.GetAsync<FleetOverview>($"fleet/overview?companyId={Uri.EscapeDataString(company.Id)}");
        Summary = overview.Summary;
        CanManage = overview.CanManage;
        Replace(Assets, overview.Assets);
        Replace(Members, overview.Members);
        Replace(Maintenance, overview.Maintenance);
        // Re-selecting by id lets the setter copy the reloaded asset into the editor whenever it
        // differs from the current selection; if the asset is gone, the selection becomes null and
        // the next save creates a new one.
        SelectedAsset = Assets.FirstOrDefault(asset => asset.Id == selectedId);
    }

    private Task SaveAssetAsync() => RunAsync(async () =>
    {
        var company = _companyContext.Selected;
        if (company is null) return;
        // Validation errors are thrown so RunAsync shows them as ErrorMessage; for example a name
        // of "A " trims to one character and is rejected.
        if (string.IsNullOrWhiteSpace(InternalNumber) || Name.Trim().Length < 2)
            throw new InvalidOperationException("Bitte interne Nummer und Namen des Fahrzeugs angeben.");
        if (OdometerKm < 0 || NextServiceAtKm < 0)
            throw new InvalidOperationException("Kilometerstände dürfen nicht negativ sein.");

        // Required text is trimmed, blank optional text becomes null through Optional, and a
        // next-service value of 0 is sent as null, so 0 in the editor means no service mark is
        // set.
        var body = new
        {
            assetType = AssetType,
            internalNumber = InternalNumber.Trim(),
            name = Name.Trim(),
            licensePlate = LicensePlate.Trim(),
            status = Status,
            odometerKm = OdometerKm,
            manufacturer = Optional(Manufacturer),
            model = Optional(Model),
            nextServiceAtKm = NextServiceAtKm > 0 ? NextServiceAtKm : (decimal?)null,
            assignedMemberId = AssignedMemberId,
            notes = Optional(Notes)
        };
        var companyQuery = $"?companyId={Uri.EscapeDataString(company.Id)}";
        if (SelectedAsset is null)
        {
            await _api.PostAsync<JsonElement>("fleet/assets" + companyQuery, body);
            // A blank editor keeps a second click from creating the same vehicle twice.
            ResetEditor();
            // The message is set after ResetEditor, which clears SuccessMessage, so swapping these
            // two lines would hide it.
            SuccessMessage = "Fahrzeug wurde angelegt.";
        }
        else
        {
            await _api.PatchAsync<JsonElement>($"fleet/assets/{Uri.EscapeDataString(SelectedAsset.Id)}{companyQuery}", body);
            SuccessMessage = "Fahrzeug wurde gespeichert.";
        }
        // LoadAsync is called directly because RefreshAsync would go through RunAsync and return
        // at once while this save keeps IsBusy true.
        await LoadAsync();
    });

    private Task SyncGarageAsync() => RunAsync(async () =>
    {
        var company = _companyContext.Selected;
        if (company is null) return;
        // The result's three counts go into the message: vehicles added, updated, and no longer
        // found in the save.
        var result = await _garageSync.SyncAsync(company.Id);
        SuccessMessage = $"Spielgarage abgeglichen: {result.Created} neu, {result.Updated} aktualisiert, {result.Missing} nicht mehr im Spielstand.";
        await LoadAsync();
    });

    private void ApplyAsset(FleetListItem asset)
    {
        AssetType = asset.AssetType;
        InternalNumber = asset.InternalNumber;
        Name = asset.Name;
        LicensePlate = asset.LicensePlate;
        Status = asset.Status;
        OdometerKm = asset.OdometerKm;
        // Missing optional values become empty strings and a missing next-service mark becomes 0,
        // the same forms the save body maps back to null.
        Manufacturer = asset.Manufacturer ?? string.Empty;
        Model = asset.Model ?? string.Empty;
        NextServiceAtKm = asset.NextServiceAtKm ?? 0;
        AssignedMemberId = asset.AssignedMemberId;
        Notes = asset.Notes ?? string.Empty;
    }

    private void ResetEditor()
    {
        // Clearing SelectedAsset first switches the next save to creation; the setter leaves the
        // fields alone for null, so they are cleared explicitly below.
        SelectedAsset = null;
        AssetType = "TRUCK";
        // Chained assignment runs right to left, giving all six text fields the empty string.
        InternalNumber = Name = LicensePlate = Manufacturer = Model = Notes = string.Empty;
        Status = "AVAILABLE";
        OdometerKm = NextServiceAtKm = 0;
        AssignedMemberId = null;
        SuccessMessage = null;
    }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var item in source) target.Add(item);
    }

    /// <summary>
    /// Example: "  abc " becomes "abc", while "" or "   " becomes null.
    /// </summary>
    private static string? Optional(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
