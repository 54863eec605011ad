/*
 * Plain data holders: RelayStats is the snapshot NativeRelay.GetStats builds, and SyncResult
 * groups a reachability flag, a version, three counts and a message, with strings starting empty.
 */
using System;

namespace MivaFen.Core
{
    internal sealed class RelayStats
    {
        public bool Running;
        public int GamePort;
        public int ListPort;
        public int ActiveTcp;
        public int ActiveUdp;
        public string TargetHost = "";
        public string LastError = "";
    }

    internal sealed class SyncResult
    {
        public bool Reachable;
        public int Version;
        public int UpdatedCount;
        public int UnchangedCount;
        public int RepairedCount;
        public string Message = "";
    }
}
