/*
 * Carries K9 officer state between machines as one text message. Serialize writes the protocol
 * version, then one '|'-separated entry per officer whose id, guid, state and target are joined by
 * '~', and encodes it as UTF-8. Deserialize reverses this. A version mismatch, malformed entry or
 * exception leaves Accepted false and the earlier Entries untouched, so callers should check
 * Accepted before applying.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SteamNetworkLib.Models;

namespace K9_Patrol.Source.Networking
{
    /// <summary>
    /// The state of a set of K9 officers, sent as one message with one entry per officer.
    /// </summary>
    internal sealed class K9SnapshotMessage : P2PMessage
    {
        internal const string TypeName = "k9p.snapshot";

        internal struct Entry
        {
            internal int OfficerId;
            internal string OfficerGuid;
            internal byte State;
            internal string TargetPlayerCode;// "" when the K9 is chasing no one
        }

        public override string MessageType => TypeName;

        /// <summary>True when this message was understood and may be applied.</summary>
        public bool Accepted { get; private set; }

        /// <summary>
        /// Replaced wholesale by the list constructor and by a successful Deserialize, never
        /// merged.
        /// </summary>
        public List<Entry> Entries = new List<Entry>();

        public K9SnapshotMessage() { }

        internal K9SnapshotMessage(List<Entry> entries)
        {
            Entries = entries ?? new List<Entry>();
            // A locally built snapshot counts as accepted without going through a parse.
            Accepted = true;
        }

        public override byte[] Serialize()
        {
            // 2 | officerId~officerGuid~state~target | officerId~officerGuid~state~target | ...
            var sb = new StringBuilder();
            sb.Append(K9Proto.Version.ToString(K9Proto.Inv));
            foreach (Entry entry in Entries)
            {
                sb.Append('|');
                sb.Append(entry.OfficerId.ToString(K9Proto.Inv));
                sb.Append('~');
                sb.Append(entry.OfficerGuid ?? string.Empty);
                sb.Append('~');
                sb.Append(entry.State.ToString(K9Proto.Inv));
                sb.Append('~');
                sb.Append(entry.TargetPlayerCode ?? string.Empty);
            }
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        public override void Deserialize(byte[] data)
        {
            // Cleared first so that a reused instance is not left marked accepted after a failed
            // parse.
            Accepted = false;
            try
            {
                string text = Encoding.UTF8.GetString(data);
                string[] parts = text.Split('|');
                if (parts.Length < 1) return;
                if (!K9Proto.TryVersion(parts[0], out int v) || v != K9Proto.Version) return;

                // Split always returns at least one element, so a bare "2" gives an empty snapshot
                // that is still accepted.
                var list = new List<Entry>(parts.Length - 1);
                for (int i = 1; i < parts.Length; i++)
                {
                    string[] f = parts[i].Split('~');
                    // Target may be blank, but the field is always there.
                    if (f.Length != 4) return;
                    if (!int.TryParse(f[0], NumberStyles.Integer, K9Proto.Inv, out int id)) return;
                    if (!byte.TryParse(f[2], NumberStyles.Integer, K9Proto.Inv, out byte state)) return;
                    list.Add(new Entry { OfficerId = id, OfficerGuid = f[1], State = state, TargetPlayerCode = f[3] });
                }
                Entries = list;
                Accepted = true;
            }
            catch
            {
                Accepted = false;
            }
        }
    }
}
