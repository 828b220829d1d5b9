/*
 * Lists three kinds of driving incident as enum values.
 */
namespace Pelretia.Telemetry.Services;
public enum DrivingIncident { HarshBrake, HarshAcceleration, HarshSteering }
