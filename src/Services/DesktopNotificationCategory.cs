/*
 * Lists four categories of desktop notification as enum values.
 */
namespace Pelretia.Telemetry.Services;
public enum DesktopNotificationCategory { Contracts, Safety, Convoys, Company }
