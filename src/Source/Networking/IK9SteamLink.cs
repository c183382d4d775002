/*
 * Declares the contract for a Steam lobby link that carries K9 data. It covers Init, Pump and
 * Dispose, publishing host keys and a mod beacon, listing members without the mod, sending
 * contraband to the host, and unit, snapshot and event broadcasts.
 */
using System.Collections.Generic;

namespace K9_Patrol.Source.Networking;

internal interface IK9SteamLink
{
    bool Init();

    void Pump();

    void Dispose();

    void PublishHostKeys(string tuningPayload, string scentsPayload);

    void PublishModBeacon();

    List<string> GetMembersWithoutMod();

    void SendContrabandToHost(uint seq, byte flags, byte minStealth, float scent);

    void BroadcastUnit(byte op, int officerId, string officerGuid, byte state, string targetPlayerCode);

    void BroadcastSnapshot(List<K9SnapshotEntry> entries);

    void BroadcastEvent(byte kind, int officerId, string officerGuid);

    bool IsInLobby { get; }

    string LocalPlayerCode { get; }
}

/// <summary>
/// One officer's row in a snapshot; BroadcastSnapshot takes a list of these.
/// </summary>
internal struct K9SnapshotEntry
{
    internal int OfficerId;
    internal string OfficerGuid;
    internal byte State;
    internal string TargetPlayerCode;
}
