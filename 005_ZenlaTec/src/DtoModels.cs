/*
 * Immutable positional records describing engine, transport, game speed, map and lobby slot data;
 * as records they compare by value, and their fields are fixed at construction.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace ZenlaTec;

internal sealed record EngineDto(string Mod, string UpstreamCommit);

/// <summary>Whether a transport is supported, with optional status and discovery details.</summary>
internal sealed record TransportSupportDto(bool Supported, string? Status = null, string? Discovery = null);

/// <summary>
/// Holds one support entry per transport kind, local and network.
/// </summary>
internal sealed record SessionTransportsDto(TransportSupportDto Local, TransportSupportDto Network);

internal sealed record GameSpeedDto(string Id, string Name, int Timestep, int OrderLatency);

internal sealed record MapBoundsDto(int X, int Y, int Width, int Height);

internal sealed record SpawnPointDto(int Id, int X, int Y);

/// <summary>Which lobby slot fields are locked.</summary>
internal sealed record SlotLocksDto(bool Faction, bool Color, bool Team, bool Spawn);

/// <summary>
/// Default values for the same four fields that SlotLocksDto can lock.
/// </summary>
internal sealed record SlotDefaultsDto(string Faction, string Color, int Team, int Spawn);
