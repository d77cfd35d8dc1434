/*
 * Adds a column for each teammate to the game's in-run player stats panel and shares each player's
 * Luck over named network messages. A postfix on the panel's Update rebuilds the roster at most
 * every 0.35 s, with the local player first. It hands each player's stat strings to PartyColumns,
 * which clones the panel's own text objects to the right. LuckSync runs from every player
 * identity's Update. Each owning client sends its rounded Luck to the host, which stores it and
 * relays it to every other client. The relay that comes back to the sender counts as its
 * acknowledgment.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace BrigadePartyStats;

[BepInPlugin("belbevel.BrigadePartyStats", "Brigade Party Stats", "1.0.4")]
public sealed class Plugin : BasePlugin
{
    const string Id = "belbevel.BrigadePartyStats";
    static ManualLogSource? log;
    /// <summary>
    /// The panel instance whose columns are being managed; only one panel is handled at a time.
    /// </summary>
    static StatPanelShower? owner;
    static PartyColumns? columns;
    static GameplayPlayerManager? players;
    static LuckSync? luckSync;
    /// <summary>
    /// panelOpen marks that columns may be showing and that the refresh throttle applies;
    /// disabledForPanel stops all work after an exception until a different panel instance takes
    /// over.
    /// </summary>
    static bool panelOpen, disabledForPanel;
    static float nextRefresh;

    public override void Load()
    {
        log = Log;
        luckSync = new(log);
        new Harmony(Id).PatchAll(typeof(Plugin));
        Log.LogInfo("Party columns are ready for the in-run player stats panel.");
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameplayPlayerIdentity), nameof(GameplayPlayerIdentity.Update))]
    static void UpdateLuck(GameplayPlayerIdentity __instance) => luckSync!.Update(__instance);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(GameplayPlayerIdentity), nameof(GameplayPlayerIdentity.OnNetworkDespawn))]
    static void RemoveLuck(GameplayPlayerIdentity __instance) => luckSync!.OnDespawn(__instance);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(StatPanelShower), nameof(StatPanelShower.Update))]
    static void UpdateStats(StatPanelShower __instance)
    {
        var panel = __instance.playerStatsPanel;
        // A panel that isn't shown only hides columns if it is the one being managed, so an idle
        // second panel cannot hide another's columns.
        if (!__instance.statsAreBeingShown || panel == null || !panel.gameObject.activeInHierarchy)
        {
            if (owner == __instance) Hide();
            return;
        }

        // Cached columns and manager belong to the previous panel, so they are dropped and rebuilt
        // for the new one.
        if (owner != __instance)
        {
            Hide();
            owner = __instance;
            columns = null;
            players = null;
            disabledForPanel = false;
        }

        float now = Time.unscaledTime;
        // Hide clears panelOpen, so the first frame after the panel reopens refreshes at once
        // instead of waiting out the throttle.
        if (disabledForPanel || (panelOpen && now < nextRefresh)) return;
        panelOpen = true;
        nextRefresh = now + 0.35f;

        try
        {
            if (players == null) players = UnityEngine.Object.FindObjectOfType<GameplayPlayerManager>();
            if (players == null || players.Identities is null) return;

            var spawned = new List<GameplayPlayerIdentity>();
            foreach (var identity in players.Identities) if (identity != null && identity.IsSpawned) spawned.Add(identity);
            // Sorting the true IsOwner value first puts the local player at index 0 and the rest
            // by client id; for local client 2 with teammates 0 and 3 the order is 2, 0, 3.
            var roster = spawned
                .OrderByDescending(player => player.IsOwner)
                .ThenBy(player => player.OwnerClientId)
                .ToArray();
            // Solo play, or a roster where the local player isn't spawned, gets no extra columns;
            // panelOpen stays set, so this check also runs only every 0.35 s.
            if (roster.Length < 2 || !roster[0].IsOwner)
            {
                columns?.Hide();
                return;
            }

            // The constructor throws when the panel layout isn't as expected, and the catch below
            // then disables work for this panel.
            columns ??= new(panel);
            columns.Show([.. roster.Select(ReadPlayer)]);
        }
        catch (Exception error)
        {
            Hide();
            disabledForPanel = true;
            log?.LogWarning($"Party stat panel could not be updated: {error}");
        }
    }

    /// <summary>
    /// The local player's dictionary stays empty because column 0 only adds a name header over the
    /// game's own values.
    /// </summary>
    static PartyMember ReadPlayer(GameplayPlayerIdentity player)
    {
        var values = new Dictionary<StatType, string>();
        if (!player.IsOwner && player.stats != null && player.stats.characterStats is not null)
            foreach (var stat in player.stats.GetPlayerStats()) if (stat is not null) values[stat.StatType] = stat.ToString();
        // A synced Luck value replaces the one read from the replicated stats when a report for
        // this spawn exists.
        if (!player.IsOwner && luckSync!.TryGetLuck(player, out int luck)) values[StatType.LUCK] = luck.ToString();
        return new(player.GetDisplayName(), values);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(StatPanelShower), nameof(StatPanelShower.OnDisable))]
    static void PanelDisabled(StatPanelShower __instance)
    {
        if (owner == __instance) Hide();
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(StatPanelShower), nameof(StatPanelShower.OnDestroy))]
    static void PanelDestroyed(StatPanelShower __instance)
    {
        // Clearing every cached reference keeps later frames from touching objects that belonged
        // to the destroyed panel.
        if (owner != __instance) return;
        Hide();
        columns = null;
        owner = null;
        players = null;
    }

    static void Hide()
    {
        // Columns stay in memory and are only deactivated, so reopening the panel reuses them.
        if (!panelOpen) return;
        columns?.Hide();
        panelOpen = false;
    }
}

/// <summary>Sends the exact owner Luck value to the host, which relays it to the party.</summary>
sealed partial class LuckSync(ManualLogSource log)
{
    /// <summary>
    /// The host listens only for reports and each client only for relays; the trailing number is
    /// part of the message name both sides must share.
    /// </summary>
    const string ReportMessage = "belbevel.BrigadePartyStats.Luck.Report.1";
    const string RelayMessage = "belbevel.BrigadePartyStats.Luck.Relay.1";
    /// <summary>
    /// A report is 12 bytes (8-byte network object id, 4-byte Luck); a relay is 20 bytes, with the
    /// reported client id in front.
    /// </summary>
    const int ReportSize = sizeof(ulong) + sizeof(int);
    const int RelaySize = sizeof(ulong) + ReportSize;
    const float SampleInterval = 0.35f;
    const float RetryInterval = 5f;

    /// <summary>
    /// Pairing the value with the network object id lets a stale report from an earlier spawn of
    /// the same client be rejected.
    /// </summary>
    readonly record struct LuckReport(ulong ObjectId, int Value);

    readonly ManualLogSource log = log;
    GameplayPlayerIdentity? localPlayer;
    NetworkManager? network;
    CustomMessagingManager? messages;
    bool isHost, acknowledged, loggedError;
    float nextSample, nextRetry;
    int? lastSent;
    /// <summary>
    /// Keyed by owner client id; on the host this includes its own entry under ServerClientId.
    /// </summary>
    readonly Dictionary<ulong, LuckReport> reports = [];

    public void Update(GameplayPlayerIdentity player)
    {
        // Only the locally owned identity is sampled; the patch calls this for every identity each
        // frame.
        if (!player.IsSpawned || !player.IsOwner) return;
        float now = Time.unscaledTime;
        // The throttle only applies to the player already tracked; a new local player is handled
        // at once.
        if (player == localPlayer && now < nextSample) return;

        try
        {
            if (player != localPlayer)
            {
                Stop();
                // When Start fails, localPlayer stays null and the next frame tries again.
                if (!Start(player)) return;
            }
            nextSample = now + SampleInterval;

            if (network == null || !network.IsListening || network.ShutdownInProgress)
            {
                Stop();
                return;
            }

            if (!TryReadLocalLuck(player, out int luck)) return;
            // The host never resends an unchanged value. A client resends it every RetryInterval
            // (5 s) until the host's echo of that value arrives.
            if (lastSent == luck && (isHost || acknowledged || now < nextRetry)) return;

            var report = new LuckReport(player.NetworkObjectId, luck);
            // The host has no one to send to, so it stores and relays its own report directly.
            if (isHost) SaveAndRelay(player.OwnerClientId, report);
            else Send(NetworkManager.ServerClientId, player.OwnerClientId, report, false);
            lastSent = luck;
            acknowledged = false;
            nextRetry = now + RetryInterval;
        }
        catch (Exception error)
        {
            Warn(error);
            // After an error, sampling pauses for RetryInterval instead of failing every 0.35 s.
            nextSample = now + RetryInterval;
        }
    }

    public void OnDespawn(GameplayPlayerIdentity player)
    {
        try
        {
            // For a remote player, only a report with the despawned object id is removed, so a
            // report from a newer spawn of that client survives.
            if (player == localPlayer) Stop();
            else if (reports.TryGetValue(player.OwnerClientId, out var saved) && saved.ObjectId == player.NetworkObjectId)
                reports.Remove(player.OwnerClientId);
        }
        catch (Exception error)
        {
            Warn(error);
        }
    }

    public bool TryGetLuck(GameplayPlayerIdentity player, out int luck)
    {
        // A report only counts if its object id matches the player's current spawn.
        if (reports.TryGetValue(player.OwnerClientId, out var report) && report.ObjectId == player.NetworkObjectId)
        {
            luck = report.Value;
            return true;
        }
        luck = 0;
        return false;
    }

    bool Start(GameplayPlayerIdentity player)
    {
        var activeNetwork = player.NetworkManager;
        if (activeNetwork == null || !activeNetwork.IsListening || activeNetwork.ShutdownInProgress ||
            (!activeNetwork.IsHost && !activeNetwork.IsConnectedClient)) return false;
        var activeMessages = activeNetwork.CustomMessagingManager;
        if (activeMessages is null) return false;

        isHost = activeNetwork.IsHost;
        Action<ulong, FastBufferReader> handler = isHost ? ReceiveReport : ReceiveRelay;
        // Exactly one handler is registered, chosen by role, and Stop unregisters the same name
        // using the isHost value set here.
        activeMessages.RegisterNamedMessageHandler(isHost ? ReportMessage : RelayMessage, handler);
        network = activeNetwork;
        messages = activeMessages;
        localPlayer = player;
        return true;
    }

    /// <summary>
    /// Stop must run before Start because it reads the previous session's isHost to pick the name
    /// to unregister.
    /// </summary>
    void Stop()
    {
        var activeMessages = messages;
        messages = null;
        network = null;
        localPlayer = null;
        lastSent = null;
        acknowledged = false;
        nextRetry = 0;
        // Clearing reports on every session change keeps values from a previous session from
        // appearing in a new one.
        reports.Clear();
        if (activeMessages is null) return;
        activeMessages.UnregisterNamedMessageHandler(isHost ? ReportMessage : RelayMessage);
    }

    static bool TryReadLocalLuck(GameplayPlayerIdentity player, out int luck)
    {
        luck = 0;
        var stats = player.stats;
        if (stats == null || stats.characterStats is null) return false;
        foreach (var stat in stats.GetPlayerStats())
        {
            // The first Luck stat found decides the result.
            if (stat is null || stat.StatType != StatType.LUCK) continue;
            float live = stat.GetValue();
            // NaN or infinite values are not sent; the sample is simply skipped.
            if (!float.IsFinite(live)) return false;
            // A live value of 7.6 is sent as 8.
            luck = Mathf.RoundToInt(live);
            return true;
        }
        return false;
    }

    void ReceiveReport(ulong sender, FastBufferReader reader)
    {
        try
        {
            Span<byte> data = stackalloc byte[ReportSize];
            // A report claiming to come from the server is ignored, as is any message whose
            // remaining length isn't exactly 12 bytes.
            if (sender == NetworkManager.ServerClientId || !Read(reader, data)) return;
            var report = Decode(data);
            // A client can only report Luck for a spawned player object that it owns.
            if (IsCurrentPlayer(sender, report)) SaveAndRelay(sender, report);
        }
        catch (Exception error)
        {
            Warn(error);
        }
    }

    void ReceiveRelay(ulong sender, FastBufferReader reader)
    {
        try
        {
            Span<byte> data = stackalloc byte[RelaySize];
            // Relays are accepted only from the server.
            if (sender != NetworkManager.ServerClientId || !Read(reader, data)) return;
            ulong clientId = BinaryPrimitives.ReadUInt64LittleEndian(data);
            var report = Decode(data[sizeof(ulong)..]);
            if (clientId == localPlayer!.OwnerClientId)
            {
                // A relay naming this client is the host echoing our own report back, so it counts
                // as the acknowledgment. It only counts while the echoed object id and value match
                // the current local player and the last value sent, which keeps an echo from an
                // earlier spawn or value from stopping retries.
                acknowledged |= report.ObjectId == localPlayer.NetworkObjectId && report.Value == lastSent;
                return;
            }
            // Teammates' values are stored without an object check; TryGetLuck compares the object
            // id when reading.
            reports[clientId] = report;
        }
        catch (Exception error)
        {
            Warn(error);
        }
    }

    void SaveAndRelay(ulong clientId, LuckReport report)
    {
        bool had = reports.TryGetValue(clientId, out var previous);
        bool remote = clientId != NetworkManager.ServerClientId;
        // An unchanged report from a client means it hasn't seen the acknowledgment, so only that
        // client gets the echo again.
        if (had && previous == report)
        {
            if (remote) Send(clientId, clientId, report, true);
            return;
        }

        // A new or respawned client receives every already-known teammate.
        if (remote && (!had || previous.ObjectId != report.ObjectId))
            foreach (var (otherId, otherReport) in reports)
                if (otherId != clientId && IsCurrentPlayer(otherId, otherReport)) Send(clientId, otherId, otherReport, true);

        reports[clientId] = report;
        // The loop includes the reporting client, which gets its own report back as the
        // acknowledgment; the host's own entry is skipped as a recipient.
        foreach (var (otherId, otherReport) in reports)
            if (otherId != NetworkManager.ServerClientId && IsCurrentPlayer(otherId, otherReport))
                Send(otherId, clientId, report, true);
    }

    bool IsCurrentPlayer(ulong clientId, LuckReport report)
    {
        // Assumes Start has set network; both callers run only while a session is active.
        var spawned = network!.SpawnManager?.SpawnedObjects;
        return spawned is not null && spawned.TryGetValue(report.ObjectId, out var networkObject) && networkObject != null &&
            networkObject.OwnerClientId == clientId && networkObject.GetComponent<GameplayPlayerIdentity>() != null;
    }

    static bool Read(FastBufferReader reader, Span<byte> data)
    {
        // The whole remaining payload must match the expected size exactly, so longer or shorter
        // messages are dropped before any byte is read.
        if (reader.Length - reader.Position != data.Length || !reader.TryBeginRead(data.Length)) return false;
        for (int i = 0; i < data.Length; i++) reader.ReadByte(out data[i]);
        return true;
    }

    static LuckReport Decode(ReadOnlySpan<byte> data) =>
        new(BinaryPrimitives.ReadUInt64LittleEndian(data), BinaryPrimitives.ReadInt32LittleEndian(data[sizeof(ulong)..]));

    void Warn(Exception error)
    {
        // Only the first error for the plugin's lifetime is logged, because one LuckSync instance
        // serves every session.
        if (loggedError) return;
        loggedError = true;
        log.LogWarning($"Could not synchronize party Luck: {error}");
    }
}

/// <summary>
/// One roster entry: a display name and preformatted strings keyed by stat type.
/// </summary>
sealed class PartyMember(string name, IReadOnlyDictionary<StatType, string> values)
{
    public string Name { get; } = name;
    public IReadOnlyDictionary<StatType, string> Values { get; } = values;
}

/// <summary>
/// Widens the game's own stats panel by one clone of each Name and stat-value text for every teammate.
/// </summary>
sealed class PartyColumns
{
    const float ColumnGap = 28f;
    // Each teammate clearly stands below the local player while staying easy to read.
    const float TeammateBrightness = 0.66f;

    readonly RectTransform background;
    readonly Vector2 stockBackgroundSize;
    readonly RectTransform? nextPrompt;
    readonly Vector2 stockNextPromptPosition;
    readonly PlayerStatEntry[] rows;
    readonly TMP_Text template;
    readonly List<Column> columns = [];

    public PartyColumns(StatPanel_Player panel)
    {
        var parent = panel.transform.parent;
        background = parent.Find("Background")?.TryCast<RectTransform>() ?? throw new InvalidOperationException("The game stats background is missing.");
        // The stock size and position are saved so Resize sets absolute values and repeated calls
        // never add up.
        stockBackgroundSize = background.sizeDelta;
        nextPrompt = parent.GetComponent<StatPanelsNavigator>()?.nextPrompt?.transform.TryCast<RectTransform>();
        if (nextPrompt != null) stockNextPromptPosition = nextPrompt.anchoredPosition;
        // rows[0] below throws when no entry has value text, which the caller's catch turns into
        // disabling the panel.
        rows = [.. panel.entries.Where(row => row != null && row.valueText != null)];
        template = rows[0].valueText;
    }

    public void Show(IReadOnlyList<PartyMember> roster)
    {
        // With a value text 120 wide, step is 148, and a roster of three widens the background by
        // 296.
        float step = template.rectTransform.rect.width + ColumnGap;
        while (columns.Count < roster.Count) columns.Add(CreateColumn(columns.Count, step));
        Resize(step * (roster.Count - 1));

        for (int column = 0; column < columns.Count; column++)
        {
            var output = columns[column];
            bool visible = column < roster.Count;
            output.SetActive(visible);
            if (!visible) continue;

            SetText(output.Header, roster[column].Name);
            for (int row = 0; row < output.Values.Length; row++)
                SetText(output.Values[row], roster[column].Values.TryGetValue(rows[row].GetStat(), out string? value) ? value : "—");
        }
    }

    public void Hide()
    {
        Resize(0);
        foreach (var column in columns) column.SetActive(false);
    }

    void Resize(float extraWidth)
    {
        var offset = new Vector2(extraWidth, 0);
        if (background != null)
            background.sizeDelta = stockBackgroundSize + offset;
        if (nextPrompt != null)
            nextPrompt.anchoredPosition = stockNextPromptPosition + offset;
    }

    Column CreateColumn(int index, float step)
    {
        // Column 0 is the local player and keeps full brightness; it gets only a header, because
        // the game's own values sit below it.
        float brightness = index == 0 ? 1f : TeammateBrightness;
        // Headers are copies of the first value text raised by 57, sitting above the value rows.
        var header = CloneText(template, "Party Player Name", index * step, 57f, brightness);
        header.fontStyle = FontStyles.Normal;
        header.richText = false;
        header.enableAutoSizing = true;
        header.fontSizeMin = 23f;
        header.fontSizeMax = 37f;
        header.overflowMode = TextOverflowModes.Ellipsis;
        TMP_Text[] values = index == 0 ? [] : [.. rows.Select(row => CloneText(row.valueText, "Party Stat Value", index * step, 0f, brightness))];
        return new(header, values);
    }

    static TMP_Text CloneText(TMP_Text source, string name, float x, float y, float brightness)
    {
        var text = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent, false).GetComponent<TMP_Text>();
        text.gameObject.name = name;
        text.raycastTarget = false;
        text.enableWordWrapping = false;
        text.rectTransform.anchoredPosition = source.rectTransform.anchoredPosition + new Vector2(x, y);
        var color = source.color;
        // Only the RGB channels are scaled, so 0.66 dims a white label to about two-thirds grey
        // while keeping its alpha.
        text.color = new(color.r * brightness, color.g * brightness, color.b * brightness, color.a);
        return text;
    }

    static void SetText(TMP_Text text, string value)
    {
        // Writing only changed strings keeps the 0.35 s refresh from reassigning labels that
        // haven't changed.
        if (text.text != value) text.text = value;
    }

    sealed class Column(TMP_Text header, TMP_Text[] values)
    {
        public TMP_Text Header { get; } = header;
        public TMP_Text[] Values { get; } = values;

        public void SetActive(bool active)
        {
            // The null checks cover clones that Unity has already destroyed along with the panel.
            if (Header != null && Header.gameObject.activeSelf != active) Header.gameObject.SetActive(active);
            foreach (var value in Values)
                if (value != null && value.gameObject.activeSelf != active) value.gameObject.SetActive(active);
        }
    }
}
