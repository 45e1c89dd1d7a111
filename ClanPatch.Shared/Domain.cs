/*
 * Immutable records exchanged between client and server for registration, sessions, access passes,
 * update manifests, signed payloads and usage event batches; only Pass holds logic.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ClanPatch.Shared
{
    public sealed record RegisterRequest(string Hwid, string AppVersion, string Os);
    public sealed record RegisterResponse(string AccountId, string DeviceId, string DeviceToken);
    public sealed record SessionRequest(string AppVersion);

    public sealed record Pass(
        string AccountId,
        string DeviceId,
        string Access,
        string Reason,
        string Plan,
        long IssuedAt,
        long ExpiresAt,
        string[] Features)
    {
        public const string Allowed = "allowed";
        public const string Blocked = "blocked";
        /// <summary>
        /// Access must equal Allowed exactly (ordinal, case-sensitive), and expiry is exclusive:
        /// with ExpiresAt 1000, now 999 passes and now 1000 fails. Any Access value other than
        /// Allowed denies.
        /// </summary>
        public bool IsAllowed(long now) => Access == Allowed && now < ExpiresAt;
    }

    public sealed record UpdateManifest(
        string Version,
        string Url,
        string Sha256,
        long Size,
        bool Mandatory,
        string Notes,
        long PublishedAt);

    public sealed record SignedEnvelope(string Payload, string Signature);

    public sealed record EventItem(string Type, long Ts, Dictionary<string, string> Data);
    public sealed record EventBatch(EventItem[] Events);
}
