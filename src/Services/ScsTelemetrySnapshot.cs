namespace Pelretia.Telemetry.Services;

/// <summary>
/// Immutable telemetry snapshot from the game (game state, job, vehicle, costs).
/// </summary>
public sealed record ScsTelemetrySnapshot(
    // Identity & lifecycle
    ulong Timestamp,
    string Game,
    bool Paused,

    // Job lifecycle
    bool OnJob,
    string JobMarket,
    bool DetectionFallbackUsed,
    bool JobCancelled,
    bool JobDelivered,
    bool Fined,
    bool Tollgate,
    bool Ferry,
    bool Train,

    // Destinations and companies
    string SourceCity,
    string DestinationCity,
    string SourceCompany,
    string DestinationCompany,
    string CargoName,
    int CargoWeightKg,
    string TruckName,
    string TrailerName,

    // Navigation
    double PlannedDistanceKm,
    double NavigationDistanceKm,
    double NavigationTimeSeconds,
    double LocalTimeScale,

    // Odometer
    double OdometerKm,

    // Live
    double SpeedKph,
    double SpeedLimitKph,
    double FuelLiters,
    double TruckDamage,
    double TrailerDamage,
    double CargoDamage,

    // Coordinates
    double X,
    double Y,
    double Z,

    // Finance
    decimal Income,
    decimal DeliveredRevenue,
    decimal FineCost,
    decimal TollCost,
    decimal FerryCost,
    decimal TrainCost,
    double DeliveredDistanceKm,

    // Truck identity
    string TruckBrandId = "",
    string TruckBrand = "",
    string TruckId = "",
    string TruckLicensePlate = "",

    // Consumption
    double FuelCapacityLiters = 0d,
    double FuelAverageConsumptionLitersPer100Km = 0d,
    double FuelRangeKm = 0d,
    double AdBlueLiters = 0d,

    // Engine speed
    double EngineRpm = 0d,
    double EngineRpmMax = 0d,

    // Vehicle state & controls
    int GearDashboard = 0,
    int RetarderLevel = 0,
    bool EngineEnabled = false,
    bool CruiseControlEnabled = false,
    bool MotorBrakeEnabled = false,
    bool ParkBrakeEnabled = false,
    double UserSteer = 0d,
    double UserThrottle = 0d,
    double UserBrake = 0d,
    double AirPressure = 0d,
    double BrakeTemperature = 0d,
    double OilPressure = 0d,
    double OilTemperature = 0d,
    double WaterTemperature = 0d,
    double BatteryVoltage = 0d,
    double WearEngine = 0d,
    double WearTransmission = 0d,
    double WearCabin = 0d,
    double WearChassis = 0d,
    double WearWheels = 0d,

    // Warning lamps
    bool FuelWarning = false,
    bool AdBlueWarning = false,
    bool AirPressureWarning = false,
    bool AirPressureEmergency = false,
    bool OilPressureWarning = false,
    bool WaterTemperatureWarning = false,
    bool BatteryVoltageWarning = false,
    bool HazardLights = false,

    // Time, fines, strategy
    int RestStopMinutes = 0,
    uint GameTimeMinutes = 0u,
    uint DeliveryTimeMinutes = 0u,
    string FineOffence = "",
    bool Refuel = false,
    double RefuelAmountLiters = 0d,
    bool AutoparkUsed = false,
    bool AutoloadUsed = false,
    int EarnedXp = 0,
    decimal CancellationPenalty = 0m,
    string RoadSubstance = "");
